/*
 * Drives each admin console page view model against a live agent that the "agent" collection
 * fixture shares, through the fixture's real control pipe client and not fakes. Each test builds a
 * page, activates it or calls its load methods, then checks what the page exposes once the agent
 * has answered. Some tests change agent state, such as PINs, settings, registrations and token
 * aliases. They either restore that state or use unique ids, because every test in the collection
 * talks to the same running agent. The two private classes replace the UI-only dialog and
 * password-input services so that commands can run without a window.
 */
using System.IO.Compression;
using System.Text.Json;
using CalbeLor.DesktopUpdate;
using CalbeLor.EtaSigningAgent.Admin.Services;
using CalbeLor.EtaSigningAgent.Admin.ViewModels;
using CalbeLor.EtaSigningAgent.Contracts;
using Xunit;

namespace CalbeLor.EtaSigningAgent.Admin.Tests;

/// <summary>Each page's job, through the real control pipe client against the running agent.</summary>
[Collection("agent")]
public sealed class PageTests(AgentFixture agent)
{
    /// <summary>
    /// One options instance is shared by every page built in this class; being static readonly, it
    /// is created once and never replaced.
    /// </summary>
    private static readonly ConsoleOptions Options = new(300, "https://app.calbelor.example/settings", "http://127.0.0.1/updates/CalbeLor.EtaSigningAgent.Admin.json", "https://app.calbelor.example/settings");

    [Fact]
    public async Task Dashboard_shows_the_running_agent_and_the_scanned_token()
    {
        // Navigation and notification services are created fresh for each test, so toasts and
        // registered pages from one test never reach another.
        var page = new DashboardViewModel(agent.Client, new NavigationService(), new NotificationService(), Options);

        // The page refreshes in a loop while shown; it is busy only until the first pass ends.
        var shown = page.ActivateAsync();
        // Polls at most 100 times with a 100 ms pause, so the test waits about ten seconds for the
        // first pass before the IsBusy assertion fails.
        for (var wait = 0; page.IsBusy && wait < 100; wait++)
        {
            await Task.Delay(100);
        }

        Assert.False(page.IsBusy);
        // Deactivate ends the refresh loop, and awaiting the activation task afterwards makes sure
        // the loop has finished before its results are read.
        page.Deactivate();
        await shown;
        Assert.Null(page.ErrorMessage);
        // Seven indicators are expected, with the agent-running one first; the token indicator is
        // found by title, so its position does not matter.
        Assert.Equal(7, page.Indicators.Count);
        Assert.Equal((DashboardStatus.AgentRunning, IndicatorState.Ok, "Running"), (page.Indicators[0].Title, page.Indicators[0].State, page.Indicators[0].Value));
        Assert.Equal(IndicatorState.Ok, page.Indicators.Single(i => i.Title == DashboardStatus.TokenDetected).State);
        // These check for at least one, not exactly one, because other tests in the collection may
        // register more tenants or scan tokens against the same agent.
        Assert.True(page.TokenCount >= 1);
        Assert.True(page.RegistrationCount >= 1);
        Assert.NotEmpty(page.RecentActivity);
        // Off Windows the pipe server's program cannot be established.
        Assert.Equal(AgentServerTrust.NameOnly, agent.Client.LastServerTrust);
    }

    [Fact]
    public async Task Tenants_lists_the_registered_tenant()
    {
        var page = new TenantsViewModel(agent.Client, new NavigationService());

        await page.ActivateAsync();

        // Assert.Single with a predicate needs exactly one row for the fixture tenant; the URL is
        // compared without a trailing slash, so either form stored by the agent passes.
        var tenant = Assert.Single(page.Tenants, t => t.Tenant == AgentFixture.Tenant);
        Assert.Equal(agent.BackendUrl, tenant.BackendBaseUrl.TrimEnd('/'));
        Assert.False(tenant.Revoked);
    }

    [Fact]
    public async Task Companies_shows_the_servers_configurations()
    {
        var page = new CompaniesViewModel(agent.Client, Options);

        await page.ActivateAsync();

        // No per-tenant errors and no empty-state message means that configurations came back for
        // every registered tenant.
        Assert.Empty(page.TenantErrors);
        Assert.Null(page.EmptyMessage);
        var rows = page.Companies.Where(c => c.Tenant == AgentFixture.Tenant).ToList();
        // The fixture tenant has one invoice and one receipt configuration; sorting makes the
        // check independent of the order the server lists them in.
        Assert.Equal(["E-invoice", "E-receipt"], rows.Select(r => r.DocumentKind).Order());
        Assert.All(rows, r => Assert.Equal(AgentFixture.Taxpayer, r.TaxpayerId));
        Assert.Equal("Reported by this computer", rows.Single(r => r.DocumentKind == "E-invoice").Certificate);
    }

