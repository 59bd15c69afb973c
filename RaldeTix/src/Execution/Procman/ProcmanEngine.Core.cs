using System.Collections.Concurrent;
using System.Diagnostics;
using RaldeTix.Execution.OptimalClock;
using RaldeTix.Inspection;
using RaldeTix.Services;

namespace RaldeTix.Execution.Procman;

/// <summary>
/// 引擎主体：构造与存储、状态快照、进程列表 / 详情 / 修改、规则循环的单轮应用、原值记录比较与收尾。
/// </summary>
public sealed partial class ProcmanEngine
{
    /// <summary>
    /// Serialises clock operations, manual writes and DPC configuration in this class; the flags
    /// tested at each operation's start are read and written under it.
    /// </summary>
    private readonly object _gate = new();
    private readonly ProcmanControlCoordinator _coordinator = new();
    private readonly ProcmanCpuSampler _cpuSampler = new();
    private readonly HashSet<string> _unsupportedRuleWarnings = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, DateTime> _lastMemoryTrim = new();
    private ProcmanBackgroundConfig _backgroundConfig = new();
    private string _backgroundLoadError = "";
    private string _memoryFeedback = "";
    private string _optimalClockError = "";
    /// <summary>
    /// Starts true. While false, Snapshot counts one extra held change for the clock request.
    /// </summary>
    private bool _optimalClockStopped = true;
    private string _lastClockGate = "";
    private string _framePriorityError = "";
    private string _frameTimerIgnoreError = "";
    private string _frameTimerRetryReason = "";
    private string _timerIgnoreListError = "";
    private string _lastAction = "";
    private string _lastError = "";

    /// <summary>How long memory pressure must stay above the threshold before an automatic round trims.</summary>
    internal TimeSpan MemoryPressureWindowForTests { get; set; } = TimeSpan.FromSeconds(60);
    internal TimeSpan MemorySampleDelayForTests { get; set; } = TimeSpan.Zero;

    internal ProcmanEngine(string logPath, string rulesPath, string backgroundPath, IFramePriorityApi? priorityApi,
        IFrameTimerIgnoreApi? timerIgnoreApi, FrameTimerLegacyProbe? timerProbe, IOptimalClockHolderApi? clockHolder,
        IOptimalClockMeasurementApi? clockMeasurement, Func<uint>? clockCurrentResolution)
    {
        // Every journal lives beside the change log, so an isolated log path isolates them all; in
        // production that directory is AppDataPaths.Root, shared with the other owners.
        var directory = Path.GetDirectoryName(Path.GetFullPath(logPath))!;
        _changeLog = new ProcmanChangeLog(logPath);
        _rules = new ProcmanRuleStore(rulesPath);
        _properties = new ProcessPropertyGate(Path.Combine(directory, "procman-owners.json"));
        _backgroundStore = new ProcmanBackgroundStore(backgroundPath);
        // Only InvalidDataException is tolerated. The default config is kept, and the message is
        // kept for reporting; other exceptions leave the constructor.
        try { _backgroundConfig = _backgroundStore.Load(); }
        catch (InvalidDataException exception) { _backgroundLoadError = exception.Message; }
        _framePriority = new FrameGamePriority(Path.Combine(directory, "frame-game-priority.json"), _properties, priorityApi,
            id => IsSelectedFrameTarget(id), FrameCustomBackupPath);
        // One probe is shared by both timer-ignore instances.
        var probe = timerProbe ?? new FrameTimerLegacyProbe(null);
        _frameTimerIgnore = new FrameGameTimerIgnore(Path.Combine(directory, "frame-game-timer-ignore.json"), _properties, timerIgnoreApi, probe,
            accept: id => IsSelectedFrameTarget(id), customScope: FrameCustomBackupPath);
        // This second instance has its own journal file, accept rules and scope name, so its
        // records never mix with the frame timer-ignore journal.
        _timerIgnoreList = new FrameGameTimerIgnore(Path.Combine(directory, "timer-ignore-list.json"), _properties, timerIgnoreApi, probe,
            IsTimerIgnoreListTarget, IsTimerIgnoreListIdentityAllowed, "timer-ignore-list", "忽略列表");
        _frameNvidiaGpuShare = new FrameNvidiaGpuShare(Path.Combine(directory, "frame-nvidia-gpu-share.json"), new NativeNvidiaGpuShareApi(), NvidiaGpuShareLease.Acquire);
        // The holder and measurement children are this backend's own executable started with the
        // probe-host arguments (see Program).
        var executable = Environment.ProcessPath ?? "";
        // A null ProcessPath becomes an empty executable path.
        _optimalClockMeasurement = clockMeasurement ?? new NativeOptimalClockMeasurementApi(executable, diagnostics: _pendulumLog.Write);
        // An injected holder wins. Otherwise Win10 experimental systems combine the DPC helper
        // with the native holder. The helper path is read from settings on each use, so a path
        // saved by ConfigureDpcPendulum applies without rebuilding the holder.
        _optimalClockHolder = clockHolder ?? (PendulumGlobalInspection.ExperimentalWindows10
            ? new DpcCombinedHolder(new DpcProcessHolder(new NativeDpcSessionApi(_pendulumLog.Write), () => AppSettingsStore.Read().OptimalClockDpcExePath, _pendulumLog.Write),
                new NativeOptimalClockHolder(executable, _pendulumLog.Write))
            : new NativeOptimalClockHolder(executable, _pendulumLog.Write));
        _optimalClock = new OptimalClockController(_optimalClockHolder, _optimalClockMeasurement, clockCurrentResolution, _pendulumHistory.Observe, _pendulumLog.Write);
    }

