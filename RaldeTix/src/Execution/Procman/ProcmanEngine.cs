/*
 * Coordinates the per-game frame features and automatic memory trimming, with shared mutable state
 * guarded by the `_gate` lock. Game-target checks pin a `GameTarget` and compare it again against
 * the live target and the app settings before acting, so a stale target is refused rather than
 * operated on. Background settings flow from `ActivateBackground` or `SyncFrameBackground` into
 * `SaveBackgroundConfig`, which validates, saves and installs the config under the lock and bumps
 * `_memoryRevision`. It then starts or stops the rules engine depending on whether any feature is
 * requested. `AutomaticMemoryTick` checks under the lock, scans and trims outside it, and checks
 * the revision again before recording results.
 */
using RaldeTix.Services;
using RaldeTix.Inspection;
using RaldeTix.Execution.OptimalClock;

namespace RaldeTix.Execution.Procman;

public sealed partial class ProcmanEngine : IDisposable
{
    /// <summary>
    /// These are constants, so their values are compiled into any calling assembly; changing a
    /// value means rebuilding those callers too.
    /// </summary>
    public const string CapabilityPriority = "priority";
    public const string CapabilityAffinity = "affinity";
    public const string CapabilityCpuSet = "cpuSet";
    public const string CapabilityMemoryPriority = "memoryPriority";
    public const string CapabilityEcoQos = "ecoQos";
    public const string CapabilityPriorityBoost = "priorityBoost";
    public const string CapabilityIoPriority = "ioPriority";
    public const string CapabilityGpuPreference = "gpuPreference";
    public const string CapabilityGpuPriority = "gpuPriority";

