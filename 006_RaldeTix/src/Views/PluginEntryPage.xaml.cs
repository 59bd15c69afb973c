using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using RaldeTix.ViewModels;

namespace RaldeTix.Views;

/// <summary>One plugin opened from the plugin list: its identity, the package the host holds for it and its view.</summary>
public sealed partial class PluginEntryPage : Page
{
    public PluginEntryPage() => InitializeComponent();

    public string PluginId { get; private set; } = "";
    public string LoadedVersion { get; private set; } = "";
    /// <summary>The plugin host of this build (a stand-in) keeps no package file, so it names no hash.</summary>
    public string LoadedPackageSha256 { get; } = "";

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        if (e.Parameter is PluginListItem item) { PluginId = item.Id; LoadedVersion = item.Version; }
        Bindings.Update();
    }

    private void Back_Click(object sender, RoutedEventArgs e) => Frame.Navigate(typeof(PluginPage));
}
