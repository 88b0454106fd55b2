using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalbeLor.DesktopUpdate;
using CalbeLor.EtaSigningAgent.Admin.Services;
using CalbeLor.EtaSigningAgent.Contracts;

namespace CalbeLor.EtaSigningAgent.Admin.ViewModels;

/// <summary>
/// The product-level status surface. Badges render the canonical state,
/// never the text.
/// </summary>
public sealed record StatusIndicator(
    string Title, IndicatorState State, string Value, string Detail, string Source);

/// <summary>
/// Shell of the console: window chrome, navigation, status header and
/// notification toasts around the active page.
/// </summary>
public sealed partial class ShellViewModel : ObservableObject
{
    readonly INavigationService _navigation;
    readonly IAgentControlClient _agent;
    readonly IElevationService _elevation;
    readonly IUiPreferencesStore _preferences;
    readonly ConsoleOptions _options;
    CancellationTokenSource? _lifetime;

    public ShellViewModel(INavigationService navigation, IAgentControlClient agent,
        IElevationService elevation, IUiPreferencesStore preferences,
        INotificationService notifications, ConsoleOptions options, UpdateCenter updates)
    {
        _navigation = navigation;
        _agent = agent;
        _elevation = elevation;
        _preferences = preferences;
        _options = options;
        Notifications = notifications;
        Updates = updates;

        // A site rollout surfaces as a toast as well as the banner, so an
        // operator working elsewhere still notices the console moved on.
        updates.UpdateAnnounced += (_, e) => notifications.Show(
            ToastKind.Info, "Update available", e.Message + " Install it from the banner or from About & Updates.");

        Sections = new ObservableCollection<NavigationItem>(navigation.Items);
        var theme = preferences.Current.Theme;
        // Any stored value other than "Light" or "Dark", including null, falls back to "System",
        // keeping the selection inside the Themes list.
        _selectedTheme = theme is "Light" or "Dark" ? preferences.Current.Theme : "System";
        // Navigation can start outside the shell, so the selected section follows it here;
        // OnSelectedSectionChanged then sees the key already current and does not navigate again.
        navigation.Navigated += (_, _) =>
        {
            OnPropertyChanged(nameof(CurrentPage));
            SelectedSection = Sections.FirstOrDefault(s => s.Key == navigation.CurrentKey);
            // The page is recorded in memory only; it is persisted when Stop or a theme change
            // calls Save.
            _preferences.Current.LastPage = navigation.CurrentKey;
        };
    }

    public INotificationService Notifications { get; }

    /// <summary>The console's own update checker + banner + installer.</summary>
    public UpdateCenter Updates { get; }
    public ObservableCollection<NavigationItem> Sections { get; }
    public PageViewModel? CurrentPage => _navigation.Current;

    [ObservableProperty]
    private NavigationItem? _selectedSection;

    [ObservableProperty]
    private string _selectedTheme;

    [ObservableProperty]
    private StatusIndicator _agentIndicator = new("Agent", IndicatorState.Unknown,
        "Connecting…", "Contacting the agent.", "Control pipe");

    [ObservableProperty]
    private StatusIndicator _serverIndicator = new("Server", IndicatorState.Unknown,
        "Unknown", "Waiting for the agent.", "Agent");

    [ObservableProperty]
    private string _agentVersion = "–";

    [ObservableProperty]
    private string _environmentName = "–";

    [ObservableProperty]
    private string? _serverTrustWarning;
    public string ConsoleVersion { get; } = typeof(ShellViewModel).Assembly.GetName().Version is { } version
        ? $"{version.Major}.{version.Minor}.{version.Build}" : "unknown";
    public string Identity => _elevation.UserName;
    public bool IsElevated => _elevation.IsElevated;
    public string IdentityDetail => _elevation.IsElevated ? "Administrator (elevated)" : "Standard rights: admin actions need elevation";
    public IReadOnlyList<string> Themes { get; } = ["System", "Light", "Dark"];

    partial void OnSelectedSectionChanged(NavigationItem? value)
    {
        // Guards against re-entry: setting SelectedSection from the Navigated handler must not
        // trigger a second Navigate to the same page.
        if (value is not null && value.Key != _navigation.CurrentKey)
        {
            _navigation.Navigate(value.Key);
        }
    }

    partial void OnSelectedThemeChanged(string value)
    {
        _preferences.Current.Theme = value;
        _preferences.Save();
        ApplyTheme(value);
    }

