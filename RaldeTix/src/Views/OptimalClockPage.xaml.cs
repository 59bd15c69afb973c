/*
 * Drives a settings page for a timer-resolution feature: it reads backend and system state, turns
 * it into bound text and enable flags, and runs user actions through confirmation dialogs and
 * backend calls. Most long-running actions set _applying (exposed as Busy), raise all properties,
 * await the backend, then in finally clear the flag and call RefreshAsync, so the gates disable
 * controls during the run and re-evaluate afterwards. A two-second timer and the backend
 * StatusUpdated event keep the view current while the page is loaded and the window presented.
 * Scans and clock-value runs share one CancellationTokenSource field, which the cancel buttons and
 * unloading signal.
 */
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using RaldeTix.Backends;
using RaldeTix.Controls;
using RaldeTix.Inspection;
using RaldeTix.Native;
using RaldeTix.Services;
using RaldeTix.Services.Backends;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.Foundation;
using Windows.Storage;
using Windows.System;
using WinRT.Interop;

namespace RaldeTix.Views;

public sealed partial class OptimalClockPage : Page, INotifyPropertyChanged
{
    /// <summary>
    /// True only while RunClockValueAsync runs; it lets CanCancelClockValue and CanCancelScan tell
    /// a clock-value run apart from a scan, since both keep their token source in
    /// _scanCancellation.
    /// </summary>
    bool _clockValueBusy;
    string _valueOperationText = "";
    /// <summary>
    /// Seeds the input from the saved value in 100 ns units: dividing by 10000 gives milliseconds,
    /// formatted with four decimals in invariant culture so the separator stays a dot; for example
    /// 5000 becomes "0.5000".
    /// </summary>
    string _customResolutionText = (AppSettingsStore.Read().OptimalClockCustomResolution100ns / 10000m).ToString("0.0000", CultureInfo.InvariantCulture);
    /// <summary>
    /// Cancelling a clock-value run is offered only while that run owns a live token source; once
    /// its finally block nulls the field, the button disables.
    /// </summary>
    public string ClockValueOperationText => _valueOperationText; public bool CanCancelClockValue => _clockValueBusy && _scanCancellation != null;
    public string CustomResolutionText
    {
        get => _customResolutionText;
        // A new value re-raises every dependent gate and error text through RaiseCustom, so parse
        // validity is re-checked on each edit; assigning the same string does nothing.
        set { if (_customResolutionText == value) return; _customResolutionText = value; Raise(nameof(CustomResolutionText)); RaiseCustom(); }
    }
    /// <summary>
    /// Master gate for clock-value actions: page supported and idle, global setup ready, backend
    /// status current with protocol version 1, frame mode off, no delta session running and no
    /// system-write blocker.
    /// </summary>
    public bool ClockValuesEditable => Supported && !Busy && _global.Ready && Backend.HasCurrentStatus
                                       && State?.ClockValueProtocolVersion == 1
                                       && !AppSettingsStore.Read().FrameModeActive
                                       && PageBackendSessions.Manager.DeltaRunning == false
                                       && PageBackendSessions.SystemWriteBlocker == null;
    /// <summary>
    /// Adds a successful parse of the typed text; the parse takes Experimental, so what counts as
    /// valid can differ between the two modes, as the two range hints below show.
    /// </summary>
    public bool CanCustomValue => ClockValuesEditable
        && ClockValueInput.TryParse(CustomResolutionText, Experimental, out _);
    public bool CanUseAutomaticValue => ClockValuesEditable
        && Services.PendulumFramePolicy.AutomaticPrepared(_global, AppSettingsStore.Read());
    public bool CanTestAutomaticValue => ClockValuesEditable
        && Services.PendulumFramePolicy.AutomaticOptimumPrepared(_global, AppSettingsStore.Read());
    public string CustomValueRangeText => Experimental ? "范围 0.5000～1.0000ms；DPC 基底固定为1ms。" : "范围 0.5000～15.6250ms；实际可用值以授予和回读为准。";
    public string CustomValueError => ClockValueInput.TryParse(CustomResolutionText, Experimental, out _) ? "" : "请输入范围内的毫秒数，使用小数点，最多4位小数。";

