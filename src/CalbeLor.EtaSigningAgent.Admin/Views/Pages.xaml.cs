using System.Windows;
using CalbeLor.EtaSigningAgent.Admin.ViewModels;

namespace CalbeLor.EtaSigningAgent.Admin.Views;

/// <summary>One template per page view model, plus the About page's update buttons.</summary>
public partial class Pages : ResourceDictionary
{
    public Pages() => InitializeComponent();

    private static AboutViewModel About(object sender) => (AboutViewModel)((FrameworkElement)sender).DataContext;

    // Both report failures through the update center's StatusText and LastError.
    private async void OnCheckUpdates(object sender, RoutedEventArgs e) => await About(sender).Updates.CheckAsync();

    private async void OnInstallUpdate(object sender, RoutedEventArgs e) => await About(sender).Updates.InstallAsync();
}
