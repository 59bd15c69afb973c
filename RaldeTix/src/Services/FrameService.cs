using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Management;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml.Controls;
using RaldeTix.Backends;
using RaldeTix.Models;
using RaldeTix.Services.Backends;
using RaldeTix.Views;

namespace RaldeTix.Services;

/// <summary>帧格页的服务。电源偏好取自设置；cpuframe 后端在恢复或归档旧电源记录时会改写这些设置。</summary>
internal interface IFrameService : INotifyPropertyChanged
{
    FramePowerPreferences PowerPreferences { get; }

    // 一键帧格与启动恢复
    bool IsActive { get; }
    bool Busy { get; }
    bool NormalModeControlsEnabled { get; }
    bool RecoveryPending { get; }
    bool RecoveryFailed { get; }
    string RecoveryText { get; }
    string Message { get; }
    bool HasMessage { get; }
    InfoBarSeverity MessageSeverity { get; }
    string StatusText { get; }
    string RulesText { get; }
    string TargetLabel { get; }
    bool? GameRunning { get; }
    string TopologyText { get; }

    // 选项
    bool GamePrioritySelected { get; }
    bool GameGpuPrioritySelected { get; }
    bool NvidiaGpuSelected { get; }
    bool GamePowerSelected { get; }
    bool DwmSelected { get; }
    bool ForegroundSelected { get; }
    bool ResponsivenessSelected { get; }
    bool PrioritySelected { get; }
    bool NicSelected { get; }
    bool MemorySelected { get; }
    bool PendulumSelected { get; }
    bool PendulumAvailable { get; }
    int GameCpuPriorityIndex { get; }
    int GameIoPriorityIndex { get; }
    int GameMemoryPriorityIndex { get; }
    int GameGpuPriorityIndex { get; }
    int NvidiaGpuPresetIndex { get; }
    double NvidiaGpuPercent { get; }
    ObservableCollection<PowerLockTargetItem> PowerLockTargets { get; }
    int PowerLockTargetIndex { get; }

    // 可编辑状态与说明
    bool GamePriorityOptionsEditable { get; }
    bool GameGpuPriorityOptionsEditable { get; }
    bool NvidiaGpuOptionsEditable { get; }
    bool ForegroundSubTogglesEditable { get; }
    bool PowerSaveSubTogglesEditable { get; }
    bool LaptopExcludedSubTogglesEditable { get; }
    bool LaptopExcludedBadgeVisible { get; }
    string GamePriorityTitle { get; }
    string GamePriorityStatusText { get; }
    string GameGpuPriorityTitle { get; }
    string GameGpuPriorityStatusText { get; }
    string NvidiaGpuRatioText { get; }
    string NvidiaGpuRangeText { get; }
    string NvidiaGpuShareStatusText { get; }
    string GamePowerStatusText { get; }
    string DwmStatusText { get; }
    string GameTimerIgnoreStatusText { get; }
    string GameTimerIgnorePlatformText { get; }
    string ForegroundStatusText { get; }
    string PowerSaveStatusText { get; }
    string PowerLockHelpText { get; }
    string MemoryLimitText { get; }
    bool CanRemoveMemoryLimit { get; }

    void Refresh();
    Task LoadAsync();
    Task<OperationResult> RunStartupRecoveryAsync(Action refreshNotice, bool recover = true);
    Task<OperationResult> SetActiveAsync(bool active);
    Task<OperationResult> SetOptionAsync(FrameOption option, bool selected);
    Task<OperationResult> SetChoiceAsync(FrameChoice choice, int index);
    Task<OperationResult> SetNvidiaGpuPercentAsync(double percent);
    Task<OperationResult> SetPowerLockTargetAsync(string guid);
    Task<OperationResult> RefreshStatusAsync();
    Task<OperationResult> RestartDwmAsync();
    Task<OperationResult> DetectMemoryLimitAsync();
    Task<OperationResult> RemoveMemoryLimitAsync();
}

/// <summary>帧格页的开关项；各项的设置见 FrameService.Options。</summary>
internal enum FrameOption
{
    /// <summary>
    /// Every member needs an entry in FrameService.Options, which SetOptionAsync indexes directly.
    /// </summary>
    GamePriority, GameGpuPriority, NvidiaGpu, GamePower, Dwm, PowerLock,
    Foreground, Responsiveness, ForegroundPriority, PowerSave, Nic, Usb, Pcie, Memory, Pendulum
}

/// <summary>帧格页的下拉选择；序号对应 FrameService 中同名选项表。</summary>
internal enum FrameChoice { CpuPriority, IoPriority, MemoryPriority, GpuPriority, NvidiaGpuPreset }

/// <summary>帧格电源偏好：电源计划锁定、降低省电延迟及其 USB/PCIe 子项，以及待恢复的电源记录。</summary>
internal sealed record FramePowerPreferences(bool LockEnabled, string LockTargetGuid, bool SaveLatencyEnabled,
    bool UsbSuspendOff, bool PcieAspmOff, bool RestorePending)
{
    /// <summary>
    /// Snapshot of the settings at read time. Later changes need another From call.
    /// </summary>
    internal static FramePowerPreferences From(AppSettings s) => new(s.FramePowerLockEnabled, s.FramePowerLockTargetGuid,
        s.FramePowerSaveLatencyEnabled, s.FrameUsbSuspendOffEnabled, s.FramePcieAspmOffEnabled, s.FramePowerRestorePending);
}

/// <summary>帧格页读取的后端观测：cpuframe 推送的状态与游戏运行状态，以及进程管理的状态。</summary>
internal sealed record FrameObservation(CpuFrameStatusSnapshot? Frame, string FrameError, bool? TargetRunning,
    ProcmanStatusSnapshot? Procman, string ProcmanError);

