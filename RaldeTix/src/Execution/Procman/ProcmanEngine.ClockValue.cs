/*
 * Runs single-value timer-resolution operations and, on experimental Windows 10 hosts, configures,
 * probes and scans a player-supplied DPC executable. Each operation checks admission under _gate,
 * releases any earlier clock request through StopOptimalClock, applies a value through
 * _optimalClock, and releases it again before deciding whether to persist anything. Every settings
 * write here goes through AppSettingsStore.UpdateRequired and is then read back with ReadRequired
 * and compared field by field, failing or throwing on mismatch. ClockValueAsync publishes
 * _clockValueCancellation and _clockValueFinished while it runs and clears them in its finally
 * block. The DPC paths toggle DpcCombinedHolder.AlgorithmMode, which SelectDpcSavedMode later
 * realigns with the saved profile.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using RaldeTix.Inspection;
using RaldeTix.Execution.OptimalClock;
using RaldeTix.Services;
using Microsoft.Win32;

namespace RaldeTix.Execution.Procman;

public sealed partial class ProcmanEngine : IDisposable
{
    internal Func<ProcmanCpuSample>? SampleForTests { get; set; }
    internal Func<int>? ForegroundForTests { get; set; }
    internal Func<ProcmanProcessIdentity, bool>? BackgroundExcludedForTests { get; set; }
    internal Func<DateTime>? ClockForTests { get; set; }
    internal bool ExperimentalTimerFeaturesForTests { get; set; }

    public ProcmanEngine()
        : this(LogPath, RulesPath, Path.Combine(AppDataPaths.Root, "procman-background.json"),
            null, null, null, null, null, null)
    {
    }

    /// <summary>
    /// The rules path becomes logPath + ".rules.json"; with eight arguments the next overload is
    /// chosen, which sets the background path to logPath + ".background.json", e.g. "x.log" gives
    /// "x.log.rules.json" and "x.log.background.json".
    /// </summary>
    internal ProcmanEngine(string logPath)
        : this(logPath, logPath + ".rules.json", null, null, null, null, null, null)
    {
    }

    internal ProcmanEngine(string logPath, string rulesPath, IFramePriorityApi? priorityApi = null,
        IFrameTimerIgnoreApi? timerIgnoreApi = null, FrameTimerLegacyProbe? timerProbe = null,
        RaldeTix.Execution.OptimalClock.IOptimalClockHolderApi? clockHolder = null,
        RaldeTix.Execution.OptimalClock.IOptimalClockMeasurementApi? clockMeasurement = null,
        Func<uint>? clockCurrentResolution = null)
        : this(logPath, rulesPath, logPath + ".background.json", priorityApi, timerIgnoreApi, timerProbe,
            clockHolder, clockMeasurement, clockCurrentResolution)
    {
    }

    /// <summary>
    /// Admits the request under _gate, holds the value on a worker thread for up to 30 one-second
    /// checks, then releases it under _gate and either publishes a Sleep result (test actions) or
    /// persists the selection (non-test actions).
    /// </summary>
    public async Task<OperationResult> ClockValueAsync(ClockValueArgs args, CancellationToken token = default)
    {
        if (!PendulumFeatureEnabled || !OptimalClockSupported)
            return OperationResult.Fail("当前系统或版本未开放钟摆计划。");
        if (!Enum.IsDefined(args.Action))
            return OperationResult.Fail("未知的钟摆操作，未执行。");
        // TestCustom sets both flags, SaveCustom only custom, TestAutomatic only testing; any
        // other defined action sets neither and selects the saved automatic value.
        var custom = args.Action is ClockValueAction.TestCustom or ClockValueAction.SaveCustom;
        var testing = args.Action is ClockValueAction.TestCustom or ClockValueAction.TestAutomatic;
        if (!custom && args.Resolution100ns.HasValue)
            return OperationResult.Fail("自动值由后端读取，不接受额外目标值。");
        // Both leases are using declarations, so they stay held across the await until the method
        // returns.
        using var environmentLease = EnvironmentReadLease();
        using var targetLease = GameTargetService.Default.BeginOperation();
        CancellationTokenSource cancellation;
        TaskCompletionSource finished;
        PendulumGlobalStatus admitted;
        uint target;
        Func<bool> targetCurrent;
        var captured = FrameTarget;
        lock (_gate)
        {
            // A non-null _clockValueFinished means another single-value operation is still
            // running, so only one can run at a time.
            if (_optimalClockScanInProgress || _clockValueFinished is not null || _memoryStopping > 0 || _memoryDisposed)
                return OperationResult.Fail("钟摆检测或后端收尾正在进行，请等待完成。");
            if (FrameBackgroundActive || ClockGameRunning)
                return OperationResult.Fail("请先关闭帧格并退出目标游戏，再测试或更换分辨率。");
            if (OfflineModeGuard.BlocksNormalAutomation)
                return OperationResult.Fail("恢复状态不允许开始钟摆实验。");
            // This status snapshot is reused by the target check, the range limit and the saved
            // custom source and environment revision.
            admitted = ReadGlobalPrecision();
            if (!admitted.Ready)
                return OperationResult.Fail(admitted.Message);
            if (admitted.ExperimentalWindows10 && _optimalClockHolder is not RaldeTix.Execution.OptimalClock.DpcCombinedHolder)
                return OperationResult.Fail("Win10 自定义和 Sleep 测试需要当前自备 DPC 联合持有路径。");
            var original = AppSettingsStore.ReadRequired();
            if (!custom && !PendulumFramePolicy.AutomaticPrepared(admitted, original))
                return OperationResult.Fail("尚无与当前准备状态匹配的自动保存值，请先完成检测或扫描。");
            if (args.Action == ClockValueAction.TestAutomatic &&
                !PendulumFramePolicy.AutomaticOptimumPrepared(admitted, original))
                return OperationResult.Fail("尚未自动测得最优值；基础 DPC 1ms 记录不冒充自动最优值。");
            // A custom request with no value becomes 0 and fails the range check below. Values are
            // in 100ns units: 5000 is 0.5ms and is accepted, 4999 is refused; the Windows 10 upper
            // limit is 1.0000ms (10000).
            target = custom ? args.Resolution100ns ?? 0 : original.OptimalClockResolution100ns;
            if (target < 5000 || target > (admitted.ExperimentalWindows10 ? OptimalClockNative.OneMillisecond100ns : OptimalClockNative.Default100ns))
                return OperationResult.Fail(admitted.ExperimentalWindows10
                    ? "Win10 自定义范围为 0.5000～1.0000ms。"
                    : "自定义范围为 0.5000～15.6250ms。");
            // Any earlier request is released first so the value applied below is the only one
            // this operation holds.
            if (!StopOptimalClock("单值操作前释放旧钟摆请求"))
                return OperationResult.Fail("旧请求释放未确认，未开始单值操作。");
            // FrameTarget is read again after the release so the closure checks against the target
            // current at admission.
            captured = FrameTarget;
            var checkedStatus = admitted;
            // Checked before applying, after each one-second wait, and once more before
            // persisting; a change at any point turns the run into a failure.
            targetCurrent = () => !ShouldStopClockMonitoring(_optimalClock, captured, checkedStatus, targetVerified:false);
            cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Continuations run asynchronously, so waiters resumed by TrySetResult in the finally
            // block do not run inline on this thread.
            finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Published so other code can cancel or await this run; the finally block clears all
            // three.
            _clockValueCancellation = cancellation;
            _clockValueFinished = finished;
            _optimalClockScanInProgress = true;
        }
        var ct = cancellation.Token;
        string failure = ""; ClockSleepResult? measured = null;
        try
        {
            try
            {
                await Task.Run(() =>
                {
                    if (ct.IsCancellationRequested || !targetCurrent()) { failure="准备或游戏状态已变化，钟摆实验未开始。"; return; }
                    if (!_optimalClock.Apply(target,custom,captured)){failure=_optimalClock.State.Message;return;}
                    // WaitOne returns true when the linked token is cancelled, which ends the loop
                    // early with no failure text set.
                    for(int second=0;second<30;second++)
                    {
                        if(ct.WaitHandle.WaitOne(1000))break;
                        if(!targetCurrent()){failure="准备、游戏启动或状态变化，记录中断且不保存结果";break;}
                        // Non-test actions only keep the value held for the full 30 seconds while
                        // the target stays current.
                        if(!testing)continue;
                        // Every test branch below breaks, so a test finishes after the first
                        // one-second check.
                        var current=_optimalClock.State;
                        measured=new ClockSleepResult{Custom=custom,Requested100ns=target,CompletedUtc=DateTimeOffset.UtcNow};
                        // Success needs both an active hold and a verified target equal to the
                        // request; min, max and average all take the single Sleep reading, e.g.
                        // 1003 micro shows as "1.003ms".
                        if(current.Holding&&current.VerifiedTarget==target)
                        {
                            measured.TargetVerified=true;measured.MinimumMicro=measured.MaximumMicro=current.LastSleepMicro.GetValueOrDefault();measured.AverageMicro=measured.MinimumMicro;
                            measured.Message=$"成功：本单值测试复验通过，当前 Sleep {current.LastSleepMicro!.Value/1000d:0.000}ms。";break;
                        }
                        if (!current.Holding)
                        { failure=$"本单值测试复验失败，不接受冒充结果：{current.Message}"; break; }
                        // Minimum and maximum of -1 mark a reading that has no verified range; the
                        // average keeps the raw reading for display.
                        measured.MinimumMicro=-1;measured.MaximumMicro=-1;measured.AverageMicro=current.LastSleepMicro.GetValueOrDefault();
                        failure="本单值测试未确认，不接受冒充结果："+(string.IsNullOrWhiteSpace(current.Message)?"没有稳定 Sleep 读数":current.Message)+"；未保存。";
                        break;
                    }
                },ct).ConfigureAwait(false);
            }catch(Exception ex){failure=ex is OperationCanceledException?"钟摆单值操作已取消。":"钟摆单值操作未完成："+ex.Message;}
            lock(_gate)
            {
                // Release before publishing a measurement, making Test Again
                // naturally serialized without a separate pending state machine.
                bool released=StopOptimalClock("钟摆单值操作结束，临时请求已释放");
                // Appended with a leading space so it follows any earlier failure text; an
                // unconfirmed release also blocks the save and switch paths because failure is no
                // longer empty.
                if (!released) failure+=" 临时请求释放未确认，保留恢复责任；未保存或切换分辨率。";
                try
                {
                    // The target is rechecked after release so a change during the release step
                    // still prevents saving.
                    if(failure.Length==0&&!targetCurrent())failure="准备、游戏状态或自动结果已变化，本次结果不保存。";
                    // Tests always publish a result, even on failure; TargetVerified survives only
                    // with no failure, and Ok also needs a confirmed release.
                    if(testing){measured??=new ClockSleepResult{Custom=custom,Requested100ns=target,CompletedUtc=DateTimeOffset.UtcNow};
                        measured=measured with{ReleaseConfirmed=released,TargetVerified=measured.TargetVerified&&failure.Length==0,Message=failure.Length>0?failure:measured.Message};
                        Volatile.Write(ref _clockSleepResult,measured);_pendulumLog.Write("single-value-sleep",measured);return measured.TargetVerified&&released?OperationResult.Ok(measured.Message):OperationResult.Fail(measured.Message);}
                    if(failure.Length>0)return OperationResult.Fail(failure);
                    if (args.Action == ClockValueAction.SaveCustom)
                    {
                        var source = PendulumFramePolicy.CustomSource(admitted);
                        var utc = DateTimeOffset.UtcNow;
                        // The UTC value is captured once so the read-back below can compare it
                        // exactly.
                        AppSettingsStore.UpdateRequired(s=>{s.OptimalClockUseCustomResolution=true;s.OptimalClockCustomResolution100ns=target;s.OptimalClockCustomVerifiedUtc=utc;s.OptimalClockCustomPlatform=source;s.OptimalClockCustomEnvironment=admitted.ClockEnvironmentRevision;});
                        var verified = AppSettingsStore.ReadRequired();
                        // Any mismatching field throws, and the catch below turns that into a
                        // failed result.
                        if (!verified.OptimalClockUseCustomResolution || verified.OptimalClockCustomResolution100ns != target ||
                            verified.OptimalClockCustomVerifiedUtc != utc || verified.OptimalClockCustomPlatform != source ||
                            verified.OptimalClockCustomEnvironment!=admitted.ClockEnvironmentRevision)
                            throw new IOException("自定义配置写后回读不匹配。");
                        _pendulumLog.Write("custom-value-saved", new {Resolution=target,Utc=utc,source});
                        return OperationResult.Ok($"已验证并保存自定义 {target / 10000.0:0.0000}ms；开启帧格后使用，原自动扫描结果保留。");
                    }
                    // Selecting the automatic value only clears the custom flag; the custom fields
                    // stay for later use.
                    AppSettingsStore.UpdateRequired(s=>s.OptimalClockUseCustomResolution=false);
                    if(AppSettingsStore.ReadRequired().OptimalClockUseCustomResolution)throw new IOException("自动值选择回读未确认。");
                    return OperationResult.Ok($"已选择原自动保存值 {target / 10000.0:0.0000}ms；自定义记录保留。");
                }
                catch (Exception ex)
                {
                    var reason = ex is OperationCanceledException ? "钟摆单值操作已取消。" : "钟摆单值结果未确认保存：" + ex.Message;
                    // A test that fails here still replaces the published result, so readers never
                    // see a stale success.
                    if (testing)
                        Volatile.Write(ref _clockSleepResult, new ClockSleepResult
                        {
                            Custom=custom,Requested100ns=target,CompletedUtc=DateTimeOffset.UtcNow,ReleaseConfirmed=released,Message=reason
                        });
                    return OperationResult.Fail(reason);
                }
            }
        }
        finally
        {
            // Runs on every exit path, including early returns from the lock above.
            lock (_gate)
            {
                _optimalClockScanInProgress = false;
                _clockValueCancellation = null;
                _clockValueFinished = null;
                // Algorithm mode is turned off only when nothing is still held, so a hold whose
                // release was unconfirmed keeps its mode.
                if (!_optimalClock.State.Holding)
                {
                    if (_optimalClockHolder is RaldeTix.Execution.OptimalClock.DpcCombinedHolder combined)
                        combined.AlgorithmMode = false;
                }
                // Restore the explicit selection, whether it was custom
                // or automatic.
                _optimalClock.CustomResolution = AppSettingsStore.Read().OptimalClockUseCustomResolution;
            }
            // Disposal and completion happen after leaving the lock; waiters resume only once the
            // flags above are cleared.
            cancellation.Dispose();
            finished.TrySetResult();
        }
    }

    public bool DpcCleanupPending
    {
        get
        {
            try
            {
                // Pending when a journal exists or the DPC holder still owns cleanup; a null
                // journal with no holder responsibility means nothing is pending.
                return RaldeTix.Inspection.DpcPendulumInspection.ReadJournal() is not null ||
                    _optimalClockHolder is RaldeTix.Execution.OptimalClock.DpcCombinedHolder holder &&
                    holder.HasCleanupResponsibility;
            }
            catch
            {
                // Unreadable cleanup evidence is a real responsibility, not
                // a reason to report false completion.
                return true;
            }
        }
    }

    public bool DpcJournalReadable
    {
        get
        {
            // Only whether the read throws matters here; a null journal still counts as readable.
            try { RaldeTix.Inspection.DpcPendulumInspection.ReadJournal(); return true; }
            catch { return false; }
        }
    }

    public OperationResult ConfigureDpcPendulum(DpcPendulumConfigureArgs args)
    {
        if (!RaldeTix.Inspection.PendulumGlobalInspection.ExperimentalWindows10 || !Environment.Is64BitProcess)
            return OperationResult.Fail("自备 DPC 仅用于 Windows 10 x64 1809+；Win11 保持原路径。");
        if (!args.Confirmed) return OperationResult.Fail("尚未确认使用玩家自备的第三方 DPC，未保存。");
        if (!ElevationHelper.IsElevated || OfflineModeGuard.BlocksNormalAutomation)
            return OperationResult.Fail("权限或恢复状态不允许配置 DPC。");
        // Checked outside the lock; the lock then rechecks scan and frame state before anything is
        // released.
        if (DeltaForceLocator.IsGameRunning()) return OperationResult.Fail("请先退出三角洲，再配置DPC来源。");
        lock (_gate)
        {
            if (_optimalClockScanInProgress || FrameBackgroundActive)
                return OperationResult.Fail("请先关闭帧格并等待检测结束，再选择或清除 DPC 文件。");
            // The old DPC request must be released before the executable path can change.
            if (!StopOptimalClock("钟摆计划已释放")) return OperationResult.Fail("旧 DPC 释放未确认，请先核对常驻记录。");
            try
            {
                // An empty path clears the selection; otherwise the path is canonicalised and
                // opened for verification, and the handle stays open until the settings write
                // finishes.
                var path = args.ExePath.Length == 0 ? "" : RaldeTix.Inspection.DpcPendulumInspection.CanonicalExe(args.ExePath);
                using var record = path.Length == 0 ? null : RaldeTix.Inspection.DpcPendulumInspection.OpenVerified(path);
                AppSettingsStore.UpdateRequired(s =>
                {
                    s.OptimalClockDpcExePath = path;
                    s.OptimalClockDpcAcceptedSha = path.Length == 0
                        ? "" : "00a7c7b88877bf59dbaa70de734fcd3f287f1eb92caff4571a4c8e67a5dc0aca";
                    // Scan and custom verification timestamps and platforms are cleared, so
                    // results measured with the previous executable no longer count as prepared.
                    s.OptimalClockScanUtc = null; s.OptimalClockScanPlatform = "";
                    s.OptimalClockCustomVerifiedUtc = null; s.OptimalClockCustomPlatform = "";
                });
                var verified = AppSettingsStore.ReadRequired();
                // The read-back checks only the path and the cleared scan timestamp.
                if (verified.OptimalClockDpcExePath != path || verified.OptimalClockScanUtc is not null)
                    throw new IOException("DPC 配置回读不匹配。");
                return OperationResult.Ok(path.Length == 0 ? "已清除 DPC 文件选择；原件未删除。"
                    : "原版 DPC 文件已核验并记录，尚未运行。请检测并保存 1.0000ms 持有方式。");
            }
            catch (Exception ex) { return OperationResult.Fail("DPC 文件配置未完成：" + ex.Message); }
        }
    }

    /// <summary>
    /// Holds exactly 1ms through the plain DPC path, releases it, and, unless only is set, saves
    /// 1ms as the automatic selection without measuring Sleep.
    /// </summary>
    private OperationResult ProbeWin10Dpc(PendulumGlobalStatus admitted, bool only, CancellationToken token)
    {
        // 10000 in 100ns units is 1.0000ms.
        const uint requested = 10000;
        DateTimeOffset utc;
        lock (_gate)
        {
            // Algorithm mode is turned off so the probe uses the plain DPC path.
            if (_optimalClockHolder is RaldeTix.Execution.OptimalClock.DpcCombinedHolder holder)
                holder.AlgorithmMode = false;
            token.ThrowIfCancellationRequested();
            var status = ReadGlobalPrecision();
            // The platform and clock environment must still match the snapshot taken when the
            // caller was admitted.
            if (!status.Ready || status.PlatformId != admitted.PlatformId ||
                status.ClockEnvironmentRevision != admitted.ClockEnvironmentRevision)
                return OperationResult.Fail("DPC 文件或系统身份已变化，未启动检测。");
            // The state is read right after applying, so the later checks judge the state seen
            // while the value was held.
            bool applied = _optimalClock.Apply(requested, true);
            var state = _optimalClock.State;
            _pendulumLog.Write("dpc-process-probe", new { Applied = applied, State = state });
            // A failed observation cannot become a saved ≤1ms selection.
            if (!StopOptimalClock("DPC 临时检测结束，已正常关闭本工具启动的程序"))
                return OperationResult.Fail("DPC 临时检测释放未确认，未保存；请关闭帧格并核对：" + _optimalClock.State.Message);
            // This runs only after a confirmed release, so a failed probe never leaves the value
            // held.
            if (!applied || !state.DpcProcessVerified)
                return OperationResult.Fail(state.Message);
            token.ThrowIfCancellationRequested();
            if (only) return OperationResult.Ok("DPC 进程、原版服务和 ≤1ms 读数检测通过；临时程序已关闭。没有保存持有方式，没有测量 Sleep。");
            status = ReadGlobalPrecision();
            if (!status.Ready || status.PlatformId != admitted.PlatformId ||
                status.ClockEnvironmentRevision != admitted.ClockEnvironmentRevision)
                return OperationResult.Fail("DPC 身份已变化，未保存。");
            utc = DateTimeOffset.UtcNow;
            AppSettingsStore.UpdateRequired(s =>
            {
                s.OptimalClockUseCustomResolution = false;
                s.OptimalClockResolution100ns = requested;
                s.OptimalClockScanUtc = utc; s.OptimalClockScanPlatform = admitted.PlatformId;
                s.OptimalClockScanEnvironment = admitted.ClockEnvironmentRevision;
                // The quality fields are zeroed because this path records no measured Sleep
                // quality.
                s.OptimalClockBestTypical100ns = 0; s.OptimalClockBestStable100ns = 0;
                s.OptimalClockScanLoadThreads = 0; s.OptimalClockSafetyMarginMs = 0;
                s.OptimalClockStableConditions = "自备 DPC EXE 固定1ms；核对进程/服务/当前值，未测量Sleep";
            });
            var saved = AppSettingsStore.ReadRequired();
            if (saved.OptimalClockResolution100ns != requested ||
                saved.OptimalClockScanUtc != utc ||
                saved.OptimalClockScanPlatform != admitted.PlatformId ||
                saved.OptimalClockScanEnvironment != admitted.ClockEnvironmentRevision)
                return OperationResult.Fail("DPC 保存回读失败，未确认保存。");
            // The in-memory selection is updated only after the read-back matches.
            _optimalClock.RecordKernelSelection(requested, utc);
            _pendulumLog.Write("dpc-process-selection-saved", new
            { Platform=admitted.PlatformId, Utc=utc });
            return OperationResult.Ok("已保存 DPC 原版 1.0000ms 持有方式。开启帧格后运行原程序，关闭帧格或退出工具时正常关闭；未验证 Sleep 或游戏效果。");
        }
    }

    /// <summary>
    /// Holds 1ms outside algorithm mode, runs the scanner without the lock, then checks the best
    /// candidate again in algorithm mode and saves it under the platform id plus "/algorithms-v1".
    /// </summary>
    private OperationResult ScanWin10DpcAlgorithms(PendulumGlobalStatus admitted,
        RaldeTix.Execution.OptimalClock.DpcCombinedHolder holder, bool quick,
        RaldeTix.Execution.OptimalClock.OptimalClockScanKind kind,
        CancellationToken token)
    {
        try
        {
            lock (_gate)
            {
                RaldeTix.Execution.OptimalClock.DpcCombinedHolder owned = holder;
                token.ThrowIfCancellationRequested();
                owned.AlgorithmMode = false;
                var current = ReadGlobalPrecision();
                if (!current.Ready || current.PlatformId != admitted.PlatformId ||
                    current.ClockEnvironmentRevision != admitted.ClockEnvironmentRevision)
                    return OperationResult.Fail("DPC来源已变化，未开始算法扫描。");
                // The baseline 1ms DPC hold must succeed before scanning starts.
                if (!_optimalClock.Apply(OptimalClockNative.OneMillisecond100ns, true)) return OperationResult.Fail(_optimalClock.State.Message);
            }
            var scanner = new RaldeTix.Execution.OptimalClock.OptimalClockScanner(
                new RaldeTix.Execution.OptimalClock.DpcAssistedMeasurement(
                    _optimalClockMeasurement, () => {
                        // The scanner's stop check takes _gate on each call, because the scan
                        // itself runs outside the lock.
                        lock (_gate) return ShouldStopClockMonitoring(_optimalClock,
                            FrameTarget, admitted, false);
                    }, token, _pendulumLog.Write), _pendulumLog.Write);
            var result = scanner.Scan(quick ? RaldeTix.Execution.OptimalClock.OptimalClockScanOptions.Quick :
                new RaldeTix.Execution.OptimalClock.OptimalClockScanOptions(), kind, token);
            _pendulumLog.Write("dpc-assisted-scan-result", result);
            // Only a successful global-mode result counts; its best value must lie between the
            // scanner's critical floor and 1ms.
            var best = result.Success && result.Mode == RaldeTix.Execution.OptimalClock.OptimalClockMode.Global
                ? result.BestLock : null;
            if (best is null || best.Resolution100ns < OptimalClockScanner.CriticalFloor100ns || best.Resolution100ns > OptimalClockNative.OneMillisecond100ns)
                return OperationResult.Fail("DPC辅助算法扫描未得到可保存的跨进程稳定值，原保存保持：" + result.Message);
            lock (_gate)
            {
                RaldeTix.Execution.OptimalClock.DpcCombinedHolder owned = holder;
                token.ThrowIfCancellationRequested();
                var current = ReadGlobalPrecision();
                if (!current.Ready || current.PlatformId != admitted.PlatformId ||
                    current.ClockEnvironmentRevision != admitted.ClockEnvironmentRevision ||
                    OfflineModeGuard.BlocksNormalAutomation)
                    return OperationResult.Fail("来源或恢复状态已变化，未进行候选联合持有。");
                // The candidate is checked again in algorithm mode and must show both DPC process
                // verification and global verification.
                owned.AlgorithmMode = true;
                if (!_optimalClock.Apply(best.Resolution100ns, true) ||
                    !_optimalClock.State.DpcProcessVerified || !_optimalClock.State.VerifiedGlobal)
                    return OperationResult.Fail("候选联合持有复验未通过，未保存：" + _optimalClock.State.Message);
                // The candidate hold is released before saving, so success never leaves an extra
                // request running.
                if (!StopOptimalClock("DPC辅助扫描结束，DPC和额外请求已释放"))
                    return OperationResult.Fail("联合持有释放未确认，未保存。");
                token.ThrowIfCancellationRequested();
                var completed = ReadGlobalPrecision();
                if (!completed.Ready || completed.PlatformId != admitted.PlatformId ||
                    completed.ClockEnvironmentRevision != admitted.ClockEnvironmentRevision ||
                    OfflineModeGuard.BlocksNormalAutomation)
                    return OperationResult.Fail("来源或恢复状态已变化，未保存算法结果。");
                // SelectDpcSavedMode recognises this suffix and turns algorithm mode back on when
                // frames start.
                var profile = admitted.PlatformId + "/algorithms-v1";
                AppSettingsStore.UpdateRequired(s =>
                {
                    s.OptimalClockUseCustomResolution = false;
                    s.OptimalClockResolution100ns = best.Resolution100ns;
                    s.OptimalClockScanUtc = result.CompletedUtc; s.OptimalClockScanPlatform = profile;
                    s.OptimalClockScanEnvironment=admitted.ClockEnvironmentRevision;
                    // Algorithm evidence is independent of the single-resolution
                    // quality fields, which intentionally remain empty here.
                    s.OptimalClockBestTypical100ns = 0; s.OptimalClockBestStable100ns = 0;
                    s.OptimalClockScanLoadThreads = 0; s.OptimalClockSafetyMarginMs = 0;
                    s.OptimalClockStableConditions =
                        "自备 DPC 算法候选；开启帧格后DPC与额外请求都持有";
                });
                var saved = AppSettingsStore.ReadRequired();
                if (saved.OptimalClockScanPlatform != profile || saved.OptimalClockResolution100ns != best.Resolution100ns ||
                    saved.OptimalClockScanUtc != result.CompletedUtc || saved.OptimalClockScanEnvironment != admitted.ClockEnvironmentRevision)
                    return OperationResult.Fail("算法保存回读不匹配，未确认保存。");
                _optimalClock.RecordScan(result);
                _pendulumLog.Write("dpc-assisted-selection-saved", new
                { Profile=profile, Resolution=best.Resolution100ns, Kind=kind });
                // Kind DpcCombinedAssisted is reported as 1 and any other kind as 2.
                return OperationResult.Ok($"已保存DPC辅助算法{(kind == RaldeTix.Execution.OptimalClock.OptimalClockScanKind.DpcCombinedAssisted ? 1 : 2)}结果 {best.Milliseconds:0.0000}ms；开启帧格后同时运行DPC与额外请求。" + result.Message);
            }
        }
        finally
        {
            lock (_gate)
            {
                // An unconfirmed release throws here, replacing whatever result the try block
                // returned.
                if (!StopOptimalClock("DPC辅助扫描已结束")) throw new IOException("DPC辅助扫描释放未确认，记录保留：" + _optimalClock.State.Message);
                holder.AlgorithmMode = false;
            }
        }
    }

    /// <summary>
    /// Returns true when the holder is not the DPC combined holder or its mode already matches.
    /// Otherwise it releases the current request before switching modes, and returns false if that
    /// release is unconfirmed.
    /// </summary>
    private bool SelectDpcSavedMode(PendulumGlobalStatus global)
    {
        if (_optimalClockHolder is not RaldeTix.Execution.OptimalClock.DpcCombinedHolder holder) return true;
        var current = AppSettingsStore.Read();
        // A custom selection or a saved "/algorithms-v1" profile for this platform uses algorithm
        // mode; any other saved state uses the plain DPC path.
        bool algorithms = current.OptimalClockUseCustomResolution ||
            current.OptimalClockScanPlatform == global.PlatformId + "/algorithms-v1";
        if (holder.AlgorithmMode == algorithms) return true;
        if (!StopOptimalClock("切换DPC持有方式前释放旧请求")) return false;
        holder.AlgorithmMode = algorithms;
        return true;
    }
}
