using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RaldeTix.Execution.OptimalClock;
using RaldeTix.Services;
using Microsoft.Win32.SafeHandles;
namespace RaldeTix.Execution.Procman;
public sealed partial class ProcmanEngine : IDisposable
{
    private static readonly string LogPath = Path.Combine(AppDataPaths.Root, "procman-changes.json");
    private static readonly string RulesPath = Path.Combine(AppDataPaths.Root, "procman-rules.json");
    private static readonly TimeSpan RulesTickInterval = TimeSpan.FromSeconds(1);
    private static readonly HashSet<string> KnownCapabilities = new(StringComparer.Ordinal)
    {
        "priority",
        "affinity",
        "cpuSet",
        "ecoQos",
        "priorityBoost",
        "ioPriority",
        "gpuPreference",
        "memoryPriority",
        "gpuPriority",
    };

    private sealed record TimerPolicyObservation(
        uint Before,
        uint After,
        HashSet<ProcmanProcessIdentity> Targets,
        double? RequestlessMs);

    public async Task<OperationResult> ScanOptimalClockAsync(bool quick, OptimalClockScanKind scanKind, CancellationToken token = default,
        bool compatibilityOnly = false, bool dpcAlgorithmScan = false)
    {
        if (!PendulumFeatureEnabled)
        {
            return OperationResult.Fail("当前公测版本未开放钟摆计划。");
        }

        if (!OptimalClockSupported)
        {
            return OperationResult.Fail("此系统版本不在钟摆计划支持范围（Windows 10 1809 起）。");
        }

        using var environmentLease = EnvironmentReadLease();
        var global = ReadGlobalPrecision();
        _pendulumLog.Write("scan-admission", new { global, quick, compatibilityOnly, scanKind = scanKind.ToString() });
        if (!global.Ready)
        {
            return OperationResult.Fail(global.Message);
        }

        lock (_gate)
        {
            if (_optimalClockScanInProgress || _memoryStopping > 0 || _memoryDisposed)
            {
                return OperationResult.Fail("钟摆计划检测或后端收尾正在进行中。");
            }

            if (dpcAlgorithmScan && global.ExperimentalWindows10 && FrameBackgroundActive)
            {
                return OperationResult.Fail("请先关闭帧格，再运行DPC辅助算法扫描；扫描完成后重新开启帧格。");
            }

            if (!StopOptimalClock("扫描前释放现有钟摆计划请求"))
            {
                return OperationResult.Fail("无法确认释放旧请求，已取消扫描：" +
                                            Volatile.Read(ref _optimalClockError));
            }

            _optimalClockScanInProgress = true;
        }

        // The scan-in-progress flag is set under the lock above and is always cleared in the
        // finally block, so every exit path, including cancellation, lets the rules engine
        // restart.
        try
        {
            // The Windows 10 holder type decides the path: a combined DPC holder can run the
            // algorithm scan, and the other DPC or kernel holders only run their probes, never the
            // generic scanner.
            if (global.ExperimentalWindows10 && _optimalClockHolder is DpcCombinedHolder combined)
            {
                return await Task.Run(() => dpcAlgorithmScan && !compatibilityOnly
                    ? ScanWin10DpcAlgorithms(global, combined, quick, scanKind, token)
                    : ProbeWin10Dpc(global, compatibilityOnly, token), token).ConfigureAwait(false);
            }

            if (global.ExperimentalWindows10 && _optimalClockHolder.DpcProcess)
            {
                return await Task.Run(() => ProbeWin10Dpc(global, compatibilityOnly, token),
                    token).ConfigureAwait(false);
            }

            if (global.ExperimentalWindows10 && _optimalClockHolder.KernelRequest)
            {
                return await Task.Run(() => ProbeWin10KernelPrecision(global, compatibilityOnly, token),
                    token).ConfigureAwait(false);
            }

            var options = quick ? OptimalClockScanOptions.Quick : new OptimalClockScanOptions();
            var scanner = new OptimalClockScanner(_optimalClockMeasurement, _pendulumLog.Write);
            var result = await Task.Run(() =>
            {
                // On experimental Windows 10, or in compatibility-only mode, the cross-process
                // probe must pass before any load scan runs; compatibility-only stops after the
                // probe and saves nothing.
                if (global.ExperimentalWindows10 || compatibilityOnly)
                {
                    var verification = PendulumGlobalProbe.Verify(_optimalClockMeasurement, token, _pendulumLog.Write);
                    if (!verification.Success)
                    {
                        return OptimalClockScanResult.Failed(verification.Message);
                    }
                    if (compatibilityOnly)
                    {
                        return new OptimalClockScanResult
                        {
                            Success = true,
                            Mode = OptimalClockMode.Global,
                            Message = "本机跨进程能力检测通过；没有进行 CPU 负载扫描，没有保存或授权新的全局锁定值。此结果只适用于当前系统。",
                        };
                    }
                }
                return scanner.Scan(options, scanKind, token);
            }, token).ConfigureAwait(false);
            // The probe request must be confirmed released before anything is saved; an
            // unconfirmed release fails the scan even when the measurement itself succeeded.
            lock (_gate)
            {
                if (!StopOptimalClock("扫描后确认探针请求已释放"))
                {
                    return OperationResult.Fail("扫描结果未保存，探针释放未确认：" + Volatile.Read(ref _optimalClockError));
                }
            }
            if (!result.Success)
            {
                _pendulumLog.Write("scan-not-saved", new { result.Message });
                return OperationResult.Fail(result.Message);
            }

            if (compatibilityOnly)
            {
                _pendulumLog.Write("compatibility-only-complete", new { result.Message, global.PlatformId });
                return OperationResult.Ok(result.Message,
                    false, false, false, false);
            }

            // Only a result confirmed to apply to other processes is saved; a self-only result is
            // reported as a failure.
            if (result.Mode != OptimalClockMode.Global)
            {
                _pendulumLog.Write("scan-self-only", new { result.Message, result.BestLock });
                return OperationResult.Fail("本次只验证了请求进程自身，未确认对其他进程生效；结果未保存，未启用全局锁定。请查看钟摆日志。");
            }

            var lockValue = result.BestLock;
            // A lock value below 5100 (100 ns units, i.e. 0.51 ms) is rejected along with a
            // missing value, and the saved settings stay unchanged.
            if (lockValue is null || lockValue.Resolution100ns < OptimalClockScanner.CriticalFloor100ns)
            {
                return OperationResult.Fail("扫描未得到安全侧的稳定锁定值，原设置保持不变。");
            }

            // Preconditions are read again under the lock because platform, clock environment or
            // offline mode may have changed during the scan; a mismatch with the snapshot taken at
            // admission discards the result.
            lock (_gate)
            {
                var fresh = ReadGlobalPrecision();
                if (!fresh.Ready || fresh.ExperimentalWindows10 != global.ExperimentalWindows10 ||
                    fresh.PlatformId != global.PlatformId ||
                    fresh.ClockEnvironmentRevision != global.ClockEnvironmentRevision ||
                    OfflineModeGuard.BlocksNormalAutomation)
                {
                    return OperationResult.Fail("全局精度前置条件已变化，扫描结果未保存；请重新核对。");
                }
                _optimalClock.RecordScan(result);
                AppSettingsStore.Update(s =>
                {
                    // Saving a scanned value clears the custom-resolution flag, so the scanned
                    // value takes over from any custom one.
                    s.OptimalClockUseCustomResolution = false;
                    s.OptimalClockResolution100ns = lockValue.Resolution100ns;
                    s.OptimalClockScanUtc = result.CompletedUtc;
                    s.OptimalClockScanPlatform = global.PlatformId;
                    s.OptimalClockScanEnvironment = global.ClockEnvironmentRevision;
                    // A missing typical or stable best is stored as 0.
                    s.OptimalClockBestTypical100ns = result.BestTypical?.Resolution100ns ?? 0u;
                    s.OptimalClockBestStable100ns = result.BestStable?.Resolution100ns ?? 0u;
                    s.OptimalClockScanLoadThreads = result.LoadThreads;
                    s.OptimalClockScanMode = result.ScanKind == OptimalClockScanKind.StableLatency
                        ? OptimalClockScanMode.StableLatency
                        : OptimalClockScanMode.LowestTypical;
                    s.OptimalClockSafetyMarginMs = result.SafetyMarginMs;
                    s.OptimalClockStableConditions = result.StableConditions;
                });
                Volatile.Write(ref _optimalClockError, "");
                _pendulumLog.Write("scan-saved", new { global.PlatformId, result.BestLock, result.ScanKind });
            }

            return OperationResult.Ok(result.Message,
                false, false, false, false);
        }
        catch (Exception ex)
        { _pendulumLog.Write("scan-error", new { ex = ex.ToString() });
            // Any exception, cancellation included, releases the request first; if that release is
            // not confirmed, its error is appended to the message returned to the caller.
            lock (_gate)
            {
                var released = StopOptimalClock("钟摆计划已释放");
                var prefix = ex is OperationCanceledException ? "钟摆计划扫描已取消" : "钟摆计划扫描未完成：" + ex.Message;
                if (!released)
                {
                    prefix += "；探针释放未确认：" + Volatile.Read(ref _optimalClockError);
                }
                Volatile.Write(ref _optimalClockError, prefix);
                return OperationResult.Fail(prefix);
            } }
        finally
        {
            lock (_gate)
            {
                _optimalClockScanInProgress = false;
                // The rules engine is restarted only if the clock is still requested and
                // monitoring is not frozen.
                if (OptimalClockRequested && !_frozen)
                {
                    StartRulesEngine();
                }
            }
        }
    }

