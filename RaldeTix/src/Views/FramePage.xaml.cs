using System.Collections.ObjectModel;
using System.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using RaldeTix.Services;

namespace RaldeTix.Views;

/// <summary>
/// 一键帧格页。状态、选项与命令都在 ServiceLocator.Frame（FrameService）；本页转发绑定成员、确认
/// 有风险的操作、在显示期间每 2 秒让绑定重新读取后端状态，并在进入时执行启动恢复。
/// </summary>
public sealed partial class FramePage : Page, INotifyPropertyChanged
{
    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so Refresh runs there too.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };

    public FramePage()
    {
        InitializeComponent();
        // Only an explicit false from IsUiPresented skips the refresh. A null main window or a
        // null result still refreshes.
        _timer.Tick += (_, _) => { if (App.MainWindow?.IsUiPresented != false) FrameSrv.Refresh(); };
        // The relay and the timer start before recovery is awaited, so changes raised during
        // recovery reach the bindings. LoadAsync runs only after recovery has finished.
        Loaded += async (_, _) =>
        {
            FrameSrv.PropertyChanged += Relay;
            _timer.Start();
            await FrameSrv.RunStartupRecoveryAsync(RefreshNotice);
            await FrameSrv.LoadAsync();
        };
        // Unsubscribing keeps the service's event from holding this page after it leaves the tree.
        Unloaded += (_, _) => { _timer.Stop(); FrameSrv.PropertyChanged -= Relay; };
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Events are re-raised under the service's property names. A forwarded member here updates
    /// only when the service raises a change with that same name.
    /// </summary>
    private void Relay(object? sender, PropertyChangedEventArgs e) => PropertyChanged?.Invoke(this, e);
    private static void RefreshNotice() => App.MainWindow?.RefreshFrameRecoveryNotice();

    internal IFrameService FrameSrv { get; } = ServiceLocator.Frame;
    public string TargetLabel => FrameSrv.TargetLabel;
    public bool NormalModeControlsEnabled => FrameSrv.NormalModeControlsEnabled;
    public ObservableCollection<PowerLockTargetItem> PowerLockTargets => FrameSrv.PowerLockTargets;
    /// <summary>
    /// A null GameRunning shows orange. A new brush is built on every read.
    /// </summary>
    public Brush GameDotBrush => new SolidColorBrush(FrameSrv.GameRunning switch { true => Colors.SeaGreen, false => Colors.Gray, null => Colors.Orange });

    public string GamePriorityTitle => FrameSrv.GamePriorityTitle;
    public bool GamePriorityOptionsEditable => FrameSrv.GamePriorityOptionsEditable;
    public string GamePriorityStatusText => FrameSrv.GamePriorityStatusText;
    /// <summary>
    /// These setters start the change and return at once, discarding the task. The getter keeps
    /// returning the service value until the service changes it and raises the notification.
    /// </summary>
    public int GameCpuPriorityIndex { get => FrameSrv.GameCpuPriorityIndex; set => _ = FrameSrv.SetChoiceAsync(FrameChoice.CpuPriority, value); }
    public int GameIoPriorityIndex { get => FrameSrv.GameIoPriorityIndex; set => _ = FrameSrv.SetChoiceAsync(FrameChoice.IoPriority, value); }
    public int GameMemoryPriorityIndex { get => FrameSrv.GameMemoryPriorityIndex; set => _ = FrameSrv.SetChoiceAsync(FrameChoice.MemoryPriority, value); }
    public string GameGpuPriorityTitle => FrameSrv.GameGpuPriorityTitle;
    public bool GameGpuPriorityOptionsEditable => FrameSrv.GameGpuPriorityOptionsEditable;
    public string GameGpuPriorityStatusText => FrameSrv.GameGpuPriorityStatusText;
    public int GameGpuPriorityIndex { get => FrameSrv.GameGpuPriorityIndex; set => _ = FrameSrv.SetChoiceAsync(FrameChoice.GpuPriority, value); }

    public bool NvidiaGpuOptionsEditable => FrameSrv.NvidiaGpuOptionsEditable;
    public int NvidiaGpuPresetIndex { get => FrameSrv.NvidiaGpuPresetIndex; set => _ = FrameSrv.SetChoiceAsync(FrameChoice.NvidiaGpuPreset, value); }
    public double NvidiaGpuPercent { get => FrameSrv.NvidiaGpuPercent; set => _ = FrameSrv.SetNvidiaGpuPercentAsync(value); }
    public string NvidiaGpuRatioText => FrameSrv.NvidiaGpuRatioText;
    public string NvidiaGpuShareStatusText => FrameSrv.NvidiaGpuShareStatusText;
    public string NvidiaGpuRangeText => FrameSrv.NvidiaGpuRangeText;

    public bool GamePowerSelected { get => FrameSrv.GamePowerSelected; set => _ = FrameSrv.SetOptionAsync(FrameOption.GamePower, value); }
    public string GamePowerStatusText => FrameSrv.GamePowerStatusText;
    public string GameTimerIgnoreStatusText => FrameSrv.GameTimerIgnoreStatusText;
    public string GameTimerIgnorePlatformText => FrameSrv.GameTimerIgnorePlatformText;
    public string DwmStatusText => FrameSrv.DwmStatusText;
    public string PowerLockHelpText => FrameSrv.PowerLockHelpText;

    public bool ForegroundSubTogglesEditable => FrameSrv.ForegroundSubTogglesEditable;
    public string ForegroundStatusText => FrameSrv.ForegroundStatusText;
    public bool ResponsivenessSelected { get => FrameSrv.ResponsivenessSelected; set => _ = FrameSrv.SetOptionAsync(FrameOption.Responsiveness, value); }
    public bool PrioritySelected { get => FrameSrv.PrioritySelected; set => _ = FrameSrv.SetOptionAsync(FrameOption.ForegroundPriority, value); }
    public bool PowerSaveSubTogglesEditable => FrameSrv.PowerSaveSubTogglesEditable;
    public bool LaptopExcludedSubTogglesEditable => FrameSrv.LaptopExcludedSubTogglesEditable;
    public bool LaptopExcludedBadgeVisible => FrameSrv.LaptopExcludedBadgeVisible;
    public string PowerSaveStatusText => FrameSrv.PowerSaveStatusText;
    public bool NicSelected { get => FrameSrv.NicSelected; set => _ = FrameSrv.SetOptionAsync(FrameOption.Nic, value); }
    /// <summary>
    /// USB and PCIe are read from PowerPreferences rather than from dedicated service properties.
    /// </summary>
    public bool UsbSelected { get => FrameSrv.PowerPreferences.UsbSuspendOff; set => _ = FrameSrv.SetOptionAsync(FrameOption.Usb, value); }
    public bool PcieSelected { get => FrameSrv.PowerPreferences.PcieAspmOff; set => _ = FrameSrv.SetOptionAsync(FrameOption.Pcie, value); }

    // A binding that sets a switch to the state it already has asks for no change.
    private async void Frame_Toggled(object sender, RoutedEventArgs e) => await FrameSrv.SetActiveAsync(((ToggleSwitch)sender).IsOn);

    private async void Option_Toggled(object sender, RoutedEventArgs e)
    {
        // The Tag must spell a FrameOption member exactly, or Enum.Parse throws. A switch without
        // a string Tag is ignored.
        if (sender is ToggleSwitch { Tag: string option } toggle)
            await FrameSrv.SetOptionAsync(Enum.Parse<FrameOption>(option), toggle.IsOn);
    }

    private async void PowerLockTarget_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection yields no PowerLockTargetItem and is ignored.
        if (((ComboBox)sender).SelectedItem is PowerLockTargetItem target) await FrameSrv.SetPowerLockTargetAsync(target.Guid);
    }

    private async void Recover_Click(object sender, RoutedEventArgs e) => await FrameSrv.RunStartupRecoveryAsync(RefreshNotice);

    /// <summary>The review flow clears the startup flag after a verified cpuframe restore; frame mode may then resume.</summary>
    private async void Review_Click(object sender, RoutedEventArgs e)
    {
        await BackendReviewFlow.RunAsync(XamlRoot, ["cpuframe"]);
        // Startup recovery runs again after the review, this time with recover: false.
        await FrameSrv.RunStartupRecoveryAsync(RefreshNotice, recover: false);
    }

    private async void RefreshStatus_Click(object sender, RoutedEventArgs e) => await FrameSrv.RefreshStatusAsync();

    private async void RestartDwm_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling the dialog leaves DWM untouched.
        if (await ConfirmAsync("立即重启 DWM？", "将重启当前桌面的桌面窗口管理器并复查其 CPU 占用；屏幕可能短暂闪烁，窗口不会关闭。", "重启"))
            await FrameSrv.RestartDwmAsync();
    }

    private async void DetectMemoryLimit_Click(object sender, RoutedEventArgs e) => await FrameSrv.DetectMemoryLimitAsync();

    private async void RemoveMemoryLimit_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is removed unless the primary button is chosen.
        if (await ConfirmAsync("移除 removememory 内存限制？",
                "将记录原值后从当前启动项删除 removememory，重启电脑后系统可使用全部内存。不会修改其他启动项，也不会自动重启。", "移除"))
            await FrameSrv.RemoveMemoryLimitAsync();
    }

    /// <summary>
    /// Close is the default button, so Enter dismisses the dialog. Only the primary button yields
    /// true.
    /// </summary>
    private async Task<bool> ConfirmAsync(string title, string content, string primary) => await new ContentDialog
    {
        XamlRoot = XamlRoot,
        Title = title,
        Content = content,
        PrimaryButtonText = primary,
        CloseButtonText = "取消",
        DefaultButton = ContentDialogButton.Close
    }.ShowWithBackendRecoveryAsync() == ContentDialogResult.Primary;
}
