/*
 * Shows and edits the agent's settings, device registrations and token PINs, and sends each change
 * to the agent through named calls on IAgentControlClient. LoadAsync fetches the settings into
 * editable working copies and then the registration list. SaveAsync checks values locally before
 * anything is sent. Register, remove, set-PIN and clear-PIN reload after a successful call. The
 * commands wrap their calls in RunAsync with a token from Link, and treat a result's Value as
 * present only after Accept returns true.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalbeLor.EtaSigningAgent.Admin.Services;
using CalbeLor.EtaSigningAgent.Contracts;

namespace CalbeLor.EtaSigningAgent.Admin.ViewModels;

/// <summary>
/// Agent configuration and device registration; this page is a client of the agent.
/// </summary>
public sealed partial class SettingsViewModel : PageViewModel
{
    private readonly IAgentControlClient _agent;
    private readonly IDialogService _dialogs;
    private readonly INotificationService _notifications;

    public SettingsViewModel(IAgentControlClient agent, IDialogService dialogs, INotificationService notifications)
    {
        _agent = agent;
        _dialogs = dialogs;
        _notifications = notifications;
        // A fixed list of choices for FileLogLevel; LoadAsync copies the agent's value without
        // checking it against this list.
        LogLevels = ["Trace", "Debug", "Information", "Warning", "Error"];
    }

    public override string Title => "Agent & Connection Settings";
    public override string Subtitle =>
        "Changes go to the agent, which validates and stores them. Secrets are kept only in the agent's encrypted store.";

    /// <summary>
    /// LoadAsync refills this with the agent's registrations; the rotate and remove commands take
    /// one of its items.
    /// </summary>
    public ObservableCollection<RegistrationDto> Registrations { get; } = [];
    /// <summary>
    /// Each entry is a taxpayer name from the agent's settings that can be passed to ClearPinAsync,
    /// where the entry "default" is sent as a null taxpayer.
    /// </summary>
    public ObservableCollection<string> PinTaxpayers { get; } = [];
    public IReadOnlyList<string> LogLevels { get; }

    // ---- editable settings (the agent stays the authority; these are working copies) --------

    [ObservableProperty]
    private string _backendBaseUrl = string.Empty;

    [ObservableProperty]
    private int _pollIntervalSeconds = 15;

    [ObservableProperty]
    private int _maxBatchSize = 20;

    [ObservableProperty]
    private string _pkcs11ModulePath = string.Empty;

    [ObservableProperty]
    private string _fileLogLevel = "Information";

    [ObservableProperty]
    private int _certificateExpiryWarningDays = 30;

    /// <summary>One trusted issuer per line.</summary>
    [ObservableProperty]
    private string _trustedIssuersText = string.Empty;

    [ObservableProperty]
    private string _registrationKey = string.Empty;

    [ObservableProperty]
    private string _pinTaxpayerId = string.Empty;

    /// <summary>The settings last loaded from the agent.</summary>
    [ObservableProperty]
    private AgentSettingsDto? _loaded;

    /// <summary>
    /// Set by the save, register and set-PIN commands; null means the last local check passed.
    /// </summary>
    [ObservableProperty]
    private string? _validationMessage;

    /// <summary>
    /// Activation calls LoadAsync directly, while the refresh command goes through RunAsync with a
    /// linked token.
    /// </summary>
    protected override Task OnActivatedAsync(CancellationToken ct) => LoadAsync(ct);

    [RelayCommand]
    private async Task RefreshAsync(CancellationToken ct)
    {
        using var linked = Link(ct);
        await RunAsync(LoadAsync, linked.Token).ConfigureAwait(true);
    }

    internal async Task LoadAsync(CancellationToken ct)
    {
        var settings = await _agent.CallAsync<AgentSettingsDto>("settings.get", null, ct)
            .ConfigureAwait(true);
        // Checked after the await so a cancelled load assigns nothing, even when the call itself
        // finished.
        ct.ThrowIfCancellationRequested();
        // When Accept rejects the result, every working copy keeps its current value.
        if (!Accept(settings))
            return;

        var value = settings.Value!;
        Loaded = value;
        BackendBaseUrl = value.BackendBaseUrl ?? string.Empty;
        PollIntervalSeconds = value.PollIntervalSeconds;
        MaxBatchSize = value.MaxBatchSize;
        Pkcs11ModulePath = value.Pkcs11ModulePath ?? string.Empty;
        FileLogLevel = value.FileLogLevel;
        CertificateExpiryWarningDays = value.CertificateExpiryWarningDays;
        // Issuers are joined one per line, the format SaveAsync splits back into a list.
        TrustedIssuersText = string.Join(Environment.NewLine, value.TrustedIssuers);
        DashboardViewModel.Replace(PinTaxpayers, value.PinTaxpayers);

        var registrations = await _agent.CallAsync<List<RegistrationDto>>("registrations.list", null, ct)
            .ConfigureAwait(true);
        // A missing list leaves the previous registrations shown, although the settings above have
        // already been replaced.
        if (registrations.Value is { } list)
            DashboardViewModel.Replace(Registrations, list);
    }

    /// <summary>Returns a problem description or null.</summary>
    internal string? ValidateLocally()
    {
        // An empty or blank URL skips both URL checks.
        if (!string.IsNullOrWhiteSpace(BackendBaseUrl))
        {
            // The trimmed text must be an absolute URI with an http or https scheme; anything else
            // returns the first message.
            if (!Uri.TryCreate(BackendBaseUrl.Trim(), UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            {
                return "The backend URL must be an absolute https:// address.";
            }

            // Plain http passes only for a loopback host, or when the loaded settings report
            // Development; an http address to a remote host with no settings loaded is rejected.
            if (uri.Scheme == Uri.UriSchemeHttp && !uri.IsLoopback && Loaded?.IsDevelopment != true)
                return "The backend URL must use HTTPS outside Development.";
        }

        // Checks run in order and only the first failure is returned: for example, a poll interval
        // of 4 with a batch size of 0 reports only the interval.
        if (PollIntervalSeconds is < 5 or > 3600)
            return "The poll interval must be between 5 and 3600 seconds.";
        if (MaxBatchSize is < 1 or > 200)
            return "The batch size must be between 1 and 200.";
        if (CertificateExpiryWarningDays is < 1 or > 365)
            return "The expiry warning must be between 1 and 365 days.";

        return null;
    }

    [RelayCommand]
    private async Task SaveAsync(CancellationToken ct)
    {
        // A failed local check stops the save before any call to the agent.
        ValidationMessage = ValidateLocally();
        if (ValidationMessage is not null)
            return;

        using var linked = Link(ct);
        await RunAsync(async c =>
        {
            var update = new AgentSettingsUpdate(
                BackendBaseUrl.Trim(),
                PollIntervalSeconds,
                MaxBatchSize,
                Pkcs11ModulePath.Trim(),
                FileLogLevel,
                CertificateExpiryWarningDays,
                TrustedIssuersText.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

            var result = await _agent.CallAsync<OperationResultDto>("settings.update", update, c)
                .ConfigureAwait(true);
            // Success only shows a toast; the fields are not reloaded, so they keep what the user
            // typed.
            if (Accept(result))
                _notifications.Show(ToastKind.Success, "Settings saved", result.Value!.Message);
        }, linked.Token).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task RegisterAsync(CancellationToken ct)
    {
        var key = RegistrationKey.Trim();
        // The prefix is compared ordinally and is case-sensitive, after the key has been trimmed.
        if (!key.StartsWith("EGK1.", StringComparison.Ordinal))
        {
            ValidationMessage = "Paste the whole registration key from the Signing devices page; it starts with EGK1.";
            return;
        }

        ValidationMessage = null;
        using var linked = Link(ct);
        await RunAsync(async c =>
        {
            var result = await _agent.CallAsync<OperationResultDto>(
                    "device.register", new RegisterDeviceRequest(key), c)
                .ConfigureAwait(true);
            // Cleared once the agent replies, whether or not the result is accepted, but not when
            // the call throws.
            RegistrationKey = string.Empty;
            if (Accept(result))
            {
                _notifications.Show(ToastKind.Success, "Registered", result.Value!.Message);
                // Reloads so the new registration appears in Registrations.
                await LoadAsync(c).ConfigureAwait(true);
            }
        }, linked.Token).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task RotateAsync(RegistrationDto? registration, CancellationToken ct)
    {
        // A null item or a declined confirmation ends the command without calling the agent.
        if (registration is null
            || !_dialogs.Confirm("Rotate device secret",
                $"Replace the device secret for {registration.Tenant}? The old secret stops working immediately."))
        {
            return;
        }

        using var linked = Link(ct);
        await RunAsync(async c =>
        {
            var result = await _agent.CallAsync<OperationResultDto>(
                    "device.rotateSecret", new TenantRequest(registration.Tenant), c)
                .ConfigureAwait(true);
            // No reload follows a rotation, so Registrations is left as it is.
            if (Accept(result))
                _notifications.Show(ToastKind.Success, "Secret rotated", result.Value!.Message);
        }, linked.Token).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task RemoveAsync(RegistrationDto? registration, CancellationToken ct)
    {
        // A null item or a declined confirmation ends the command with no call made.
        if (registration is null
            || !_dialogs.Confirm("Remove local registration",
                $"Stop signing for {registration.Tenant} on this computer?\n\n" +
                "This removes the credential from this computer only. The device stays registered on the server " +
                "until you revoke it on the Signing devices page."))
        {
            return;
        }

        using var linked = Link(ct);
        await RunAsync(async c =>
        {
            var result = await _agent.CallAsync<OperationResultDto>(
                    "device.removeLocal", new TenantRequest(registration.Tenant), c)
                .ConfigureAwait(true);
            if (Accept(result))
            {
                _notifications.Show(ToastKind.Info, "Registration removed", result.Value!.Message);
                // Reloads so the removed registration disappears from the list.
                await LoadAsync(c).ConfigureAwait(true);
            }
        }, linked.Token).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task SetPinAsync(ISecretInput? input, CancellationToken ct)
    {
        if (input is null)
            return;

        // The input is read and cleared straight away, so it is emptied even when the PIN turns
        // out to be empty.
        var pin = input.Read();
        input.Clear();
        if (string.IsNullOrEmpty(pin))
        {
            ValidationMessage = "Type the token PIN first.";
            return;
        }

        ValidationMessage = null;
        using var linked = Link(ct);
        await RunAsync(async c =>
        {
            // A blank taxpayer id is sent as null.
            var taxpayer = string.IsNullOrWhiteSpace(PinTaxpayerId) ? null : PinTaxpayerId.Trim();

            var result = await _agent.CallAsync<OperationResultDto>(
                    "pin.set", new SetPinRequest(taxpayer, pin), c)
                .ConfigureAwait(true);
            // Drops this method's reference to the PIN as soon as the call returns, before the
            // result is checked.
            pin = null!;

            if (Accept(result))
            {
                _notifications.Show(ToastKind.Success, "PIN saved", result.Value!.Message);
                // The taxpayer field is cleared only on success, so a failed attempt keeps it for
                // a retry.
                PinTaxpayerId = string.Empty;
                await LoadAsync(c).ConfigureAwait(true);
            }
        }, linked.Token).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task ClearPinAsync(string? taxpayer, CancellationToken ct)
    {
        // A null taxpayer or a declined confirmation returns without calling the agent.
        if (taxpayer is null || !_dialogs.Confirm("Remove PIN",
                $"Remove the stored PIN for {taxpayer}? Signing for it stops until a PIN is set again."))
        {
            return;
        }

        using var linked = Link(ct);
        await RunAsync(async c =>
        {
            var result = await _agent.CallAsync<OperationResultDto>(
                    "pin.clear", new ClearPinRequest(taxpayer == "default" ? null : taxpayer), c)
                .ConfigureAwait(true);
            if (Accept(result))
            {
                _notifications.Show(ToastKind.Info, "PIN removed", result.Value!.Message);
                await LoadAsync(c).ConfigureAwait(true);
            }
        }, linked.Token).ConfigureAwait(true);
    }
}
