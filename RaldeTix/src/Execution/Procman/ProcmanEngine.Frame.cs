/*
 * Deletes per-executable rules after undoing the changes they own, and drives the Frame features
 * that adjust a selected game's process priority, an NVIDIA foreground/background GPU share and
 * timer-request ignoring tied to the pendulum clock holder. Each tick method takes _gate and
 * throttles itself to once per two seconds unless forced. When a feature is not requested, the
 * engine is frozen or an exception occurs, the tick falls back to a restore sync. Restore failures
 * are reported per feature name to GameTargetService.Default, and error text lives in volatile
 * string fields that the snapshot properties put in front of their messages.
 */
using RaldeTix.Services;
using RaldeTix.Execution;
using RaldeTix.Execution.OptimalClock;
namespace RaldeTix.Execution.Procman;
public sealed partial class ProcmanEngine : IDisposable
{
    /// <summary>
    /// Order matters: the engine is stopped first so no tick writes while records are restored,
    /// then the rule's records are restored under _gate, then the definition is deleted, then the
    /// engine is resumed. The lookup matches the path case-insensitively and the capability
    /// ordinally.
    /// </summary>
    public async Task<OperationResult> DeleteRuleAsync(string executablePath, string capability)
    {
        // If the stop fails, nothing is touched and the rule stays as it is.
        var stop = await StopRulesEngineAsync();
        if (!stop.Success) return OperationResult.Fail("帧格进程优先级恢复未完成，未删除规则：" + stop.Message);
        if (_rules.Load().FirstOrDefault(r => string.Equals(r.ExecutablePath, executablePath, StringComparison.OrdinalIgnoreCase) && string.Equals(r.Capability, capability, StringComparison.Ordinal)) is null)
        {
            ResumeRulesEngineIfNeeded();
            return OperationResult.Fail("规则不存在。");
        }
        string restore;
        // The returned string joins failure messages, so an empty string means every record was
        // handled.
        lock (_gate) restore = RestoreRuleRecords(executablePath, capability);
        // Any restore failure keeps both the rule definition and its change-log records, so
        // deletion only follows a full restore.
        if (restore.Length > 0) return OperationResult.Fail("规则恢复未完成，定义与证据保留：" + restore);
        if (!_rules.Delete(executablePath, capability))
        {
            ResumeRulesEngineIfNeeded();
            return OperationResult.Fail("规则删除失败：未找到或文件被占用。");
        }
        SetAction("规则已删除并恢复其修改：" + executablePath + " " + capability);
        ResumeRulesEngineIfNeeded();
        await Task.CompletedTask;
        return OperationResult.Ok("规则已删除，其拥有的修改已还原。");
    }
    /// <summary>
    /// Restarts the loop if anything still needs it: enabled rules, automatic memory, or any Frame
    /// or clock request. Otherwise it only clears _frozen, so later ticks no longer take the frozen
    /// restore path.
    /// </summary>
    private void ResumeRulesEngineIfNeeded()
    {
        if (_rules.EnabledRules().Count > 0 || _automaticMemoryActive
            || FramePriorityRequested || FrameNvidiaGpuRequested || FrameTimerIgnoreRequested || TimerIgnoreListRequested
            || OptimalClockRequested) StartRulesEngine();
        else lock (_gate) _frozen = false;
    }
    /// <summary>
    /// Walks the change-log rows for this path and capability. Rule-owned rows are restored or
    /// dropped according to the live state of their process. Rows with other owners are only
    /// re-parented when they sit on a rule row. Returns the failures joined by "；", or an empty
    /// string.
    /// </summary>
    private string RestoreRuleRecords(string path, string capability)
    {
        var failures = new List<string>();
        // ToArray takes a snapshot, because Remove and Replace change the log during the loop.
        foreach (var row in _changeLog.Records.Where(r => r.Capability == capability && r.ExecutablePath.Equals(path, StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            if (!row.Owner.StartsWith("rule:", StringComparison.Ordinal))
            {
                // 叠在规则记录之上的其它记录改为继承规则记录的原值，
                // 避免删除规则后恢复时写回规则设置的值。
                if (row.Parent?.Owner.StartsWith("rule:", StringComparison.Ordinal) == true)
                    _changeLog.Replace(row with { OriginalValue = row.Parent.OriginalValue, Parent = row.Parent.Parent });
                continue;
            }
            // The identity pairs the pid with its recorded UTC start time, so a reused pid is not
            // taken for the original process.
            var identity = new ProcmanProcessIdentity(row.Pid, new DateTime(row.StartTimeUtcTicks, DateTimeKind.Utc), row.ExecutablePath);
            var state = ProcmanIdentity.State(identity);
            // When the process is gone there is nothing to write back, so the record is dropped
            // and the property owner is cleared through a lease.
            if (state == "missing")
            {
                _changeLog.Remove(row);
                using var lease = _properties.Enter(identity, capability); lease.SetOwner(null);
            }
            else if (state == "unknown")
                failures.Add("身份未知");
            else {
                // Any status other than "restored" is added as a failure message.
                var outcome = RestoreRecord(row, identity);
                if (outcome.Status != "restored") failures.Add(outcome.Message);
            }
        }
        return string.Join("；", failures);
    }
    /// <summary>
    /// Applies the same missing/unknown/restore handling to rows owned by "responsiveness". Per-row
    /// problems and exceptions go to SetError without stopping the loop.
    /// </summary>
    private OperationResult RestoreLegacySuppressionAdjustments()
    {
        // ToList takes a snapshot, because rows can be removed while iterating.
        foreach (var row in _changeLog.Records.Where(r => r.Owner == "responsiveness").ToList())
        {
            try
            {
                var identity = new ProcmanProcessIdentity(row.Pid, new DateTime(row.StartTimeUtcTicks, DateTimeKind.Utc), row.ExecutablePath);
                var state = ProcmanIdentity.State(identity);
                if (state == "missing")
                {
                    _changeLog.Remove(row);
                    using var lease = _properties.Enter(identity, row.Capability); lease.SetOwner(null); continue;
                }
                if (state == "unknown")
                {
                    SetError("旧版后台抑制恢复时身份未知，记录保留，请核对与恢复。");
                    continue;
                }
                var outcome = RestoreRecord(row, identity);
                if (outcome.Status != "restored")
                    SetError("旧版后台抑制尚未还原：" + outcome.Message);
            }
            catch (Exception ex)
            {
                SetError("旧版后台抑制尚未还原，记录保留：" + ex.Message);
            }
        }
        // Success is judged by re-reading the log, so rows with an unknown identity or a failed
        // restore make the result Fail.
        if (!_changeLog.Records.Any(r => r.Owner == "responsiveness"))
            return OperationResult.Ok("旧版后台抑制恢复记录已核对。");
        return OperationResult.Fail("旧版后台抑制尚未全部还原，自动回收暂停；请前往核对与恢复处理，记录已保留。");
    }
    /// <summary>
    /// Maps an owner key to display text. For "rule:" owners the prefix is cut with owner[5..],
    /// e.g. "rule:abc" keeps "abc" after the label. Unrecognised owners are returned unchanged.
    /// </summary>
    public static string DescribeOwner(string owner) => owner switch
    {
        "system" => "系统默认",
        "manual" => "本工具手动设置",
        "responsiveness" => "旧版后台抑制（待还原）",
        _ when owner.StartsWith("rule:", StringComparison.Ordinal) => "总是规则 " + owner[5..],
        _ => owner,
    };
    /// <summary>
    /// 1 while the NVIDIA share is maintaining or still awaiting restore; 0 otherwise, including
    /// when there is no snapshot.
    /// </summary>
    private int NvidiaGpuShareHeldCount => _frameNvidiaGpuShare.Snapshot is { } s && (s.Maintaining || s.RestorePending) ? 1 : 0;
    internal Func<IReadOnlyList<ProcmanProcessIdentity>>? FramePriorityTargetsForTests { get; set; }
    /// <summary>
    /// True only while Frame background is active and either process or GPU priority is enabled.
    /// </summary>
    private bool FramePriorityRequested => FrameBackgroundActive && (AppSettingsStore.Read().FrameGamePriorityEnabled || AppSettingsStore.Read().FrameGameGpuPriorityEnabled);
    private bool FrameNvidiaGpuRequested => FrameBackgroundActive && AppSettingsStore.Read().FrameNvidiaGpuShareEnabled;
    private FrameGamePrioritySnapshot? FramePriorityState
    {
        get
        {
            // Every read sets GpuProtocolVersion to 1 on a copy of the snapshot.
            var state = _framePriority.Snapshot with { GpuProtocolVersion = 1 };
            var error = System.Threading.Volatile.Read(in _framePriorityError);
            // A pending error is prepended, e.g. error "X" with message "Y" gives "X；Y".
            return error.Length == 0 ? state : state with { HasError = true, Message = error + "；" + state.Message };
        }
    }
    /// <summary>
    /// Syncs with no targets, an empty config and a write gate that always refuses, so the call can
    /// only restore. The stored error is cleared only when the sync succeeds.
    /// </summary>
    private bool RestoreFrameProcessPriorities(string reason)
    {
        var ok = _framePriority.Sync([], new(), _ => false, reason);
        GameTargetService.Default.SetRestoreFailure("帧格进程优先级", !ok);
        if (ok) System.Threading.Volatile.Write(ref _framePriorityError, "");
        return ok;
    }
    /// <summary>
    /// Both restores always run, even when the priority restore fails.
    /// </summary>
    private bool RestoreFramePriorities(string reason = "游戏进程优先级原值已恢复")
    {
        var ok = RestoreFrameProcessPriorities(reason);
        // 无论开关和游戏是否仍运行，都发送解除请求并以恢复模式同步。
        var nvidiaOk = _frameNvidiaGpuShare.Sync(false, 10, () => false, true);
        // The failure flag stays set while an NVIDIA restore is still pending, even after a
        // successful call.
        GameTargetService.Default.SetRestoreFailure("帧格 NVIDIA 前后台比例", !nvidiaOk || _frameNvidiaGpuShare.Snapshot.RestorePending);
        if (!nvidiaOk) System.Threading.Volatile.Write(ref _framePriorityError, _frameNvidiaGpuShare.Snapshot.Message);
        return ok && nvidiaOk;
    }
    private bool FramePriorityTick(bool force = false)
    {
        // 进程优先级与 NVIDIA GPU 功能分别核验，两者都会执行。
        var priorityOk = FrameProcessPriorityTick(force);
        var nvidiaOk = FrameNvidiaGpuTick(force);
        return priorityOk && nvidiaOk;
    }
    private bool FrameNvidiaGpuTick(bool force)
    {
        lock (_gate)
        {
            var now = ClockForTests?.Invoke() ?? DateTime.UtcNow;
            // Within 2 seconds of the last tick, e.g. ticks at 10.0 s and 11.5 s, it returns the
            // last error state without syncing.
            if (!force && now - _lastNvidiaGpuTick < System.TimeSpan.FromSeconds(2)) return !_frameNvidiaGpuShare.Snapshot.HasError;
            _lastNvidiaGpuTick = now;
            try
            {
                using var _ = GameTargetService.Default.BeginOperation();
                var settings = AppSettingsStore.Read();
                var target = FrameTarget;
                // A frozen engine counts as not requested, so freezing leads to a restore-mode
                // sync.
                var requested = settings.FrameNvidiaGpuShareEnabled && FrameBackgroundActive && !_frozen;
                // 未请求时以恢复模式同步。
                var ok = _frameNvidiaGpuShare.Sync(requested && FrameTargetCurrent(target), settings.FrameNvidiaGpuBackgroundPercent, () => FrameTargetCurrent(target), !requested);
                GameTargetService.Default.SetRestoreFailure("帧格 NVIDIA 前后台比例", _frameNvidiaGpuShare.Snapshot.RestorePending);
                return ok;
            }
            catch
            {
                // If anything throws, it falls back to an unrequested sync with a target check
                // that is always false.
                var ok = _frameNvidiaGpuShare.Sync(false, 10, () => false, false);
                GameTargetService.Default.SetRestoreFailure("帧格 NVIDIA 前后台比例", !ok || _frameNvidiaGpuShare.Snapshot.RestorePending);
                return ok;
            }
        }
    }
    /// <summary>
    /// The restore check comes before the throttle, so turning the feature off or freezing restores
    /// on the next tick, even within 2 seconds.
    /// </summary>
    private bool FrameProcessPriorityTick(bool force = false)
    {
        lock (_gate)
        {
            if (_frozen || !FramePriorityRequested)
                return RestoreFrameProcessPriorities(_frozen ? "进程管理监控已停止，游戏优先级原值已恢复" : "帧格或该功能未开启，游戏优先级原值已恢复");
            var now = ClockForTests?.Invoke() ?? DateTime.UtcNow;
            if (!force && now - _lastFramePriorityTick < System.TimeSpan.FromSeconds(2)) return !FramePriorityState!.HasError;
            _lastFramePriorityTick = now;
            try
            {
                using var _ = GameTargetService.Default.BeginOperation();
                var target = FrameTarget;
                var settings = AppSettingsStore.Read();
                // Settings are captured once per tick. The write gate below compares live settings
                // against this copy.
                var config = new FrameGamePriorityConfig
                {
                    ProcessEnabled = settings.FrameGamePriorityEnabled,
                    GpuEnabled = settings.FrameGameGpuPriorityEnabled,
                    Gpu = settings.FrameGameGpuPriority,
                    Cpu = settings.FrameGameCpuPriority,
                    Io = settings.FrameGameIoPriority,
                    Memory = settings.FrameGameMemoryPriority
                };
                var targets = ReadFrameGameTargets(target, FramePriorityTargetsForTests);
                // Enabled rules are captured once per tick for the ownership check passed to Sync.
                var rules = _rules.EnabledRules();
                // The gate is checked before each write. It refuses if frozen, if the target
                // changed, if the id is not the selected target, or if the feature is no longer
                // requested. Otherwise it allows writes only while the engine runs (or for tests)
                // and all six live settings equal the config. The last argument lets a property be
                // taken only when it is not priority under GamePriorityEnabled and no enabled rule
                // holds the same capability for that path.
                var ok = _framePriority.Sync(targets, config, id =>
                {
                    // 每次写入前重新核对目标与当前设置，设置已变更时不再写入。
                    var live = AppSettingsStore.Read();
                    if (_frozen || !FrameTargetCurrent(target) || !IsSelectedFrameTarget(id, target) || !FramePriorityRequested)
                        return false;
                    if (_rulesEngineRunning || BackgroundLoopDisabledForTests)
                        return live.FrameGameCpuPriority == config.Cpu && live.FrameGameIoPriority == config.Io
                            && live.FrameGameMemoryPriority == config.Memory
                            && live.FrameGamePriorityEnabled == config.ProcessEnabled
                            && live.FrameGameGpuPriorityEnabled == config.GpuEnabled
                            && live.FrameGameGpuPriority == config.Gpu;
                    return false;
                }, "等待 " + target.DisplayName + " 启动，未锁定进程优先级", (id, property) => (property != CapabilityPriority || !settings.GamePriorityEnabled) && !rules.Any(rule => rule.Capability == property && string.Equals(rule.ExecutablePath, id.ExecutablePath, StringComparison.OrdinalIgnoreCase)));
                // The error is cleared whenever Sync returns without throwing, even if ok is
                // false.
                System.Threading.Volatile.Write(ref _framePriorityError, "");
                GameTargetService.Default.SetRestoreFailure("帧格进程优先级", _framePriority.Snapshot.RestorePending);
                return ok;
            }
            catch (Exception ex) { _ = RestoreFrameProcessPriorities("进程身份或配置无法核对，已恢复可确认的优先级原值"); System.Threading.Volatile.Write(ref _framePriorityError, "进程优先级锁定未执行：" + ex.Message); return false; }
        }
    }
    /// <summary>
    /// Forced, so the 2-second throttle is skipped.
    /// </summary>
    internal bool FramePriorityOnceForTests() => FramePriorityTick(true);
    /// <summary>
    /// The old share is disposed before the replacement takes its place.
    /// </summary>
    internal void NvidiaGpuApiForTests(INvidiaGpuShareApi api, string path, Func<IDisposable> lease)
    {
        _frameNvidiaGpuShare.Dispose();
        _frameNvidiaGpuShare = new FrameNvidiaGpuShare(path, api, lease);
    }
    internal Func<IReadOnlyList<ProcmanProcessIdentity>>? FrameTimerIgnoreTargetsForTests { get; set; }
    /// <summary>
    /// Requires Windows and an OS version accepted by the probe host's Candidate check.
    /// </summary>
    internal static bool FrameTimerIgnoreSupported => OperatingSystem.IsWindows()
        && FrameTimerPolicyProbeHost.Candidate(Environment.OSVersion.Version);
    internal Func<bool>? FrameTimerIgnoreWindows10ForTests { get; set; }
    internal Func<FrameTimerPolicyResult>? FrameTimerPolicyProbeForTests { get; set; }
    /// <summary>
    /// The test hook wins. Otherwise this is true on supported systems below build 22000, the first
    /// Windows 11 build.
    /// </summary>
    private bool FrameTimerIgnoreWindows10 => FrameTimerIgnoreWindows10ForTests?.Invoke()
        ?? (FrameTimerIgnoreSupported && !OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000, 0));
    /// <summary>
    /// Selection needs the release policy or the test flag, plus an active clock request and a
    /// prepared pendulum.
    /// </summary>
    private bool FrameTimerIgnoreSelected =>
        (ReleaseFeaturePolicy.FrameTimerIgnoreEnabled || ExperimentalTimerFeaturesForTests)
        && OptimalClockRequested && PendulumPrepared;
    /// <summary>
    /// Requested additionally needs the holder to be verified ready at this moment.
    /// </summary>
    private bool FrameTimerIgnoreRequested => FrameTimerIgnoreSelected && PendulumClockReadyForIgnore();
    private bool PendulumClockReadyForIgnore()
    {
        try
        {
            var state = _optimalClock.State;
            // 只有钟摆以目标分辨率持有且无错误时才允许施加定时器请求忽略。
            if (!state.Holding || state.HasError || !_optimalClockHolder.Holding
                || state.Resolution100ns != OptimalClockResolution) return false;
            // Values are in 100 ns units, so OneMillisecond100ns corresponds to 1 ms.
            var current = _optimalClockHolder.Current100ns;
            if (_optimalClockHolder.DpcProcess && !_optimalClockHolder.DpcAssisted)
                // DPC 进程模式需已核验，且当前分辨率不高于 1 毫秒。
                return state.DpcProcessVerified && current > 0 && current <= OptimalClockNative.OneMillisecond100ns;
            // Global mode needs global verification and a nonzero clock reading.
            if (!state.VerifiedGlobal || current == 0U) return false;
            if (_optimalClockHolder.DpcAssisted) return state.DpcProcessVerified
                // 允许约 5 微秒的授予舍入。
                && Math.Abs((long)current - (long)state.Resolution100ns) <= 50;
            // Plain mode tolerates up to 500 units (50 µs) above the held resolution, e.g.
            // resolution 5000 accepts readings up to 5500.
            return current <= state.Resolution100ns + 500UL;
        }
        catch { return false; }
    }
    /// <summary>
    /// On the Windows 10 path the state is marked experimental, and Supported also requires an
    /// accepted policy probe; with no probe result it is false. Observation data is shown only
    /// while every instance is fully maintained.
    /// </summary>
    private FrameTimerIgnoreSnapshot FrameTimerIgnoreState
    {
        get
        {
            var state = _frameTimerIgnore.Snapshot;
            if (FrameTimerIgnoreWindows10)
            {
                state = state with { ExperimentalWindows10 = true, PolicyAccepted = _frameTimerPolicyResult?.Accepted };
                state.Supported = state.Supported && _frameTimerPolicyResult?.Accepted == true;
            }
            var observation = System.Threading.Volatile.Read(in _frameTimerObservation);
            if (observation is not null && FullyMaintaining(state))
                state = state with { PostApplyReachabilityConfirmed = true, BeforePolicyClock100ns = observation.Before, AfterPolicyClock100ns = observation.After, SystemCurrentMilliseconds = observation.After / 10000.0, RequestlessGranularityMilliseconds = observation.RequestlessMs };
            var error = System.Threading.Volatile.Read(in _frameTimerIgnoreError);
            return error.Length == 0 ? state : state with { HasError = true, Message = error + "；" + state.Message };
        }
    }
    /// <summary>
    /// Needs at least one instance, every instance applied, no error and no pending restore.
    /// </summary>
    private static bool FullyMaintaining(FrameTimerIgnoreSnapshot state)
        => state.Maintaining && !state.HasError && !state.RestorePending
           && state.InstanceCount > 0 && state.AppliedCount == state.InstanceCount;
    private uint ReadClockForTimerIgnore()
    {
        // 0 stands for an unreadable clock, and later checks treat 0 as no evidence.
        try { return _optimalClockHolder.Current100ns; } catch { return 0U; }
    }
    private bool RestoreFrameTimerIgnore(string reason = "游戏定时器请求忽略状态已恢复")
    {
        // The observation is cleared first, so a stale confirmation is not shown once ignoring is
        // undone.
        System.Threading.Volatile.Write(ref _frameTimerObservation, null);
        var ok = _frameTimerIgnore.Sync([], _ => false, reason,
            FrameTimerIgnoreSupported);
        GameTargetService.Default.SetRestoreFailure("帧格忽略定时器请求", !ok);
        if (ok) System.Threading.Volatile.Write(ref _frameTimerIgnoreError, "");
        return ok;
    }
    /// <summary>
    /// Checks run in this order: not selected resets the probe and retry state and restores; an
    /// active back-off keeps restoring; a clock that is not ready restores; then the throttle; then
    /// the apply step.
    /// </summary>
    private bool FrameTimerIgnoreTick(bool force = false)
    {
        lock (_gate)
        {
            var selected = !_frozen && FrameTimerIgnoreSelected;
            var now = ClockForTests?.Invoke() ?? DateTime.UtcNow;
            if (!selected)
            {
                _frameTimerPolicyResult = null; _frameTimerRetryAfter = default; _frameTimerRetryReason = "";
                return RestoreFrameTimerIgnore(_frozen ? "进程管理监控已停止，游戏定时器请求忽略状态已恢复" : "帧格或钟摆联动未启用，游戏定时器请求忽略状态已恢复");
            }
            // During the 30-second back-off every tick, forced or not, restores with the saved
            // reason.
            if (now < _frameTimerRetryAfter) return RestoreFrameTimerIgnore(_frameTimerRetryReason);
            _frameTimerRetryReason = "";
            if (!PendulumClockReadyForIgnore())
            {
                _frameTimerPolicyResult = null;
                return RestoreFrameTimerIgnore("钟摆持有尚未核验就绪，未施加精度请求忽略");
            }
            // The throttle comes after the readiness checks, so losing readiness restores
            // immediately.
            if (!force && now - _lastFrameTimerIgnoreTick < System.TimeSpan.FromSeconds(2))
                return !FrameTimerIgnoreState.HasError;
            _lastFrameTimerIgnoreTick = now;
            try
            {
                using var _ = GameTargetService.Default.BeginOperation();
                var target = FrameTarget;
                var targets = ReadFrameGameTargets(target, FrameTimerIgnoreTargetsForTests);
                if (FrameTimerIgnoreWindows10 && targets.Count > 0)
                {
                    // The policy probe runs only when there are targets. Its result is cached
                    // until it is reset when selection or readiness drops.
                    _frameTimerPolicyResult ??= FrameTimerPolicyProbeForTests?.Invoke() ?? FrameTimerPolicyProbeHost.RunIsolated();
                    if (!_frameTimerPolicyResult.Accepted)
                        return RestoreFrameTimerIgnore("Win10 实验：本次策略能力自检未通过，未施加忽略位。" + _frameTimerPolicyResult.Error);
                }
                var before = ReadClockForTimerIgnore();
                // The previous observation is taken and cleared atomically, so it is not reported
                // while the state changes.
                var previous = System.Threading.Interlocked.Exchange(ref _frameTimerObservation, null);
                // A changed revision after Sync means this round wrote something.
                var previousRevision = _frameTimerIgnore.ApplyWriteRevision;
                // The per-write gate includes FrameTimerIgnoreRequested, which re-checks clock
                // readiness before each write.
                var ok = _frameTimerIgnore.Sync(targets, id => !_frozen && FrameTargetCurrent(target) && IsSelectedFrameTarget(id, target)
                    && FrameTimerIgnoreRequested && (_rulesEngineRunning || BackgroundLoopDisabledForTests),
                    "等待 " + target.DisplayName + " 启动，未施加定时器请求忽略", FrameTimerIgnoreSupported);
                var state = _frameTimerIgnore.Snapshot;
                var after = ReadClockForTimerIgnore();
                var changed = previousRevision != _frameTimerIgnore.ApplyWriteRevision;
                // 本轮有写入、目标或时钟变化，或未完整维持时，需要重新探测确认。
                var writeChanged = state.AppliedCount > 0 && (previous is null || changed
                    || previous.After != after || !previous.Targets.SetEquals(targets)
                    || !FullyMaintaining(state));
                // If some targets were written but not all are maintained, everything is restored
                // and retry is deferred 30 seconds. The error is written after the restore, so the
                // restore's success does not clear it.
                if (!FullyMaintaining(state) && (state.AppliedCount > 0 || changed))
                {
                    _frameTimerRetryAfter = (ClockForTests?.Invoke() ?? DateTime.UtcNow).AddSeconds(30);
                    _frameTimerRetryReason = "游戏忽略策略未全部确认，未保留本轮接管；30 秒后复核。";
                    RestoreFrameTimerIgnore(_frameTimerRetryReason);
                    System.Threading.Volatile.Write(ref _frameTimerIgnoreError, state.Message);
                    return false;
                }
                if (state.AppliedCount > 0)
                {
                    // A fresh probe runs only when something changed. Otherwise the earlier
                    // reachability result is reused.
                    var reachableNow = writeChanged ? _frameTimerIgnore.Probe.Probe(true) : state.LegacyGlobalReachable;
                    after = ReadClockForTimerIgnore();
                    // Evidence needs a reachable probe result, a nonzero clock and a holder that
                    // is still ready after ignoring.
                    var evidence = reachableNow == true && after != 0 && PendulumClockReadyForIgnore();
                    // Logged only for fresh probes.
                    if (writeChanged) _pendulumLog.Write("frame-ignore-post-check", new
                    {
                        game = target.DisplayName,
                        clockResolution = OptimalClockResolution,
                        before,
                        after,
                        practicalTargets = state.InstanceCount,
                        currentlyIgnored = state.AppliedCount,
                        legacyGlobalReachable = reachableNow,
                        probeGranularityMs = _frameTimerIgnore.Probe.GranularityMs,
                        evidence
                    });
                    if (!evidence)
                    {
                        _frameTimerRetryAfter = (ClockForTests?.Invoke() ?? DateTime.UtcNow).AddSeconds(30);
                        _frameTimerRetryReason = "忽略后未确认钟摆时钟仍可用；保留游戏原精度，30 秒后复核。";
                        // The probe is invalidated so the next attempt probes again.
                        _frameTimerIgnore.Probe.Invalidate();
                        return RestoreFrameTimerIgnore(_frameTimerRetryReason);
                    }
                    // Without changes, the first before-reading and target set carry over.
                    // previous is non-null here because a null previous forces writeChanged.
                    System.Threading.Volatile.Write(ref _frameTimerObservation, new(writeChanged ? before : previous!.Before, after, writeChanged ? targets.ToHashSet() : previous!.Targets, _frameTimerIgnore.Probe.GranularityMs));
                }
                System.Threading.Volatile.Write(ref _frameTimerIgnoreError, "");
                GameTargetService.Default.SetRestoreFailure("帧格忽略定时器请求", _frameTimerIgnore.Snapshot.RestorePending);
                return ok;
            }
            catch (Exception ex) { _ = RestoreFrameTimerIgnore("进程身份或配置无法核对，已恢复可确认的定时器忽略原值"); System.Threading.Volatile.Write(ref _frameTimerIgnoreError, "定时器请求忽略未执行：" + ex.Message); return false; }
        }
    }
    internal bool FrameTimerIgnoreOnceForTests() => FrameTimerIgnoreTick(true);
    /// <summary>
    /// The clock tick runs first because ignoring depends on clock readiness; both always run.
    /// </summary>
    private bool FramePendulumTick(bool force = false)
    {
        var clock = OptimalClockTick(force);
        var ignore = FrameTimerIgnoreTick(force);
        return clock && ignore;
    }
    internal bool FramePendulumOnceForTests() => FramePendulumTick(true);
}
