/*
 * Trims the memory of running processes in two phases. PreviewMemoryAsync samples processes,
 * filters them by the configured mode's eligibility rules, ranks them by working set and publishes
 * a preview with an ID that expires after two minutes. TrimMemory accepts only a request that
 * matches that preview, the current mode and the captured game target, then starts a memory work
 * unit and dispatches to a global or a per-batch trim. The config, _memoryRevision, the preview
 * and its target are read and written under _gate. A "current" delegate built from the token, the
 * revision and the target lets long scans stop early.
 */
using System.Diagnostics;
using System.IO;
using RaldeTix.Services;

namespace RaldeTix.Execution.Procman;

public sealed partial class ProcmanEngine
{
    /// <summary>
    /// Each hook, when non-null, replaces the matching live process query or trim, and null means
    /// the real process APIs are used.
    /// </summary>
    internal Func<ProcmanProcessIdentity, long?>? MemoryReadForTests { get; set; }
    internal Func<IReadOnlyList<ProcmanProcessIdentity>>? MemoryIdentitiesForTests { get; set; }
    internal Func<ProcmanProcessIdentity, bool>? MemorySystemProcessForTests { get; set; }
    internal Func<ProcmanProcessIdentity, Func<bool>, ProcmanMemoryTrimItem>? MemoryTrimForTests { get; set; }
    internal Func<Func<bool>, ProcmanMemoryTrimReport>? MemoryGlobalTrimForTests { get; set; }
    /// <summary>
    /// The start ticks and path are part of the key, so a reused PID belonging to a new process
    /// gets its own cooldown entry.
    /// </summary>
    private static string MemoryKey(ProcmanProcessIdentity i) => $"{i.Pid}:{i.StartTimeUtcTicks}:{i.ExecutablePath}";
    private static ProcmanProcessIdentity MemoryIdentity(ProcessIdentityArgs i) => new(i.Pid, new DateTime(i.StartTimeUtcTicks, DateTimeKind.Utc), i.ExecutablePath);
    /// <summary>
    /// The test hooks take precedence in the order shown. When `current` turns false the result is
    /// a partial list rather than an exception.
    /// </summary>
    private IReadOnlyList<ProcmanProcessIdentity> ReadMemorySample(Func<bool>? current = null)
    {
        if (MemoryIdentitiesForTests is not null) return MemoryIdentitiesForTests();
        if (SampleForTests is not null) return SampleForTests().Processes.Select(p => p.Item1).ToArray();
        var values = new List<ProcmanProcessIdentity>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                // Stopping is checked inside the using block, so every remaining Process object is
                // still disposed after the scan is abandoned.
                if (current is not null && !current()) continue;
                var identity = ProcmanIdentity.TryIdentify(process.Id);
                if (identity is not null) values.Add(identity);
            }
        }
        return values;
    }
    /// <summary>
    /// Returns the working set only while the PID still verifies against the recorded start time
    /// and path. An exited or inaccessible process yields null through the catch, and
    /// MemoryCandidates drops it.
    /// </summary>
    private long? MemorySize(ProcmanProcessIdentity identity)
    {
        if (MemoryReadForTests is not null) return MemoryReadForTests(identity);
        try
        {
            using var process = Process.GetProcessById(identity.Pid);
            return ProcmanIdentity.Verify(identity.Pid, identity.StartTimeUtcTicks, identity.ExecutablePath) ? process.WorkingSet64 : null;
        }
        catch { return null; }
    }
    internal int RuleParseCountForTests => _rules.ParseCount;
    private MemoryTarget CaptureMemoryTarget()
    {
        var target = FrameTarget;
        // Callers turn this exception's message into the preview's failure text.
        if (!FrameTargetCurrent(target)) throw new IOException("游戏目标尚未同步，已暂停逐进程回收。");
        // A custom target keeps its canonical path, so a later path change is detected. A
        // non-custom target stores an empty string that is never compared.
        return new MemoryTarget(target, target.IsCustom ? FrameCanonical(target.ExecutablePath) : "");
    }
    private bool MemoryTargetCurrent(MemoryTarget target)
    {
        try
        {
            // Any exception while canonicalizing counts as "target changed".
            return FrameTargetCurrent(target.Target) && (!target.Target.IsCustom || FrameCanonical(target.Target.ExecutablePath).Equals(target.CanonicalPath, StringComparison.OrdinalIgnoreCase));
        }
        catch { return false; }
    }
    private bool MemoryTargetProtected(ProcmanProcessIdentity identity, MemoryTarget target)
    {
        // This executable name is protected in every mode and for any selected target.
        if (Path.GetFileNameWithoutExtension(identity.ExecutablePath).Equals("DeltaForceClient-Win64-Shipping", StringComparison.OrdinalIgnoreCase)) return true;
        if (!target.Target.IsCustom) return false;
        try { return FrameCanonical(identity.ExecutablePath).Equals(target.CanonicalPath, StringComparison.OrdinalIgnoreCase); }
        catch { return true; }
    }
    /// <summary>
    /// Delta-stable never checks the foreground, so it passes 0. Normal mode needs the real
    /// foreground PID.
    /// </summary>
    private MemoryScan NewScan(ProcmanBackgroundConfig config, MemoryTarget target) => new(config, target, _rules.Load(), config.MemoryMode == "delta-stable" ? 0 : CurrentForegroundPid());
    private int CurrentForegroundPid() => ForegroundForTests?.Invoke() ?? NativeProcman.ForegroundPid();
    private bool MemoryEligible(ProcmanProcessIdentity identity, MemoryScan scan)
    {
        var config = scan.Config;
        // Aggressive mode never produces per-process candidates. A frozen engine or a background
        // load error blocks every process.
        if (Volatile.Read(ref _frozen) || Volatile.Read(ref _backgroundLoadError).Length > 0 || config.MemoryMode == "aggressive") return false;
        if (ProcmanProcessProtection.IsAceProtected(identity.ExecutablePath) || MemoryTargetProtected(identity, scan.Target)) return false;
        if (config.MemoryMode == "delta-stable")
        {
            if (MemorySystemProcessForTests?.Invoke(identity) ?? ProcmanBackgroundFilter.IsSystemProcess(identity)) return false;
            // Delta-stable skips a process that has any rule for its path, including a disabled
            // rule.
            if (scan.Rules.Any(r => r.ExecutablePath.Equals(identity.ExecutablePath, StringComparison.OrdinalIgnoreCase))) return false;
        }
        else
        {
            if (config.ExcludedExecutablePaths.Contains(identity.ExecutablePath, StringComparer.OrdinalIgnoreCase) ||
                ProcmanBackgroundFilter.IsToolProcess(identity.ExecutablePath)) return false;
            // If the foreground PID is unknown (zero or below), normal mode rejects every process.
            // The engine's own process is always excluded.
            if (scan.Foreground <= 0 || identity.Pid == scan.Foreground || identity.Pid == Environment.ProcessId) return false;
            if (BackgroundExcludedForTests is not null ? BackgroundExcludedForTests(identity) : ProcmanBackgroundFilter.IsExcluded(identity)) return false;
            // Normal mode only skips enabled rules, but it also skips any process that has entries
            // in the change log.
            if (scan.Rules.Any(r => r.Enabled && r.ExecutablePath.Equals(identity.ExecutablePath, StringComparison.OrdinalIgnoreCase)) ||
                _changeLog.ForProcess(identity.Pid, identity.StartTimeUtcTicks, identity.ExecutablePath).Any()) return false;
        }
        // The cooldown is in seconds. For example, with a 300 s cooldown and a last trim at
        // 10:00:00, a check at 10:04:00 gives 240 s, which is below 300, so the process is not
        // eligible.
        return !_lastMemoryTrim.TryGetValue(MemoryKey(identity), out var last) || (ClockForTests?.Invoke() ?? DateTime.UtcNow) - last >= TimeSpan.FromSeconds(MemoryPolicy().MemoryCooldown(config.MemoryCooldownSeconds));
    }
    private ProcmanMemoryCandidate[] MemoryCandidates(IReadOnlyList<ProcmanProcessIdentity> sample, ProcmanBackgroundConfig config, MemoryTarget target, Func<bool> current)
    {
        var now = ClockForTests?.Invoke() ?? DateTime.UtcNow;
        // Removes cooldown entries older than two days before each scan, so entries for exited
        // processes do not pile up.
        foreach (var stale in _lastMemoryTrim.Where(p => now - p.Value > TimeSpan.FromDays(2)).ToArray()) _lastMemoryTrim.TryRemove(stale);
        var scan = NewScan(config, target);
        // TakeWhile stops consuming the sample at the first false `current()`. `bytes is >= 0`
        // drops both null sizes and negative sizes.
        var ordered = sample.Distinct().TakeWhile(_ => current()).Where(i => MemoryEligible(i, scan))
            .Select(i => new { i, bytes = MemorySize(i) }).Where(c => c.bytes is >= 0)
            .Select(c => new ProcmanMemoryCandidate(new ProcessIdentityArgs { Pid = c.i.Pid, StartTimeUtcTicks = c.i.StartTimeUtcTicks, ExecutablePath = c.i.ExecutablePath }, Path.GetFileName(c.i.ExecutablePath), c.bytes!.Value, 0)).OrderByDescending(p => p.WorkingSetBytes);
        // Normal mode keeps only the largest entries (a limit of 5 with 12 eligible keeps the 5
        // biggest). Delta-stable keeps all of them.
        return (config.MemoryMode == "delta-stable" ? ordered : ordered.Take(config.MemoryBatchLimit)).ToArray();
    }
    public async Task<ProcmanMemoryPreview> PreviewMemoryAsync(CancellationToken token = default)
    {
        if (MemorySampleDelayForTests > TimeSpan.Zero) await Task.Delay(MemorySampleDelayForTests, token);
        ProcmanBackgroundConfig config;
        long revision;
        // The config and revision are snapshotted under the lock. The slow scan then runs unlocked
        // and is validated again before the preview is published.
        lock (_gate)
        {
            token.ThrowIfCancellationRequested();
            var blocked = MemoryPolicy().BlockReason("cpuframe.memory.clean");
            if (blocked is not null) return new ProcmanMemoryPreview("", DateTimeOffset.UtcNow, Array.Empty<ProcmanMemoryCandidate>(), blocked);
            config = _backgroundConfig;
            revision = _memoryRevision;
        }
        using var _targetOperation = GameTargetService.Default.BeginOperation();
        var mode = config.MemoryMode;
        MemoryTarget? target;
        try { target = mode == "aggressive" ? null : CaptureMemoryTarget(); }
        catch (Exception ex) { return new ProcmanMemoryPreview("", DateTimeOffset.UtcNow, Array.Empty<ProcmanMemoryCandidate>(), ex.Message); }
        // Any revision bump or target change during the scan makes this return false. In
        // aggressive mode the target is null, so only the token and the revision matter.
        Func<bool> current = () => !token.IsCancellationRequested && Volatile.Read(ref _memoryRevision) == revision && (target is null || MemoryTargetCurrent(target));
        var candidates = mode == "aggressive" ? Array.Empty<ProcmanMemoryCandidate>() : MemoryCandidates(ReadMemorySample(current), config, target!, current);
        lock (_gate)
        {
            // A scan that finished after a stop request or a dispose is discarded rather than
            // published.
            if (!current() || _memoryStopping > 0 || _memoryDisposed)
                return new ProcmanMemoryPreview("", DateTimeOffset.UtcNow, Array.Empty<ProcmanMemoryCandidate>(), "回收条件或游戏目标已变化，请重新预览。");
            string desc = mode switch
            {
                "aggressive" => "激进回收：不统计进程，请求全局工作集及低优先级待备列表回收，忽略逐进程保护与排除名单，可能影响 ACE、游戏和系统。保留其他待备缓存，不强制写回修改页列表；需要管理员权限，仍可能造成换页或卡顿。",
                "delta-stable" => "稳洲回收：跳过当前所选游戏、三角洲主进程、系统进程、ACE 保护进程和有规则的进程（含停用规则）；其余进程包括前台和工具。不受普通模式数量或排除名单限制，不清空全局待备缓存、不强制写回修改页列表。权限不足、身份不明、冷却中的进程跳过。",
                _ => $"普通回收：不设内存大小门槛、不检测 CPU 占用，每次最多 {config.MemoryBatchLimit} 个后台应用。保护当前所选游戏、三角洲、工具、系统、前台、排除名单及已有设置/规则的进程。",
            };
            var now = ClockForTests?.Invoke() ?? DateTime.UtcNow;
            // The target is stored with the preview so that TrimMemory compares against the same
            // snapshot.
            _memoryPreviewTarget = target;
            // Each new preview gets a fresh GUID and replaces the previous one, so only the latest
            // ID is accepted. It expires two minutes after the (possibly test) clock time.
            var preview = new ProcmanMemoryPreview(Guid.NewGuid().ToString("D"), new DateTimeOffset(now, TimeSpan.Zero).AddMinutes(2), candidates, $"{desc} 最短重复间隔 {MemoryPolicy().MemoryCooldown(config.MemoryCooldownSeconds) / 60d:0.#} 分钟；预览 2 分钟内有效。") { Mode = mode };
            _memoryPreview = preview;
            return preview;
        }
    }
    /// <summary>
    /// All validation happens under _gate. A rejected request leaves the preview intact, while a
    /// started work consumes it.
    /// </summary>
    public ProcmanMemoryTrimReport TrimMemory(ProcmanMemoryTrimArgs args, CancellationToken token = default)
    {
        using var _targetOperation = GameTargetService.Default.BeginOperation();
        MemoryWork? work = null;
        MemoryTarget? target;
        List<ProcessIdentityArgs> items;
        lock (_gate)
        {
            var blocked = MemoryPolicy().BlockReason("cpuframe.memory.clean");
            if (blocked is not null) return new ProcmanMemoryTrimReport(Array.Empty<ProcmanMemoryTrimItem>(), blocked);
            var preview = _memoryPreview;
            var now = ClockForTests?.Invoke() ?? DateTime.UtcNow;
            var mode = _backgroundConfig.MemoryMode;
            target = _memoryPreviewTarget;
            // The request is rejected if the preview is missing, has a different ID, has a
            // mismatched mode, is expired, or if a per-process mode's stored target is no longer
            // current.
            if (preview is null || args.PreviewId != preview.Id || preview.Mode != mode || args.Processes is null || preview.ExpiresUtc <= new DateTimeOffset(now, TimeSpan.Zero) || (mode != "aggressive" && (target is null || !MemoryTargetCurrent(target))))
                return new ProcmanMemoryTrimReport(Array.Empty<ProcmanMemoryTrimItem>(), "预览失效、模式或游戏目标已变化，请重新预览。");
            // A global trim must receive an empty list; any process entries are refused.
            if (mode == "aggressive") { if (args.Processes.Count != 0) return new ProcmanMemoryTrimReport(Array.Empty<ProcmanMemoryTrimItem>(), "全局回收不接受进程清单。"); }
            else
            {
                // Delta-stable may trim every previewed candidate, while normal mode is capped by
                // the current batch limit. Each entry must have a unique PID and match a candidate
                // by PID, start ticks and path (ignoring case).
                var allowed = mode == "delta-stable" ? preview.Candidates.Count : _backgroundConfig.MemoryBatchLimit;
                if (args.Processes.Count < 1 || args.Processes.Count > allowed || args.Processes.Any(p => p is null) ||
                    args.Processes.Select(p => p.Pid).Distinct().Count() != args.Processes.Count ||
                    args.Processes.Any(p => !preview.Candidates.Any(c => c.Identity.Pid == p.Pid && c.Identity.StartTimeUtcTicks == p.StartTimeUtcTicks && c.Identity.ExecutablePath.Equals(p.ExecutablePath, StringComparison.OrdinalIgnoreCase)))) return new ProcmanMemoryTrimReport(Array.Empty<ProcmanMemoryTrimItem>(), "清单变化或请求超出确认范围，请重新预览。");
            }
            // The `with` expression copies each entry, so later changes to the caller's list do
            // not affect the work.
            items = args.Processes.Select(p => p with { }).ToList();
            var started = BeginMemoryWork(false, token);
            // A null result means another trim is running or work was stopped or cancelled. The
            // preview stays stored in that case.
            if (started is null) return new ProcmanMemoryTrimReport(Array.Empty<ProcmanMemoryTrimItem>(), "已有回收正在执行，或回收已停止/取消；未重复请求。");
            work = started;
            // Clearing the preview makes it single-use, so the same ID cannot start a second trim.
            _memoryPreview = null;
        }
        // The batch path re-samples processes under the work's own current check. The target is
        // non-null there because non-aggressive requests were verified above, and EndMemoryWork
        // runs even if trimming throws.
        try { return work.Config.MemoryMode == "aggressive" ? TrimGlobalMemory(work) : TrimMemoryBatch(items, ReadMemorySample(() => MemoryWorkCurrent(work)), target!, work); }
        finally { EndMemoryWork(work); }
    }
}