/// <summary>
/// What the frame service reaches: the cpuframe module, the procman frame sync and status, the
/// system module's power plans, the startup recovery and the shared game observation.
/// </summary>
internal sealed class FrameBackends
{
    /// <summary>
    /// Each call uses a new BackendCaller for cpuframe.
    /// </summary>
    internal Func<string, object?, Task<BackendResult>> CpuFrame { get; init; } =
        (command, args) => new BackendCaller("cpuframe").InvokeAsync(command, args);
    internal Func<Task<OperationResult>> SyncProcman { get; init; } = () => BackendProcmanService.Instance.SyncFrameBackgroundAsync();
    internal Func<Task> ReadProcmanStatus { get; init; } = () => BackendProcmanService.Instance.InvokeAsync("procman.status", new { });
    internal Func<Task<List<PowerSchemeInfo>>> PowerSchemes { get; init; } = () => new BackendPowerService().GetSchemesAsync();
    internal Func<Task<bool>> RecoverStartup { get; init; } = BackendRecovery.TryRecoverStartupFrameAsync;
    internal Func<Task> StartObservation { get; init; } = () => ServiceLocator.GameMonitor.StartAfterRecoveryAsync();
    internal Func<Task> Reconnect { get; init; } = () => ServiceLocator.GameMonitor.ReconnectAsync();
    internal Func<FrameObservation> Observe { get; init; } = () =>
    {
        var monitor = ServiceLocator.GameMonitor;
        var procman = BackendProcmanService.Instance;
        return new(monitor.Latest, monitor.AutomationError, monitor.TargetRunning, procman.LatestStatus, procman.StatusError);
    };
    /// <summary>
    /// Tests replace any of these delegates through init.
    /// </summary>
    internal Func<bool> IsLaptop { get; init; } = DetectLaptop;
    /// <summary>Runs a frame operation behind the backend readiness checks (action, work, includesGpu).</summary>
    internal Func<Func<Task<OperationResult>>, string, bool, Task<OperationResult>> Ready { get; init; } = FrameBackendReadiness.RunAsync;

    /// <summary>A portable chassis (SMBIOS types 8–14, 18, 21, 30–32); unreadable counts as a desktop.</summary>
    private static bool DetectLaptop()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT ChassisTypes FROM Win32_SystemEnclosure");
            using var results = searcher.Get();
            // Each management object is disposed. The first portable chassis type found ends the
            // search.
            foreach (var item in results)
                using (item)
                    if (item["ChassisTypes"] is ushort[] types && types.Any(t => t is >= 8 and <= 14 or 18 or 21 or >= 30 and <= 32))
                        return true;
            return false;
        }
        catch (Exception ex)
        {
            // An unreadable chassis is treated as a desktop, which keeps the NIC, USB and PCIe
            // options editable.
            Log.Warn("无法识别机箱类型，按台式机处理：" + ex.Message);
            return false;
        }
    }
}

/// <summary>
/// 一键帧格：开关与各选项写入设置（后端监控每个周期读取），帧格开启期间再把改动立即交给 cpuframe
/// 后端（监控、电源锁定、临时优化、游戏节能）或进程管理的帧格同步（优先级、NVIDIA 比例、内存回收、钟摆）。
/// 关闭时由 cpuframe.restore 还原全部执行状态。
/// </summary>
internal sealed class FrameService : ObservableObject, IFrameService
{
    /// <summary>
    /// Listed as a target only until the imported Ultimate Performance copy appears among the
    /// plans.
    /// </summary>
    private const string UltimateTemplateGuid = "e9a42b02-d5df-448d-aa00-03f14749eb61";
    /// <summary>
    /// Array order is menu order. A saved value missing from the array gives index -1, so the
    /// dropdown shows no selection.
    /// </summary>
    internal static readonly FrameCpuPriority[] CpuChoices =
        [FrameCpuPriority.High, FrameCpuPriority.AboveNormal, FrameCpuPriority.Normal, FrameCpuPriority.BelowNormal, FrameCpuPriority.Idle];
    internal static readonly FrameIoPriority[] IoChoices =
        [FrameIoPriority.High, FrameIoPriority.Normal, FrameIoPriority.Low, FrameIoPriority.VeryLow];
    internal static readonly FrameMemoryPriority[] MemoryChoices =
        [FrameMemoryPriority.Normal, FrameMemoryPriority.BelowNormal, FrameMemoryPriority.Medium, FrameMemoryPriority.Low, FrameMemoryPriority.VeryLow];
    internal static readonly FrameGpuPriority[] GpuChoices =
        [FrameGpuPriority.High, FrameGpuPriority.AboveNormal, FrameGpuPriority.Normal, FrameGpuPriority.BelowNormal, FrameGpuPriority.Idle];
    /// <summary>The background percents the driver marks as presets (PresetMask bits 0–3); the last menu entry is a custom value.</summary>
    internal static readonly int[] NvidiaGpuPresets = [0, 10, 20, 50];

