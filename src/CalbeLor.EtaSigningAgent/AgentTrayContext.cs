/*
 * Runs the agent's notification-area icon on the UI thread and owns the generic host it receives,
 * resolving that host's services on demand for registration, PIN storage and certificate listing.
 * The constructor builds the context menu, shows a startup balloon, then creates an UpdateCenter,
 * subscribes to its events and starts it. Menu actions open AgentDialogs prompts, call the host's
 * services and report results or errors in message boxes. Restart and Exit both stop and dispose
 * the host before ending the message loop.
 */
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using CalbeLor.DesktopUpdate;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace CalbeLor.EtaSigningAgent;

/// <summary>
/// The tray icon and the user-session host of the agent.
/// </summary>
internal sealed class AgentTrayContext : ApplicationContext
{
    private readonly IHost _host;
    private readonly string _logDirectory;
    private readonly int _bridgePort;
    private readonly NotifyIcon _icon;
    private readonly UpdateCenter _updates;
    private readonly ToolStripMenuItem _updateItem;
    private readonly ToolStripMenuItem _notifyItem;
    /// <summary>
    /// True only while an update-announcement balloon is up, so clicking the startup balloon does
    /// not start an install. It is cleared when any balloon closes and when the update action
    /// begins.
    /// </summary>
    private bool _updateBalloonShowing;

    private const string UpdateTitle = "CalbeLor Signing Agent — update";
    private const string StoreAccessDenied =
        "Windows refused access to the agent's protected settings, which another user or the agent "
        + "service created. Right-click the CalbeLor Signing Agent, choose Run as administrator, and "
        + "try again.";

