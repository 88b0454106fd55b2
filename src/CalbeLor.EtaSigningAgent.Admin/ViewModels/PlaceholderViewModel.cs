/*
 * Carries fixed text for a page with no behaviour: four constructor strings, exposed unchanged as
 * read-only properties.
 */
namespace CalbeLor.EtaSigningAgent.Admin.ViewModels;

/// <summary>
/// One unmistakably inert roadmap page.
/// </summary>
public sealed class PlaceholderViewModel : PageViewModel
{
    public PlaceholderViewModel(string title, string phase, string description, string today)
    {
        Title = title;
        Phase = phase;
        Description = description;
        Today = today;
    }

    /// <summary>
    /// Getter-only override, so the title set in the constructor never changes.
    /// </summary>
    public override string Title { get; }
    public string Phase { get; }
    public string Description { get; }
    public string Today { get; }
}