    /// <summary>
    /// Conditions are tested in order, so only the first failing one's hint is shown; the last
    /// branch is the normal explanation once frame mode is off, status is current and the protocol
    /// matches.
    /// </summary>
    public string ClockValueGateText => AppSettingsStore.Read().FrameModeActive ? "先关闭帧格并退出目标游戏，再测试或更换使用值。"
        : !Backend.HasCurrentStatus ? "等待后端确认状态。"
        : State?.ClockValueProtocolVersion != 1 ? "当前后端不支持此功能，请使用完整新版程序。"
        : "测试仅临时请求所选值，不施加 CPU 负载；结束后释放，不代表游戏帧率收益。";
    public string SelectedClockValueText
    {
        get
        {
            // Settings are read once so mode, effective value and saved automatic value come from
            // one snapshot; values are in 100 ns units and divided by 10000.0 for milliseconds.
            var frame = AppSettingsStore.Read();
            var prepared = Services.PendulumFramePolicy.Prepared(_global, frame);
            var effective = Services.PendulumFramePolicy.Resolution(frame);
            var mode = frame.OptimalClockUseCustomResolution ? "自定义" : "自动/基础保存值";
            return $"帧格使用：{mode} {effective / 10000.0:0.0000}ms" +
                   (prepared ? "；准备已匹配。" : "；尚未完成当前来源的准备与验证。") +
                   $"\n自动保存值保留为 {frame.OptimalClockResolution100ns / 10000.0:0.0000}ms；未自动扫描时该数字不代表最优结果。";
        }
    }
    public string SleepTestResultText => ClockValuePresentation.Sleep(State?.SleepTest);
    /// <summary>
    /// Raises every property that depends on the custom input plus the clock-value gates and
    /// operation text; RaiseAll also calls this, so these bindings refresh on every general update.
    /// </summary>
    void RaiseCustom() { foreach (var n in new[] { nameof(ClockValuesEditable), nameof(CanCustomValue), nameof(CanUseAutomaticValue), nameof(CanTestAutomaticValue), nameof(CustomValueRangeText), nameof(CustomValueError), nameof(ClockValueGateText), nameof(SelectedClockValueText), nameof(SleepTestResultText) }) Raise(n); Raise(nameof(ClockValueOperationText)); Raise(nameof(CanCancelClockValue)); }
    /// <summary>
    /// Only signals the token; the running RunClockValueAsync still finishes, and its finally block
    /// disposes the source, clears the flags and refreshes.
    /// </summary>
    void CancelClockValue_Click(object sender, RoutedEventArgs e) { _scanCancellation?.Cancel(); _valueOperationText = "正在取消并确认释放临时请求…"; RaiseAll(); }
    /// <summary>
    /// All four buttons funnel into RunClockValueAsync, which rechecks the gate for the chosen
    /// action.
    /// </summary>
    async void SaveCustomValue_Click(object sender, RoutedEventArgs e) => await RunClockValueAsync(ClockValueAction.ValidateSave);
    async void UseAutomaticValue_Click(object sender, RoutedEventArgs e) => await RunClockValueAsync(ClockValueAction.UseAutomatic);
    async void TestCustomSleep_Click(object sender, RoutedEventArgs e) => await RunClockValueAsync(ClockValueAction.TestCustomSleep);
    async void TestAutomaticSleep_Click(object sender, RoutedEventArgs e) => await RunClockValueAsync(ClockValueAction.TestAutomaticSleep);
    /// <summary>
    /// Validates the action against its gate, optionally confirms, then sends the action and any
    /// parsed custom value to the backend with a cancellable token. The gates are checked again
    /// here because state may have changed since the button was enabled.
    /// </summary>
    async Task RunClockValueAsync(ClockValueAction action)
    {
        if (!ClockValuesEditable) return;
        // ValidateSave and TestCustomSleep use the typed value; the other two actions leave
        // customRequest null.
        bool custom = action is ClockValueAction.ValidateSave or ClockValueAction.TestCustomSleep;
        // && binds tighter than ||, so each action is checked only against its own gate: custom
        // actions need CanCustomValue, UseAutomatic needs CanUseAutomaticValue, TestAutomaticSleep
        // needs CanTestAutomaticValue.
        if (custom && !CanCustomValue || action == ClockValueAction.UseAutomatic && !CanUseAutomaticValue
            || action == ClockValueAction.TestAutomaticSleep && !CanTestAutomaticValue) return;
        uint? customRequest = null;
        if (custom)
            if (!ClockValueInput.TryParse(CustomResolutionText, Experimental, out var parsed)) return; else customRequest = parsed;
        // Setting _applying makes Busy true, which turns ClockValuesEditable and CanScan false, so
        // a second click or a scan cannot start mid-run; _clockValueBusy keeps CanCancelScan false
        // so only the clock-value cancel is live.
        _applying = true; _clockValueBusy = true; _scanCancellation = new CancellationTokenSource(); RaiseAll();
        try
        {
            // The dialog appears only in Experimental mode and not for UseAutomatic; otherwise
            // proceed is true without asking. Closing the dialog leaves proceed false, and finally
            // still resets state.
            bool proceed = !Experimental || action == ClockValueAction.UseAutomatic || await new ContentDialog { XamlRoot = XamlRoot, Title = "开始 DPC 辅助单值验证或 Sleep 测试？",
                Content = "将临时运行已核验的自备 DPC，配合工具子进程申请目标值；不施加 CPU 负载。结束或取消后确认释放。请先退出游戏；自定义值只有持有验证和释放都通过后才保存，原自动结果保留。", PrimaryButtonText = "开始", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Close }.ShowAsync() == ContentDialogResult.Primary;
            // The progress text is raised before the await so it shows during the backend call;
            // the returned Message then replaces it.
            if (proceed) { _valueOperationText = "正在请求并核对分辨率，等待测量与释放完成…"; RaiseAll(); _valueOperationText = (await Backend.ClockValueAsync(action, customRequest, _scanCancellation.Token)).Message; }
        }
        catch (Exception ex) { _valueOperationText = "分辨率操作未完成：" + ex.Message; Log.Warn(_valueOperationText); }
        finally { _scanCancellation?.Dispose(); _scanCancellation = null; _applying = false; _clockValueBusy = false; await RefreshAsync(); RaiseAll(); }
    }
    /// <summary>
    /// Reading the environment needs no backend status, unlike the change actions; it is blocked
    /// while busy, while a read is in progress, in frame mode, during a delta session or under a
    /// write blocker.
    /// </summary>
    public bool CanReadClockEnvironment => !Busy && !_environmentRefreshing && !AppSettingsStore.Read().FrameModeActive
                                           && PageBackendSessions.Manager.DeltaRunning == false
                                           && PageBackendSessions.SystemWriteBlocker == null;
    bool _environmentRefreshing;
    /// <summary>
    /// Last detection result; every environment gate and ClockEnvironmentDetail read it, and each
    /// read or read failure replaces it wholesale.
    /// </summary>
    ClockEnvironmentStatus _clockEnvironment = new();
    string _clockEnvironmentResult = "";
    /// <summary>
    /// Changes additionally need a current backend status with no active holding and no error; each
    /// public gate below ANDs this with the matching permission flag from the last detection.
    /// </summary>
    bool CanChangeClockEnvironment => CanReadClockEnvironment && Backend.HasCurrentStatus && State?.Holding != true && State?.HasError != true;
    public bool CanDefaultClockSource => CanChangeClockEnvironment && _clockEnvironment.CanDefaultSource;
    public bool CanDisableHpetDevice => CanChangeClockEnvironment && _clockEnvironment.CanDisableHpet;
    public bool CanRestoreClockSource => CanChangeClockEnvironment && _clockEnvironment.CanRestoreSource;
    public bool CanRestoreHpetDevice => CanChangeClockEnvironment && _clockEnvironment.CanRestoreHpet;
    public string ClockEnvironmentMessage => _clockEnvironment.Message;
    public string ClockEnvironmentResult => _clockEnvironmentResult;
    public string ClockEnvironmentDetail
    {
        get
        {
            // Empty BCD values display as a not-configured label rather than a blank.
            string Value(string value) => value.Length == 0 ? "未配置" : value;
            var system = _clockEnvironment.System;
            // A null System means no detection has produced system data, so a prompt to run
            // detection replaces the details.
            if (system == null) return "关闭帧格并退出游戏后，点击检测计时源与设备。";
            string bcd = system.Bcd is { } b
                ? "useplatformclock：" + Value(b.Clock) + "；useplatformtick：" + Value(b.Tick) + (b.InheritedOverride ? "\n发现继承启动项含平台覆盖，本入口不修改继承项，请人工核对。" : "")
                : "启动计时源：未能读取";
            // Unreadable devices, an empty list and a device list give distinct text; each device
            // shows disabled, enabled when its problem code is 0, or abnormal with the nonzero
            // code in brackets.
            string devices = !system.DevicesReadable ? "HPET 设备：未能读取" :
                system.Devices.Count == 0 ? "未发现可识别的 HPET 设备" :
                string.Join("\n", system.Devices.Select(d => d.InstanceId + "：" + (d.Disabled ? "已禁用" : d.Problem == 0 ? "已启用" : "设备异常（" + d.Problem + "）")));
            return $"CPU 厂商：{system.CpuVendor}\n{bcd}\n{devices}\n平台计时源原始备份：{(_clockEnvironment.SourceBackup ? "有" : "无待恢复项")}；HPET 原始备份：{(_clockEnvironment.HpetBackup ? "有" : "无待恢复项")}";
        }
    }
    void RaiseClockEnvironment()
    {
        foreach (var n in new[] { nameof(CanReadClockEnvironment), nameof(CanDefaultClockSource),
            nameof(CanDisableHpetDevice), nameof(CanRestoreClockSource), nameof(CanRestoreHpetDevice),
            nameof(ClockEnvironmentMessage), nameof(ClockEnvironmentResult), nameof(ClockEnvironmentDetail) }) Raise(n);
    }
    /// <summary>
    /// Asks the system backend for the environment and stores the typed data through
    /// BackendResults.RequireData under a label for its messages; callers handle exceptions.
    /// </summary>
    async Task ReadClockEnvironmentAsync() => _clockEnvironment = BackendResults.RequireData<ClockEnvironmentStatus>(
        await _system.InvokeAsync("system.clock-environment.read", new EmptyRequest(), null), "检测计时源与 HPET");
    async void ReadClockEnvironment_Click(object sender, RoutedEventArgs e)
    {
        // _environmentRefreshing makes CanReadClockEnvironment false during the read, so repeated
        // clicks are ignored; on failure the cached status is replaced by one carrying only the
        // error message.
        if (!CanReadClockEnvironment) return;
        _environmentRefreshing = true;
        RaiseAll();
        try { await ReadClockEnvironmentAsync(); }
        catch (Exception ex) { _clockEnvironment = new ClockEnvironmentStatus { Message = "读取未完成：" + ex.Message }; }
        finally { _environmentRefreshing = false; RaiseAll(); }
    }
    async void DefaultClockSource_Click(object sender, RoutedEventArgs e) => await ChangeClockEnvironmentAsync(ClockEnvironmentAction.DefaultSource);
    async void DisableHpetDevice_Click(object sender, RoutedEventArgs e) => await ChangeClockEnvironmentAsync(ClockEnvironmentAction.DisableHpet);
    async void RestoreClockSource_Click(object sender, RoutedEventArgs e) => await ChangeClockEnvironmentAsync(ClockEnvironmentAction.RestoreSource);
    async void RestoreHpetDevice_Click(object sender, RoutedEventArgs e) => await ChangeClockEnvironmentAsync(ClockEnvironmentAction.RestoreHpet);
    /// <summary>
    /// Rechecks the gate, re-reads the environment so the dialog and fingerprint reflect current
    /// state, confirms, then sends the change with that fingerprint and re-reads to show the
    /// outcome.
    /// </summary>
    async Task ChangeClockEnvironmentAsync(ClockEnvironmentAction action)
    {
        // Maps each action to its own gate; any other action maps to false and is ignored.
        bool allowed = action switch
        {
            ClockEnvironmentAction.DefaultSource => CanDefaultClockSource,
            ClockEnvironmentAction.DisableHpet => CanDisableHpetDevice,
            ClockEnvironmentAction.RestoreSource => CanRestoreClockSource,
            ClockEnvironmentAction.RestoreHpet => CanRestoreHpetDevice,
            _ => false,
        };
        if (!allowed) return;
        _applying = true;
        RaiseAll();
        try
        {
            // Both the fingerprint sent to the backend and the detail text in the dialog come from
            // this fresh read, not from an older detection.
            await ReadClockEnvironmentAsync();
            var state = _clockEnvironment;
            // Two policy flags pick one of four title and body pairs: restore or apply, timing
            // source or HPET device.
            bool source = ClockEnvironmentPolicy.IsSource(action);
            bool restore = ClockEnvironmentPolicy.IsRestore(action);
            string title = restore
                ? source ? "按原始备份恢复平台计时源？" : "按原始备份恢复 HPET？"
                : source ? "恢复 Windows 默认计时源选择？" : "禁用 HPET 设备？";
            string content = restore
                ? source ? "只还原本功能记录的计时源原值。须先恢复尚未完成的 HPET 备份。" : "按备份恢复 HPET 设备原状态；本版设备备份不涉及 BCD。若备份来自旧版联动操作，仍先恢复设备，再还原其中记录的计时源原值。身份不符或设备恢复失败时停止并保留备份。"
                : source ? "先保存原值，再移除当前启动项的 useplatformclock 与 useplatformtick 覆盖，让 Windows 自动选择。此操作不保证强制使用 TSC。"
                : "先备份所列 HPET 设备原状态，再持久禁用已启用的设备并逐项回读，相当于在设备管理器中禁用这些设备。不修改 useplatformclock、useplatformtick 或其他 BCD 项。原本已禁用的设备在恢复时保持禁用；任一步失败即停止并保留备份。此操作不保证强制使用 TSC 或改善游戏延迟。";
            // The appended detail is built after the refresh above, so the dialog lists current
            // BCD values, devices and backup state.
            content += "\n\n动态节拍保持原样。操作后请手动重启，旧钟摆扫描与自定义验证须重新确认。" + "\n\n" + ClockEnvironmentDetail;
            var confirm = new ContentDialog { XamlRoot = XamlRoot, Title = title, Content = new ScrollViewer { MaxHeight = 420, Content = new TextBlock { Text = content, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true } },
                PrimaryButtonText = restore ? "按备份恢复" : "备份并应用", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Close };
            // Returning here still runs finally, which clears _applying and refreshes.
            if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;
            // Checked after the dialog because confirming can take time; a blocker that appeared
            // meanwhile aborts through the catch below.
            string? blocker = PageBackendSessions.SystemWriteBlocker;
            if (blocker != null) throw new InvalidOperationException(blocker);
            var result = await _system.InvokeAsync("system.clock-environment.change",
                new ClockEnvironmentArgs(action, state.Fingerprint, true));
            _clockEnvironmentResult = result.Message;
            // Review or pending-restore flags append an instruction to the backend message.
            if (result.RequiresReview || result.PendingRestore) _clockEnvironmentResult += "\n请先在后端待核对记录中完成核对与恢复。";
            // Re-reads so the environment gates reflect backups and device states after the
            // change.
            await ReadClockEnvironmentAsync();
        }
        catch (Exception ex) { _clockEnvironmentResult = "计时源操作未完成：" + ex.Message; }
        finally { _applying = false; await RefreshAsync(); RaiseAll(); }
    }
    /// <summary>
    /// Shared singleton; State, status freshness and backend calls other than those on _system go
    /// through it.
    /// </summary>
    static BackendProcmanService Backend => BackendProcmanService.Instance;
    static OptimalClockSnapshot? State => Backend.ClockState;
    static bool Supported => PendulumGlobalInspection.Supported;
    static bool Experimental => PendulumGlobalInspection.ExperimentalWindows10;
    public event PropertyChangedEventHandler? PropertyChanged;
    void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    string _refreshError = "", _operationText = "";
    /// <summary>
    /// Latest global inspection, replaced by RefreshAsync and read by most gates; it is a default
    /// instance until the first refresh completes.
    /// </summary>
    PendulumGlobalStatus _global = new();
    /// <summary>
    /// _applying is the page-wide busy flag; _loaded stops handlers after unload; _refreshing
    /// blocks overlapping refreshes and makes the toggle handlers ignore binding-driven changes.
    /// </summary>
    bool _applying, _loaded, _refreshing;
    readonly BackendCaller _system = new("system");
    /// <summary>
    /// Periodic refresh while the window is presented; SetWindowPresented starts and stops it, and
    /// unloading stops it.
    /// </summary>
    readonly DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Shared by scans and clock-value runs; non-null only while one of them is in flight.
    /// </summary>
    CancellationTokenSource? _scanCancellation;

