/*
 * Runs memory reclamation and holds the optimal clock timer resolution for the engine. A
 * MemoryWork is created under _gate and carries the config, revision, automatic flag and
 * cancellation token. Each trim step calls MemoryOperationAllowed again, so a revision bump, a
 * freeze, a load error, a policy block or a drop in pressure stops work part way through.
 * EndMemoryWork clears the slot and completes the Finished task. On the clock side, a snapshot is
 * built from the clock's state and the preparation check. Apply re-checks preparation while
 * holding an environment read lease, and stop and release restore the frame timer-ignore requests
 * and record restore failures.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Principal;
using RaldeTix.Execution.OptimalClock;
using RaldeTix.Inspection;
using RaldeTix.Services;

namespace RaldeTix.Execution.Procman;

public sealed partial class ProcmanEngine : IDisposable
{
    /// <summary>
    /// The time is read once. Under _gate the call checks the policy-derived cooldown, then checks
    /// allowance, then stamps _lastGlobalMemoryTrim before the trim runs. A call inside the
    /// cooldown is refused even if this trim later fails. For example, if the cooldown works out to
    /// 60s, the last trim was at 10:00:00 and now is 10:00:45, then 45 &lt; 60 and an empty report
    /// is returned.
    /// </summary>
    ProcmanMemoryTrimReport TrimGlobalMemory(MemoryWork work)
    {
        DateTime now = ClockForTests?.Invoke() ?? DateTime.UtcNow;
        lock (_gate)
        {
            if (_lastGlobalMemoryTrim is { } last && now - last < TimeSpan.FromSeconds(MemoryPolicy().MemoryCooldown(work.Config.MemoryCooldownSeconds)))
                return new([], "全局回收仍在用户设置的间隔内，未重复请求。");
            if (!MemoryOperationAllowed(work))
                return new([], "全局回收条件变化，未执行。");
            _lastGlobalMemoryTrim = now;
        }
        // The reclaimer gets the allowance check as a callback, so it can abort part way if
        // conditions change after the lock is released.
        return (MemoryGlobalTrimForTests ?? ProcmanGlobalMemoryReclaimer.Trim)(() => MemoryOperationAllowed(work));
    }
    /// <summary>
    /// In "delta-stable" mode every listed process is examined, with no time budget and no property
    /// leases. Otherwise at most MemoryBatchLimit processes are examined, under a two-second
    /// budget. A process is trimmed only if it was in the sample and is still eligible on a fresh
    /// scan. Telemetry is read before and after the batch for the report.
    /// </summary>
    ProcmanMemoryTrimReport TrimMemoryBatch(List<ProcessIdentityArgs> processes, IReadOnlyList<ProcmanProcessIdentity> sample, MemoryTarget target, MemoryWork work)
    {
        ProcmanBackgroundConfig config = work.Config;
        bool stable = config.MemoryMode == "delta-stable";
        ProcmanMemoryTelemetry before = ReadMemoryTelemetry();
        Stopwatch timed = Stopwatch.StartNew();
        HashSet<ProcmanProcessIdentity> sampled = sample.ToHashSet();
        List<ProcmanMemoryTrimItem> items = [];
        // With a limit of 5 and 12 processes, normal mode examines at most 5 and stable mode
        // examines all 12.
        IEnumerable<ProcessIdentityArgs> targets = stable ? processes : processes.Take(config.MemoryBatchLimit);
        foreach (ProcessIdentityArgs args in targets)
        {
            // This is a break, not a continue: once work is disallowed, the remaining processes
            // are not reported at all, so the summary can read, for example, 3/12.
            if (!MemoryOperationAllowed(work))
                break;
            // The budget is checked only before each process starts, so one slow trim can run past
            // two seconds. The check only prevents the next process from starting.
            if (!stable && timed.Elapsed > TimeSpan.FromSeconds(2))
                break;
            ProcmanProcessIdentity identity = MemoryIdentity(args);
            try
            {
                // A new scan is built for each process, so eligibility reflects current state
                // rather than the state when the sample was taken.
                if (!sampled.Contains(identity) || !MemoryEligible(identity, NewScan(config, target)))
                {
                    items.Add(new(identity.Pid, Path.GetFileName(identity.ExecutablePath), "skipped", "当前不再满足回收条件。"));
                    continue;
                }
                List<ProcessPropertyGate.Lease> leases = [];
                try
                {
                    if (!stable)
                    {
                        // Leases are taken in KnownCapabilities order. The finally below releases
                        // them in reverse, including on continue or on an exception.
                        foreach (string capability in KnownCapabilities)
                            leases.Add(_properties.Enter(identity, capability));
                    }
                    // Allowance is checked again once the leases are held, so a change while they
                    // were being taken skips this process.
                    if (!MemoryOperationAllowed(work))
                    {
                        items.Add(new(identity.Pid, Path.GetFileName(identity.ExecutablePath), "skipped", "已有其他控制方，未操作。"));
                        continue;
                    }
                    var item = (MemoryTrimForTests ?? ProcmanMemoryTrimmer.Trim)(identity, () => MemoryOperationAllowed(work));
                    // Manual work records the time only for completed or requested trims.
                    // Automatic work records it whatever status the trimmer returned.
                    if (item.Status is "completed" or "requested" || work.Automatic)
                        _lastMemoryTrim[MemoryKey(identity)] = ClockForTests?.Invoke() ?? DateTime.UtcNow;
                    items.Add(item);
                }
                finally
                {
                    for (int i = leases.Count - 1; i >= 0; i--)
                        leases[i].Dispose();
                }
            }
            catch (Exception ex)
            {
                // An exception becomes a failed item for this process and the loop moves on. The
                // inner finally has already released any leases.
                items.Add(new(identity.Pid, Path.GetFileName(identity.ExecutablePath), "failed", ex.Message));
            }
        }
        // The count divides by the full processes.Count, not by the number examined, so a limited
        // normal batch can show 5/12.
        return new(items, (stable ? "稳洲回收" : "普通回收") + (work.Automatic ? "（自动）" : "（手动）") + $"已处理 {items.Count}/{processes.Count} 个进程。工作集可能回涨，不因回涨或无明显效果追加退避；不能按工作集减少量推算实际物理内存释放量。", before, ReadMemoryTelemetry());
    }
    /// <summary>
    /// The caller holds _gate. Only one MemoryWork exists at a time: null is returned while one is
    /// active, while stopping, after disposal, when frozen, or when the token is already cancelled.
    /// </summary>
    MemoryWork? BeginMemoryWork(bool automatic, CancellationToken token)
    {
        if (_memoryWork is not null || _memoryStopping > 0 || _memoryDisposed || _frozen || token.IsCancellationRequested)
            return null;
        return _memoryWork = new(_backgroundConfig!, _memoryRevision, automatic, token);
    }
    /// <summary>
    /// The slot is cleared only if it still holds this work, so a newer work is not dropped. The
    /// token source is disposed before Finished completes, so awaiters resume after cleanup.
    /// </summary>
    void EndMemoryWork(MemoryWork work)
    {
        lock (_gate)
        {
            if (ReferenceEquals(_memoryWork, work))
                _memoryWork = null;
            work.Cancel.Dispose();
            work.Finished.TrySetResult();
        }
    }
    /// <summary>
    /// Work becomes stale when its own token fires, when _memoryRevision moves past its captured
    /// revision, when the engine freezes, or when a background load error string is non-empty.
    /// Volatile reads are used because worker threads call this without _gate.
    /// </summary>
    bool MemoryWorkCurrent(MemoryWork work) =>
        !work.Cancel.IsCancellationRequested && work.Revision == Volatile.Read(ref _memoryRevision) && !Volatile.Read(ref _frozen) && Volatile.Read(ref _backgroundLoadError).Length == 0;
    /// <summary>
    /// Manual work needs only to be current and not blocked by the "cpuframe.memory.clean" policy.
    /// Automatic work also needs the automatic flags on, no offline block, no manual-only policy,
    /// and a pressure reading between the threshold and 100. For example, with a threshold of 80, a
    /// reading of 85 passes, 70 fails, and null fails.
    /// </summary>
    bool MemoryOperationAllowed(MemoryWork work)
    {
        if (!MemoryWorkCurrent(work))
            return false;
        EmergencyPolicyDecision policy = MemoryPolicy();
        if (policy.BlockReason("cpuframe.memory.clean") is not null)
            return false;
        if (work.Automatic)
        {
            if (!Volatile.Read(ref _automaticMemoryActive) || !FrameAutomaticMemoryActive || OfflineModeGuard.BlocksNormalAutomation || policy.ManualMemoryCleanOnly)
                return false;
            uint? value = MemoryPressure();
            // The pattern `is <= 100` also rejects null, so reading value.Value afterwards cannot
            // throw.
            return value is <= 100 && value.Value >= policy.MemoryThreshold(work.Config.MemoryPressurePercent);
        }
        return true;
    }
    /// <summary>
    /// When automation is off this clears _memoryHighSince and returns a completed task. Checks are
    /// spaced 30s apart. _lastAutomaticCheck is updated only after BeginMemoryWork succeeds, so a
    /// refused begin does not use up the interval. For example, with the last check at 10:00:00, a
    /// call at 10:00:20 returns and a call at 10:00:31 proceeds.
    /// </summary>
    Task ScheduleAutomaticMemory(CancellationToken token)
    {
        MemoryWork? work;
        DateTime now;
        lock (_gate)
        {
            if (!_automaticMemoryActive || !FrameAutomaticMemoryActive || _frozen || token.IsCancellationRequested || OfflineModeGuard.BlocksNormalAutomation)
            {
                _memoryHighSince = null;
                return Task.CompletedTask;
            }
            now = ClockForTests?.Invoke() ?? DateTime.UtcNow;
            if (_lastAutomaticCheck is { } last && now - last < TimeSpan.FromSeconds(30)) return Task.CompletedTask;
            work = BeginMemoryWork(true, token);
            if (work is null)
                return Task.CompletedTask;
            _lastAutomaticCheck = now;
            // The tick runs on the thread pool after _gate is released. The caller waits on
            // Finished instead.
            Task.Run(() =>
            {
                // A cancellation is swallowed only when it comes from this work's own token. Any
                // other exception is written to feedback and the report only if the revision is
                // unchanged, so stale work does not overwrite newer state.
                try { AutomaticMemoryTick(work, now); }
                catch (OperationCanceledException) when (work.Cancel.IsCancellationRequested) { }
                catch (Exception ex)
                {
                    lock (_gate)
                    {
                        if (work.Revision == _memoryRevision)
                        {
                            _memoryHighSince = null;
                            _memoryFeedback = "内存回收未完成：" + ex.Message;
                            _automaticMemoryReport = new([], _memoryFeedback);
                        }
                    }
                }
                finally { EndMemoryWork(work); }
            });
            // Finished completes in EndMemoryWork from the finally block, whether the tick
            // succeeded, was cancelled or failed.
            return work.Finished.Task;
        }
    }
    internal Task AutomaticMemoryOnceAsyncForTests(CancellationToken token = default) => ScheduleAutomaticMemory(token);
    /// <summary>
    /// Blocks the calling thread until the scheduled work finishes.
    /// </summary>
    internal void AutomaticMemoryOnceForTests(CancellationToken token = default) => ScheduleAutomaticMemory(token).GetAwaiter().GetResult();
    internal Func<PendulumGlobalStatus>? GlobalPrecisionForTests { get; set; }
    PendulumGlobalStatus ReadGlobalPrecision() => GlobalPrecisionForTests?.Invoke() ?? PendulumGlobalInspection.Read();
    internal Func<IDisposable>? ClockEnvironmentLeaseForTests { get; set; }
    /// <summary>
    /// Returns the lease hook if one is set. Otherwise it takes the default store lease only when
    /// no precision hook is set, and returns null when one is; `using` accepts that null.
    /// </summary>
    IDisposable? EnvironmentReadLease() =>
        ClockEnvironmentLeaseForTests?.Invoke() ?? (GlobalPrecisionForTests is null ? ClockEnvironmentStore.Default.Lease(false) : null);
    internal static bool OptimalClockSupported => PendulumGlobalInspection.Supported;
    /// <summary>
    /// On non-experimental systems the saved scan platform must be empty. On experimental Windows
    /// 10 it must equal PlatformId, or PlatformId + "/algorithms-v1" when Win10Dpc is present.
    /// Settings may be read up to three times.
    /// </summary>
    static bool ScanMatchesPlatform(PendulumGlobalStatus global) =>
        !global.ExperimentalWindows10
            ? AppSettingsStore.Read().OptimalClockScanPlatform.Length == 0
            : AppSettingsStore.Read().OptimalClockScanPlatform == global.PlatformId ||
              (global.Win10Dpc is not null && AppSettingsStore.Read().OptimalClockScanPlatform == global.PlatformId + "/algorithms-v1");
    bool PendulumFeatureEnabled => ReleaseFeaturePolicy.PendulumEnabled || ExperimentalTimerFeaturesForTests;
    bool OptimalClockRequested => PendulumFeatureEnabled && FrameBackgroundActive && AppSettingsStore.Read().FramePendulumEnabled;
    static uint OptimalClockResolution => PendulumFramePolicy.Resolution(AppSettingsStore.Read());
    (bool Prepared, bool ExperimentalWindows10) ReadPendulumPreparation()
    {
        try
        {
            PendulumGlobalStatus global = ReadGlobalPrecision();
            bool supported = PendulumFeatureEnabled && PendulumFramePolicy.Prepared(global, AppSettingsStore.ReadRequired());
            return (supported, global.ExperimentalWindows10);
        }
        catch { return (false, PendulumGlobalInspection.ExperimentalWindows10); }
    }
    bool PendulumPrepared => ReadPendulumPreparation().Prepared;
    /// <summary>
    /// HasError is true if either the clock state or the engine error reports one. A non-empty
    /// engine error is prefixed to the state message. Any scan kind other than StableLatency maps
    /// to LowestLatency.
    /// </summary>
    OptimalClockSnapshot OptimalClockState
    {
        get
        {
            OptimalClockState state = _optimalClock.State;
            string error = Volatile.Read(ref _optimalClockError);
            var prepared = ReadPendulumPreparation();
            return new()
            {
                ClockValueProtocolVersion = 1, CustomResolutionActive = AppSettingsStore.Read().OptimalClockUseCustomResolution,
                SleepTest = Volatile.Read(ref _clockSleepResult),
                Prepared = prepared.Prepared, SavedResolution100ns = OptimalClockResolution,
                Supported = OptimalClockSupported && state.Supported, Enabled = state.Enabled, Holding = state.Holding,
                Resolution100ns = state.Resolution100ns, Granted100ns = state.Granted100ns, Current100ns = state.Current100ns,
                VerifiedGlobal = state.VerifiedGlobal, KernelResolutionVerified = state.KernelResolutionVerified, DpcProcessVerified = state.DpcProcessVerified,
                RequestlessMilliseconds = state.RequestlessMilliseconds, Mode = state.Mode.ToString(),
                HasError = state.HasError || error.Length > 0, BestTypical100ns = state.BestTypical100ns,
                BestStable100ns = state.BestStable100ns, BestLock100ns = state.BestLock100ns,
                BestTypicalMedianMs = state.BestTypicalMedianMs, BestStableMedianMs = state.BestStableMedianMs,
                ScanRequestlessBaselineMs = state.ScanRequestlessBaselineMs, ScanLoadThreads = state.ScanLoadThreads,
                ScanMode = state.ScanKind == OptimalClockScanKind.StableLatency ? OptimalClockScanMode.StableLatency : OptimalClockScanMode.LowestLatency,
                ScanSafetyMarginMs = state.SafetyMarginMs, ScanStableConditions = state.StableConditions,
                ScanUtc = state.ScanUtc,
                Message = error.Length == 0 ? state.Message : error + "；" + state.Message,
                UpdatedUtc = state.UpdatedUtc, Notices = _pendulumHistory.Snapshot, DiagnosticHistoryError = _pendulumHistory.Error,
                DiagnosticLogPath = _pendulumLog.CurrentPath, DiagnosticLogError = _pendulumLog.Error, GlobalVerifiedUtc = state.GlobalVerifiedUtc,
                ExperimentalWindows10 = prepared.ExperimentalWindows10
            };
        }
    }
    /// <summary>
    /// The frame timer-ignore requests are restored first, and only if some are pending. A false
    /// result from Stop is turned into an exception so the catch handles it. On success the
    /// environment hold is disposed and the error is cleared only if the timer restore was
    /// confirmed; that confirmation is also the return value. On failure, _optimalClockStopped
    /// follows whether the clock still holds, and a restore failure is flagged.
    /// </summary>
    bool StopOptimalClock(string reason = "钟摆计划已释放")
    {
        bool timerRestored = _frameTimerIgnore.PendingCount == 0 || RestoreFrameTimerIgnore("钟摆计划停止，三角洲精度请求已恢复");
        try
        {
            if (!_optimalClock.Stop())
                throw new InvalidOperationException(_optimalClock.State.Message);
            _optimalClockStopped = true;
            _clockEnvironmentHold?.Dispose();
            _clockEnvironmentHold = null;
            _optimalClock.SetWaiting(reason, OptimalClockSupported);
            _frameTimerIgnore.Probe.Invalidate();
            GameTargetService.Default.SetRestoreFailure("钟摆计划", false);
            Volatile.Write(ref _optimalClockError, timerRestored ? "" : "三角洲精度请求恢复未确认：" + FrameTimerIgnoreState.Message);
            return timerRestored;
        }
        catch (Exception ex)
        {
            _optimalClockStopped = !_optimalClock.State.Holding;
            Volatile.Write(ref _optimalClockError, "钟摆计划释放失败：" + ex.Message);
            GameTargetService.Default.SetRestoreFailure("钟摆计划", true);
            return false;
        }
    }
    /// <summary>
    /// Preconditions are checked in order under _gate. Preparation is checked twice; the second
    /// read happens while the environment read lease is held, so a change between the first check
    /// and taking the lease is caught.
    /// </summary>
    public OperationResult ApplyOptimalClock(uint? resolution100ns)
    {
        if (!PendulumFeatureEnabled)
            return OperationResult.Fail("当前公测版本未开放钟摆计划。");
        lock (_gate)
        {
            if (_optimalClockScanInProgress || _memoryStopping > 0 || _memoryDisposed)
                return OperationResult.Fail("钟摆检测或后端收尾进行中，未单独应用请求。");
            if (!OptimalClockSupported)
                return OperationResult.Fail("此系统版本不在钟摆计划支持范围（Windows 10 1809 起）。");
            if (!OptimalClockRequested)
                return OperationResult.Fail("请先开启一键帧格及其中的「钟摆计划」开关。");
            PendulumGlobalStatus global = ReadGlobalPrecision();
            if (!global.Ready) return OperationResult.Fail(global.Message);
            if (!PendulumFramePolicy.Prepared(global, AppSettingsStore.Read()))
                return OperationResult.Fail("请先扫描最佳值或验证保存自定义值，再由帧格自动锁定。");
            using var environment = EnvironmentReadLease();
            global = ReadGlobalPrecision();
            if (!PendulumFramePolicy.Prepared(global, AppSettingsStore.Read()))
                return OperationResult.Fail("计时环境已变化，请重新扫描或验证保存的值。");
            // If the saved DPC mode cannot be selected, the call fails before any hold is taken.
            if (!SelectDpcSavedMode(global))
                return OperationResult.Fail("旧DPC请求释放未确认，未切换持有方式。");
            // A null request uses the saved resolution. In custom or DPC-assisted mode any other
            // target is refused. For example, with 5000 saved, 5000 passes and 4000 is refused.
            uint target = resolution100ns ?? OptimalClockResolution;
            _optimalClock.CustomResolution = AppSettingsStore.Read().OptimalClockUseCustomResolution;
            if (_optimalClock.CustomResolution && target != OptimalClockResolution)
                return OperationResult.Fail("自定义模式只使用已验证保存的值；请先在钟摆页验证新值。");
            if (_optimalClockHolder.DpcAssisted && target != OptimalClockResolution)
                return OperationResult.Fail("DPC辅助模式只持有实际扫描保存的值；请重新扫描后再更换目标。");
            try
            {
                // The environment hold is kept after a successful apply. StopOptimalClock disposes
                // it.
                if (_clockEnvironmentHold is null) _clockEnvironmentHold = EnvironmentReadLease();
                bool held = _optimalClock.Apply(target, true);
                _optimalClockStopped = !_optimalClock.State.Holding;
                _frameTimerIgnore.Probe.Invalidate();
                // A restore failure is flagged when the apply did not succeed but the clock is
                // still holding.
                GameTargetService.Default.SetRestoreFailure("钟摆计划", !held && _optimalClock.State.Holding);
                if (held)
                {
                    Volatile.Write(ref _optimalClockError, "");
                    // Custom mode leaves the saved resolution unchanged; otherwise the held target
                    // becomes the saved value.
                    if (!AppSettingsStore.Read().OptimalClockUseCustomResolution)
                        AppSettingsStore.Update(settings =>
                        {
                            settings.OptimalClockResolution100ns = target;
                        });
                    StartRulesEngine();
                    return OperationResult.Ok(_optimalClock.State.Message);
                }
                return OperationResult.Fail(_optimalClock.State.Message);
            }
            catch (Exception ex)
            {
                // On an exception a release is attempted, and the message states whether it was
                // confirmed. This final error replaces the one StopOptimalClock wrote.
                bool released = StopOptimalClock("钟摆计划已释放");
                string error = "钟摆计划验证异常：" + ex.Message;
                if (!released)
                {
                    error += "；请求释放未确认，保留释放责任：" + Volatile.Read(ref _optimalClockError);
                }
                else
                {
                    error += "；已确认释放请求";
                }
                Volatile.Write(ref _optimalClockError, error);
                return OperationResult.Fail(error);
            }
        }
    }
    /// <summary>
    /// Release is refused while single-value detection is running or while the frame controls the
    /// clock. After stopping, the rules engine is stopped only if no rule, automatic memory or
    /// frame request still needs it.
    /// </summary>
    public OperationResult ReleaseOptimalClock()
    {
        bool stopRules;
        lock (_gate)
        {
            if (_clockValueFinished is not null)
                return OperationResult.Fail("单值检测仍在执行，请取消并等待测量与释放完成。");
            if (OptimalClockRequested)
                return OperationResult.Fail("钟摆计划由帧格统一控制，请关闭帧格以释放精度锁定。");
            if (!StopOptimalClock("钟摆计划已释放"))
                return OperationResult.Fail("钟摆计划释放失败，恢复记录已保留。");
            stopRules = _rules.EnabledRules().Count == 0 && !_automaticMemoryActive && !FramePriorityRequested && !FrameNvidiaGpuRequested && !FrameTimerIgnoreRequested && !TimerIgnoreListRequested;
        }
        if (!stopRules)
            return OperationResult.Ok("钟摆计划已释放");
        // The stop runs after _gate is released and blocks until it finishes.
        return StopRulesEngineAsync().GetAwaiter().GetResult();
    }
    /// <summary>
    /// This overload always scans with the LowestLatency kind.
    /// </summary>
    public async Task<OperationResult> ScanOptimalClockAsync(bool quick, CancellationToken token = default) =>
        await ScanOptimalClockAsync(quick, OptimalClockScanKind.LowestLatency, token);

}