    // ---------- 状态 ----------
    public ProcmanStatusSnapshot Snapshot()
    {
        var records = _changeLog.Records;
        using var self = Process.GetCurrentProcess();
        return new ProcmanStatusSnapshot
        {
            BackendPid = Environment.ProcessId,
            BackendPriorityClass = self.PriorityClass.ToString(),
            RulesEngineRunning = _rulesEngineRunning,
            // Every journal that a full restore still owes counts as held: process records, frame
            // priority and timer-ignore backups, the NVIDIA share and a held clock request.
            HeldChangeCount = records.Count + _framePriority.PendingCount + NvidiaGpuShareHeldCount
                + _frameTimerIgnore.PendingCount + _timerIgnoreList.PendingCount + (_optimalClockStopped ? 0 : 1),
            UnreconciledCount = records.Count(r => r.Capability != CapabilityGpuPreference
                && ProcmanIdentity.State(new ProcmanProcessIdentity(r.Pid, new DateTime(r.StartTimeUtcTicks, DateTimeKind.Utc), r.ExecutablePath)) != "same"),
            DualCcdSchedulingActive = ProcmanCcdScheduler.DualActive,
            SingleCcdExcludeActive = ProcmanCcdScheduler.SingleActive,
            LastAction = Volatile.Read(ref _lastAction),
            LastError = Volatile.Read(ref _lastError),
            UpdatedUtc = DateTimeOffset.UtcNow,
            FramePriority = FramePriorityState!,
            FrameNvidiaGpuShare = _frameNvidiaGpuShare.Snapshot,
            FrameTimerIgnore = FrameTimerIgnoreState,
            TimerIgnoreList = TimerIgnoreListState,
            OptimalClock = OptimalClockState,
        };
    }

    private void SetAction(string message) { Volatile.Write(ref _lastAction, message); Log.Info("进程管理：" + message); }
    private void SetError(string message) { Volatile.Write(ref _lastError, message); Log.Warn("进程管理：" + message); }