    public OptimalClockPage()
    {
        InitializeComponent();
        // StatusUpdated is subscribed in OnLoaded instead of here so that it pairs with the
        // unsubscribe in OnUnloaded.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        _statusTimer.Tick += OnStatusTick;
    }

    public bool Editable => Supported && !Experimental && !_applying && _global.Readable
                            && PageBackendSessions.SystemWriteBlocker == null;
    public Microsoft.UI.Xaml.Visibility GlobalSettingsVisibility
        => Experimental ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
    public Microsoft.UI.Xaml.Visibility ExperimentalVisibility
        => Experimental ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
    public string PageDescription => "游戏运行正常？可以保持默认，不必做测试。如果想知道换一种计时设置，电脑能否更准时地唤醒程序，可以在这里比较。测的不是游戏帧数，也不会自动套用结果。";
    public string SelectionTitle => "2　比较哪种设置让程序醒得更准时";
    public string SelectionHelp => "测量 Sleep(1) 与 144 Hz 周期的晚醒和漏周期。快速检测只提名；完整验证重新交替测量基准与候选，只生成报告。";
    public string ProbeLabel => Experimental ? "仅检测 DPC（不保存）" : "仅检测兼容性（无 CPU 负载）";
    public string SelectLabel => "开始完整比较";
    public string ScanPrerequisiteText => Experimental ? "先退出游戏、关闭帧格，并在上方核验自己的 DPC 文件。测试期间会临时运行它，有蓝屏风险。"
                                                       : "确认上方的系统设置已就绪，然后退出游戏、关闭帧格。";
    public bool CanScan => Supported && !Busy && _global.Ready;
    /// <summary>
    /// Clock-value runs also set _applying and a token source but set _clockValueBusy too, which
    /// keeps this scan cancel disabled for them.
    /// </summary>
    public bool CanCancelScan => _applying && !_clockValueBusy && _scanCancellation != null;
    public bool CanRefresh => Supported && !Busy;
    public bool DpcWindowHidden => AppSettingsStore.Read().OptimalClockDpcWindowHidden;
    void DpcWindowHidden_Toggled(object sender, RoutedEventArgs e)
    {
        // Ignores events before loading, during a refresh or operation, and when the switch
        // already matches the stored setting, so binding updates from RaiseAll do not write the
        // setting back.
        if (!_loaded || _refreshing || _applying || sender is not ToggleSwitch toggle || toggle.IsOn == DpcWindowHidden) return;
        try { AppSettingsStore.UpdateRequired(s => s.OptimalClockDpcWindowHidden = toggle.IsOn);
            _operationText = toggle.IsOn ? "已启用隐藏，核验成功的自有DPC窗口会持续隐藏。" : "已关闭隐藏，自有DPC窗口将在下一次核对时显示。"; }
        catch (Exception ex) { _operationText = "窗口设置未保存：" + ex.Message; }
        RaiseAll();
    }
    public bool CanPrepareDriver => Experimental && !_applying && PageBackendSessions.SystemWriteBlocker == null;
    public bool Busy => _applying;
    public bool GlobalIsOn => _global.Configured;
    public bool CanRegister => Editable && (_global.NeedsRegistration || _global.PendingRecovery);
    public string GlobalStatusText => _global.Message;
    public string OperationText => string.IsNullOrEmpty(_operationText)
        ? "还没有本次操作的结果。比较结束后，结论会显示在这里。" : _operationText;
    public string DpcPathText => _global.Win10Dpc?.ExePath is {Length: >0} path
        ? "已核验原件：" + path : "尚未选择原版 DPC EXE；工具不会自动下载或复制第三方原件。";
    public string FrameLinkText => Experimental
        ? "保存后可在帧格页开启或关闭钟摆联动：基础方式只运行 DPC；算法或自定义方式同时运行 DPC 和额外请求。DPC 退出后不反复拉起。"
        : "这里显示帧格的实际状态。准备完成且帧格和钟摆联动均开启时才使用保存值；关闭联动或帧格即释放。比较报告不会替换保存值。";
    /// <summary>
    /// Tested in priority order, first match wins: support, global readiness, refresh error,
    /// freshness, backend error, then holding states from most to least specific, with the backend
    /// message as fallback.
    /// </summary>
    public string StatusText
    {
        get
        {
            if (!Supported) return "此系统版本不支持钟摆计划。";
            if (!_global.Ready) return _global.Message;
            if (_refreshError.Length > 0) return "状态读取失败，无法确认锁定：" + _refreshError;
            var s = State;
            if (!Backend.HasCurrentStatus || s is null || !BackendProcmanService.IsFresh(s.UpdatedUtc))
                return "当前锁定状态尚未确认，请刷新；历史快照不能代表当前状态。";
            if (s.HasError) return "锁定未确认：" + s.Message;
            if (s.Holding && s.DpcProcessVerified && s.VerifiedGlobal)
                return $"DPC辅助持有：DPC基底1ms，额外目标{Ms(s.Resolution100ns):0.0000}ms，当前{Ms(s.Current100ns):0.0000}ms；独立等待{s.RequestlessMilliseconds:0.####}ms。";
            if (s.Holding && s.DpcProcessVerified)
            {
                var dpcCurrent = s.Current100ns;
                // Values are in 100 ns units, so 1 to 10_000 accepts a current resolution up to 1
                // ms; 0 or anything larger is reported as invalid.
                if (dpcCurrent is < 1 or > 10_000) return "DPC 当前分辨率读数无效。";
                return $"自备 DPC 正在常驻：原版目标1.0000ms，当前{Ms(s.Current100ns):0.0000}ms；进程和服务已核验，未验证Sleep或游戏效果。";
            }
            if (s.Holding && s.KernelResolutionVerified)
            {
                // Accepted when the request is 0.5 to 1 ms, the grant is nonzero and at most 1 ms,
                // and current exceeds the request by at most 50 units (5 µs): request 5000, grant
                // 5000, current 5040 passes; current 5100 fails.
                if (s.Resolution100ns is >= 5_000u and <= 10_000u
                    && s.Granted100ns is > 0u and <= 10_000u
                    && s.Current100ns > 0u && s.Current100ns <= s.Resolution100ns + 50)
                    return $"Win10 驱动分辨率已确认：请求 {Ms(s.Resolution100ns):0.0000}ms，授予 {Ms(s.Granted100ns):0.0000}ms，当前 {Ms(s.Current100ns):0.0000}ms。";
                return "驱动分辨率读数无效，无法确认请求。";
            }
            // Sanity range: target at least 5000 units (0.5 ms) for a custom value or 5100
            // otherwise, at most 156_250 (15.625 ms), and current within 1 to 156_250.
            if (s.Holding && (s.Resolution100ns < (s.CustomResolutionActive ? 5_000u : 5_100u)
                || s.Resolution100ns > 156_250
                || s.Current100ns is < 1 or > 156_250))
                return "计时器读数无效，无法确认锁定。";
            // Current more than 10 units (1 µs) below target means a finer value than requested is
            // in effect; target 10000 with current 5000 gives 5010 < 10000 and lands here.
            if (s.Holding && s.Current100ns + 10 < s.Resolution100ns) return
                $"当前使用的不是帧格设定的值：目标 {Ms(s.Resolution100ns):0.0000} ms，系统当前 {Ms(s.Current100ns):0.0000} ms；可在历史提醒中查看记录。";
            // Current more than 500 units (0.05 ms) above target means the lock did not take:
            // target 5000 with current 5600 lands here, while 5400 falls through to the next
            // check.
            if (s.Holding && s.Current100ns > s.Resolution100ns + 500)
                return
                    $"锁定未生效：目标 {Ms(s.Resolution100ns):0.0000} ms，系统当前 {Ms(s.Current100ns):0.0000} ms。";
            if (s.Holding && s.VerifiedGlobal) return
                $"帧格正在锁定 {Ms(s.Resolution100ns):0.0000} ms（系统当前 {Ms(s.Current100ns):0.0000} ms）";
            return s.Message;
        }
    }
    /// <summary>
    /// Joins the optional best values, scan mode, margin, load, times and history error with a
    /// semicolon separator; absent optional values are simply left out.
    /// </summary>
    public string DetailText
    {
        get
        {
            var s = State;
            if (s is null || !Backend.HasCurrentStatus || !BackendProcmanService.IsFresh(s.UpdatedUtc))
                return "等待后端当前状态；关闭页面后，帧格仍按已有后台循环持续核对。";
            var items = new List<string>();
            // In Experimental mode without a saved algorithm scan, a fixed explanation replaces
            // the list.
            if (Experimental && !IsDpcAlgorithmSaved)
                return "仅核对本工具启动的DPC、原版驱动服务和系统读数；没有直接读取其授予值，不保证反作弊兼容。不会关闭外部DPC或研究插件的实例。";
            if (s.BestLock100ns is { } bestLock) items.Add($"稳定侧锁定值 {Ms(bestLock):0.0000} ms");
            if (s.BestTypical100ns is { } bestTypical)
                items.Add($"典型值 {Ms(bestTypical):0.0000} ms，等待 {s.BestTypicalMedianMs:0.###} ms");
            if (s.BestStable100ns is { } bestStable)
                items.Add($"更稳值 {Ms(bestStable):0.0000} ms，等待 {s.BestStableMedianMs:0.###} ms");
            items.Add(ModeLabel(s.ScanMode));
            if (s.ScanSafetyMarginMs > 0) items.Add($"安全裕量 {s.ScanSafetyMarginMs:0.0000} ms");
            if (s.ScanStableConditions.Length > 0) items.Add("三条件 " + s.ScanStableConditions);
            if (s.ScanLoadThreads > 0) items.Add($"测量负载 {s.ScanLoadThreads} 线程");
            if (s.ScanUtc is { } time) items.Add($"扫描于 {time.ToLocalTime():yyyy-MM-dd HH:mm}");
            if (s.GlobalVerifiedUtc is { } verified) items.Add($"无请求进程复验于 {verified.ToLocalTime():HH:mm:ss}，等待 {s.RequestlessMilliseconds:0.####} ms");
            if (s.DiagnosticHistoryError.Length > 0) items.Add(s.DiagnosticHistoryError);
            return string.Join("；", items);
        }
    }
    public string ScanText
    {
        get
        {
            if (_applying) return "操作进行中，请稍候…";
            if (!Experimental)
            {
                // Outside Experimental mode the saved scan time, mode and value come straight from
                // settings.
                if (AppSettingsStore.Read().OptimalClockScanUtc is { } basicSaved)
                    return $"最近扫描：{basicSaved.ToLocalTime():yyyy-MM-dd HH:mm}（{ModeLabel(AppSettingsStore.Read().OptimalClockScanMode)}，为上次实际扫描模式）；保存值 {Ms(AppSettingsStore.Read().OptimalClockResolution100ns):0.0000} ms";
                return "尚无已保存的扫描值。运行比较只生成报告，不会在这里新增保存值。";
            }
            var scan = AppSettingsStore.Read().OptimalClockScanUtc;
            // || binds looser than &&: nothing is reported when no scan time is saved, or when the
            // saved platform differs from the current one and the save is not the algorithm
            // variant, whose platform string carries a suffix and so never equals the plain id.
            if (scan is not { } saved || AppSettingsStore.Read().OptimalClockScanPlatform != _global.PlatformId && !IsDpcAlgorithmSaved)
                return "尚未保存当前来源。仅检测不会保存；可保存基础1ms；新对照测量只生成报告。";
            return IsDpcAlgorithmSaved
                ? $"最近算法保存：{saved.ToLocalTime():yyyy-MM-dd HH:mm}（{ModeLabel(AppSettingsStore.Read().OptimalClockScanMode)}），目标{Ms(AppSettingsStore.Read().OptimalClockResolution100ns):0.0000}ms，DPC基底1ms。"
                : $"最近基础DPC保存：{saved.ToLocalTime():yyyy-MM-dd HH:mm}；目标1.0000ms。";
        }
    }
    public string DiagnosticText
    {
        get
        {
            var s = State;
            var mode = Experimental
                ? "Win10日志记录基础DPC检测、算法候选/Sleep/CPU负载、联合持有与释放；基础1ms检测不测Sleep。\n"
                : "Win11 日志记录兼容检测、算法与负载、候选统计、锁定复验、精度变化及释放结果。\n";
            // Shows the backend's log path when non-empty, otherwise the local log directory.
            var text = mode + (s?.DiagnosticLogPath is {Length: >0} path ? path : Log.LogDirectory) +
                       "\n日志有大小和数量上限；可打开文件夹复制 pendulum_ 开头的文件反馈。";
            if (s?.DiagnosticLogError is {Length: >0} error) text += "\n" + error;
            return text;
        }
    }
    public string HistoryText
    {
        get
        {
            var notices = State?.Notices;
            // A null or empty notice list both yield the no-reminder text.
            if (notices is null || notices.Count == 0) return "暂无已记录的精度覆盖或锁定失效提醒。";
            // Only the first eight notices are shown, each with its timestamps, target and
            // observed values, and either its recovery time or an unrecovered note.
            return "以下为已保存的历史提醒，当前是否生效以上方状态为准。\n\n" + string.Join("\n\n", notices.Take(8).Select(n =>
                $"{n.FirstSeenUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss} · 目标 {Ms(n.Requested100ns):0.0000} ms / 观测 {Ms(n.Observed100ns):0.0000} ms\n" + n.Message
                + (n.RecoveredUtc is { } recovered ? $"\n已于 {recovered.ToLocalTime():yyyy-MM-dd HH:mm:ss} 检测恢复。" : "\n末次记录尚未确认恢复。")));
        }
    }