    [Fact]
    public async Task Branches_shows_each_scope()
    {
        var page = new BranchesViewModel(agent.Client, Options);

        await page.ActivateAsync();

        // Tenant, branch and point of sale are matched together, so a scope from another tenant
        // with the same names cannot satisfy the check.
        Assert.Contains(page.Scopes, r => r.Tenant == AgentFixture.Tenant && r.BranchName == "Maadi Store" && r.PointOfSaleName == "Checkout 1");
    }

    [Fact]
    public async Task Assignments_explains_the_rule_for_this_computer()
    {
        var page = new AssignmentsViewModel(agent.Client, Options);

        await page.ActivateAsync();

        // Only the fixture tenant's rule texts are kept; the two expected texts cover the
        // unassigned invoice case and the receipt case, which needs no certificate.
        var rules = page.Rules.Where(r => r.Tenant == AgentFixture.Tenant).Select(r => r.Rule).ToList();
        Assert.Contains("No assignment yet: any active device with the taxpayer's certificate may sign, this computer included.", rules);
        Assert.Contains("E-receipts use POS credentials and no certificate; assignments do not apply.", rules);
    }

    [Fact]
    public async Task AutoSigning_lists_only_invoice_configurations()
    {
        var page = new AutoSigningViewModel(agent.Client, Options);

        await page.ActivateAsync();

        // Exactly one row for the tenant, even though its companies include a receipt
        // configuration, shows that receipts are left out of this list.
        var row = Assert.Single(page.Rules, r => r.Tenant == AgentFixture.Tenant);
        Assert.True(row.AutoSignInvoices && row.AutoSubmitSignedInvoices);
    }

    [Fact]
    public async Task Tokens_scans_tests_and_names_the_token()
    {
        var page = new TokensViewModel(agent.Client, new NotificationService());
        await page.ActivateAsync();

        // The scan has to run before a token is selected, since the list holds scanned tokens; the
        // test token is picked by label and must be present for the fixture taxpayer.
        await page.ScanCommand.ExecuteAsync(null);
        page.SelectedToken = Assert.Single(page.Tokens, t => t.Label == "CalbeLor Test Token");
        Assert.Equal(TokenPresence.Present, page.SelectedToken.Presence);
        Assert.Contains(AgentFixture.Taxpayer, page.SelectedToken.TaxpayerIds);

        // The test command acts on SelectedToken; if it fails, the assertion message shows the
        // test summary, or the page error when there is no summary.
        await page.TestCommand.ExecuteAsync(null);
        Assert.True(page.LastTest?.Succeeded, page.LastTest?.Summary ?? page.ErrorMessage);

        // The alias and description are saved for the selected token, which then reports the new
        // alias.
        page.AliasText = "Finance desk token";
        page.DescriptionText = "Kept in the finance office safe";
        await page.SaveAliasCommand.ExecuteAsync(null);
        Assert.Null(page.ErrorMessage);
        Assert.Equal("Finance desk token", page.SelectedToken?.Alias);
        // The mixed-case search words come from the alias, so matching ignores case, and the
        // filter leaves exactly one visible token.
        page.SearchText = "finance DESK";
        Assert.Single(page.Tokens);
        page.Deactivate();
    }

    [Fact]
    public async Task Certificates_lists_the_token_certificate_with_its_reason()
    {
        var page = new CertificatesViewModel(agent.Client, new NotificationService());

        await page.ActivateAsync();

        Assert.Null(page.ErrorMessage);
        // Selecting a certificate fills SelectedReason and AssignmentState; the reason lists each
        // check the certificate passed.
        page.SelectedCertificate = Assert.Single(page.Certificates, c => c.TaxpayerId == AgentFixture.Taxpayer);
        Assert.Equal($"Usable for taxpayer {AgentFixture.Taxpayer}: within validity, chain trusted, not revoked.", page.SelectedReason);
        Assert.StartsWith("Not assigned on the server", page.AssignmentState);
    }

