using Microsoft.UI.Xaml.Controls;
using RaldeTix.ViewModels;

namespace RaldeTix.Views;

public sealed partial class PluginPage : Page
{
    public PluginViewModel ViewModel { get; } = new();

    public PluginPage() => InitializeComponent();

    private void Plugin_ItemClick(object sender, ItemClickEventArgs e)
    {
        // The clicked list item itself is the parameter; PluginEntryPage reads its Id and Version.
        if (e.ClickedItem is PluginListItem item) Frame.Navigate(typeof(PluginEntryPage), item);
    }
}