    /// <summary>
    /// Converts 100 ns units to milliseconds: 10_000 gives 1.0 and 156_250 gives 15.625.
    /// </summary>
    static double Ms(uint value) => value / 10_000.0;
    /// <summary>
    /// True when the saved scan platform equals the current platform id with the algorithm suffix
    /// appended.
    /// </summary>
    bool IsDpcAlgorithmSaved => AppSettingsStore.Read().OptimalClockScanPlatform == _global.PlatformId + "/algorithms-v1";

    /// <summary>
    /// Raises every bound property, including the custom and environment groups; getters recompute
    /// from the current fields and settings on each raise.
    /// </summary>
    void RaiseAll()
    {
        RaiseCustom();
        RaiseClockEnvironment();
        foreach (var n in new[]
        {
            nameof(Editable), nameof(CanScan), nameof(CanRefresh), nameof(Busy), nameof(GlobalIsOn),
            nameof(CanRegister), nameof(GlobalStatusText), nameof(StatusText), nameof(DetailText), nameof(FrameLinkText),
            nameof(ScanText), nameof(HistoryText), nameof(OperationText),
        }) Raise(n);
        Raise(nameof(GlobalSettingsVisibility));
        Raise(nameof(ExperimentalVisibility));
        Raise(nameof(ScanPrerequisiteText));
        Raise(nameof(DiagnosticText));
        Raise(nameof(CanPrepareDriver));
        Raise(nameof(CanCancelScan));
        Raise(nameof(DpcWindowHidden));
        Raise(nameof(DpcPathText));
    }