    private bool OptimalClockTick(bool force = false)
    {
        lock (_gate)
        {
            // While a scan or comparison holds the clock, the tick does nothing and reports
            // success so the supervisor does not fight the probe.
            if (_optimalClockScanInProgress)
            {
                return true;
            }

            if (_frozen || !OptimalClockRequested || !OptimalClockSupported)
            {
                return StopOptimalClock(
                    _frozen ? "进程管理监控已停止，钟摆计划已释放" : "钟摆计划未启用，已释放");
            }

            var now = ClockForTests?.Invoke() ?? DateTime.UtcNow;
            // Ticks are throttled to one every 2 seconds unless forced; a skipped tick reports the
            // last known error state.
            if (!force && now - _lastOptimalClockTick < TimeSpan.FromSeconds(2))
            {
                return !OptimalClockState.HasError;
            }

            _lastOptimalClockTick = now;
            try
            {
                var preview = ReadGlobalPrecision();
                var previewSettings = AppSettingsStore.Read();
                // The admission log is written only when this summary string changes, which keeps
                // the log from growing once per tick.
                var gate = $"{preview.Ready}/{preview.PlatformId}/{previewSettings.OptimalClockScanUtc}/{ScanMatchesPlatform(preview)}";
                if (gate != _lastClockGate)
                {
                    _pendulumLog.Write("frame-clock-admission", new { global = preview, previewSettings.OptimalClockScanUtc, scanPlatform = previewSettings.OptimalClockScanPlatform });
                    _lastClockGate = gate;
                }
                if (!PendulumFramePolicy.Prepared(preview, previewSettings))
                {
                    var message = !preview.Ready ? preview.Message : "帧格已开启；请先扫描最佳值或验证保存自定义值。";
                    return StopOptimalClock(message);
                }

                // The preview check runs without the environment lease; the check is repeated
                // under the lease so the request is applied only against the environment that is
                // actually held.
                using var environmentLease = EnvironmentReadLease();
                var global = ReadGlobalPrecision();
                var settings = AppSettingsStore.Read();
                if (!PendulumFramePolicy.Prepared(global, settings))
                {
                    return StopOptimalClock("计时环境已变化，请重新扫描或验证保存的值。");
                }

                if (!SelectDpcSavedMode(global))
                {
                    return false;
                }

                _optimalClock.CustomResolution = settings.OptimalClockUseCustomResolution;
                // The environment lease is taken once and kept for as long as the clock is held.
                _clockEnvironmentHold ??= EnvironmentReadLease();
                var ok = _optimalClock.Ensure(
                    true,
                    OptimalClockResolution,
                    replaceExpectedDisplayRequest: true);
                _optimalClockStopped = !_optimalClock.State.Holding;
                _frameTimerIgnore.Probe.Invalidate();
                // A restore failure is flagged only when Ensure failed while a request is still
                // held.
                GameTargetService.Default.SetRestoreFailure("钟摆计划", !ok && _optimalClock.State.Holding);
                if (ok)
                {
                    Volatile.Write(ref _optimalClockError, "");
                }

                return ok;
            }
            catch (Exception ex)
            {
                StopOptimalClock("钟摆计划监督失败，已释放");
                Volatile.Write(ref _optimalClockError, "钟摆计划未执行：" + ex.Message);
                return false;
            }
        }
    }