    public AgentTrayContext(IHost host, string logDirectory, int bridgePort)
    {
        _host = host;
        _logDirectory = logDirectory;
        _bridgePort = bridgePort;

        var menu = new ContextMenuStrip();
        menu.Items.Add(new ToolStripMenuItem("CalbeLor ETA Signing Agent") { Enabled = false });
        menu.Items.Add(new ToolStripMenuItem($"Local bridge: http://localhost:{bridgePort}") { Enabled = false });
        var registrations = new ToolStripMenuItem { Enabled = false };
        menu.Items.Add(registrations);
        // The registration line is recomputed every time the menu opens, so it follows changes
        // made elsewhere without a restart.
        menu.Opening += (_, _) => registrations.Text = DescribeRegistrations();
        menu.Items.Add(new ToolStripSeparator());
        var openConsole = new ToolStripMenuItem("Open console", null, (_, _) => OpenConsole());
        openConsole.Font = new Font(openConsole.Font, FontStyle.Bold);
        menu.Items.Add(openConsole);
        menu.Items.Add("Register device…", null, (_, _) => RegisterDevice());
        menu.Items.Add("Set token PIN…", null, (_, _) => SetTokenPin());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Open log folder", null, (_, _) => OpenFolder(_logDirectory));
        menu.Items.Add("Open settings folder", null, (_, _) => OpenFolder(AppContext.BaseDirectory));
        menu.Items.Add(new ToolStripSeparator());
        _updateItem = new ToolStripMenuItem("Check for updates…", null, (_, _) => CheckOrInstallUpdate());
        // This handler reads _updates, which is assigned further down the constructor. That is
        // fine because it only runs on a click, after construction has finished.
        _notifyItem = new ToolStripMenuItem("Notify me about new versions", null, (_, _) =>
            _updates.NotifyWhenAvailable = !_updates.NotifyWhenAvailable)
        {
            ToolTipText = "When ticked, the agent checks for a new version by itself and tells you when one is published.",
        };
        menu.Items.Add(_updateItem);
        menu.Items.Add(_notifyItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Restart", null, (_, _) => Restart());
        menu.Items.Add("Exit", null, (_, _) => ExitAgent());

        _icon = new NotifyIcon
        {
            Icon = LoadTrayIcon(),
            Text = "CalbeLor ETA Signing Agent",
            Visible = true,
            ContextMenuStrip = menu,
        };
        _icon.DoubleClick += (_, _) => OpenConsole();
        _icon.BalloonTipClicked += (_, _) =>
        {
            if (_updateBalloonShowing)
            {
                CheckOrInstallUpdate();
            }
        };
        _icon.BalloonTipClosed += (_, _) => _updateBalloonShowing = false;
        _icon.ShowBalloonTip(3000, "CalbeLor Signing Agent",
            $"Running in the background. Local signer bridge on port {bridgePort}.", ToolTipIcon.Info);

        // Created after _icon because the UpdateAnnounced handler below shows its balloon through
        // the icon. Confirm turns a Yes answer into true.
        _updates = UpdateCenter.ForApplication(typeof(AgentTrayContext).Assembly, new UpdateHost
        {
            Confirm = question => MessageBox.Show(question, UpdateTitle,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes,
            // On Windows the running binaries are locked, so the installer cannot replace them
            // while the agent runs.
            InstallNote = "Signing is unavailable while the installer replaces the signing service. "
                + "The agent starts again when the installer finishes.",
        });
        _updates.PropertyChanged += (_, _) => RefreshUpdateMenu();
        _updates.UpdateAnnounced += (_, announced) =>
        {
            _updateBalloonShowing = true;
            _icon.ShowBalloonTip(10000, "Update available",
                announced.Message + " Click here, or right-click the agent icon, to install it.",
                ToolTipIcon.Info);
        };
        // Brings the menu in line with the initial update state before Start can raise any events.
        RefreshUpdateMenu();
        _updates.Start();
    }

    /// <summary>
    /// Priority: while a download runs, the item shows the status text. Otherwise an available
    /// update shows "Install" when it can be downloaded directly and "Get" when not, for example
    /// "Install update 2.1…". Failing both, it reads "Check for updates…". The item is disabled
    /// while busy.
    /// </summary>
    private void RefreshUpdateMenu()
    {
        _notifyItem.Checked = _updates.NotifyWhenAvailable;
        _updateItem.Enabled = !_updates.IsBusy;
        _updateItem.Text = _updates is { IsDownloading: true }
            ? _updates.StatusText
            : _updates is { IsUpdateAvailable: true }
                ? (_updates.CanDownloadDirectly
                    ? "Install update " + _updates.LatestVersion + "…"
                    : "Get update " + _updates.LatestVersion + "…")
                : "Check for updates…";
    }

    /// <summary>
    /// Because this is async void and nothing awaits it, every failure must be caught here. When no
    /// update is known yet it checks first and installs only if the check finds one; otherwise it
    /// shows the status and stops.
    /// </summary>
    private async void CheckOrInstallUpdate()
    {
        _updateBalloonShowing = false;
        try
        {
            if (!_updates.IsUpdateAvailable)
            {
                await _updates.CheckAsync();

                if (!_updates.IsUpdateAvailable)
                {
                    MessageBox.Show(_updates.StatusText, UpdateTitle, MessageBoxButtons.OK,
                        _updates.LastError == null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                    return;
                }
            }

            await _updates.InstallAsync();

            // An install failure can come back through LastError without an exception, so it is
            // reported here as well as in the catch below.
            var outcome = _updates.LastError;
            if (outcome != null)
            {
                MessageBox.Show(outcome, UpdateTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, UpdateTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// A missing resource (null stream) or unreadable icon data (ArgumentException) falls back to
    /// the stock shield. Other exceptions are not caught here.
    /// </summary>
    private static Icon LoadTrayIcon()
    {
        try
        {
            using var stream = typeof(AgentTrayContext).Assembly
                .GetManifestResourceStream("CalbeLor.EtaSigningAgent.welvidor-app.ico");
            if (stream != null)
            {
                return new Icon(stream, SystemInformation.SmallIconSize);
            }
        }
        catch (ArgumentException)
        {
            // The icon is cosmetic; the stock shield remains.
        }

        return SystemIcons.Shield;
    }

    /// <summary>
    /// What is registered is shown outside the token dialog, because "the signing agent will not
    /// register" is unanswerable when the operator cannot see whether a registration exists at all.
    /// </summary>
    private string DescribeRegistrations()
    {
        var store = _host.Services.GetRequiredService<SecureAgentStore>();
        store.Invalidate();
        var registrations = store.Registrations;
        // Tenants are deduplicated without regard to case, so several registrations for one
        // tenant, even in different casings, show as a single name.
        var tenants = registrations.Select(r => r.Tenant).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return tenants.Count == 0
            ? "Not registered as a signing device"
            : "Signing device for: " + string.Join(", ", tenants);
    }

    /// <summary>
    /// A null key means the dialog was cancelled. An access-denied error from the store gets the
    /// fixed guidance text, and any other failure shows its own message.
    /// </summary>
    private async void RegisterDevice()
    {
        var key = AgentDialogs.AskRegistrationKey();
        if (key is null)
        {
            return;
        }

        try
        {
            var registrar = _host.Services.GetRequiredService<DeviceRegistrar>();
            var message = await registrar.RegisterAsync(key, CancellationToken.None);
            MessageBox.Show(message, "CalbeLor Signing Agent", MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (UnauthorizedAccessException)
        {
            MessageBox.Show(StoreAccessDenied, "CalbeLor Signing Agent",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "CalbeLor Signing Agent — registration failed",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private async void SetTokenPin()
    {
        var signer = _host.Services.GetRequiredService<CadesBesSigner>();
        IReadOnlyList<string> detected;
        try
        {
            // Certificates are listed on a thread-pool thread so token enumeration does not freeze
            // the tray. Certificates without a taxpayer id are dropped, and the ids that remain
            // are deduplicated and sorted.
            detected = (await Task.Run(signer.ListCertificates))
                .Select(c => c.TaxpayerId)
                .OfType<string>()
                .Distinct()
                .Order()
                .ToList();
        }
        catch (Exception)
        {
            // Any listing failure still opens the dialog with an empty list, so the operator can
            // type the number by hand.
            detected = [];
        }

        var details = AgentDialogs.AskTokenPin(detected);
        if (details is null)
        {
            return;
        }

        (var taxpayer, var pin) = details.Value;
        try
        {
            // A null taxpayer stores the PIN that the confirmation text calls the default token
            // PIN.
            _host.Services.GetRequiredService<SecureAgentStore>().SetPin(taxpayer, pin);
            MessageBox.Show(taxpayer is null
                    ? "The default token PIN is saved on this computer."
                    : $"The token PIN for {taxpayer} is saved on this computer.",
                "CalbeLor Signing Agent", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (UnauthorizedAccessException)
        {
            MessageBox.Show(StoreAccessDenied, "CalbeLor Signing Agent",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (ArgumentException ex)
        {
            // The store refuses a tax number without digits; the operator reads why.
            MessageBox.Show(ex.Message, "CalbeLor Signing Agent",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void OpenConsole()
    {
        // The console executable is expected in the agent's own base directory. If it is missing,
        // the operator gets a note instead of a launch error.
        var consolePath = Path.Combine(AppContext.BaseDirectory, "CalbeLor.EtaSigningAgent.Admin.exe");
        if (!File.Exists(consolePath))
        {
            MessageBox.Show("The admin console is not installed beside the agent. Reinstall the "
                + "CalbeLor Signing Agent to add it.", "CalbeLor Signing Agent",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(consolePath)
            {
                UseShellExecute = true,
                WorkingDirectory = AppContext.BaseDirectory,
            });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            MessageBox.Show(ex.Message, "CalbeLor Signing Agent",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private static void OpenFolder(string path)
    {
        try
        {
            // The path is quoted so that a folder containing spaces reaches explorer as a single
            // argument.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
        }
        catch
        {
            // The tray must stay responsive; a missing folder is not worth an error surface here.
        }
    }

    private void Restart()
    {
        // The path is captured first. StopHost blocks until the host is stopped and disposed, so
        // the new instance is launched only after this one's host is down.
        var executable = Application.ExecutablePath;
        StopHost();
        if (!string.IsNullOrEmpty(executable))
        {
            try
            {
                Process.Start(new ProcessStartInfo(executable) { UseShellExecute = true });
            }
            catch
            {
                // Exiting is still the correct outcome if the restart cannot be launched.
            }
        }

        // The icon is hidden before the loop ends so that no stale icon is left in the
        // notification area.
        _icon.Visible = false;
        Application.ExitThread();
    }

    private void ExitAgent()
    {
        StopHost();
        _icon.Visible = false;
        Application.ExitThread();
    }

    private void StopHost()
    {
        try
        {
            // Blocks the UI thread for at most five seconds while hosted services stop. The host
            // is disposed afterwards even if stopping threw.
            _host.StopAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
        }
        catch
        {
            // Shutdown must always reach the exit call, whatever the hosted services are doing.
        }

        _host.Dispose();
    }

    /// <summary>
    /// Only the update centre and the icon are released here; the host is stopped and disposed by
    /// StopHost on Restart and Exit.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _updates.Dispose();
            _icon.Dispose();
        }

        base.Dispose(disposing);
    }
}