    private readonly ProcmanChangeLog _changeLog;
    private readonly ProcmanRuleStore _rules;
    private readonly ProcessPropertyGate _properties;
    private ProcmanBackgroundStore _backgroundStore = null!;
    /// <summary>
    /// When true, `BackgroundStatus` reports automatic memory as inactive even if
    /// `_automaticMemoryActive` is set; `SaveBackgroundConfig` and the stop path both clear it.
    /// </summary>
    private bool _frozen;
    private CancellationTokenSource? _rulesCts;
    private Task? _rulesLoop;
    private bool _rulesEngineRunning;
    private readonly FrameGamePriority _framePriority;
    private FrameNvidiaGpuShare _frameNvidiaGpuShare = null!;
    private DateTime _lastNvidiaGpuTick = DateTime.MinValue;
    private DateTime _lastFramePriorityTick = DateTime.MinValue;
    private readonly FrameGameTimerIgnore _frameTimerIgnore;
    private DateTime _lastFrameTimerIgnoreTick = DateTime.MinValue;
    FrameTimerPolicyResult? _frameTimerPolicyResult;
    TimerPolicyObservation? _frameTimerObservation;
    DateTime _frameTimerRetryAfter = DateTime.MinValue;
    private ProcmanMemoryPreview? _memoryPreview;
    private MemoryTarget? _memoryPreviewTarget;
    /// <summary>
    /// Test hooks: when set, they replace the live game target and the path canonicalisation used
    /// by every target check below.
    /// </summary>
    internal Func<GameTarget>? FrameTargetForTests { get; set; }
    internal Func<string, string>? FrameCanonicalPathForTests { get; set; }
    private GameTarget FrameTarget => FrameTargetForTests?.Invoke() ?? GameTargetService.Default.Current;
    private string FrameCanonical(string path) => (FrameCanonicalPathForTests ?? GameTargetService.CanonicalPath)(path);
    /// <summary>
    /// True only when the pinned target still matches the live target's generation, custom flag and
    /// path (case-insensitive), and the settings still agree. Custom mode must be enabled exactly
    /// when the target is custom, and a custom target's path must equal the configured path.
    /// Example: if custom mode is switched off after a custom target was captured, settings report
    /// false while `IsCustom` is true, so the target counts as stale. Settings are read fresh on
    /// every call.
    /// </summary>
    bool FrameTargetCurrent(GameTarget target)
    {
        var live = FrameTarget;
        var settings = RaldeTix.Services.AppSettingsStore.ReadRequired();
        return live.Generation == target.Generation
               && live.IsCustom == target.IsCustom
               && string.Equals(live.ExecutablePath, target.ExecutablePath, StringComparison.OrdinalIgnoreCase)
               && settings.CustomGameModeEnabled == target.IsCustom
               && (!target.IsCustom || string.Equals(
                   settings.CustomGameExecutablePath, target.ExecutablePath, StringComparison.OrdinalIgnoreCase));
    }
    bool IsSelectedFrameTarget(ProcmanProcessIdentity id) => IsSelectedFrameTarget(id, FrameTarget);
    /// <summary>
    /// Any exception, including one from reading settings or canonicalising a path, yields false,
    /// so a process that cannot be checked is treated as not the target. Non-custom targets use
    /// `LegacyDelta`; custom targets also need canonical path equality.
    /// </summary>
    bool IsSelectedFrameTarget(ProcmanProcessIdentity id, GameTarget target)
    {
        try
        {
            if (!FrameTargetCurrent(target)) return false;
            return !target.IsCustom
                ? FrameGameTargetPolicy.LegacyDelta(id)
                : FrameGameTargetPolicy.CustomBackup(id, id.ExecutablePath)
                  && FrameCanonical(id.ExecutablePath).Equals(
                      FrameCanonical(target.ExecutablePath),
                      StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
    /// <summary>
    /// Yields the process path only in custom target mode and only when this process is the
    /// selected target; otherwise null.
    /// </summary>
    string? FrameCustomBackupPath(ProcmanProcessIdentity id) =>
        FrameTarget.IsCustom && IsSelectedFrameTarget(id) ? id.ExecutablePath : null;
    /// <summary>
    /// The injected source is filtered silently and de-duplicated. Live enumeration is stricter: a
    /// single process that cannot be identified or does not match aborts the whole read with an
    /// `IOException`.
    /// </summary>
    IReadOnlyList<ProcmanProcessIdentity> ReadFrameGameTargets(
        GameTarget target,
        Func<IReadOnlyList<ProcmanProcessIdentity>>? injected)
    {
        if (!FrameTargetCurrent(target))
            throw new IOException("游戏目标尚未同步，未操作旧目标。");
        if (injected != null)
            return injected().Where(id => IsSelectedFrameTarget(id, target)).Distinct().ToArray();
        var result = new List<ProcmanProcessIdentity>();
        var processes = GameTargetService.Default.GetProcesses(includeDeltaBackup: true);
        try
        {
            foreach (var process in processes)
            {
                var id = ProcmanIdentity.TryIdentify(process.Id);
                // 必须基于创建时钉住的目标。
                if (id == null || !IsSelectedFrameTarget(id, target))
                    throw new IOException($"无法核验目标游戏 PID {process.Id} 的路径、启动时间和目标代次。");
                result.Add(id);
            }
        }
        finally { foreach (var process in processes) process.Dispose(); }
        return result;
    }
    /// <summary>
    /// Incremented on every saved config; `MemoryWork` carries the revision it started with, and
    /// results are dropped when the two no longer match.
    /// </summary>
    private long _memoryRevision;
    internal Func<uint?>? MemoryPressureForTests { get; set; }
    internal Func<ProcmanMemoryTelemetry?>? MemoryTelemetryForTests { get; set; }
    internal Func<EmergencyPolicyDecision>? MemoryPolicyForTests { get; set; }
    private EmergencyPolicyDecision MemoryPolicy() => MemoryPolicyForTests?.Invoke() ?? EmergencyPolicies.Current;
    internal bool BackgroundLoopDisabledForTests { get; set; }
    internal Func<bool>? FrameModeActiveForTests { get; set; }
    internal Func<bool>? FrameMemorySelectedForTests { get; set; }
    /// <summary>
    /// Frame mode must be on and the offline guard must not block automation; automatic memory
    /// additionally needs its own option selected.
    /// </summary>
    private bool FrameBackgroundActive =>
        (FrameModeActiveForTests?.Invoke() ?? AppSettingsStore.Read().FrameModeActive)
        && !OfflineModeGuard.BlocksNormalAutomation;
    private bool FrameMemorySelected =>
        FrameMemorySelectedForTests?.Invoke() ?? AppSettingsStore.Read().FrameAutomaticMemoryEnabled;
    private bool FrameAutomaticMemoryActive =>
        FrameBackgroundActive && FrameMemorySelected;
    /// <summary>
    /// Any background load error makes every path count as excluded, so a corrupt config blocks all
    /// processes; otherwise matching is case-insensitive.
    /// </summary>
    private bool IsBackgroundExcluded(string path) =>
        _backgroundLoadError.Length > 0 ||
        _backgroundConfig.ExcludedExecutablePaths.Contains(path, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The note takes the first applicable reason in the order checked, and the emergency policy's
    /// block reason is used only when all the others are empty. Automatic memory is reported active
    /// only with the flag set, not frozen, and an empty note.
    /// </summary>
    public ProcmanBackgroundStatus BackgroundStatus()
    {
        lock (_gate)
        {
            var policy = MemoryPolicy();
            var note = _backgroundLoadError;
            if (note.Length == 0 && _changeLog.Records.Any(r => r.Owner == "responsiveness"))
                note = "旧版后台抑制尚未还原，请核对与恢复。";
            if (note.Length == 0 && OfflineModeGuard.BlocksNormalAutomation)
                note = "旧版设置恢复期间暂停自动回收。";
            if (note.Length == 0 && !FrameMemorySelected)
                note = "未选择帧格中的“自动内存回收”功能。";
            if (note.Length == 0 && !FrameBackgroundActive)
                note = "等待开启一键帧格模式。";
            if (note.Length == 0 && policy.ManualMemoryCleanOnly)
                note = "紧急策略仅允许手动回收。";
            note = note.Length > 0 ? note : policy.BlockReason(EmergencyPolicyPurpose.MemoryClean) ?? "";
            return new ProcmanBackgroundStatus(
                _backgroundConfig with { ExcludedExecutablePaths = [.. _backgroundConfig.ExcludedExecutablePaths] },
                _automaticMemoryActive && !_frozen && note.Length == 0,
                _lastAutomaticCheck is { } last ? new DateTimeOffset(last, TimeSpan.Zero) : null,
                _automaticMemoryReport, note,
                _memoryFeedback, 0, policy.MemoryCooldown(_backgroundConfig.MemoryCooldownSeconds));
        }
    }
    public OperationResult SaveBackgroundConfig(ProcmanBackgroundConfig config)
    {
        config = ProcmanBackgroundStore.Validate(config);
        // The offline-guard check runs before the override below, so an explicit request to enable
        // is rejected rather than silently dropped.
        if (config.AutomaticMemoryEnabled && OfflineModeGuard.BlocksNormalAutomation)
            return OperationResult.Fail("旧版设置恢复完成前不能启用自动内存回收。");
        // 旧版设置文件里的自动内存选项不能使帧格关闭后悄悄启动。
        config = config with { AutomaticMemoryEnabled = FrameAutomaticMemoryActive };
        OperationResult restoreResult;
        lock (_gate)
        {
            // Saves are refused while memory work is stopping or after disposal, so no config is
            // installed into a shutting-down engine.
            if (_memoryStopping > 0 || _memoryDisposed)
                return OperationResult.Fail("回收正在停止或引擎已关闭，参数尚未保存。");
            _backgroundStore.Save(config);
            // The cached preview is invalidated only when batch limit or mode changes, since those
            // are the settings checked here.
            if (_backgroundConfig.MemoryBatchLimit != config.MemoryBatchLimit ||
                _backgroundConfig.MemoryMode != config.MemoryMode)
                _memoryPreview = null;
            _backgroundConfig = config;
            // Bumping the revision makes any in-flight `MemoryWork` discard its results and reset
            // nothing on the new config.
            Interlocked.Increment(ref _memoryRevision);
            // Clearing the scan time and the high-pressure start forces a fresh candidate scan and
            // a fresh sustained-pressure window under the new settings.
            _lastAutomaticCandidateScan = null;
            _backgroundLoadError = "";
            _automaticMemoryActive = config.AutomaticMemoryEnabled && FrameAutomaticMemoryActive;
            _memoryHighSince = null;
            _frozen = false;
            // A failed legacy restore keeps automatic memory off, but the config stays saved and
            // the failure is reported after the frame result.
            restoreResult = RestoreLegacySuppressionAdjustments();
            if (!restoreResult.Success)
                _automaticMemoryActive = false;
        }
        OperationResult frameResult = OperationResult.Ok();
        // The engine runs while automatic memory, any enabled rule, or any frame or clock feature
        // is requested; otherwise it is stopped synchronously by blocking on the async stop.
        if (_automaticMemoryActive || _rules.EnabledRules().Count > 0
            || FramePriorityRequested || FrameNvidiaGpuRequested || FrameTimerIgnoreRequested
            || TimerIgnoreListRequested || OptimalClockRequested)
            StartRulesEngine();
        else
        {
            frameResult = StopRulesEngineAsync().GetAwaiter().GetResult();
            lock (_gate) _frozen = false;
        }
        // A frame restore failure is reported ahead of a legacy restore failure.
        if (!frameResult.Success)
            return OperationResult.Fail("设置已保存，帧格优先级恢复未完成：" + frameResult.Message);
        if (!restoreResult.Success)
            return OperationResult.Fail("内存回收设置已保存。" + restoreResult.Message);
        return OperationResult.Ok("内存回收设置已保存，自动回收由帧格总开关与自动内存回收开关共同控制。");
    }
    public OperationResult ActivateBackground()
    {
        lock (_gate)
        {
            // On a corrupt file, the error is recorded, automatic memory is disabled and the
            // method returns without syncing frame features.
            try { _backgroundConfig = _backgroundStore.Load(); _backgroundLoadError = ""; }
            catch (InvalidDataException exception)
            {
                _backgroundLoadError = exception.Message;
                _automaticMemoryActive = false;
                return OperationResult.Fail(exception.Message);
            }
            _automaticMemoryActive = _backgroundConfig.AutomaticMemoryEnabled && FrameAutomaticMemoryActive;
        }
        return SyncFrameBackground();
    }
    public OperationResult SyncFrameBackground()
    {
        var frameRequested = FrameBackgroundActive;
        var memoryRequested = FrameAutomaticMemoryActive;
        // The flag is dropped immediately when memory is not requested, before the config is even
        // loaded.
        if (!memoryRequested)
            lock (_gate) _automaticMemoryActive = false;
        ProcmanBackgroundConfig config;
        // Even on a corrupt config, frame features still start and force-tick, so only memory
        // trimming is blocked.
        try { config = _backgroundStore.Load(); }
        catch (InvalidDataException exception)
        {
            lock (_gate)
            {
                _backgroundLoadError = exception.Message;
                // 配置文件损坏会阻断自动回收；但帧格优先级是独立开关，必须
                // 在损坏返回前继续同步，否则磁盘状态会滞后于 UI 开关。
                _automaticMemoryActive = false;
            }
            if (FramePriorityRequested || FrameNvidiaGpuRequested || FrameTimerIgnoreRequested
                || TimerIgnoreListRequested || OptimalClockRequested)
                StartRulesEngine();
            FramePriorityTick(force: true);
            FramePendulumTick(force: true);
            TimerIgnoreListTick(force: true);
            return OperationResult.Fail($"{exception.Message}；{FramePriorityState.Message} {_frameNvidiaGpuShare.Snapshot.Message} {FrameTimerIgnoreState.Message} {TimerIgnoreListState.Message} {OptimalClockState.Message}");
        }
        // The loaded config is saved again, which also restarts or stops the rules engine; the
        // three frame ticks then run forced.
        var result = SaveBackgroundConfig(config with { AutomaticMemoryEnabled = memoryRequested });
        var frameOnOff = FramePriorityTick(force: true);
        var gpuFrameOnOff = FramePendulumTick(force: true);
        var timerIgnoreFrameOnOff = TimerIgnoreListTick(force: true);
        if (!result.Success || !frameOnOff || !gpuFrameOnOff || !timerIgnoreFrameOnOff)
            return OperationResult.Fail(
                $"{result.Message}；{FramePriorityState.Message} {_frameNvidiaGpuShare.Snapshot.Message} {FrameTimerIgnoreState.Message} {TimerIgnoreListState.Message} {OptimalClockState.Message}");
        var status = BackgroundStatus();
        // The sync can succeed while memory stays paused, for example because of a legacy
        // suppression record or an emergency policy; this surfaces the status note as a failure.
        if (memoryRequested && !status.AutomaticMemoryActive)
            return OperationResult.Fail($"帧格后台功能同步后，自动内存回收当前暂停：{status.Note}");
        // Each feature's status message is appended only when that feature is enabled or has a
        // pending restore or error.
        return OperationResult.Ok(
            (frameRequested
                ? $"帧格自动内存回收{(memoryRequested ? "已启用" : "未选择")}。"
                : "自动内存回收已随帧格停用，功能选项和详细参数保留。") +
            ((AppSettingsStore.Read().FrameGamePriorityEnabled || AppSettingsStore.Read().FrameGameGpuPriorityEnabled || FramePriorityState.RestorePending)
                ? $"；{FramePriorityState.Message}" : "") +
            ((AppSettingsStore.Read().FrameNvidiaGpuShareEnabled || _frameNvidiaGpuShare.Snapshot.RestorePending)
                ? $"；{_frameNvidiaGpuShare.Snapshot.Message}" : "") +
            ((FrameTimerIgnoreRequested || FrameTimerIgnoreState.RestorePending)
                ? $"；{FrameTimerIgnoreState.Message}" : "") +
            ((TimerIgnoreListRequested || TimerIgnoreListState.RestorePending || TimerIgnoreListState.HasError)
                ? $"；{TimerIgnoreListState.Message}" : "") +
            ((OptimalClockRequested || OptimalClockState.Holding) ? $"；{OptimalClockState.Message}" : ""));
    }
    /// <summary>
    /// Priority: the pressure hook, then the telemetry hook's load percent, then the real reader.
    /// </summary>
    private uint? MemoryPressure() => MemoryPressureForTests is { } pressure ? pressure() :
        (MemoryTelemetryForTests is { } telemetry ? telemetry()?.LoadPercent : ProcmanMemoryTelemetryReader.ReadPressure());
    /// <summary>
    /// Returns null when only the pressure hook is set, so pressure-only tests never reach real
    /// telemetry.
    /// </summary>
    private ProcmanMemoryTelemetry? ReadMemoryTelemetry() => MemoryTelemetryForTests is { } telemetry ? telemetry() :
        (MemoryPressureForTests == null ? ProcmanMemoryTelemetryReader.Read() : null);
    void AutomaticMemoryTick(MemoryWork work, DateTime now)
    {
        // Resets the high-pressure start only if this work still matches the current revision, so
        // stale work cannot clear newer state.
        if (!MemoryOperationAllowed(work))
        {
            lock (_gate) if (work.Revision == _memoryRevision) _memoryHighSince = null;
            return;
        }
        lock (_gate)
        {
            if (!MemoryWorkCurrent(work)) return;
            var interval = TimeSpan.FromSeconds(MemoryPolicy().MemoryCooldown(
                work.Config.MemoryCooldownSeconds));
            // Example: with a 60 s cooldown and the last round at t=0, a tick at t=45 returns
            // here; one at t=60 continues.
            if (_lastAutomaticRound is { } last && now - last < interval) return;
            // The first high-pressure tick only stamps the start time; trimming waits until
            // pressure has persisted for the whole window.
            _memoryHighSince ??= now;
            if (now - _memoryHighSince.Value < MemoryPressureWindowForTests)
            {
                _memoryFeedback = "内存压力达到阈值，正在确认是否持续高压。";
                return;
            }
            // 候选扫描沿用自动回收间隔；轮次退避仍由 _lastAutomaticRound 控制。
            if (_lastAutomaticCandidateScan is { } lastScan && now - lastScan < interval) return;
            _lastAutomaticCandidateScan = now;
        }
        // The operation scope is held until the method returns, covering the scan and the trim.
        using var operation = GameTargetService.Default.BeginOperation();
        var mode = work.Config.MemoryMode;
        // Aggressive mode skips target capture, sampling and candidate selection, and trims
        // globally instead.
        var target = mode == "aggressive" ? null : CaptureMemoryTarget();
        var sample = mode == "aggressive" ? [] : ReadMemorySample(() => MemoryWorkCurrent(work));
        // The predicate lets the scan stop early once the work or the captured target goes stale.
        var candidates = mode == "aggressive" ? [] : MemoryCandidates(
            sample, work.Config, target,
            () => MemoryWorkCurrent(work) && MemoryTargetCurrent(target));
        lock (_gate)
        {
            // Checked again because the sample and scan ran outside the lock.
            if (!MemoryWorkCurrent(work)) return;
            // With no candidates, no round is stamped and `_memoryHighSince` is kept, so no extra
            // backoff is added.
            if (mode != "aggressive" && candidates.Length == 0)
            {
                _memoryFeedback = "没有当前可回收的进程；压力每 30 秒检查，候选扫描沿用设置间隔，不追加无效或回涨退避。";
                return;
            }
            // The round is stamped before the trim so that a concurrent tick already sees the
            // backoff.
            _lastAutomaticRound = now;
        }
        var report = mode == "aggressive"
            ? TrimGlobalMemory(work)
            : TrimMemoryBatch([.. candidates.Select(c => c.Identity)], sample, target, work);
        lock (_gate)
        {
            // The report is discarded if the config changed while trimming.
            if (work.Revision != _memoryRevision) return;
            _automaticMemoryReport = report;
            // Clearing the start time means the next round needs a fresh sustained-pressure
            // window.
            _memoryHighSince = null;
            _memoryFeedback =
                "本轮已处理；下一轮沿用用户设置的最短间隔，不因无明显效果或快速回涨额外延长。";
        }
    }
    private readonly OptimalClockController _optimalClock;
    private readonly IOptimalClockHolderApi _optimalClockHolder;
    private readonly PendulumClockHistory _pendulumHistory = new();
    private readonly PendulumDiagnosticLog _pendulumLog = new();
    private readonly IOptimalClockMeasurementApi _optimalClockMeasurement;
    private DateTime _lastOptimalClockTick = DateTime.MinValue;
    private bool _optimalClockScanInProgress;
    internal Func<bool>? ClockGameRunningForTests { get; set; }
    /// <summary>
    /// `??` binds looser than `||`, so without the hook the result is the service check OR the
    /// locator check.
    /// </summary>
    private bool ClockGameRunning => ClockGameRunningForTests?.Invoke() ??
        GameTargetService.Default.IsRunning() || DeltaForceLocator.IsGameRunning();
    IDisposable? _clockEnvironmentHold;
    private readonly FrameGameTimerIgnore _timerIgnoreList;
    private DateTime _lastTimerIgnoreListTick = DateTime.MinValue;
    private bool _automaticMemoryActive;
    private DateTime? _lastAutomaticCheck;
    private DateTime? _lastAutomaticRound;
    private DateTime? _lastAutomaticCandidateScan;
    private DateTime? _memoryHighSince;
    private ProcmanMemoryTrimReport? _automaticMemoryReport;
    private CancellationTokenSource? _clockValueCancellation;
    private TaskCompletionSource? _clockValueFinished;
    private ClockSleepResult? _clockSleepResult;
    private DateTime? _lastGlobalMemoryTrim;
    private MemoryWork? _memoryWork;
    /// <summary>
    /// While this counter is above zero, `SaveBackgroundConfig` refuses to save.
    /// </summary>
    private int _memoryStopping;
    private bool _memoryDisposed;
}
