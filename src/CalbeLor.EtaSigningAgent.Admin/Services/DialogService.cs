using System.Windows;
using Microsoft.Win32;

namespace CalbeLor.EtaSigningAgent.Admin.Services;

/// <summary>The questions and file choices the pages put to the user.</summary>
public interface IDialogService
{
    bool Confirm(string title, string message);

    /// <summary>The chosen path, or null when the user cancelled.</summary>
    string? SaveFile(string defaultName, string filter);
}

/// <summary>Message boxes and the save dialog of WPF.</summary>
public sealed class DialogService : IDialogService
{
    public bool Confirm(string title, string message) =>
        MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    public string? SaveFile(string defaultName, string filter)
    {
        var dialog = new SaveFileDialog { FileName = defaultName, Filter = filter };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
}
