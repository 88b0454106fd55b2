using System.Collections.ObjectModel;

namespace CalbeLor.EtaSigningAgent.Admin.Services;

public enum ToastKind
{
    Info,
    Success,
    Warning,
    Error,
}

/// <summary>One short message shown over the main window.</summary>
public sealed record Toast(ToastKind Kind, string Title, string Message);

public interface INotificationService
{
    void Show(ToastKind kind, string title, string message);
}

/// <summary>The toasts the main window shows; each goes away by itself after a few seconds.</summary>
public sealed class NotificationService : INotificationService
{
    private static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(6);

    public ObservableCollection<Toast> Toasts { get; } = [];

    public void Show(ToastKind kind, string title, string message)
    {
        var toast = new Toast(kind, title, message);
        Toasts.Add(toast);
        _ = RemoveLaterAsync(toast);
    }

    // The await resumes on the thread that showed the toast (the UI thread), which owns the collection.
    private async Task RemoveLaterAsync(Toast toast)
    {
        await Task.Delay(Lifetime);
        Toasts.Remove(toast);
    }
}
