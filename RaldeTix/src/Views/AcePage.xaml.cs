using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RaldeTix.Services;
using RaldeTix.Services.Backends;
using RaldeTix.ViewModels;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace RaldeTix.Views;

public sealed partial class AcePage : Page
{
    /// <summary>The lease of the ace route, taken when the page is built; every dialog passes it.</summary>
    private readonly PageBackendLease? _pageOwner = PageBackendSessions.Manager.Current;
    private bool _flowBusy;

    public AceViewModel ViewModel { get; } = new();

    public AcePage()
    {
        InitializeComponent();
        ViewModel.LoadSearchRoots();
    }

    /// <summary>One picker or dialog flow at a time; a click during a flow is dropped.</summary>
    private async Task FlowAsync(Func<Task> action)
    {
        if (_flowBusy) return;
        _flowBusy = true;
        try { await GameInstallationPicker.RunAsync(XamlRoot, action); }
        finally { _flowBusy = false; }
    }

    private async void Scan_Click(object sender, RoutedEventArgs e) => await FlowAsync(ScanSelectedAsync);

    private async Task ScanSelectedAsync()
    {
        var selection = await GameInstallationPicker.PickAsync(XamlRoot, "扫描 ACE 组件");
        if (selection != null) await ViewModel.ScanAsync(selection);
    }

    private async void CheckCore_Click(object sender, RoutedEventArgs e) => await FlowAsync(async () =>
    {
        var selection = await GameInstallationPicker.PickAsync(XamlRoot, "核对 ACE-CORE");
        if (selection != null) await ViewModel.CheckCoreAsync(selection);
    });

    private async void Clean_Click(object sender, RoutedEventArgs e) => await FlowAsync(async () =>
    {
        if (!ViewModel.CanClean) return;
        var selection = await GameInstallationPicker.PickAsync(XamlRoot, "清理 ACE 组件");
        if (selection == null || !await ConfirmAsync("清理 ACE 组件？",
                GameInstallationPicker.Describe(selection) + ViewModel.CleanPrompt(selection))) return;
        await ShowResultAsync(await ViewModel.CleanAsync(GameInstallationPicker.ConfirmShared(selection)));
    });

    private async void CleanCore_Click(object sender, RoutedEventArgs e) => await FlowAsync(async () =>
    {
        if (!ViewModel.CanCleanCore) return;
        var selection = await GameInstallationPicker.PickAsync(XamlRoot, "清理共享 ACE-CORE", sharedOnly: true);
        if (selection == null || !await ConfirmAsync("清理共享 ACE-CORE？",
                GameInstallationPicker.Describe(selection) + ViewModel.CleanCorePrompt)) return;
        await ShowResultAsync(await ViewModel.CleanCoreAsync(GameInstallationPicker.ConfirmShared(selection)));
    });

    private async Task<bool> ConfirmAsync(string title, string content) => await new ContentDialog
    {
        XamlRoot = XamlRoot, Title = title, Content = content,
        PrimaryButtonText = "清理", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Close
    }.ShowWithBackendRecoveryAsync(false, _pageOwner) == ContentDialogResult.Primary;

    private async Task ShowResultAsync(OperationResult result) => await new ContentDialog
    {
        XamlRoot = XamlRoot,
        Title = result.OutcomeUnknown ? "清理结果待核对" : result.IsPartial ? "清理部分完成" : result.Success ? "清理完成" : "清理失败",
        Content = result.Message,
        CloseButtonText = "知道了",
        DefaultButton = ContentDialogButton.Close
    }.ShowWithBackendRecoveryAsync(false, _pageOwner);

    private async void CheckVirtualization_Click(object sender, RoutedEventArgs e) => await ViewModel.CheckVirtualizationAsync();

    private void OpenSystem_Click(object sender, RoutedEventArgs e) => App.MainWindow?.NavigateByTag("system");

    private async void AddRoot_Click(object sender, RoutedEventArgs e) => await FlowAsync(async () =>
    {
        var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.ComputerFolder };
        picker.FileTypeFilter.Add("*");
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindow));
        var folder = await picker.PickSingleFolderAsync();
        // A new root is read by the next scan, which starts right away.
        if (folder != null && ViewModel.AddSearchRoot(folder.Path).Success) await ScanSelectedAsync();
    });

    private void RemoveRoot_Click(object sender, RoutedEventArgs e)
    {
        if (!_flowBusy && !ViewModel.IsBusy && (sender as FrameworkElement)?.Tag is string root) ViewModel.RemoveSearchRoot(root);
    }
}