    void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again after navigation; the guard keeps the status handler from being
        // subscribed twice.
        if (_loaded) return;
        // On unsupported systems the page navigates away and stays unloaded, so no timer or
        // subscription starts.
        if (!Supported) { App.MainWindow?.NavigateByTag("dashboard"); return; }
        _loaded = true;
        Backend.StatusUpdated += OnStatusUpdated;
        SetWindowPresented(App.MainWindow?.IsUiPresented ?? true);
    }

    /// <summary>
    /// Called on load and when presentation changes: hiding stops the timer; presenting starts it
    /// once, raises all properties and refreshes unless an operation is running.
    /// </summary>
    internal void SetWindowPresented(bool presented)
    {
        if (!_loaded)
            return;
        if (!presented)
        {
            _statusTimer.Stop();
            return;
        }
        // A running timer means the page was already presented, so a repeat call triggers no extra
        // refresh.
        if (_statusTimer.IsEnabled)
            return;
        _statusTimer.Start();
        RaiseAll();
        if (!_applying)
            _ = RefreshAsync();
    }

    void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _loaded = false;
        _statusTimer.Stop();
        Backend.StatusUpdated -= OnStatusUpdated;
        // Signals any running scan or clock-value run; that run's own finally still disposes the
        // token source.
        _scanCancellation?.Cancel();
    }

    async void OnStatusTick(object? sender, object e)
    {
        // Skips ticks after unload, after the timer was stopped, or while the window is hidden.
        if (!_loaded || !_statusTimer.IsEnabled || App.MainWindow?.IsUiPresented == false)
            return;
        RaiseAll();
        // Skipped during an operation because every operation refreshes in its own finally block.
        if (!_applying) await RefreshAsync();
    }

    void OnStatusUpdated(ProcmanStatusSnapshot snapshot)
    {
        // The raise is queued onto the page's dispatcher queue so bindings update on the UI
        // thread; a null queue drops the update.
        DispatcherQueue?.TryEnqueue(RaiseAll);
    }

    /// <summary>
    /// Re-reads the global inspection and requests a backend status; a failure in either stores its
    /// message in _refreshError, which StatusText shows first, and success clears it.
    /// </summary>
    async Task RefreshAsync()
    {
        // Overlapping calls from the timer, buttons and operation cleanup return immediately.
        if (_refreshing || !Supported) return;
        _refreshing = true;
        try
        {
            _global = await PendulumGlobalInspection.ReadAsync();
            // The return value is unused; the page reads status through Backend.ClockState and
            // HasCurrentStatus.
            await Backend.InvokeAsync("procman.status", new EmptyRequest());
            _refreshError = "";
        }
        catch (Exception ex)
        {
            _refreshError = ex.Message;
        }
        finally
        {
            // RaiseAll runs while _refreshing is still true, so toggle handlers fired by rebinding
            // see it and ignore the change.
            RaiseAll();
            _refreshing = false;
        }
    }

    async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    async void Global_Toggled(object sender, RoutedEventArgs e)
    {
        // Acts only after load, outside refresh or an operation, and only when the switch differs
        // from the configured state.
        if (!_loaded || _refreshing || _applying || sender is not ToggleSwitch toggle
            || toggle.IsOn == GlobalIsOn) return;
        await ConfigureGlobalAsync(toggle.IsOn);
    }

    async void RegisterGlobal_Click(object sender, RoutedEventArgs e) => await ConfigureGlobalAsync(true);

    /// <summary>
    /// Re-reads the global status for a fresh fingerprint, confirms, checks for a blocker, sends
    /// the configure request, then resyncs the frame background; result JSON is deserialized when
    /// present, otherwise a failure is built from the message.
    /// </summary>
    async Task ConfigureGlobalAsync(bool enabled)
    {
        if (!Editable)
        {
            // Raising re-pushes the bound values without starting an operation.
            RaiseAll(); return;
        }
        _applying = true;
        RaiseAll();
        try
        {
            var status = await PendulumGlobalInspection.ReadAsync();
            // An unreadable status aborts with its message before any dialog opens.
            if (!status.Readable) throw new InvalidOperationException(status.Message);
            var confirm = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = enabled ? "允许计时设置对其他程序生效？" : "关闭全局计时设置？",
                Content = "将保存固定的系统全局计时器设置，并备份修改前的值。必须手动重启电脑后，系统设置才会生效。工具不会自动重启。" +
                          (enabled ? "\n重启前钟摆计划不能扫描或锁定。" : "\n关闭后钟摆计划停止扫描与锁定，帧格其他功能可继续使用。"),
                PrimaryButtonText = "保存设置",
                CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Close
            };
            if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;
            // Checked after the dialog, as in the clock-environment change, so a blocker raised
            // while confirming still stops the write.
            string? blocker = PageBackendSessions.SystemWriteBlocker;
            if (blocker != null) throw new InvalidOperationException(blocker);
            var result = await _system.InvokeAsync(
                "system.pendulum.global.configure",
                new PendulumGlobalArgs(enabled, status.Fingerprint));
            var operation = result.Data is { } json
                ? BackendJson.Deserialize<OperationResult>(json)
                : OperationResult.Fail(result.Message);
            _operationText = operation.Message;
            await Backend.SyncFrameBackgroundAsync();
        }
        catch (Exception ex)
        {
            _operationText = "全局精度设置未完成：" + ex.Message;
            Log.Warn(_operationText);
        }
        finally
        {
            _applying = false;
            await RefreshAsync();
            RaiseAll();
        }
    }

    /// <summary>
    /// Any mode other than Mode2ReportOnly is labelled as algorithm 1.
    /// </summary>
    private static string ModeLabel(OptimalClockScanMode mode) =>
        mode == OptimalClockScanMode.Mode2ReportOnly ? "算法2（更激进）" : "算法1（更稳定）";
    /// <summary>
    /// Full and quick comparisons differ only in the quick flag; Compatibility_Click passes quick
    /// true, but compatibilityOnly routes it to the probe instead.
    /// </summary>
    async void Scan_Click(object sender, RoutedEventArgs e) => await ScanAsync(false);
    async void QuickScan_Click(object sender, RoutedEventArgs e) => await ScanAsync(true);
    async void Compatibility_Click(object sender, RoutedEventArgs e) => await ScanAsync(true, compatibilityOnly: true);

    async void DriverGuide_Click(object sender, RoutedEventArgs e)
    {
        var guide = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "准备 Win10 钟摆驱动",
            Content = "玩家自行准备原版DPC Latency Checker 1.4.0 EXE（306928字节）。工具仅记录并核验本地原件，不提供下载、嵌入或提取驱动。\n\n核验文件只记录路径。“仅检测”不保存设置；只有想让帧格使用基础 1 ms 时，才选“检测并保存”。帧格关闭或退出工具时会释放 DPC。原版自行加载其驱动并固定申请1ms。DPC已知有CVE-2025-51619蓝屏缺陷，有签名不代表反作弊兼容。系统阻止时不会关闭安全保护。\n\n先前研究插件或外部DPC应自行释放，本工具不会接管。释放未确认会保留专用记录；请关闭帧格后点“释放并核对DPC”。\n\n旧自研驱动、测试证书与TESTSIGNING不会被自动改动。恢复旧环境的方法见程序目录Docs/Pendulum/Win10-DPC.md。",
            CloseButtonText = "知道了"
        };
        await guide.ShowAsync();
    }
    async void PrepareDriver_Click(object sender, RoutedEventArgs e)
    {
        // Picks an executable starting from the saved path, confirms, then hands the path to
        // ConfigureDpcAsync; a null path from the picker or a closed dialog ends without changes.
        if (!CanPrepareDriver) return;
        try
        {
            if (App.MainWindow is null) return;
            var path = FolderPickerDialog.PickExecutable(WindowNative.GetWindowHandle(App.MainWindow),
                AppSettingsStore.Read().OptimalClockDpcExePath, "选择原版 DPC EXE");
            if (path == null) return;
            var confirm = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "记录并使用自备 DPC？",
                Content = "将核验所选原版1.4.0文件（306928字节），只保存路径，不复制或运行原件。\n\n之后检测/帧格会启动该程序，它会自行加载旧内核驱动并申请1ms。存在CVE-2025-51619蓝屏缺陷，反作弊兼容性未验收；文件有签名不等于安全保证。工具不修改证书、TESTSIGNING或启动保护。\n\n请仅在已接受这些限制的Win10环境使用，并先退出游戏。",
                PrimaryButtonText = "同意并核验",
                CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Close
            };
            if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;
            await ConfigureDpcAsync(path);
        }
        catch (Exception ex) { _operationText = "DPC 文件选择未完成：" + ex.Message; RaiseAll(); }
    }

    /// <summary>
    /// Sends the path to the backend for checking and recording; ClearDpc_Click passes an empty
    /// string through the same call.
    /// </summary>
    async Task ConfigureDpcAsync(string? path)
    {
        _applying = true;
        _operationText = "正在核验原件，请稍候…";
        RaiseAll();
        try
        {
            var result = await Backend.InvokeAsync("procman.clock.dpc.configure",
                new DpcPendulumConfigureArgs(path, true));
            _operationText = result.Message;
        }
        catch (Exception ex)
        {
            _operationText = "DPC 配置未完成：" + ex.Message;
        }
        finally
        {
            _applying = false;
            await RefreshAsync();
            RaiseAll();
        }
    }

    async void ClearDpc_Click(object sender, RoutedEventArgs e)
    {
        if (!CanPrepareDriver)
            return;
        await ConfigureDpcAsync("");
    }

    async void ReleaseDpc_Click(object sender, RoutedEventArgs e)
    {
        // Gated by CanRefresh rather than CanPrepareDriver, so release stays available outside
        // Experimental mode and under a system-write blocker.
        if (!CanRefresh) return;
        _applying = true; RaiseAll();
        try
        {
            _operationText = (await Backend.ReleaseClockAsync()).Message;
        }
        catch (Exception ex) { _operationText = "DPC 释放核对未完成：" + ex.Message; }
        finally { _applying = false; await RefreshAsync(); }
    }

    async void DriverFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Resolves the docs folder under the application base directory; a missing folder or
            // failed launch is reported as operation text.
            var folder = Path.Combine(AppContext.BaseDirectory, "Docs", "Pendulum");
            if (!Directory.Exists(folder))
                throw new DirectoryNotFoundException("随包驱动文件夹缺失，请重新获取完整的 Alpha0.935 安装包。");
            if (!await Windows.System.Launcher.LaunchFolderPathAsync(folder))
                throw new IOException("未能打开驱动文件夹。");
        }
        catch (Exception ex)
        {
            _operationText = ex.Message;
            Raise(nameof(OperationText));
        }
    }

    async void BasicDpcSave_Click(object sender, RoutedEventArgs e) => await ScanAsync(false, basicDpc: true);

    void CancelScan_Click(object sender, RoutedEventArgs e)
    {
        // Only signals; ScanAsync's finally disposes the source and resets the flags.
        _scanCancellation?.Cancel();
        _operationText = "正在取消并释放临时请求，请稍候…";
        RaiseAll();
    }

    /// <summary>
    /// Routes to one of three backend operations: compatibility probe, basic DPC scan with save, or
    /// wake comparison; compatibilityOnly takes precedence over basicDpc.
    /// </summary>
    async Task ScanAsync(bool quick, bool compatibilityOnly = false, bool basicDpc = false)
    {
        if (!CanScan) return;
        _applying = true;
        _scanCancellation = new CancellationTokenSource();
        RaiseAll();
        try
        {
            // Confirmation is skipped only outside Experimental mode for compatibility or basic
            // runs; in Experimental mode every run asks first.
            if (Experimental || !compatibilityOnly && !basicDpc)
            {
                var confirm = new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    Title = Experimental ? "临时运行自备 DPC？有蓝屏风险" : "开始比较计时设置？",
                    Content = compatibilityOnly || basicDpc
                        ? "将临时运行原版DPC并核对1ms，结束后正常关闭；不测量Sleep或施加CPU负载。" + (compatibilityOnly ? "本次只检测，不保存。" : "通过后保存基础1ms方式。")
                        : (Experimental ? "将临时运行自备 DPC，反作弊兼容性未经验证。" : "") + "请关闭帧格并退出游戏。测量会施加 CPU 负载，比较独立进程的唤醒表现；结束后释放，仅生成报告。",
                    PrimaryButtonText = "开始检测",
                    CloseButtonText = "取消",
                    DefaultButton = ContentDialogButton.Close
                };
                if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;
            }
            // Read for every run but used only by the basic DPC scan.
            var scanModeSelection = AppSettingsStore.Read().OptimalClockPreferredScanMode;
            _operationText = !compatibilityOnly && !basicDpc
                ? quick ? "正在比较不同设置，筛选值得复测的值…" : "正在比较现有方案和其他设置，并轮流复测。此步骤不会保存新值…"
                : "正在检测，请稍候…";
            RaiseAll();
            OperationResult operation = compatibilityOnly
                ? await Backend.ProbeClockCompatibilityAsync(_scanCancellation.Token)
                : basicDpc ? await Backend.ScanClockAsync(false, scanModeSelection, _scanCancellation.Token, false)
                : await Backend.CompareWakeAsync(quick, _scanCancellation.Token);
            _operationText = operation.Message;
        }
        catch (Exception ex)
        {
            _operationText = "钟摆计划扫描未完成：" + ex.Message;
            Log.Warn(_operationText);
        }
        finally
        {
            // Runs for success, cancel and error: the token is disposed and nulled before the
            // refresh so cancel buttons and CanScan update correctly.
            _scanCancellation?.Dispose();
            _scanCancellation = null;
            _applying = false;
            await RefreshAsync();
            RaiseAll();
        }
    }

    void Logs_Click(object sender, RoutedEventArgs e) => Log.OpenFolderInExplorer();

    void Frame_Click(object sender, RoutedEventArgs e) => App.MainWindow?.NavigateByTag("frame");
}