    /// <summary>
    /// Label, read and write for each option. Labels prefix the saved or failed messages.
    /// </summary>
    private static readonly Dictionary<FrameOption, (string Label, Func<AppSettings, bool> Get, Action<AppSettings, bool> Set)> Options = new()
    {
        [FrameOption.GamePriority] = ("游戏进程优先级", s => s.FrameGamePriorityEnabled, (s, v) => s.FrameGamePriorityEnabled = v),
        [FrameOption.GameGpuPriority] = ("游戏 GPU 优先级", s => s.FrameGameGpuPriorityEnabled, (s, v) => s.FrameGameGpuPriorityEnabled = v),
        [FrameOption.NvidiaGpu] = ("NVIDIA 前后台比例", s => s.FrameNvidiaGpuShareEnabled, (s, v) => s.FrameNvidiaGpuShareEnabled = v),
        [FrameOption.GamePower] = ("游戏节能限制解除", s => s.FrameGamePowerThrottlingDisabled, (s, v) => s.FrameGamePowerThrottlingDisabled = v),
        [FrameOption.Dwm] = ("DWM 自动守护", s => s.DwmRestartOnGameStart, (s, v) => s.DwmRestartOnGameStart = v),
        [FrameOption.PowerLock] = ("电源计划锁定", s => s.FramePowerLockEnabled, (s, v) => s.FramePowerLockEnabled = v),
        [FrameOption.Foreground] = ("前台加速", s => s.FrameForegroundBoostEnabled, (s, v) => s.FrameForegroundBoostEnabled = v),
        [FrameOption.Responsiveness] = ("前台响应", s => s.FrameForegroundResponsivenessEnabled, (s, v) => s.FrameForegroundResponsivenessEnabled = v),
        [FrameOption.ForegroundPriority] = ("前台优先级", s => s.FrameForegroundPriorityEnabled, (s, v) => s.FrameForegroundPriorityEnabled = v),
        [FrameOption.PowerSave] = ("降低省电延迟", s => s.FramePowerSaveLatencyEnabled, (s, v) => s.FramePowerSaveLatencyEnabled = v),
        [FrameOption.Nic] = ("网卡节能", s => s.FrameNicPowerOffEnabled, (s, v) => s.FrameNicPowerOffEnabled = v),
        [FrameOption.Usb] = ("USB 选择性暂停", s => s.FrameUsbSuspendOffEnabled, (s, v) => s.FrameUsbSuspendOffEnabled = v),
        [FrameOption.Pcie] = ("PCIe 链路节能", s => s.FramePcieAspmOffEnabled, (s, v) => s.FramePcieAspmOffEnabled = v),
        [FrameOption.Memory] = ("后台内存自动回收", s => s.FrameAutomaticMemoryEnabled, (s, v) => s.FrameAutomaticMemoryEnabled = v),
        [FrameOption.Pendulum] = ("钟摆联动", s => s.FramePendulumEnabled, (s, v) => s.FramePendulumEnabled = v),
    };

    private readonly FrameBackends _backends;
    private readonly Lazy<bool> _laptop;
    /// <summary>
    /// Read at construction. Reload and Refresh replace it, and every property reads this copy.
    /// </summary>
    private AppSettings _settings = AppSettingsStore.Read();
    private FramePowerPreferences _powerPreferences;
    /// <summary>
    /// Keeps the custom entry selected even when the typed percent equals a preset.
    /// </summary>
    private bool _busy, _nvidiaCustom;
    private string _message = "", _recoveryFailure = "", _topologyError = "", _powerTargetsError = "";
    private InfoBarSeverity _severity = InfoBarSeverity.Informational;
    /// <summary>
    /// Last cpuframe.status reply. Frame() prefers it only while it is newer than the pushed
    /// snapshot.
    /// </summary>
    private CpuFrameStatusSnapshot? _statusReply;
    private CpuTopology? _topology;
    private CpuFrameMemoryLimitResult? _memoryLimit;

    public FrameService() : this(new FrameBackends()) { }

    internal FrameService(FrameBackends backends)
    {
        _backends = backends;
        // The WMI query runs once, on the first laptop check.
        _laptop = new Lazy<bool>(backends.IsLaptop);
        _powerPreferences = FramePowerPreferences.From(_settings);
        // Starts with the active-plan and template entries so the list is usable before plans
        // load.
        FillPowerLockTargets([]);
    }

    public FramePowerPreferences PowerPreferences
    {
        get => _powerPreferences;
        private set => SetProperty(ref _powerPreferences, value);
    }

    /// <summary>
    /// Re-reads the power preferences after a restore outside the frame page rewrote them; the
    /// record compares by value, so an unchanged file raises no change.
    /// </summary>
    internal void RefreshPowerPreferences()
    {
        _settings = AppSettingsStore.Read();
        PowerPreferences = FramePowerPreferences.From(_settings);
    }

    /// <summary>Reads the settings without raising a change, so a switch that asks for a change is not reset while it asks.</summary>
    private void Reload() => _settings = AppSettingsStore.Read();

    /// <summary>Re-reads the settings and lets every binding read the state again (the freshness windows move with the clock).</summary>
    public void Refresh()
    {
        RefreshPowerPreferences();
        // An empty property name tells bindings that every property changed.
        OnPropertyChanged(string.Empty);
    }

    // ---------------- 状态 ----------------

    public bool IsActive => _settings.FrameModeActive;
    public bool Busy
    {
        get => _busy;
        private set
        {
            // Notifications are raised even when the value is unchanged.
            _busy = value;
            // Only what busy changes: a switch keeps the state it asks for until the work ends.
            foreach (var name in BusyDependents) OnPropertyChanged(name);
        }
    }
    private static readonly string[] BusyDependents = [nameof(Busy), nameof(NormalModeControlsEnabled), nameof(Message), nameof(HasMessage),
        nameof(MessageSeverity), nameof(RecoveryText), nameof(GamePriorityOptionsEditable), nameof(GameGpuPriorityOptionsEditable),
        nameof(NvidiaGpuOptionsEditable), nameof(ForegroundSubTogglesEditable), nameof(PowerSaveSubTogglesEditable),
        nameof(LaptopExcludedSubTogglesEditable), nameof(CanRemoveMemoryLimit)];
    public bool RecoveryPending => _settings.FrameStartupRecoveryPending;
    /// <summary>
    /// A failure text counts only while the recovery is still pending.
    /// </summary>
    public bool RecoveryFailed => RecoveryPending && _recoveryFailure.Length > 0;
    public string RecoveryText => !RecoveryPending ? ""
        : _recoveryFailure.Length > 0 ? _recoveryFailure : "上次退出时一键帧格未正常结束，正在核对并恢复上次的帧格状态…";
    /// <summary>Frame work waits for the startup recovery and for a legacy offline recovery, and runs one at a time.</summary>
    public bool NormalModeControlsEnabled => !Busy && !RecoveryPending && !OfflineModeGuard.BlocksNormalAutomation;
    public string Message => _message;
    public bool HasMessage => _message.Length > 0;
    public InfoBarSeverity MessageSeverity => _severity;
    private static string TargetName => GameTargetService.Default.Current.DisplayName;
    public string TargetLabel => "当前目标：" + TargetName;
    /// <summary>
    /// Observed again on every read, so the value follows the game monitor.
    /// </summary>
    public bool? GameRunning => _backends.Observe().TargetRunning;

