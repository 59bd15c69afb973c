using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RaldeTix.ViewModels;

namespace RaldeTix.Views;

public sealed partial class GpuOptimizePage : Page
{
    public GpuOptimizeViewModel ViewModel { get; } = new();

    public GpuOptimizePage()
    {
        InitializeComponent();
        Loaded += async (_, _) => await ViewModel.LoadAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await ViewModel.LoadAsync();

    private async void DlssOn_Click(object sender, RoutedEventArgs e) => await ViewModel.SetDlssIndicatorAsync(true);

    private async void DlssOff_Click(object sender, RoutedEventArgs e) => await ViewModel.SetDlssIndicatorAsync(false);

    private async void Container_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot, Title = ViewModel.ContainerActionText + "？",
            Content = new TextBlock { Text = ViewModel.ContainerConfirmText, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = "确认", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Close
        };
        if (await dialog.ShowWithBackendRecoveryAsync() == ContentDialogResult.Primary)
            await ViewModel.ChangeDisplayContainerAsync();
    }
}
