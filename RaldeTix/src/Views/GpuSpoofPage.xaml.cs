using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RaldeTix.Services.Backends;
using RaldeTix.ViewModels;

namespace RaldeTix.Views;

public sealed partial class GpuSpoofPage : Page
{
    /// <summary>The lease of the spoof route, taken when the page is built; every dialog passes it.</summary>
    private readonly PageBackendLease? _pageOwner = PageBackendSessions.Manager.Current;
    private bool _flowBusy;

    public GpuSpoofViewModel ViewModel { get; } = new();

    public GpuSpoofPage()
    {
        InitializeComponent();
        Loaded += async (_, _) => await ViewModel.LoadAsync();
    }

    /// <summary>One dialog flow at a time; a click during a flow is dropped.</summary>
    private async Task FlowAsync(Func<Task> action)
    {
        if (_flowBusy) return;
        _flowBusy = true;
        try { await action(); }
        finally { _flowBusy = false; }
    }

    private async Task<bool> ConfirmAsync(string title, string content, string primary) => await new ContentDialog
    {
        XamlRoot = XamlRoot, Title = title, Content = content,
        PrimaryButtonText = primary, CloseButtonText = "取消", DefaultButton = ContentDialogButton.Close
    }.ShowWithBackendRecoveryAsync(false, _pageOwner) == ContentDialogResult.Primary;

    private async Task ShowResultAsync(string title, Task<OperationResult> run)
    {
        var result = await run;
        await new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = result.OutcomeUnknown ? "结果待核对" : !result.Success ? "操作未完成" : result.IsSkipped ? "无需操作" : title,
            Content = result.Message,
            CloseButtonText = "知道了",
            DefaultButton = ContentDialogButton.Close
        }.ShowWithBackendRecoveryAsync(false, _pageOwner);
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await FlowAsync(ViewModel.LoadAsync);

    private async void Apply_Click(object sender, RoutedEventArgs e) => await FlowAsync(async () =>
    {
        if (await ViewModel.PreviewAsync() is not { } preview
            || !await ConfirmAsync("伪装显卡型号？", preview.Detail + "\n\n请先退出游戏。改写在重新加载显卡驱动或重启电脑后生效。", "伪装")) return;
        await ShowResultAsync("显卡型号已改写", ViewModel.ApplyAsync());
    });

    private async void Reload_Click(object sender, RoutedEventArgs e) => await FlowAsync(async () =>
    {
        if (!await ConfirmAsync("重新加载显卡驱动？", "将重启默认游戏显卡设备，让驱动读取当前的驱动名称。屏幕会短暂黑屏，请先保存工作并退出游戏与其他图形应用。", "重新加载")) return;
        await ShowResultAsync("显卡驱动已重新加载", ViewModel.ReloadAsync());
    });

    private async void Restore_Click(object sender, RoutedEventArgs e) => await FlowAsync(async () =>
    {
        if (!await ConfirmAsync("恢复原显卡型号？", "将按型号备份写回原驱动名称并删除备份，然后重新加载显卡驱动；屏幕会短暂黑屏。", "恢复")) return;
        await ShowResultAsync("已恢复原显卡型号", ViewModel.RestoreAsync());
    });

    private async void RestoreName_Click(object sender, RoutedEventArgs e) => await FlowAsync(async () =>
    {
        if (!await ConfirmAsync("仅恢复驱动名称？", "将按型号备份写回原驱动名称并删除备份，不重新加载驱动；重新加载显卡驱动或重启电脑后生效。", "恢复")) return;
        await ShowResultAsync("已恢复驱动名称", ViewModel.RestoreNameAsync());
    });
}
