using System.Windows;
using CalbeLor.EtaSigningAgent.Admin.ViewModels;

namespace CalbeLor.EtaSigningAgent.Admin;

/// <summary>The console window: navigation, status header, update banner, toasts and the current page.</summary>
public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();

    // InstallAsync reports its own failures through StatusText, so nothing is left to catch here.
    private async void OnInstallUpdate(object sender, RoutedEventArgs e) => await ((ShellViewModel)DataContext).Updates.InstallAsync();
}