    internal bool OptimalClockOnceForTests() => OptimalClockTick(force: true);



    internal Func<IReadOnlyList<ProcmanProcessIdentity>>? TimerIgnoreListTargetsForTests { get; set; }

    internal static IReadOnlyList<string> TimerIgnoreListNames()
    {
        var names = AppSettingsStore.Read().TimerIgnoreExtraProcesses;
        // Blank entries are dropped, names are trimmed, and duplicates are removed
        // case-insensitively; a null list gives an empty result.
        return names is null
            ? Array.Empty<string>()
            : names
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => n.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
    }

    /// <summary>
    /// A target needs a positive PID, a known start time and a fully qualified path, and must not
    /// be a protected executable.
    /// </summary>
    internal static bool IsTimerIgnoreListIdentityAllowed(ProcmanProcessIdentity identity) =>
        identity.Pid > 0 &&
        identity.StartTimeUtcTicks > 0 &&
        Path.IsPathFullyQualified(identity.ExecutablePath) &&
        !ProcmanProcessProtection.IsAceProtected(identity.ExecutablePath) &&
        !ProcmanIdentity.IsProtectedPath(identity.ExecutablePath);

    internal static bool IsTimerIgnoreListTarget(ProcmanProcessIdentity identity)
    {
        if (!IsTimerIgnoreListIdentityAllowed(identity))
        {
            return false;
        }
        var name = Path.GetFileName(identity.ExecutablePath);
        return TimerIgnoreListNames().Any(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    private bool TimerIgnoreListRequested => !_frozen && TimerIgnoreListNames().Count > 0;

    private FrameTimerIgnoreSnapshot TimerIgnoreListState
    {
        get
        {
            var snapshot = _timerIgnoreList.Snapshot;
            // A pending error is merged into the snapshot so callers see HasError even when the
            // sync snapshot itself is clean.
            var pending = Volatile.Read(ref _timerIgnoreListError);
            return pending.Length == 0
                ? snapshot
                : snapshot with { HasError = true, Message = pending + "；" + snapshot.Message };
        }
    }

    private bool RestoreTimerIgnoreList(string reason = "忽略列表的定时器请求已恢复")
    {
        // Syncing with an empty target list and a condition that is always false restores every
        // process that was changed.
        var ok = _timerIgnoreList.Sync(
            Array.Empty<ProcmanProcessIdentity>(),
            _ => false,
            reason,
            FrameTimerIgnoreSupported);
        GameTargetService.Default.SetRestoreFailure("忽略列表忽略定时器请求", !ok);
        if (ok)
        {
            Volatile.Write(ref _timerIgnoreListError, "");
        }

        return ok;
    }

    private IReadOnlyList<ProcmanProcessIdentity> ReadTimerIgnoreListTargets()
    {
        var injected = TimerIgnoreListTargetsForTests;
        if (injected is not null)
        {
            return injected();
        }

        var identities = new List<ProcmanProcessIdentity>();
        foreach (var raw in TimerIgnoreListNames())
        {
            // Process lookup takes names without extension, so a raw entry such as "x.exe" is
            // searched as "x"; an entry whose name is empty is skipped.
            var name = System.IO.Path.GetFileNameWithoutExtension(raw);
            if (name.Length == 0)
            {
                continue;
            }
            foreach (var process in Process.GetProcessesByName(name))
            {
                // Each Process object is disposed after its identity is read.
                using (process)
                {
                    var identity = ProcmanIdentity.TryIdentify(process.Id);
                    if (identity is not null && IsTimerIgnoreListTarget(identity))
                    {
                        identities.Add(identity);
                    }
                }
            }
        }
        return identities;
    }

    private bool TimerIgnoreListTick(bool force = false)
    {
        lock (_gate)
        {
            if (_frozen || !TimerIgnoreListRequested)
            {
                return RestoreTimerIgnoreList(_frozen
                    ? "进程管理监控已停止，忽略列表的定时器请求已恢复"
                    : "忽略列表为空，定时器请求已恢复");
            }

            var now = ClockForTests?.Invoke() ?? DateTime.UtcNow;
            if (!force && now - _lastTimerIgnoreListTick < TimeSpan.FromSeconds(2))
            {
                return !TimerIgnoreListState.HasError;
            }

            _lastTimerIgnoreListTick = now;
            try
            {
                var targets = ReadTimerIgnoreListTargets();
                var ok = _timerIgnoreList.Sync(
                    targets,
                    _ =>
                    {
                        var settings = AppSettingsStore.Read();
                        return !_frozen &&
                               (_rulesEngineRunning || BackgroundLoopDisabledForTests) &&
                               (settings.TimerIgnoreExtraProcesses?.Count ?? 0) > 0;
                    },
                    "忽略列表里的进程尚未运行，未施加定时器请求忽略",
                    FrameTimerIgnoreSupported);
                Volatile.Write(ref _timerIgnoreListError, "");
                GameTargetService.Default.SetRestoreFailure(
                    "忽略列表忽略定时器请求",
                    _timerIgnoreList.Snapshot.RestorePending);
                return ok;
            }
            catch (Exception ex)
            {
                // On failure, everything that can be confirmed is restored before the error is
                // recorded.
                RestoreTimerIgnoreList("进程身份或配置无法核对，已恢复可确认的忽略列表原值");
                Volatile.Write(ref _timerIgnoreListError,
                    "忽略列表的定时器请求忽略未执行：" + ex.Message);
                return false;
            }
        }
    }

    internal bool TimerIgnoreListOnceForTests() => TimerIgnoreListTick(force: true);

    public async Task<OperationResult> CompareWakeAsync(bool quick, CancellationToken token)
    {
        if (!PendulumFeatureEnabled || !OptimalClockSupported || _optimalClockMeasurement is not NativeOptimalClockMeasurementApi measurement)
        {
            return OperationResult.Fail("当前系统或版本未开放钟摆对照测量。");
        }

        using var environment = EnvironmentReadLease();
        var global = ReadGlobalPrecision();
        // On Windows 10 the comparison requires the combined DPC holder and DPC data; on other
        // systems dpc stays null.
        var dpc = global.ExperimentalWindows10 ? _optimalClockHolder as DpcCombinedHolder : null;
        if (!global.Ready || (global.ExperimentalWindows10 && (dpc is null || global.Win10Dpc is null)))
        {
            return OperationResult.Fail("计时环境尚未就绪，请先完成本页准备。");
        }

        var settings = AppSettingsStore.ReadRequired();
        var reference = RequestlessReference(settings);
        var name = (dpc is null ? "" : "基础 DPC 1 ms") + (reference.HasValue ? $" 已保存请求 {(double)reference.Value / 10000:0.0000} ms" : dpc is null ? "系统默认（无额外请求）" : "（无额外请求）");

        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
        var localToken = cancellation.Token;
        var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            // Only one pendulum experiment runs at a time; the finished/cancellation fields mark a
            // comparison as active.
            if (_optimalClockScanInProgress || _clockValueFinished is not null)
            {
                return OperationResult.Fail("已有钟摆实验在运行。");
            }
            try { PrepareComparisonData(); }
            catch (Exception ex) { return OperationResult.Fail(localToken.IsCancellationRequested ? "测量已取消。" : ex.Message); }
            if (!StopOptimalClock("对照测量前释放旧请求")) { return OperationResult.Fail("旧请求释放未确认，未开始测量。"); }
            _clockValueFinished = finished;
            _clockValueCancellation = cancellation;
            _optimalClockScanInProgress = true;
        }

        try
        {
            _pendulumLog.Write("comparison-start", new { quick, reference, name,
                loadThreads = OptimalClockScanOptions.DefaultLoadThreads, samples = 144 });
            WakeReport? report = null;
            string? failure = null;
            try
            {
                report = await Task.Run(() => CompareWakeTechniques(measurement, dpc, localToken,
                    OptimalClockScanOptions.DefaultLoadThreads, reference, name, quick), localToken)
                    .ConfigureAwait(false);
                // Comparison data is prepared again before the stable-sample pass because the
                // first pass may have consumed it.
                PrepareComparisonData();
                CompareStableWakeSamples(measurement, localToken);
            }
            catch (Exception ex) { failure = ex is OperationCanceledException ? "测量已取消" : ex.Message; }
            lock (_gate)
            {
                // A report counts only if the release afterwards is confirmed; cancellation or
                // failure never changes the saved values.
                if (!StopOptimalClock("钟摆对照测量结束"))
                {
                    return OperationResult.Fail("释放未确认，报告无效：" + _optimalClockError);
                }
                if (failure is not null || report is null || localToken.IsCancellationRequested)
                {
                    return OperationResult.Fail((failure ?? "测量已取消") + "；未修改保存值。");
                }
                _pendulumLog.Write("comparison-report", report);
                return OperationResult.Ok(report.Message, false, false, false, false);
            }
        }
        finally
        {
            lock (_gate)
            {
                _clockValueFinished = null;
                _clockValueCancellation = null;
                _optimalClockScanInProgress = false;
                // Algorithm mode is reset only when nothing is held, and the custom-resolution
                // flag is restored from the settings read at the start.
                if (!_optimalClock.State.Holding && dpc is not null) { dpc.AlgorithmMode = false; }
                _optimalClock.CustomResolution = settings.OptimalClockUseCustomResolution;
            }
            // The completion is signalled last, after the state is cleared, so waiters see the
            // experiment fully finished.
            finished.TrySetResult();
        }
    }
}