    [Fact]
    public async Task Jobs_shows_a_session_the_agent_signed()
    {
        // Eight hex digits of a new GUID keep this invoice id apart from sessions that other tests
        // sign against the same backend.
        var internalId = "INV-" + Guid.NewGuid().ToString("N")[..8];
        var signed = await agent.SignNewSessionAsync(internalId);
        // The helper's text begins with the HTTP status of the sign call, so 200 here means the
        // agent signed the session.
        Assert.StartsWith("200", signed);
        var page = new JobsViewModel(agent.Client, Options);

        // Server jobs and local entries load separately; both are awaited before any assertion
        // reads them.
        await page.LoadServerAsync(CancellationToken.None);
        await page.LoadAsync(CancellationToken.None);

        Assert.Empty(page.TenantErrors);
        var job = Assert.Single(page.ServerJobs, j => j.InvoiceInternalId == internalId);
        // The acme scope submits signed invoices itself, so nothing is left to do.
        Assert.Equal(("None", "Nothing to do."), (job.NextStep, job.Guidance));
        Assert.NotEmpty(page.Entries);
    }

    [Fact]
    public async Task Security_lists_the_admin_actions()
    {
        var page = new SecurityViewModel(agent.Client, Options);

        await page.ActivateAsync();

        // This needs some earlier token scan through the control pipe, from any test, to have been
        // recorded as an admin action.
        Assert.Contains(page.Events, e => e.Kind == SecurityEventKind.AdminAction && e.Operation == AgentOperations.TokensScan);
    }

    [Fact]
    public async Task Diagnostics_previews_then_saves_a_redacted_zip()
    {
        // A PIN the token refuses makes the agent log a signing failure as an error.
        await agent.Client.CallAsync<OperationResultDto>(AgentOperations.PinSet, new SetPinRequest(AgentFixture.Taxpayer, "000000"));
        // The finally block puts the working PIN back even if the failed sign does not return 400,
        // so later tests can still sign.
        try
        {
            Assert.StartsWith("400", await agent.SignNewSessionAsync("INV-BADPIN"));
        }
        finally
        {
            await agent.Client.CallAsync<OperationResultDto>(AgentOperations.PinSet, new SetPinRequest(AgentFixture.Taxpayer, "123456"));
        }

        var path = Path.Combine(Path.GetTempPath(), $"calbelor-diagnostics-{Guid.NewGuid():N}.zip");
        var page = new DiagnosticsViewModel(agent.Client, new Dialogs(path), new NotificationService());
        await page.ActivateAsync();
        Assert.NotNull(page.LogFileName);
        Assert.NotEmpty(page.VisibleLines);
        // "Errors only" must keep only lines tagged [fail] and still show the signing failure;
        // widening the filter must keep it too.
        page.LevelFilter = "Errors only";
        Assert.Contains(page.VisibleLines, l => l.Contains("Signing failed for session"));
        Assert.All(page.VisibleLines, l => Assert.Contains("[fail]", l));
        page.LevelFilter = "Warnings and errors";
        Assert.Contains(page.VisibleLines, l => l.Contains("Signing failed for session"));

        // The self-test runs before the preview so that its output becomes one of the preview
        // sections.
        await page.RunSelfTestCommand.ExecuteAsync(null);
        await page.PreviewExportCommand.ExecuteAsync(null);
        Assert.Null(page.ErrorMessage);
        Assert.Contains(page.PreviewSections, s => s.FileName == "self-test.txt");
        var sections = page.PreviewSections.ToList();

        // Saving writes to the dialog's path and clears the preview, which HasPreview then
        // confirms.
        page.SaveExportCommand.Execute(null);
        try
        {
            Assert.False(page.HasPreview);
            using var zip = ZipFile.OpenRead(path);
            // The zip must hold exactly the previewed files plus a README; each entry is then read
            // in full to check that the registration key appears nowhere.
            Assert.Equal(sections.Select(s => s.FileName).Append("README.txt").Order(), zip.Entries.Select(e => e.Name).Order());
            foreach (var entry in zip.Entries)
            {
                using var reader = new StreamReader(entry.Open());
                Assert.DoesNotContain(agent.RegistrationKey, reader.ReadToEnd());
            }
        }
        finally
        {
            // The temporary zip is deleted whether or not the checks passed.
            File.Delete(path);
        }
    }

