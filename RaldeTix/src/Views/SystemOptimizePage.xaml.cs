using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RaldeTix.Services.Backends;
using RaldeTix.ViewModels;

namespace RaldeTix.Views;

public sealed partial class SystemOptimizePage : Page
{
    /// <summary>The lease of the system route, taken when the page is built; every dialog passes it for backend recovery.</summary>
    private readonly PageBackendLease? _owner = PageBackendSessions.Manager.Current;

    internal SystemOptimizeViewModel ViewModel { get; } = new();

    public SystemOptimizePage()
    {
        InitializeComponent();
        // Subscribing on Loaded and unsubscribing on Unloaded keeps the handler attached only
        // while the page is in the tree. A reloaded page subscribes again.
        Loaded += async (_, _) =>
        {
            PageBackendSessions.Manager.Changed += OnGateChanged;
            await ViewModel.LoadAsync();
        };
        Unloaded += (_, _) => PageBackendSessions.Manager.Changed -= OnGateChanged;
    }

    /// <summary>The session manager reports from any thread.</summary>
    private void OnGateChanged() => DispatcherQueue.TryEnqueue(ViewModel.UpdateGate);

    /// <summary>
    /// Gives false only for an empty string.
    /// </summary>
    internal bool HasText(string text) => text.Length > 0;