    /// <summary>The newest of the pushed snapshot and the last cpuframe.status reply.</summary>
    private (CpuFrameStatusSnapshot? Snapshot, string Error, FrameObservation Seen) Frame()
    {
        var seen = _backends.Observe();
        // The reply wins only when strictly newer. On equal timestamps the pushed snapshot is
        // used.
        var snapshot = _statusReply is { } reply && (seen.Frame is null || reply.UpdatedUtc > seen.Frame.UpdatedUtc) ? reply : seen.Frame;
        return (snapshot, seen.FrameError, seen);
    }

    public string StatusText
    {
        get
        {
            var (frame, error, seen) = Frame();
            var now = DateTimeOffset.UtcNow;
            var game = FrameStatusPresentation.Game(seen.TargetRunning, TargetName);
            if (OfflineModeGuard.BlocksNormalAutomation) return "旧版脱机恢复尚未完成，帧格操作暂不执行。" + game;
            return IsActive
                ? FrameStatusPresentation.Execution(frame, now, error) + game +
                  FrameStatusPresentation.Power(_settings.FramePowerLockEnabled, _settings.FramePowerLockTargetGuid, frame, now)
                : "一键帧格未开启" + game;
        }
    }

    /// <summary>The monitor's own rules (auto priority High, CPU affinity), as the last fresh snapshot reports them.</summary>
    public string RulesText
    {
        get
        {
            var frame = Frame().Snapshot;
            if (!GameObservationState.Fresh(frame, DateTimeOffset.UtcNow)) return "自动优先级与 CPU 亲和性规则：等待后端状态";
            // The mask is shown in hex. For example, a mask of 15 reads "0xF".
            return "自动优先级（High）：" + (frame!.PriorityEnabled ? $"已启用，{frame.PriorityAppliedCount} 个实例" : "未启用") +
                   "；CPU 亲和性规则：" + (frame.AffinityRuleEnabled ? $"掩码 0x{frame.AffinityRuleMask:X}" : "未启用");
        }
    }

    /// <summary>
    /// Empty until the topology is read or its read fails.
    /// </summary>
    public string TopologyText => _topology is { } t ? $"{t.CpuName}（{t.PhysicalCores} 核 / {t.LogicalProcessors} 线程）"
        : _topologyError.Length > 0 ? "CPU 信息读取未完成：" + _topologyError : "";

    // ---------------- 选项 ----------------

    public bool GamePrioritySelected => _settings.FrameGamePriorityEnabled;
    public bool GameGpuPrioritySelected => _settings.FrameGameGpuPriorityEnabled;
    public bool NvidiaGpuSelected => _settings.FrameNvidiaGpuShareEnabled;
    public bool GamePowerSelected => _settings.FrameGamePowerThrottlingDisabled;
    public bool DwmSelected => _settings.DwmRestartOnGameStart;
    public bool ForegroundSelected => _settings.FrameForegroundBoostEnabled;
    public bool ResponsivenessSelected => _settings.FrameForegroundResponsivenessEnabled;
    public bool PrioritySelected => _settings.FrameForegroundPriorityEnabled;
    public bool NicSelected => _settings.FrameNicPowerOffEnabled;
    public bool MemorySelected => _settings.FrameAutomaticMemoryEnabled;
    public bool PendulumSelected => _settings.FramePendulumEnabled;
    public bool PendulumAvailable => ReleaseFeaturePolicy.PendulumEnabled;
    private bool Laptop => _laptop.Value;

    public int GameCpuPriorityIndex => Array.IndexOf(CpuChoices, _settings.FrameGameCpuPriority);
    public int GameIoPriorityIndex => Array.IndexOf(IoChoices, _settings.FrameGameIoPriority);
    public int GameMemoryPriorityIndex => Array.IndexOf(MemoryChoices, _settings.FrameGameMemoryPriority);
    public int GameGpuPriorityIndex => Array.IndexOf(GpuChoices, _settings.FrameGameGpuPriority);
    /// <summary>
    /// Example: 20% gives index 2, while 30% or a chosen custom entry gives 4, the custom entry.
    /// </summary>
    public int NvidiaGpuPresetIndex => !_nvidiaCustom && Array.IndexOf(NvidiaGpuPresets, _settings.FrameNvidiaGpuBackgroundPercent) is var i && i >= 0
        ? i : NvidiaGpuPresets.Length;
    public double NvidiaGpuPercent => _settings.FrameNvidiaGpuBackgroundPercent;

    public ObservableCollection<PowerLockTargetItem> PowerLockTargets { get; } = [];
    /// <summary>
    /// The empty GUID matches the active-plan entry. Gives -1 when the saved target is no longer
    /// listed.
    /// </summary>
    public int PowerLockTargetIndex => PowerLockTargets.ToList().FindIndex(t => t.Guid.Equals(_settings.FramePowerLockTargetGuid, StringComparison.OrdinalIgnoreCase));

    /// <summary>The active plan (empty GUID), the Ultimate Performance template until its imported copy is listed, then every plan.</summary>
    private void FillPowerLockTargets(IReadOnlyList<PowerSchemeInfo> schemes)
    {
        PowerLockTargets.Clear();
        PowerLockTargets.Add(new PowerLockTargetItem { Label = "开启时的活动计划", Guid = "" });
        // A stale UltimatePowerSchemeGuid whose plan was deleted brings the template entry back.
        if (!schemes.Any(s => s.Guid.Equals(_settings.UltimatePowerSchemeGuid, StringComparison.OrdinalIgnoreCase)))
            PowerLockTargets.Add(new PowerLockTargetItem { Label = "卓越性能（首次锁定时导入）", Guid = UltimateTemplateGuid });
        foreach (var scheme in schemes)
            PowerLockTargets.Add(new PowerLockTargetItem { Label = scheme.IsActive ? scheme.Name + "（当前）" : scheme.Name, Guid = scheme.Guid });
    }

    // ---------------- 可编辑状态与说明 ----------------

