/*
 * Builds one of each console service, registers every page view model with the navigation service
 * under a fixed key, and hands them all to the shell. The update centre is created first because
 * both the options and the About page need it. Startup then applies the saved theme, shows the
 * window bound to the shell and starts the shell. On exit the shell is stopped before WPF finishes
 * shutting down.
 */
using System.Windows;
using CalbeLor.DesktopUpdate;
using CalbeLor.EtaSigningAgent.Admin.Services;
using CalbeLor.EtaSigningAgent.Admin.ViewModels;

namespace CalbeLor.EtaSigningAgent.Admin;

/// <summary>
/// The console's start: builds the services and every page, shows the main window on the page
/// named by the first argument ("Restart as administrator" passes one), and stops the
/// shell on exit.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Both web URLs go into the ConsoleOptions passed to the shell and several pages, next to the
    /// update catalog URL.
    /// </summary>
    private const string WebSecurityAlertsUrl = "https://app.calbelor.example/settings/eta-signing-devices";
    private const string WebConfigurationUrl = "https://app.calbelor.example/settings";

    private ShellViewModel? _shell;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Only logs: args.Handled is left false, so WPF still treats the exception as unhandled
        // and ends the application after it is written.
        DispatcherUnhandledException += (_, args) => ConsoleLog.Write("Error", "Unhandled exception in the console.", args.Exception);

        // Confirm is true only when the user clicks Yes; closing the box or clicking No declines.
        var updates = UpdateCenter.ForApplication(typeof(App).Assembly, new UpdateHost
        {
            Confirm = question => MessageBox.Show(question, "CalbeLor ETA Signing Agent", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes,
            InstallNote = "The installer closes this console and restarts the signing agent; signing pauses until it finishes.",
        });
        // One options object is shared by the shell and the pages, so they all use the same links.
        var options = new ConsoleOptions(10, WebSecurityAlertsUrl, updates.CatalogUrl, WebConfigurationUrl);
        var agent = new AgentControlClient();
        var navigation = new NavigationService();
        var notifications = new NotificationService();
        var dialogs = new DialogService();
        var preferences = new UiPreferencesStore();

        // Every page shares the same agent client, navigation and notification instances; the keys
        // given here are the page names the shell can be started on.
        navigation.Add("dashboard", new DashboardViewModel(agent, navigation, notifications, options));
        navigation.Add("tenants", new TenantsViewModel(agent, navigation));
        navigation.Add("companies", new CompaniesViewModel(agent, options));
        navigation.Add("branches", new BranchesViewModel(agent, options));
        navigation.Add("assignments", new AssignmentsViewModel(agent, options));
        navigation.Add("autosigning", new AutoSigningViewModel(agent, options));
        navigation.Add("tokens", new TokensViewModel(agent, notifications));
        navigation.Add("certificates", new CertificatesViewModel(agent, notifications));
        navigation.Add("jobs", new JobsViewModel(agent, options));
        navigation.Add("security", new SecurityViewModel(agent, options));
        navigation.Add("diagnostics", new DiagnosticsViewModel(agent, dialogs, notifications));
        navigation.Add("settings", new SettingsViewModel(agent, dialogs, notifications));
        navigation.Add("about", new AboutViewModel(agent, updates, options));

        _shell = new ShellViewModel(navigation, agent, new WindowsElevationService(), preferences, notifications, options, updates);
        // The theme is applied before the window exists and is shown, so the window is created
        // with the stored theme already in place.
        ShellViewModel.ApplyTheme(preferences.Current.Theme);
        MainWindow = new MainWindow { DataContext = _shell };
        MainWindow.Show();
        // Start runs after Show; with no command-line arguments FirstOrDefault passes null.
        _shell.Start(e.Args.FirstOrDefault());
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // _shell is null when OnStartup failed before creating it, so exit must still work without
        // it.
        _shell?.Stop();
        base.OnExit(e);
    }
}
