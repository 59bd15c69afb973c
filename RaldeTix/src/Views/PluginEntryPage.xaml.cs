using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using RaldeTix.ViewModels;

namespace RaldeTix.Views;

/// <summary>
/// One plugin opened from the plugin list: its identity, the version the plugin list names and its view. The
/// plugin host of this build (a stand-in) keeps no package file, so the page names no package hash.
/// </summary>
public sealed partial class PluginEntryPage : Page
{
    public PluginEntryPage() => InitializeComponent();

    public string PluginId { get; private set; } = "";
    public string LoadedVersion { get; private set; } = "";

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        if (e.Parameter is PluginListItem item) { PluginId = item.Id; LoadedVersion = item.Version; }
        Bindings.Update();
    }

    private void Back_Click(object sender, RoutedEventArgs e) => Frame.Navigate(typeof(PluginPage));
}