    public bool GamePriorityOptionsEditable => NormalModeControlsEnabled && GamePrioritySelected;
    public bool GameGpuPriorityOptionsEditable => NormalModeControlsEnabled && GameGpuPrioritySelected;
    public bool NvidiaGpuOptionsEditable => NormalModeControlsEnabled && NvidiaGpuSelected;
    public bool ForegroundSubTogglesEditable => NormalModeControlsEnabled && ForegroundSelected;
    public bool PowerSaveSubTogglesEditable => NormalModeControlsEnabled && _settings.FramePowerSaveLatencyEnabled;
    /// <summary>A laptop keeps the network, USB and PCIe power saving (the backend leaves them off with LaptopExcluded).</summary>
    public bool LaptopExcludedSubTogglesEditable => PowerSaveSubTogglesEditable && !Laptop;
    public bool LaptopExcludedBadgeVisible => Laptop;

    public string GamePriorityTitle => $"锁定{TargetName}进程优先级";
    public string GameGpuPriorityTitle => $"锁定{TargetName} GPU 调度优先级";
    public string GamePriorityStatusText => ProcmanText((procman, error, now) =>
        FrameStatusPresentation.Priority(GamePrioritySelected, IsActive, procman, now, error, TargetName));
    public string GameGpuPriorityStatusText => ProcmanText((procman, error, now) =>
        FrameStatusPresentation.Priority(GameGpuPrioritySelected, IsActive, procman, now, error, TargetName));
    /// <summary>
    /// An empty pendulum text means the plan is not ready yet.
    /// </summary>
    public string GameTimerIgnoreStatusText => ProcmanText((procman, error, now) =>
        FrameStatusPresentation.Pendulum(IsActive, procman, now, error, TargetName, PendulumSelected) is { Length: > 0 } text
            ? text : "钟摆计划尚未准备：请先在钟摆计划页完成检测并保存使用值。");
    public string GameTimerIgnorePlatformText
    {
        get
        {
            var timer = _backends.Observe().Procman?.FrameTimerIgnore;
            // A fresh backend flag wins. Otherwise builds below 22000 count as Windows 10.
            var win10 = timer is not null && BackendProcmanService.IsFresh(timer.UpdatedUtc)
                ? timer.ExperimentalWindows10 : !OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000);
            return FrameStatusPresentation.PendulumDescription(win10, TargetName);
        }
    }

    private string ProcmanText(Func<ProcmanStatusSnapshot?, string, DateTimeOffset, string> text)
    {
        var seen = _backends.Observe();
        return text(seen.Procman, seen.ProcmanError, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Example: background 20 gives "前台 80% · 后台 20%".
    /// </summary>
    public string NvidiaGpuRatioText => $"前台 {100 - _settings.FrameNvidiaGpuBackgroundPercent}% · 后台 {_settings.FrameNvidiaGpuBackgroundPercent}%";
    public string NvidiaGpuRangeText
    {
        get
        {
            var info = _backends.Observe().Procman?.FrameNvidiaGpuShare.Info;
            if (info is not { Supported: true }) return "显卡支持的比例尚未读取：开启本项与一键帧格后由后端检测。";
            // Bit i of PresetMask enables preset i. For example, mask 5 (bits 0 and 2) lists
            // "0%、20%".
            var presets = NvidiaGpuPresets.Where((_, bit) => (info.PresetMask & (1u << bit)) != 0).Select(p => p + "%");
            return $"预设 {string.Join("、", presets)}；自定义 {info.Minimum}–{info.Maximum}%，步长 {info.Step}%" +
                   (info.Allows(_settings.FrameNvidiaGpuBackgroundPercent) ? "" : $"；当前 {_settings.FrameNvidiaGpuBackgroundPercent}% 不受支持");
        }
    }
    public string NvidiaGpuShareStatusText
    {
        get
        {
            var seen = _backends.Observe();
            var share = seen.Procman?.FrameNvidiaGpuShare;
            // While off, a pending restore still shows its message.
            if (!NvidiaGpuSelected) return share?.RestorePending == true ? share.Message : "未启用";
            if (!IsActive) return "已选择 · 等待开启一键帧格模式";
            return seen.ProcmanError.Length == 0 && share is not null && BackendProcmanService.IsFresh(share.UpdatedUtc)
                ? share.Message : "等待后端核对 NVIDIA 前后台比例，未确认生效";
        }
    }

    public string GamePowerStatusText
    {
        get
        {
            var (frame, error, _) = Frame();
            var fresh = GameObservationState.Fresh(frame, DateTimeOffset.UtcNow) && error.Length == 0;
            // While off, a pending game-power restore still shows, but only from a fresh,
            // error-free snapshot.
            if (!GamePowerSelected) return fresh && frame!.GamePowerRestorePending > 0 ? frame.GamePowerStatus : "未启用";
            if (!IsActive) return "已选择 · 等待开启一键帧格模式";
            return fresh && frame!.MonitorRunning ? frame.GamePowerStatus : "游戏节能后端状态待确认，未确认生效";
        }
    }

    public string DwmStatusText
    {
        get
        {
            var (frame, error, _) = Frame();
            return FrameStatusPresentation.Dwm(DwmSelected, IsActive, frame, DateTimeOffset.UtcNow, error);
        }
    }

    public string ForegroundStatusText => !ForegroundSelected ? "未启用"
        : !ResponsivenessSelected && !PrioritySelected ? "未选择子项" : TweakStatus();
    /// <summary>
    /// On a laptop this text wins over the sub-toggle state, because those items are never applied
    /// there.
    /// </summary>
    public string PowerSaveStatusText => !_settings.FramePowerSaveLatencyEnabled ? "未启用"
        : Laptop ? "笔记本电脑不调整网卡、USB 与 PCIe 省电"
        : !NicSelected && !_settings.FrameUsbSuspendOffEnabled && !_settings.FramePcieAspmOffEnabled ? "未选择子项" : TweakStatus();

    private string TweakStatus()
    {
        if (!IsActive) return "已选择 · 等待开启一键帧格模式";
        var (frame, error, _) = Frame();
        if (!GameObservationState.Fresh(frame, DateTimeOffset.UtcNow) || !frame!.MonitorRunning || error.Length > 0)
            return "临时优化后端状态待确认，未确认生效";
        // Shown only from a fresh snapshot of a running monitor with no error.
        return frame.TempOptimizationApplied ? "已应用 · 关闭一键帧格时按原值还原" : "尚未确认应用，后端每 2 秒重试";
    }

    public string PowerLockHelpText =>
        "一键帧格开启期间锁定所选电源计划，每 30 秒复核并切回；关闭时切回原计划，并按快照还原计划内容。" +
        (PowerPreferences.RestorePending && !IsActive ? "\n存在待还原的电源计划记录：开启或关闭一键帧格时先按记录还原原计划。" : "") +
        (_powerTargetsError.Length > 0 ? "\n" + _powerTargetsError : "");

    public string MemoryLimitText => _memoryLimit is not { } limit ? "检测当前启动项是否用 removememory 限制了可用内存。"
        : limit.Detected ? $"启动项设置了 removememory：{limit.RemovedMb} MB 内存被保留，系统无法使用。移除后需重启生效。"
        : "未检测到 removememory 内存限制。";
    /// <summary>
    /// Needs a detection that found a limit, and no other frame work in progress.
    /// </summary>
    public bool CanRemoveMemoryLimit => NormalModeControlsEnabled && _memoryLimit?.Detected == true;

    // ---------------- 操作 ----------------

    /// <summary>The page's first read: the power plans, and unless a startup recovery is pending, the CPU and the frame status.</summary>
    public async Task LoadAsync()
    {
        // The refresh before the reads shows current settings at once. The refresh after shows
        // what was read.
        Refresh();
        // A plan read failure keeps the previous list and shows the error in the lock help text.
        try { FillPowerLockTargets(await _backends.PowerSchemes()); _powerTargetsError = ""; }
        catch (Exception ex) { _powerTargetsError = "电源计划列表读取未完成：" + ex.Message; }
        if (!RecoveryPending)
        {
            // The topology is read once per service. A failed read is retried on the next load.
            if (_topology is null)
            {
                try { _topology = BackendResults.RequireData<CpuTopology>(await _backends.CpuFrame("cpuframe.topology", null), "读取 CPU 信息"); }
                catch (Exception ex) { _topologyError = ex.Message; }
            }
            await ReadStatusAsync();
            if (IsActive)
            {
                try { await _backends.ReadProcmanStatus(); }
                catch (Exception ex) { Log.Warn("帧格页读取进程管理状态未完成：" + ex.Message); }
            }
        }
        Refresh();
    }

    /// <summary>
    /// The startup recovery that the main window's notice sends the user here for: a verified
    /// recovery clears FrameStartupRecoveryPending and the notice and restarts the game observation;
    /// frame mode then resumes when FrameSessionState.CanResume says so. With recover false a
    /// pending recovery (left to the review flow) is not tried again.
    /// </summary>
    public async Task<OperationResult> RunStartupRecoveryAsync(Action refreshNotice, bool recover = true)
    {
        Refresh();
        // A recovery cannot overlap another frame operation.
        if (Busy) return OperationResult.Fail("上一项帧格操作尚未完成。");
        var recovered = false;
        if (RecoveryPending)
        {
            // Returns the stored failure text, which may be empty.
            if (!recover) return OperationResult.Fail(_recoveryFailure);
            _recoveryFailure = "";
            Busy = true;
            try { recovered = await _backends.RecoverStartup(); }
            catch (Exception ex) { _recoveryFailure = "上次的帧格状态未能自动恢复：" + ex.Message + "。请点击“核对与恢复”。"; }
            finally { Busy = false; }
            if (!recovered)
            {
                if (_recoveryFailure.Length == 0)
                    _recoveryFailure = "上次的帧格状态需要核对（例如有待确认的电源记录），请点击“核对与恢复”。";
                Refresh();
                return Report(OperationResult.Fail(_recoveryFailure));
            }
            // The pending flag is cleared only after a verified recovery. If saving fails, the
            // flag stays and the recovery is offered again.
            try { AppSettingsStore.UpdateRequired(s => s.FrameStartupRecoveryPending = false); }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
            {
                _recoveryFailure = "上次的帧格状态已恢复，但启动恢复标记未能清除：" + ex.Message;
                Refresh();
                return Report(OperationResult.Fail(_recoveryFailure));
            }
            refreshNotice();
            Refresh();
        }
        // Resuming runs through RunAsync, so it waits on Busy and the readiness checks like a user
        // start.
        var result = FrameSessionState.CanResume(_settings)
            ? await RunAsync("恢复", StartAsync, NvidiaGpuSelected)
            : recovered ? Report(OperationResult.Ok("上次的帧格状态已恢复。")) : OperationResult.Ok("", stateChanged: false);
        // Observation is restarted without awaiting, after the result is decided.
        if (recovered) _ = _backends.StartObservation();
        return result;
    }

    public Task<OperationResult> SetActiveAsync(bool active)
    {
        // Read from the file so the comparison does not use a stale copy.
        Reload();
        if (active == IsActive) return Task.FromResult(OperationResult.Ok("", stateChanged: false));
        if (RecoveryPending) return Task.FromResult(Report(OperationResult.Fail("请先完成上次帧格状态的核对与恢复。")));
        return active ? RunAsync("开启", StartAsync, NvidiaGpuSelected) : RunAsync("关闭", StopAsync, NvidiaGpuSelected);
    }

    /// <summary>Monitor first, then the power lock before the tweaks (which write the locked plan), game power, and the procman features.</summary>
    private async Task<OperationResult> StartAsync()
    {
        // The active flag is saved before any backend call, so monitors reading the settings
        // already see it.
        AppSettingsStore.UpdateRequired(s => FrameSessionState.UserSetActive(s, true));
        Refresh();
        // Every later step runs and is collected even if an earlier one failed.
        List<OperationResult> results = [await CallAsync("cpuframe.monitor.start", null, "启动帧格监控")];
        if (_settings.FramePowerLockEnabled) results.Add(await ApplyPowerLockAsync());
        if (AnyTweak(TweakArgs())) results.Add(await ApplyTweaksAsync());
        if (_settings.FrameGamePowerThrottlingDisabled) results.Add(await ApplyGamePowerAsync());
        results.Add(await _backends.SyncProcman());
        return Combine("一键帧格已开启", results);
    }

    private async Task<OperationResult> StopAsync()
    {
        // The flag is cleared first, so a failed restore still leaves frame mode off.
        AppSettingsStore.UpdateRequired(s => FrameSessionState.UserSetActive(s, false));
        Refresh();
        List<OperationResult> results = [await CallAsync("cpuframe.restore", null, "还原帧格执行状态")];
        results.Add(await _backends.SyncProcman());
        return Combine("一键帧格已关闭", results);
    }

    public Task<OperationResult> SetOptionAsync(FrameOption option, bool selected)
    {
        var (label, get, set) = Options[option];
        Reload();
        if (get(_settings) == selected) return Task.FromResult(OperationResult.Ok("", stateChanged: false));
        Func<Task<OperationResult>>? apply = option switch
        {
            // The monitor reads the DWM choice on every tick.
            FrameOption.Dwm => null,
            FrameOption.GamePower => ApplyGamePowerAsync,
            FrameOption.PowerLock => ApplyPowerLockAsync,
            FrameOption.GamePriority or FrameOption.GameGpuPriority or FrameOption.NvidiaGpu or FrameOption.Memory or FrameOption.Pendulum
                => _backends.SyncProcman,
            _ => ApplyTweaksAsync,
        };
        // Only the NVIDIA share counts as GPU work for the readiness check.
        return ChangeAsync(label, s => set(s, selected), apply, option == FrameOption.NvidiaGpu);
    }

    public Task<OperationResult> SetChoiceAsync(FrameChoice choice, int index)
    {
        Reload();
        var unchanged = Task.FromResult(OperationResult.Ok("", stateChanged: false));
        if (choice == FrameChoice.NvidiaGpuPreset)
        {
            // An index equal to the preset count is the custom entry. Choosing the current index
            // does nothing.
            if (index < 0 || index > NvidiaGpuPresets.Length || index == NvidiaGpuPresetIndex) return unchanged;
            // The custom entry only opens the percent box; a preset sets the percent.
            _nvidiaCustom = index == NvidiaGpuPresets.Length;
            if (_nvidiaCustom) { Refresh(); return unchanged; }
            return ChangeAsync("NVIDIA 后台比例", s => s.FrameNvidiaGpuBackgroundPercent = NvidiaGpuPresets[index], _backends.SyncProcman, true);
        }
        (int Current, int Count, Action<AppSettings> Set) item = choice switch
        {
            FrameChoice.CpuPriority => (GameCpuPriorityIndex, CpuChoices.Length, s => s.FrameGameCpuPriority = CpuChoices[index]),
            FrameChoice.IoPriority => (GameIoPriorityIndex, IoChoices.Length, s => s.FrameGameIoPriority = IoChoices[index]),
            FrameChoice.MemoryPriority => (GameMemoryPriorityIndex, MemoryChoices.Length, s => s.FrameGameMemoryPriority = MemoryChoices[index]),
            _ => (GameGpuPriorityIndex, GpuChoices.Length, s => s.FrameGameGpuPriority = GpuChoices[index]),
        };
        if (index < 0 || index >= item.Count || index == item.Current) return unchanged;
        // The IO and memory priorities share the process-priority label.
        return ChangeAsync(choice == FrameChoice.GpuPriority ? "游戏 GPU 优先级" : "游戏进程优先级", item.Set, _backends.SyncProcman);
    }

    public Task<OperationResult> SetNvidiaGpuPercentAsync(double percent)
    {
        Reload();
        // NaN, as from an emptied number box, is ignored.
        if (double.IsNaN(percent)) return Task.FromResult(OperationResult.Ok("", stateChanged: false));
        // Math.Round rounds halves to even: 12.5 becomes 12 and 13.5 becomes 14. 150 clamps to
        // 100.
        var value = (int)Math.Round(Math.Clamp(percent, 0, 100));
        if (value == _settings.FrameNvidiaGpuBackgroundPercent) return Task.FromResult(OperationResult.Ok("", stateChanged: false));
        return ChangeAsync("NVIDIA 后台比例", s => s.FrameNvidiaGpuBackgroundPercent = value, _backends.SyncProcman, true);
    }

    public Task<OperationResult> SetPowerLockTargetAsync(string guid)
    {
        Reload();
        if (guid.Equals(_settings.FramePowerLockTargetGuid, StringComparison.OrdinalIgnoreCase))
            return Task.FromResult(OperationResult.Ok("", stateChanged: false));
        // The new target is pushed at once only while the lock is enabled.
        return ChangeAsync("电源计划锁定目标", s => s.FramePowerLockTargetGuid = guid,
            _settings.FramePowerLockEnabled ? ApplyPowerLockAsync : null);
    }

    /// <summary>"重新确认": reconnects the game observation and reads cpuframe.status once.</summary>
    public async Task<OperationResult> RefreshStatusAsync()
    {
        if (RecoveryPending) return Report(OperationResult.Fail("请先完成上次帧格状态的核对与恢复。"));
        // Not awaited, so a slow reconnect does not delay the status read.
        _ = _backends.Reconnect();
        var result = await ReadStatusAsync();
        Refresh();
        return result.Success ? result : Report(result);
    }

    private async Task<OperationResult> ReadStatusAsync()
    {
        try
        {
            var reply = await _backends.CpuFrame("cpuframe.status", null);
            // On a failed read the previous reply is kept.
            _statusReply = BackendResults.RequireData<CpuFrameStatusSnapshot>(reply, "读取帧格状态");
            return OperationResult.Ok(reply.Message);
        }
        catch (Exception ex) { return OperationResult.Fail(ex.Message); }
    }

    public Task<OperationResult> RestartDwmAsync() =>
        RunAsync("重启 DWM", () => CallAsync("cpuframe.dwm.restart", null, "重启 DWM"), false);

    public async Task<OperationResult> DetectMemoryLimitAsync()
    {
        try
        {
            _memoryLimit = BackendResults.RequireData<CpuFrameMemoryLimitResult>(
                await _backends.CpuFrame("cpuframe.memorylimit.detect", null), "检测内存限制");
            // Detection changes no state, so stateChanged is false.
            return OperationResult.Ok(MemoryLimitText, stateChanged: false);
        }
        catch (Exception ex) { return Report(OperationResult.Fail("内存限制检测未完成：" + ex.Message)); }
        finally { Refresh(); }
    }

    /// <summary>Removes the removememory limit, then reads the boot entry again.</summary>
    public async Task<OperationResult> RemoveMemoryLimitAsync()
    {
        if (!CanRemoveMemoryLimit) return Report(OperationResult.Fail("未检测到可移除的内存限制。"));
        var result = await RunAsync("移除内存限制", () => CallAsync("cpuframe.memorylimit.remove", null, "移除内存限制"), false);
        // Cleared first, so a failed re-detection shows the neutral prompt instead of the old
        // limit.
        _memoryLimit = null;
        await DetectMemoryLimitAsync();
        return result;
    }

    private Task<OperationResult> ApplyPowerLockAsync() => _settings.FramePowerLockEnabled
        ? CallAsync("cpuframe.power.lock", new CpuFramePowerLockArgs { Enabled = true, TargetGuid = _settings.FramePowerLockTargetGuid }, "电源计划锁定")
        : CallAsync("cpuframe.power.unlock", null, "电源计划解锁");

    /// <summary>
    /// EcoQos carries the setting as is, so turning the option off sends false.
    /// </summary>
    private Task<OperationResult> ApplyGamePowerAsync() =>
        CallAsync("cpuframe.gamepower.apply", new CpuFrameGamePowerArgs { EcoQos = _settings.FrameGamePowerThrottlingDisabled }, "游戏节能限制");

    /// <summary>Applies the selected tweaks (the backend puts the others back), or reverts them all when none is left.</summary>
    private Task<OperationResult> ApplyTweaksAsync()
    {
        var args = TweakArgs();
        return AnyTweak(args)
            ? CallAsync("cpuframe.tweaks.apply", args, "帧格临时优化")
            : CallAsync("cpuframe.tweaks.revert", null, "还原帧格临时优化");
    }

    internal CpuFrameTempArgs TweakArgs() => new()
    {
        ForegroundResponsiveness = _settings.FrameForegroundBoostEnabled && _settings.FrameForegroundResponsivenessEnabled,
        ForegroundPriority = _settings.FrameForegroundBoostEnabled && _settings.FrameForegroundPriorityEnabled,
        NicPowerOff = _settings.FramePowerSaveLatencyEnabled && _settings.FrameNicPowerOffEnabled,
        UsbSuspendOff = _settings.FramePowerSaveLatencyEnabled && _settings.FrameUsbSuspendOffEnabled,
        PcieAspmOff = _settings.FramePowerSaveLatencyEnabled && _settings.FramePcieAspmOffEnabled,
        LaptopExcluded = Laptop,
    };

    /// <summary>
    /// On a laptop, the NIC, USB and PCIe items never count as a tweak.
    /// </summary>
    private static bool AnyTweak(CpuFrameTempArgs a) =>
        a.ForegroundResponsiveness || a.ForegroundPriority || !a.LaptopExcluded && (a.NicPowerOff || a.UsbSuspendOff || a.PcieAspmOff);

    private async Task<OperationResult> CallAsync(string command, object? args, string what) =>
        BackendResults.Map(await _backends.CpuFrame(command, args), what);

    /// <summary>
    /// Saves a choice; while frame mode is on, hands it to the backend at once (the monitors also read
    /// the settings on their next cycle). A choice without an immediate step only saves.
    /// </summary>
    private async Task<OperationResult> ChangeAsync(string what, Action<AppSettings> change, Func<Task<OperationResult>>? apply,
        bool includesGpu = false)
    {
        if (Busy) return Report(OperationResult.Fail("上一项帧格操作尚未完成。"));
        try { AppSettingsStore.UpdateRequired(change); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            Refresh();
            return Report(OperationResult.Fail(what + "未保存：" + ex.Message));
        }
        Refresh();
        // Without an immediate step the choice only saves. While frame mode is off, the message
        // says it applies once frame mode is on.
        if (apply is null || !IsActive)
            return Report(OperationResult.Ok(what + (apply is null || IsActive ? "已保存。" : "已保存，开启一键帧格后生效。")));
        return await RunAsync(what, apply, includesGpu);
    }

    /// <summary>One frame operation at a time, behind FrameBackendReadiness (offline recovery, pending records, unconfirmed sessions).</summary>
    private async Task<OperationResult> RunAsync(string action, Func<Task<OperationResult>> work, bool includesGpu)
    {
        if (Busy) return Report(OperationResult.Fail("上一项帧格操作尚未完成。"));
        // Set before Busy, so Busy's notifications show the running text.
        _message = "正在执行：" + action + "…";
        _severity = InfoBarSeverity.Informational;
        Busy = true;
        // The readiness wrapper may refuse without running the work.
        try { return Report(await _backends.Ready(work, action, includesGpu)); }
        finally { Busy = false; Refresh(); }
    }

    private static OperationResult Combine(string done, IReadOnlyList<OperationResult> results)
    {
        var failures = results.Where(r => !r.Success).Select(r => r.Message).ToArray();
        // Partial when at least one item succeeded. For example, one failure in three results
        // gives a Warning; all failed gives an Error.
        return failures.Length == 0
            ? OperationResult.Ok(done + "。")
            : new OperationResult { Success = false, IsPartial = failures.Length < results.Count, Message = done + "，但有项目未完成：\n" + string.Join("\n", failures) };
    }

    private OperationResult Report(OperationResult result)
    {
        _message = result.Message;
        _severity = result.Success ? InfoBarSeverity.Success : result.IsPartial ? InfoBarSeverity.Warning : InfoBarSeverity.Error;
        // Notifies every property, so message and status bindings read again.
        OnPropertyChanged(string.Empty);
        return result;
    }
}