    /// <summary>
    /// Applies the operator's theme choice to the whole application, so every
    /// dialog and message box follows it and not just the main window.
    /// </summary>
    public static void ApplyTheme(string theme)
    {
        // No application object exists in tests or before startup, so the theme is simply not
        // applied there.
        if (Application.Current is not { } app)
        {
            return;
        }

        app.ThemeMode = theme switch
        {
            "Light" => System.Windows.ThemeMode.Light,
            "Dark" => System.Windows.ThemeMode.Dark,
            _ => System.Windows.ThemeMode.System
        };
    }

    /// <summary>Navigates to the remembered page and starts the refresh loop.</summary>
    public void Start(string? initialPage)
    {
        // An explicit start page wins over the remembered one, with "dashboard" as the last
        // fallback.
        _navigation.Navigate(initialPage ?? _preferences.Current.LastPage ?? "dashboard");
        // The token source must exist before the loop starts so Stop can cancel it; before Start,
        // Stop finds null and cancels nothing.
        _lifetime = new CancellationTokenSource();
        _ = RefreshLoopAsync(_lifetime.Token);

        // After the first paint, never on the UI thread: the feed fetch can
        // wait out a network timeout and must not delay the window.
        Updates.Start();
    }

    public void Stop()
    {
        // Cancel comes first so the refresh loop stops calling the agent before the rest of the
        // shell is torn down.
        _lifetime?.Cancel();
        Updates.Dispose();
        _navigation.Current?.Deactivate();
        _preferences.Save();
    }

    [RelayCommand] void Navigate(string key) => _navigation.Navigate(key);

    [RelayCommand]
    void RestartAsAdministrator()
    {
        if (_elevation.RestartElevated(_navigation.CurrentKey))
        {
            // Shutdown happens only when the elevated copy was launched; otherwise the current
            // process keeps running and a warning is shown.
            Application.Current?.Shutdown();
            return;
        }

        Notifications.Show(ToastKind.Warning, "Not elevated", "The console keeps running with standard rights.");
    }

    async Task RefreshLoopAsync(CancellationToken ct)
    {
        // The interval is clamped to 3–300 seconds, so a setting of 0 or a negative value still
        // polls every 3 seconds and a huge one at most every 5 minutes.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(Math.Clamp(_options.RefreshSeconds, 3, 300)));
        // A do-while refreshes the header once right away, before the first tick, so the badges
        // leave their "Connecting…" state without waiting a full interval.
        do
        {
            await RefreshHeaderAsync(ct);
        }
        while (await WaitAsync(timer, ct));
    }

    static async Task<bool> WaitAsync(PeriodicTimer timer, CancellationToken ct)
    {
        // Cancellation from Stop turns into a plain false, so the loop ends quietly instead of
        // faulting the discarded task.
        try { return await timer.WaitForNextTickAsync(ct); }
        catch (OperationCanceledException) { return false; }
    }

    internal async Task RefreshHeaderAsync(CancellationToken ct)
    {
        var status = await _agent.CallAsync<AgentStatusDto>("status.get", null, ct);
        // Stop may have cancelled while the call was in flight; skipping the assignments avoids
        // writing badges after shutdown began.
        if (ct.IsCancellationRequested)
        {
            return;
        }

        AgentIndicator = DashboardStatus.Agent(status);
        ServerIndicator = status.Value is { } snapshot
            ? DashboardStatus.Server(snapshot, DateTimeOffset.UtcNow)
            : new StatusIndicator("Server", IndicatorState.Unknown, "Unknown", "Needs a running agent.", "Agent");

        AgentVersion = status.Value?.AgentVersion ?? "–";

        // Say out loud when the trust disagrees with the promise the console
        // makes: never silent, and development showing up by accident is the
        // interesting diagnostic to be able to see.
        ServerTrustWarning = _agent.LastServerTrust == AgentServerTrust.NameOnly
            ? "Development layout: the agent is not the copy installed beside this console."
            : null;

        // Rule review and saving already surface their own endpoint badge;
        // the header carries it once per session instead.
        if (status.Ok && EnvironmentName == "–")
        {
            var settings = await _agent.CallAsync<AgentSettingsDto>("settings.get", null, ct);
            if (settings.Value is { } current)
            {
                // Only a returned value changes the name; an error leaves the placeholder and the
                // next tick asks again.
                EnvironmentName = current.IsDevelopment ? "Development" : "Production";
            }
        }
    }
}