    private async Task<bool> ConfirmAsync(string title, string text)
    {
        // Long descriptions and risk texts scroll inside a 360-pixel area instead of growing the
        // dialog. The text stays selectable for copying.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot, Title = title,
            Content = new ScrollViewer { MaxHeight = 360, Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true } },
            PrimaryButtonText = "确认", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Close
        };
        return await dialog.ShowWithBackendRecoveryAsync(false, _owner) == ContentDialogResult.Primary;
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await ViewModel.LoadAsync();

    private void Startup_Click(object sender, RoutedEventArgs e) => Frame.Navigate(typeof(StartupItemsPage));

    private async void TweakApply_Click(object sender, RoutedEventArgs e)
    {
        // Clicks whose sender has no matching row DataContext do nothing. The same pattern guards
        // every row handler below.
        if (sender is FrameworkElement { DataContext: SystemTweakRowVm row } && await ConfirmAsync("应用：" + row.Title + "？", row.Description + "\n\n修改前由后端备份原值，可在本页恢复。"))
            await ViewModel.ApplyTweakAsync(row, restore: false);
    }

    private async void TweakRestore_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: SystemTweakRowVm row } && await ConfirmAsync("恢复：" + row.Title + "？", "按本工具保存的备份写回原值。"))
            await ViewModel.ApplyTweakAsync(row, restore: true);
    }

    private async void AdvancedApply_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: AdvancedGroupRowVm row } && await ConfirmAsync("应用：" + row.Title + "？", row.Description + "\n\n" + row.RiskText))
            await ViewModel.ApplyAdvancedAsync(row, restore: false);
    }

    private async void AdvancedRestore_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: AdvancedGroupRowVm row } && await ConfirmAsync("恢复：" + row.Title + "？", "按备份还原该分组的设置。"))
            await ViewModel.ApplyAdvancedAsync(row, restore: true);
    }

    private async void ItemOn_Click(object sender, RoutedEventArgs e) => await ItemAsync(sender, true);

    private async void ItemOff_Click(object sender, RoutedEventArgs e) => await ItemAsync(sender, false);

    private async Task ItemAsync(object sender, bool turnOn)
    {
        if (sender is not FrameworkElement { DataContext: BxItemRowVm row }
            || !await ConfirmAsync((turnOn ? "开启：" : "关闭：") + row.Title + "？", turnOn ? "开启前由后端备份原值。" : "按备份恢复该条目的原值。")) return;
        // The view model can request a second confirmation with its own guidance text, and this
        // dialog answers it.
        await ViewModel.ApplyItemAsync(row, turnOn, guidance => ConfirmAsync("安全防护提示", guidance));
    }

    private async void Gear_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The binding that sets the current gear raises this too, with the current index.
        if (sender is not ComboBox { DataContext: BxItemRowVm row } box || box.SelectedIndex < 0 || box.SelectedIndex == row.GearIndex) return;
        // A cancelled switch resets the combo to the current gear. That raises this handler again
        // with row.GearIndex, and the guard above ignores it.
        if (await ConfirmAsync("切换档位：" + row.Title + "？", "切换到“" + row.Gears[box.SelectedIndex] + "”，修改前由后端备份原值。"))
            await ViewModel.ApplyGearAsync(row, box.SelectedIndex);
        else box.SelectedIndex = row.GearIndex;
    }

    /// <summary>
    /// turnOn: true applies the group optimization, which stops the services. GroupOff passes false
    /// to restore their start modes.
    /// </summary>
    private async void GroupOn_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: BxGroupRowVm row } && await ConfirmAsync("停用服务组：" + row.Title + "？", row.ServicesText + "\n\n停用前由后端备份各服务的启动方式。"))
            await ViewModel.ApplyServiceGroupAsync(row, turnOn: true);
    }

    private async void GroupOff_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: BxGroupRowVm row } && await ConfirmAsync("恢复服务组：" + row.Title + "？", "按备份恢复各服务的启动方式。"))
            await ViewModel.ApplyServiceGroupAsync(row, turnOn: false);
    }

    private async void RestoreAll_Click(object sender, RoutedEventArgs e)
    {
        if (await ConfirmAsync("一键恢复扩展优化？", "按备份写回扩展优化修改过的全部原值，失败项保留备份。"))
            await ViewModel.RestoreAllAsync();
    }

    private async void PagefileSet_Click(object sender, RoutedEventArgs e)
    {
        if (await ConfirmAsync("设置虚拟内存？", "将改为所选磁盘上的固定大小虚拟内存，其他磁盘的分页文件设置被替换。首次修改前保存原配置，重启后生效。"))
            await ViewModel.SetPagefileAsync();
    }

    private async void PagefileAuto_Click(object sender, RoutedEventArgs e)
    {
        if (await ConfirmAsync("恢复自动管理虚拟内存？", "由 Windows 自动管理所有磁盘的分页文件，重启后生效。"))
            await ViewModel.RestorePagefileAsync(original: false);
    }

    private async void PagefileOriginal_Click(object sender, RoutedEventArgs e)
    {
        if (await ConfirmAsync("还原虚拟内存原配置？", "按首次修改前保存的记录写回，重启后生效。"))
            await ViewModel.RestorePagefileAsync(original: true);
    }

    private async void HibernateOff_Click(object sender, RoutedEventArgs e)
    {
        if (await ConfirmAsync("关闭休眠？", "关闭后删除休眠文件，快速启动随之停用。"))
            await ViewModel.SetHibernateAsync(false);
    }

    /// <summary>
    /// Only turning hibernation off asks for confirmation, because that path deletes the
    /// hibernation file.
    /// </summary>
    private async void HibernateOn_Click(object sender, RoutedEventArgs e) => await ViewModel.SetHibernateAsync(true);

    private async void Optimize_Click(object sender, RoutedEventArgs e)
    {
        if (await ConfirmAsync("执行一键优化？", "按所选步骤依次执行；鼠标加速已关闭时跳过该步。"))
            await ViewModel.RunOptimizeAsync();
    }

    private async void Purge_Click(object sender, RoutedEventArgs e) => await ViewModel.PurgeMemoryAsync();

    private async void CleanupScan_Click(object sender, RoutedEventArgs e) => await ViewModel.ScanCleanupAsync();

    private async void CleanupRun_Click(object sender, RoutedEventArgs e)
    {
        if (await ConfirmAsync("清理系统垃圾？", "删除临时文件、Windows 更新下载缓存、崩溃转储与错误报告的内容，无法撤销；链接与被占用的项目会跳过。"))
            await ViewModel.RunCleanupAsync();
    }

    private async void ProcessScan_Click(object sender, RoutedEventArgs e) => await ViewModel.ScanProcessesAsync();

    /// <summary>
    /// Trimming runs without a dialog; only ending processes asks first.
    /// </summary>
    private async void ProcessTrim_Click(object sender, RoutedEventArgs e) => await ViewModel.ProcessSelectedAsync(trim: true);

    private async void ProcessKill_Click(object sender, RoutedEventArgs e)
    {
        if (await ConfirmAsync("结束所选进程？", "未保存的数据会丢失；执行前逐项复核进程身份。"))
            await ViewModel.ProcessSelectedAsync(trim: false);
    }
}
