using CalbeLor.EtaSigningAgent.Admin.ViewModels;

namespace CalbeLor.EtaSigningAgent.Admin.Services;

/// <summary>One entry of the navigation list.</summary>
public sealed record NavigationItem(string Key, string Title);

/// <summary>Which page is on screen; pages and the shell both navigate through it.</summary>
public interface INavigationService
{
    IReadOnlyList<NavigationItem> Items { get; }
    string? CurrentKey { get; }
    PageViewModel? Current { get; }
    event EventHandler? Navigated;
    void Navigate(string? key);
}

/// <summary>
/// Holds the pages by key. Pages are added after construction because some of them navigate
/// themselves and so need this service first.
/// </summary>
public sealed class NavigationService : INavigationService
{
    private readonly Dictionary<string, PageViewModel> _pages = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<NavigationItem> _items = [];

    public IReadOnlyList<NavigationItem> Items => _items;
    public string? CurrentKey { get; private set; }
    public PageViewModel? Current { get; private set; }
    public event EventHandler? Navigated;

    public void Add(string key, PageViewModel page)
    {
        _pages.Add(key, page);
        _items.Add(new NavigationItem(key, page.Title));
    }

    /// <summary>An unknown or missing key (a stale remembered page, a bad start argument) opens the first page.</summary>
    public void Navigate(string? key)
    {
        var item = _items.FirstOrDefault(i => string.Equals(i.Key, key, StringComparison.OrdinalIgnoreCase)) ?? _items[0];
        // The old page stops its loops and in-flight calls before the new one starts its own.
        Current?.Deactivate();
        CurrentKey = item.Key;
        Current = _pages[item.Key];
        _ = Current.ActivateAsync();
        Navigated?.Invoke(this, EventArgs.Empty);
    }
}