    // ---------- 进程列表 ----------
    public ProcmanListResult List(ProcmanListArgs args)
    {
        var cpu = (SampleForTests ?? _cpuSampler.Sample)().Processes.ToDictionary(p => p.Identity, p => p.Percent);
        uint session = 0;
        // Falls back to listing every session when the backend's own session cannot be read.
        var userOnly = args.Scope == "user" && ProcessIdToSessionId((uint)Environment.ProcessId, out session);
        var entries = new List<ProcmanProcessEntry>();
        var skipped = 0;
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                // A process that exits during the scan cannot report its session; it is skipped.
                try { if (userOnly && process.SessionId != session) continue; }
                catch (InvalidOperationException) { continue; }
                // Processes whose identity cannot be read are counted as skipped and reported in
                // the note.
                var identity = ProcmanIdentity.TryIdentify(process.Id);
                if (identity is null) { skipped++; continue; }
                var name = Path.GetFileName(identity.ExecutablePath);
                // A trimmed, case-insensitive filter matches either the file name or the full
                // path.
                if (!string.IsNullOrWhiteSpace(args.NameFilter) && !name.Contains(args.NameFilter.Trim(), StringComparison.OrdinalIgnoreCase)
                    && !identity.ExecutablePath.Contains(args.NameFilter.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                double? workingSet = null;
                // Bytes become MiB to one decimal, for example 157286400 bytes gives 150.0. On
                // failure the value stays null, and null sorts as 0 below.
                try { workingSet = Math.Round(process.WorkingSet64 / 1048576.0, 1); } catch { }
                entries.Add(new ProcmanProcessEntry
                {
                    Pid = identity.Pid, Name = name, ExecutablePath = identity.ExecutablePath, StartTimeUtcTicks = identity.StartTimeUtcTicks,
                    CpuPercent = cpu.TryGetValue(identity, out var percent) ? Math.Round(percent, 1) : null, WorkingSetMb = workingSet,
                    OwnedPropertyCount = _changeLog.ForProcess(identity.Pid, identity.StartTimeUtcTicks, identity.ExecutablePath).Count,
                });
            }
        }
        var ordered = args.SortOrder == "name"
            ? entries.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ThenBy(e => e.Pid)
            : entries.OrderByDescending(e => e.WorkingSetMb ?? 0).ThenBy(e => e.Pid);
        return new ProcmanListResult
        {
            Processes = ordered.Skip(Math.Max(0, args.Offset)).Take(Math.Clamp(args.Limit, 1, 1000)).ToList(),
            TotalCount = entries.Count,
            SkippedInaccessible = skipped,
            Note = skipped > 0 ? $"另有 {skipped} 个受保护或已退出的进程无法核验身份，未列出。" : "",
        };
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool ProcessIdToSessionId(uint pid, out uint session);

    // ---------- 详情 ----------
    public ProcmanDetailResult Detail(ProcmanDetailArgs args)
    {
        var identityArgs = args.Identity;
        if (!ProcmanIdentity.Verify(identityArgs.Pid, identityArgs.StartTimeUtcTicks, identityArgs.ExecutablePath))
            return new() { IdentityOk = false, IdentityError = "进程身份复核失败（已退出/PID 复用），未读取新进程。" };
        var identity = new ProcmanProcessIdentity(identityArgs.Pid, new DateTime(identityArgs.StartTimeUtcTicks, DateTimeKind.Utc), identityArgs.ExecutablePath);
        var capabilities = new List<ProcmanCapabilityInfo>();
        foreach (var capability in KnownCapabilities)
        {
            // Every capability not named above, including GPU priority, falls to the last arm.
            var read = capability switch
            {
                CapabilityPriority => ProcmanCapabilities.ReadPriority(identity.Pid),
                CapabilityAffinity => ProcmanCapabilities.ReadAffinity(identity.Pid),
                CapabilityCpuSet => ProcmanCapabilities.ReadCpuSet(identity.Pid),
                CapabilityEcoQos => ProcmanCapabilities.ReadEcoQos(identity.Pid),
                CapabilityPriorityBoost => ProcmanCapabilities.ReadPriorityBoost(identity.Pid),
                CapabilityIoPriority => ProcmanCapabilities.ReadIoPriority(identity.Pid),
                CapabilityGpuPreference => ProcmanCapabilities.ReadGpuPreference(identity.ExecutablePath),
                CapabilityMemoryPriority => ProcmanCapabilities.ReadMemoryPriority(identity.Pid),
                _ => ProcmanCapabilities.ReadGpuPriority(identity.Pid),
            };
            string owner;
            // The lease is entered only to read the owner. If that fails, the owner becomes
            // "unknown" and a successful read is reported as failed.
            try { using var lease = _properties.Enter(identity, capability); owner = lease.Owner; }
            catch (Exception ex) { owner = "unknown"; read = read.Ok ? ProcmanCapabilityResult.Failure("属性归属无法读取：" + ex.Message) : read; }
            // Access denied is detected from the error text. CPU sets are "unsupported" when the
            // system lacks group masks.
            capabilities.Add(new ProcmanCapabilityInfo
            {
                Capability = capability,
                Support = read.Ok ? "supported" : capability == CapabilityCpuSet && !ProcmanCapabilities.CpuSetMasksSupported ? "unsupported"
                    : read.Error.Contains("拒绝访问") ? "access_denied" : "unsupported",
                CurrentValue = read.Value ?? "",
                Owner = owner,
                Error = read.Error,
            });
        }
        double? workingSet = null;
        try { using var process = Process.GetProcessById(identity.Pid); workingSet = Math.Round(process.WorkingSet64 / 1048576.0, 1); } catch { }
        return new ProcmanDetailResult
        {
            IdentityOk = true,
            Process = new ProcmanProcessEntry
            {
                Pid = identity.Pid, Name = Path.GetFileName(identity.ExecutablePath), ExecutablePath = identity.ExecutablePath,
                StartTimeUtcTicks = identity.StartTimeUtcTicks, WorkingSetMb = workingSet,
                OwnedPropertyCount = _changeLog.ForProcess(identity.Pid, identity.StartTimeUtcTicks, identity.ExecutablePath).Count,
            },
            Capabilities = capabilities,
            HeldChanges = _changeLog.ForProcess(identity.Pid, identity.StartTimeUtcTicks, identity.ExecutablePath)
                .Select(r => new ProcmanHeldChange { Capability = r.Capability, OriginalValue = r.OriginalValue, AppliedValue = r.AppliedValue, Owner = DescribeOwner(r.Owner), AppliedUtc = r.AppliedUtc })
                .ToList(),
        };
    }

    // ---------- 手动修改 ----------
    public ProcmanSetResult Set(ProcmanSetArgs args)
    {
        var identityArgs = args.Identity;
        if (!ProcmanIdentity.Verify(identityArgs.Pid, identityArgs.StartTimeUtcTicks, identityArgs.ExecutablePath))
            return new() { IdentityOk = false, IdentityError = "进程身份复核失败（已退出/PID 复用），不修改新进程。" };
        var identity = new ProcmanProcessIdentity(identityArgs.Pid, new DateTime(identityArgs.StartTimeUtcTicks, DateTimeKind.Utc), identityArgs.ExecutablePath);
        // Protected executables are refused before any lock or read.
        if (ProcmanProcessProtection.IsAceProtected(identity.ExecutablePath))
            return new() { IdentityOk = true, IdentityError = ProcmanProcessProtection.ProtectedOperationMessage };
        if (ProcmanIdentity.IsProtectedPath(identity.ExecutablePath))
            return new() { IdentityOk = true, IdentityError = "系统目录或本工具自身的进程只允许查看，不修改属性。" };
        // Takeover needs an explicit true; null counts as not confirmed.
        var takeover = args.ConfirmedTakeover == true;
        var outcomes = new List<ProcmanCapabilityOutcome>();
        lock (_gate)
        {
            if (args.CpuPriority is { } text)
            {
                // IsDefined rejects numeric strings that parse to undefined values, and RealTime
                // is always refused.
                if (!Enum.TryParse<ProcessPriorityClass>(text, true, out var priority) || !Enum.IsDefined(priority) || priority == ProcessPriorityClass.RealTime)
                    outcomes.Add(Outcome(CapabilityPriority, "rejected", "优先级不合法（实时优先级禁止）：" + text, "", false));
                else
                {
                    var original = ProcmanCapabilities.ReadPriority(identity.Pid);
                    outcomes.Add(!original.Ok ? Outcome(CapabilityPriority, "failed", "读取原优先级失败：" + original.Error, "", false)
                        : WriteCore(identity, CapabilityPriority, priority.ToString(), original.Value!, takeover,
                            () => ProcmanCapabilities.SetPriority(identity.Pid, priority),
                            () => ProcmanCapabilities.SetPriority(identity.Pid, ParsePriority(original.Value!))));
                }
            }
            if (args.AffinityMasks is { } affinity) outcomes.Add(SetAffinityCore(identity, affinity, takeover));
            if (args.CpuSetMasks is { } cpuSet)
                outcomes.Add(ProcmanCapabilities.CpuSetMasksSupported ? SetCpuSetCore(identity, cpuSet, takeover)
                    : Outcome(CapabilityCpuSet, "rejected", "本系统不支持 CPU 集合组掩码（需要 Windows 11 / Server 2022 及以上）。", "", false));
            if (args.MemoryPriority is { } memory) outcomes.Add(SetNumericCore(identity, CapabilityMemoryPriority, memory, takeover));
            if (args.GpuPriority is { } gpu) outcomes.Add(SetNumericCore(identity, CapabilityGpuPriority, gpu, takeover));
            if (args.EcoQosEnabled is { } eco) outcomes.Add(SetEcoQosCore(identity, eco, takeover));
            if (args.PriorityBoost is { } boost) outcomes.Add(SetPriorityBoostCore(identity, boost, takeover));
            if (args.IoPriority is { } io) outcomes.Add(SetIoPriorityCore(identity, io, takeover));
            // GPU preference takes no takeover flag.
            if (args.GpuPreference is { } preference) outcomes.Add(SetGpuPreferenceCore(identity, preference));
        }
        SetAction($"PID {identity.Pid} 手动修改：" + string.Join("，", outcomes.Select(o => $"{o.Capability}={o.Status}")));
        return new() { IdentityOk = true, Outcomes = outcomes, RequiresReview = outcomes.Any(o => o.RequiresReview) };
    }

    private static ProcmanCapabilityOutcome Outcome(string capability, string status, string message, string actualValue, bool requiresReview)
        => new() { Capability = capability, Status = status, Message = message, ActualValue = actualValue, RequiresReview = requiresReview };

    /// <summary>
    /// One manual write: the original is journaled before the process is touched, a property
    /// held by another owner needs confirmed takeover (the old record becomes the parent), and a
    /// failed write is undone with its fresh record dropped.
    /// </summary>
    private ProcmanCapabilityOutcome WriteCore(ProcmanProcessIdentity identity, string capability, string desired, string original,
        bool takeover, Func<ProcmanCapabilityResult> apply, Func<ProcmanCapabilityResult> restore)
    {
        try
        {
            using var pin = ProcmanCapabilities.Pin(identity, writable: true);
            using var lease = _properties.Enter(identity, capability);
            var owner = lease.Owner;
            // Only properties owned by the system or a manual write can be changed without
            // confirmed takeover.
            if (owner is not ("system" or "manual") && !takeover)
                return Outcome(capability, "requires_confirmation", $"该属性当前由{DescribeOwner(owner)}控制，确认接管后才会修改。", "", false);
            var existing = _changeLog.Find(identity.Pid, identity.StartTimeUtcTicks, identity.ExecutablePath, capability);
            var record = new ProcmanChangeLog.ChangeRecord(identity.Pid, identity.StartTimeUtcTicks, identity.ExecutablePath, capability,
                original, desired, "manual", DateTimeOffset.UtcNow);
            // The record is journaled before apply. A manual record keeps its first original, and
            // another owner's record is kept as the parent.
            if (existing is null) _changeLog.Add(record);
            else if (existing.Owner == "manual") _changeLog.AddOrPreserveOriginal(record);
            else _changeLog.Replace(record with { Parent = existing });
            lease.SetOwner("manual");
            _coordinator.Takeover(identity.Pid, identity.StartTimeUtcTicks, identity.ExecutablePath, capability, ProcmanControlCoordinator.OwnerManual);
            var result = apply();
            if (result.Ok)
            {
                // Stores the read-back value when one is returned, otherwise the requested one.
                _changeLog.AddOrPreserveOriginal(record with { AppliedValue = result.Value ?? desired });
                return Outcome(capability, "applied", "已生效并回读确认。", result.Value ?? desired, false);
            }
            // Errors from the restore are ignored; the write is reported failed either way.
            try { restore(); } catch { }
            // Only a record created by this call is removed. An existing record stays, so the
            // outcome asks for review.
            if (existing is null)
            {
                _changeLog.Remove(record);
                lease.SetOwner(null!);
                _coordinator.Release(identity.Pid, identity.StartTimeUtcTicks, identity.ExecutablePath, capability);
            }
            SetError($"PID {identity.Pid} {capability} 修改失败：{result.Error}");
            return Outcome(capability, result.Error.Contains("拒绝访问") ? "access_denied" : "failed", result.Error, "", existing is not null);
        }
        catch (Exception ex) { return Outcome(capability, "failed", ex.Message, "", false); }
    }

    /// <summary>
    /// Compares a live value with a journaled one: masks compare as sets, an empty affinity record
    /// means the whole group, priority and flags compare without case.
    /// </summary>
    private static bool MatchesRecordedValue(string capability, string current, string recorded)
    {
        if (capability is CapabilityAffinity or CapabilityCpuSet)
        {
            if (current == recorded) return true;
            var live = ParseGroupMasks(current);
            if (capability == CapabilityAffinity && recorded.Length == 0)
                return live.Count == 1 && ProcmanTopology.SystemGroupMasks().Any(g => g.Group == live[0].Group && g.Mask == live[0].Mask);
            var saved = ParseGroupMasks(recorded);
            // An empty live value never matches a non-identical record.
            return live.Count > 0 && live.Count == saved.Count && live.All(saved.Contains);
        }
        return string.Equals(current, recorded, StringComparison.OrdinalIgnoreCase);
    }

    // ---------- 规则循环的单轮 ----------
    /// <summary>
    /// Applies each enabled rule once to every running instance of its executable; an instance
    /// that already has a record for that capability is left to its owner.
    /// </summary>
    private Task RulesTickCoreAsync(CancellationToken token)
    {
        foreach (var group in _rules.EnabledRules().GroupBy(r => r.ExecutablePath, StringComparer.OrdinalIgnoreCase))
        {
            token.ThrowIfCancellationRequested();
            if (ProcmanProcessProtection.IsAceProtected(group.Key) || ProcmanIdentity.IsProtectedPath(group.Key)) continue;
            // Lookup by file name can return other executables with the same name; the full-path
            // comparison below filters them out.
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(group.Key)))
            {
                using (process)
                {
                    var identity = ProcmanIdentity.TryIdentify(process.Id);
                    if (identity is null || !string.Equals(identity.ExecutablePath, group.Key, StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (var rule in group)
                    {
                        if (rule.Capability == CapabilityCpuSet && !ProcmanCapabilities.CpuSetMasksSupported) { WarnUnsupportedRule(rule); continue; }
                        if (_changeLog.Find(identity.Pid, identity.StartTimeUtcTicks, identity.ExecutablePath, rule.Capability) is not null) continue;
                        // Each rule is caught on its own, so one failure does not stop the rest of
                        // the round.
                        try { ApplyRuleToProcess(identity, rule); }
                        catch (Exception ex) { SetError($"规则应用失败（{identity.ExecutablePath} {rule.Capability}）：{ex.Message}"); }
                    }
                }
            }
        }
        // The round runs synchronously; the returned task is already complete.
        return Task.CompletedTask;
    }

    // ---------- 钟摆辅助 ----------
    /// <summary>
    /// True when a running clock experiment must stop: recovery mode, frame mode or the game
    /// started, the frame target changed, the prepared platform or clock environment changed, or
    /// (for a verified target) the hold was lost.
    /// </summary>
    private bool ShouldStopClockMonitoring(OptimalClockController controller, GameTarget target, PendulumGlobalStatus admitted, bool targetVerified)
    {
        try
        {
            if (OfflineModeGuard.BlocksNormalAutomation || FrameBackgroundActive || ClockGameRunning || !FrameTargetCurrent(target)) return true;
            var current = ReadGlobalPrecision();
            return !current.Ready || current.PlatformId != admitted.PlatformId || current.ClockEnvironmentRevision != admitted.ClockEnvironmentRevision
                || targetVerified && !controller.State.Holding;
        }
        catch { return true; }
    }

    /// <summary>The saved request that frame mode would hold, or null when nothing prepared is saved.</summary>
    private uint? RequestlessReference(AppSettings settings)
        => PendulumFramePolicy.Prepared(ReadGlobalPrecision(), settings) ? PendulumFramePolicy.Resolution(settings) : null;

    private void PrepareComparisonData()
    {
        if (FrameBackgroundActive || ClockGameRunning) throw new IOException("请先关闭帧格并退出目标游戏，再运行对照测量。");
        // The pending cleanup is attempted before it is checked, so only a cleanup that still
        // failed blocks the run.
        _optimalClockMeasurement.CleanupPending();
        if (_optimalClockMeasurement.HasPendingCleanup) throw new IOException("上次测量子进程释放未确认，未开始对照测量。");
    }

    /// <summary>
    /// Runs the 144 Hz wake comparison under CPU load; on Windows 10 the DPC 1ms base is held for
    /// the whole run and released by the caller.
    /// </summary>
    private WakeReport CompareWakeTechniques(NativeOptimalClockMeasurementApi measurement, DpcCombinedHolder? dpc, CancellationToken token,
        int loadThreads, uint? reference, string name, bool quick)
    {
        if (dpc is not null)
            lock (_gate)
            {
                // The comparison runs on the plain 1ms base, not in algorithm mode.
                dpc.AlgorithmMode = false;
                if (!_optimalClock.Apply(OptimalClockNative.OneMillisecond100ns, true)) throw new IOException(_optimalClock.State.Message);
            }
        using var load = measurement.StartLoad(loadThreads);
        return WakeComparison.Run(reference, name, quick, (target, count) =>
        {
            // Load may be null; when present, it is re-checked before each block.
            load?.EnsureActive();
            return measurement.MeasureWakeBlock(target, count);
        }, token, _pendulumLog.Write);
    }

    /// <summary>Records two requestless 96-sample blocks after the comparison, for the diagnostic log only.</summary>
    private void CompareStableWakeSamples(NativeOptimalClockMeasurementApi measurement, CancellationToken token)
    {
        for (var block = 0; block < 2; block++)
        {
            token.ThrowIfCancellationRequested();
            // A null target measures without a request; each block holds 96 samples.
            _pendulumLog.Write("comparison-stable-samples", new { block, row = measurement.MeasureWakeBlock(null, 96) });
        }
    }

    /// <summary>
    /// Win10 driver path: holds 0.5000ms through the kernel request, confirms grant and readback,
    /// releases, and saves the selection unless only checking.
    /// </summary>
    private OperationResult ProbeWin10KernelPrecision(PendulumGlobalStatus admitted, bool only, CancellationToken token)
    {
        // 5000 in 100ns units is 0.5000ms.
        const uint requested = 5000;
        lock (_gate)
        {
            token.ThrowIfCancellationRequested();
            bool applied = _optimalClock.Apply(requested, true);
            var state = _optimalClock.State;
            _pendulumLog.Write("kernel-precision-probe", new { Applied = applied, State = state });
            // The release comes before the result checks, so a failed apply is still released.
            if (!StopOptimalClock("驱动精度检测结束，请求已释放"))
                return OperationResult.Fail("驱动精度检测释放未确认，未保存：" + _optimalClock.State.Message);
            if (!applied || !state.KernelResolutionVerified) return OperationResult.Fail(state.Message);
            if (only) return OperationResult.Ok("驱动授予与分辨率回读检测通过；请求已释放，未保存。");
            var status = ReadGlobalPrecision();
            if (!status.Ready || status.PlatformId != admitted.PlatformId || status.ClockEnvironmentRevision != admitted.ClockEnvironmentRevision)
                return OperationResult.Fail("驱动或系统身份已变化，未保存。");
            var utc = DateTimeOffset.UtcNow;
            AppSettingsStore.UpdateRequired(s =>
            {
                s.OptimalClockUseCustomResolution = false;
                s.OptimalClockResolution100ns = requested;
                s.OptimalClockScanUtc = utc; s.OptimalClockScanPlatform = admitted.PlatformId;
                s.OptimalClockScanEnvironment = admitted.ClockEnvironmentRevision;
                s.OptimalClockBestTypical100ns = 0; s.OptimalClockBestStable100ns = 0;
                s.OptimalClockScanLoadThreads = 0; s.OptimalClockSafetyMarginMs = 0;
                s.OptimalClockStableConditions = "仅驱动授予与分辨率回读，不检测 Sleep";
            });
            var saved = AppSettingsStore.ReadRequired();
            if (saved.OptimalClockResolution100ns != requested || saved.OptimalClockScanUtc != utc || saved.OptimalClockScanPlatform != admitted.PlatformId)
                return OperationResult.Fail("驱动精度保存回读失败，未确认保存。");
            _optimalClock.RecordKernelSelection(requested, utc);
            return OperationResult.Ok("已保存 Win10 驱动 0.5000ms 持有方式；未验证 Sleep 或游戏效果。");
        }
    }

    // ---------- 收尾 ----------
    public void Dispose()
    {
        // Waits synchronously for the rules loop to stop before marking disposal.
        StopRulesEngineAsync().GetAwaiter().GetResult();
        // Set under the lock so a single-value operation that has not yet started is refused.
        lock (_gate) _memoryDisposed = true;
        _frameNvidiaGpuShare.Dispose();
    }
}