    [Fact]
    public async Task Settings_saves_registers_and_stores_a_pin()
    {
        var notifications = new NotificationService();
        // The null path means any save dialog this page opens returns no file.
        var page = new SettingsViewModel(agent.Client, new Dialogs(null), notifications);
        await page.ActivateAsync();
        Assert.Equal(agent.BackendUrl, page.BackendBaseUrl.TrimEnd('/'));

        page.CertificateExpiryWarningDays = 45;
        await page.SaveCommand.ExecuteAsync(null);
        Assert.Null(page.ValidationMessage ?? page.ErrorMessage);
        Assert.Contains(notifications.Toasts, t => t.Title == "Settings saved");
        // The agent applies saved settings at its next start; the file it names holds them now.
        using (var saved = JsonDocument.Parse(File.ReadAllText(page.Loaded!.SettingsFilePath)))
        {
            // Reads Agent.CertificateExpiryWarningDays straight from the settings file that the
            // page reports, confirming the 45 was written to disk.
            Assert.Equal(45, saved.RootElement.GetProperty("Agent").GetProperty("CertificateExpiryWarningDays").GetInt32());
        }

        // A fresh key for a second tenant; after registering, the page's registration list must
        // include that tenant.
        page.RegistrationKey = await agent.NewKeyAsync("globex");
        await page.RegisterCommand.ExecuteAsync(null);
        Assert.Null(page.ErrorMessage);
        Assert.Contains(page.Registrations, r => r.Tenant == "globex");

        var pin = new Secret("123456");
        page.PinTaxpayerId = AgentFixture.Taxpayer;
        await page.SetPinCommand.ExecuteAsync(pin);
        Assert.Null(page.ErrorMessage);
        Assert.True(pin.Cleared);
        Assert.Contains(AgentFixture.Taxpayer, page.PinTaxpayers);
        page.Deactivate();
    }

    [Fact]
    public async Task Shell_header_shows_the_running_agent_and_sections_navigate()
    {
        var navigation = new NavigationService();
        var notifications = new NotificationService();
        // Start is never called, so the update center reads no feed.
        var updates = UpdateCenter.ForApplication(typeof(ShellViewModel).Assembly, new UpdateHost { Confirm = _ => false });
        navigation.Add("dashboard", new DashboardViewModel(agent.Client, navigation, notifications, Options));
        var tenants = new TenantsViewModel(agent.Client, navigation);
        navigation.Add("tenants", tenants);
        // The shell finds pages through the navigation service by key, so the sections it offers
        // map to the pages added above.
        var shell = new ShellViewModel(navigation, agent.Client, new WindowsElevationService(), new UiPreferencesStore(), notifications, Options, updates);

        // One header refresh fills the agent and server indicators, the agent version and the
        // environment name.
        await shell.RefreshHeaderAsync(CancellationToken.None);

        Assert.Equal((IndicatorState.Ok, "Running"), (shell.AgentIndicator.State, shell.AgentIndicator.Value));
        Assert.Equal((IndicatorState.Ok, "Connected"), (shell.ServerIndicator.State, shell.ServerIndicator.Value));
        // The expected version comes from a direct status call to the same agent.
        Assert.Equal((await agent.Client.CallAsync<AgentStatusDto>(AgentOperations.StatusGet)).Value!.AgentVersion, shell.AgentVersion);
        Assert.Equal("Production", shell.EnvironmentName);
        // Setting SelectedSection navigates, so CurrentPage becomes the very tenants instance
        // registered under that key.
        shell.SelectedSection = shell.Sections.Single(s => s.Key == "tenants");
        Assert.Same(tenants, shell.CurrentPage);
        // The tenants page was made current by navigation and is deactivated here before the test
        // ends.
        tenants.Deactivate();
    }

    [Fact]
    public async Task About_shows_the_agents_version_and_architecture()
    {
        var page = new AboutViewModel(agent.Client, UpdateCenter.ForApplication(typeof(AboutViewModel).Assembly, new UpdateHost { Confirm = _ => false }), Options);

        await page.ActivateAsync();

        var status = (await agent.Client.CallAsync<AgentStatusDto>(AgentOperations.StatusGet)).Value!;
        // Both values must equal what the agent's own status call reports.
        Assert.Equal((status.AgentVersion, status.ProcessArchitecture), (page.AgentVersion, page.AgentArchitecture));
        page.Deactivate();
    }

    /// <summary>Stands in for the WPF message boxes and save dialog: says yes, and saves where the test says.</summary>
    private sealed class Dialogs(string? savePath) : IDialogService
    {
        /// <summary>
        /// Says yes to every prompt, so commands that ask for confirmation go ahead.
        /// </summary>
        public bool Confirm(string title, string message) => true;

        /// <summary>
        /// Ignores the suggested name and filter and returns the path given at construction.
        /// </summary>
        public string? SaveFile(string defaultName, string filter) => savePath;
    }

    /// <summary>Stands in for the PasswordBox the user types the PIN into.</summary>
    private sealed class Secret(string value) : ISecretInput
    {
        /// <summary>
        /// Starts false and turns true only when Clear runs, which lets the settings test check
        /// that the PIN input was wiped.
        /// </summary>
        public bool Cleared { get; private set; }

        public string Read() => value;

        public void Clear() => Cleared = true;
    }
}
