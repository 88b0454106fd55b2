using CommunityToolkit.Mvvm.ComponentModel;
using CalbeLor.EtaSigningAgent.Admin.Services;

namespace CalbeLor.EtaSigningAgent.Admin.ViewModels;

/// <summary>Base for the console's pages. Navigation (<see cref="ActivateAsync"/> /
/// <see cref="Deactivate"/>) and busy/error state live here so every page behaves alike.</summary>
public abstract partial class PageViewModel : ObservableObject
{
    private CancellationTokenSource? _pageCts;

    /// <summary>True while a command is running.</summary>
    [ObservableProperty] private bool _isBusy;

    /// <summary>The last failure, already redacted; cleared before the next command starts.</summary>
    [ObservableProperty] private string? _errorMessage;

    /// <summary>Transient, non-error feedback for the last action.</summary>
    [ObservableProperty] private string? _infoMessage;

    /// <summary>Set when an action could not reach the agent.</summary>
    [ObservableProperty] private bool _agentUnavailable;

    /// <summary>Set when the agent denied the action and it needs elevation.</summary>
    [ObservableProperty] private bool _needsElevation;

    public abstract string Title { get; }

    public virtual string? Subtitle => null;

    /// <summary>True while the page is on screen; the host cancels in-flight work on leaving.</summary>
    public bool IsActive => _pageCts is not null;

    /// <summary>Cancelled when the page is deactivated or replaced — a late result must not surface
    /// on a page the user has left.</summary>
    protected CancellationToken PageToken => _pageCts?.Token ?? new CancellationToken(true);

    public Task ActivateAsync()
    {
        // Activating again cancels the previous activation's work before a fresh token replaces
        // it, so two loads never race on one page.
        _pageCts?.Cancel();
        _pageCts?.Dispose();
        _pageCts = new CancellationTokenSource();
        var token = _pageCts.Token;
        return RunAsync(OnActivatedAsync, token);
    }

    public void Deactivate()
    {
        _pageCts?.Cancel();
        _pageCts?.Dispose();
        _pageCts = null;
        // Clearing busy here is required because the cancelled run's finally block skips the reset
        // once its token is cancelled.
        IsBusy = false;
        OnDeactivated();
    }

    protected virtual Task OnActivatedAsync(CancellationToken ct) => Task.CompletedTask;

    protected virtual void OnDeactivated() { }

    /// <summary>A linked token that dies with either the command or the page — for re-runs that
    /// should not outlive the page they were started on.</summary>
    protected CancellationTokenSource Link(CancellationToken commandToken) =>
        CancellationTokenSource.CreateLinkedTokenSource(commandToken, PageToken);

    /// <summary>Runs one unit of work with the page's busy/error contract: an agent failure is
    /// surfaced (redacted), a cancellation is swallowed, and <see cref="IsBusy"/> only clears once
    /// the token *with which the work was started* is no longer cancelled — a cancelled run must not
    /// clear the flag out from under a newer run that owns its own token.</summary>
    protected async Task<bool> RunAsync(Func<CancellationToken, Task> work, CancellationToken ct)
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            await work(ct).ConfigureAwait(true);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only a cancellation of this run's own token is swallowed. A cancellation from any
            // other source falls through and is shown as an error.
            return false;
        }
        catch (Exception ex)
        {
            ConsoleLog.Write("Error", $"{GetType().Name} failed.", ex);
            // The text is redacted before it reaches the screen, while the full exception goes
            // only to the console log.
            ErrorMessage = Contracts.SecretRedactor.Redact(ex.Message);
            return false;
        }
        finally
        {
            if (!ct.IsCancellationRequested)
            {
                IsBusy = false;
            }
        }
    }

    /// <summary>True once the result carries a value; otherwise the failure text is already shown
    /// (agent down, elevation needed, or transport error).</summary>
    protected bool Accept<T>(AgentCallResult<T> result)
    {
        // Both flags are recomputed on every result, so a later successful call clears a stale
        // "agent down" or elevation notice.
        AgentUnavailable = result.Status is AgentCallStatus.AgentNotRunning or AgentCallStatus.ServerUnverified;
        NeedsElevation = result.Status == AgentCallStatus.Denied;

        if (result.Ok)
        {
            ErrorMessage = null;
            return true;
        }

        // The failure text comes from the call result and is shown as it arrives. A success above
        // clears it.
        ErrorMessage = result.Message;
        return false;
    }
}
