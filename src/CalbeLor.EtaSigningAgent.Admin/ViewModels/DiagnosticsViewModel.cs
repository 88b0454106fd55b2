/*
 * Backs the diagnostics page. It pulls the agent's log tail over the control client, keeps it
 * whole, and shows a copy filtered by level and text. It runs the agent self-test and keeps the
 * report. Export is split into two steps. PreviewExport builds a bundle from the agent's sections
 * plus the kept self-test report and the newest console log, both redacted. SaveExport then writes
 * that bundle to a zip through WriteZip and clears it, while DiscardExport clears it without
 * writing. Each command runs through RunAsync with a token from Link.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalbeLor.EtaSigningAgent.Admin.Services;
using CalbeLor.EtaSigningAgent.Contracts;

namespace CalbeLor.EtaSigningAgent.Admin.ViewModels;

/// <summary>
/// Logs, self-test and diagnostics: the agent's log with a level filter and text search,
/// and a redacted diagnostic bundle. The bundle is assembled, shown to the user section by section, and only then saved - never silently.
/// </summary>
public sealed partial class DiagnosticsViewModel : PageViewModel
{
    private readonly IAgentControlClient _agent;
    private readonly IDialogService _dialogs;
    private readonly INotificationService _notifications;

    /// <summary>
    /// This holds the unfiltered tail from the last accepted load. ApplyFilter rebuilds
    /// VisibleLines from it, so changing either filter never calls the agent again.
    /// </summary>
    private List<string> _lines = [];

    public DiagnosticsViewModel(IAgentControlClient agent, IDialogService dialogs, INotificationService notifications)
    {
        _agent = agent;
        _dialogs = dialogs;
        _notifications = notifications;
    }

    public override string Title => "Diagnostics & Logs";

    public override string Subtitle => "Agent log, self-test and a redacted diagnostic bundle you review before it is saved.";

    public ObservableCollection<string> VisibleLines { get; } = [];

    public ObservableCollection<DiagnosticsSectionDto> PreviewSections { get; } = [];

    public IReadOnlyList<string> LevelFilters { get; } = ["All", "Warnings and errors", "Errors only"];

    [ObservableProperty]
    private string _levelFilter = "All";

    [ObservableProperty]
    private string _textFilter = string.Empty;

    [ObservableProperty]
    private string? _logFileName;

    [ObservableProperty]
    private SelfTestDto? _selfTest;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPreview))]
    private DiagnosticsBundleDto? _preview;

    [ObservableProperty]
    private DiagnosticsSectionDto? _selectedSection;

    public bool HasPreview => Preview is not null;

    protected override Task OnActivatedAsync(CancellationToken ct) => LoadLogAsync(ct);

    partial void OnLevelFilterChanged(string value) => ApplyFilter();

    partial void OnTextFilterChanged(string value) => ApplyFilter();

    /// <summary>The log, read from the agent rather than the console's own log files - those would only describe the console itself.</summary>
    [RelayCommand]
    private async Task Refresh(CancellationToken ct)
    {
        using var linked = Link(ct);
        await RunAsync(LoadLogAsync, linked.Token);
    }

    internal async Task LoadLogAsync(CancellationToken ct)
    {
        // Requests at most the last 400 lines of the agent's log.
        var result = await _agent.CallAsync<LogTailDto>("logs.tail", new LogTailRequest(400), ct);
        // Checks cancellation after the await, so a reply that arrives after cancellation is not
        // applied to the page.
        ct.ThrowIfCancellationRequested();
        // If the result is not accepted, the previous lines and file name stay as they were.
        if (!Accept(result))
        {
            return;
        }

        LogFileName = result.Value.FileName ?? "No log file yet";
        // The spread builds a new list, so later filtering does not depend on the reply's
        // collection.
        _lines = [.. result.Value.Lines];
        ApplyFilter();
    }

    /// <summary>
    /// A line counts as warning/error from the agent log's four-letter level tag ("[warn" / "[fail]" / "[crit]").
    /// </summary>
    internal static bool PassesLevel(string line, string filter) => filter switch
    {
        "Errors only" => line.Contains("[fail]", StringComparison.OrdinalIgnoreCase)
                         || line.Contains("[crit]", StringComparison.OrdinalIgnoreCase),
        "Warnings and errors" => line.Contains("[warn", StringComparison.OrdinalIgnoreCase)
                                 || line.Contains("[fail]", StringComparison.OrdinalIgnoreCase)
                                 || line.Contains("[crit]", StringComparison.OrdinalIgnoreCase),
        _ => true,
    };

    private void ApplyFilter()
    {
        // Trimming turns a whitespace-only filter into an empty needle, and an empty needle lets
        // every line through.
        var needle = TextFilter.Trim();
        // Both filters must pass. For example, with "Errors only" and "timeout", the line "[fail]
        // timeout" is kept and "[warn] timeout" is dropped. The result is shown in the reverse of
        // the order received.
        var filtered = _lines
            .Where(line => PassesLevel(line, LevelFilter))
            .Where(line => needle.Length == 0 || line.Contains(needle, StringComparison.OrdinalIgnoreCase))
            .Reverse();
        DashboardViewModel.Replace(VisibleLines, filtered);
    }

    [RelayCommand]
    private async Task RunSelfTest(CancellationToken ct)
    {
        using var linked = Link(ct);
        await RunAsync(async c =>
        {
            var result = await _agent.CallAsync<SelfTestDto>("agent.selfTest", null, c);
            if (Accept(result))
            {
                // The report is kept on this view model, and PreviewExport adds it to the bundle
                // only after a self-test has been accepted.
                SelfTest = result.Value;
            }
        }, linked.Token);
    }

    /// <summary>
    /// Collects the bundle, then adds the last self-test report and this console's recent log, both passed through the redactor.
    /// The result is only shown.
    /// </summary>
    [RelayCommand]
    private async Task PreviewExport(CancellationToken ct)
    {
        using var linked = Link(ct);
        await RunAsync(async c =>
        {
            var collected = await _agent.CallAsync<DiagnosticsBundleDto>("diagnostics.collect", null, c);
            if (!Accept(collected))
            {
                return;
            }

            // Copying into a new list lets sections be appended without touching the collected
            // bundle.
            var sections = collected.Value.Sections.ToList();
            var selfTest = SelfTest;
            if (selfTest is not null)
            {
                sections.Add(new DiagnosticsSectionDto(
                    "self-test.txt", SecretRedactor.Redact(selfTest.Report)));
            }

            // A null here means there is no console log or it could not be read, and then that
            // section is simply left out.
            var consoleLog = ReadConsoleLog();
            if (consoleLog is not null)
            {
                sections.Add(new DiagnosticsSectionDto("console-log.txt", consoleLog));
            }

            // The with-expression keeps every other value of the agent's bundle, such as
            // CollectedAt and RedactionCount, and replaces only the section list.
            Preview = collected.Value with { Sections = sections };
            DashboardViewModel.Replace(PreviewSections, sections);
            // Selects the first section for display, or null when the bundle has no sections.
            SelectedSection = PreviewSections.FirstOrDefault();
        }, linked.Token);
    }

    [RelayCommand]
    private void SaveExport()
    {
        var bundle = Preview;
        if (bundle is null)
        {
            return;
        }

        // The suggested name carries the local time to the minute, in the form yyyyMMdd-HHmm.
        var path = _dialogs.SaveFile($"calbelor-agent-diagnostics-{DateTime.Now:yyyyMMdd-HHmm}.zip", "Zip archive (*.zip)|*.zip");
        // A null path means the dialog was cancelled, and the preview stays for a later save.
        if (path is null)
        {
            return;
        }

        try
        {
            WriteZip(path, bundle);
            _notifications.Show(ToastKind.Success, "Diagnostics saved", path);
            // The preview is cleared only after a successful write. On an IO or access failure it
            // stays, so the user can retry with another path.
            Preview = null;
            PreviewSections.Clear();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are caught here; any other exception propagates.
            ErrorMessage = "The file could not be written: " + ex.Message;
        }
    }

    [RelayCommand]
    private void DiscardExport()
    {
        Preview = null;
        PreviewSections.Clear();
    }

    internal static void WriteZip(string path, DiagnosticsBundleDto bundle)
    {
        // File.Create replaces a file that already exists at the chosen path.
        using var file = File.Create(path);
        using var zip = new ZipArchive(file, ZipArchiveMode.Create);
        foreach (var section in bundle.Sections)
        {
            // Path.GetFileName strips any directory part, so each entry sits at the archive root.
            var entry = zip.CreateEntry(Path.GetFileName(section.FileName), CompressionLevel.Optimal);
            // The writer is disposed at the end of each loop pass, which closes the entry before
            // the next CreateEntry. Create mode allows only one open entry at a time. Text is
            // UTF-8 without a byte-order mark.
            using var writer = new StreamWriter(entry.Open(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            writer.Write(section.Content);
        }

        // The README entry is written last and uses the default compression level.
        using var readme = new StreamWriter(zip.CreateEntry("README.txt").Open(), new UTF8Encoding(false));
        readme.Write($"CalbeLor ETA Signing Agent diagnostics, collected {bundle.CollectedAt:O}.{Environment.NewLine}" +
                     $"{bundle.RedactionCount} value(s) were redacted. PINs, device secrets and private keys are never included.");
    }

    private static string? ReadConsoleLog()
    {
        try
        {
            // Picks the console-*.log file with the newest last-write time.
            var file = new DirectoryInfo(ConsoleLog.Directory)
                .GetFiles("console-*.log")
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault();
            if (file is null)
            {
                return null;
            }

            // Only the last 200 lines are kept, and they are passed through the redactor before
            // they are returned.
            var lines = File.ReadAllLines(file.FullName).TakeLast(200);
            return SecretRedactor.Redact(string.Join(Environment.NewLine, lines));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable log returns null, and the export goes on without that section.
            return null;
        }
    }
}
