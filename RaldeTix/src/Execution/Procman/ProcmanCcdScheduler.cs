using System.Diagnostics;
using System.Text.Json;
using RaldeTix.Services;

namespace RaldeTix.Execution.Procman;

/// <summary>
/// CCD 调度：双 CCD 专属（游戏独占所选 CCD，其他进程推到另一 CCD）与单 CCD 排除 CPU0（所有进程让出
/// CPU0 给系统中断）。两者都改进程亲和性：写入前先把原掩码落盘（procman-ccd.json），并把属性归属登记为
/// "ccd"；撤销时仅当当前掩码仍是本功能写入值才写回原值，外部修改只丢弃记录。
/// 用户撤销会清除“想要”标记；收尾的 RevertAllAsync 保留它，下次 activate 由 ResumeIfWanted 恢复。
/// </summary>
public sealed class ProcmanCcdScheduler
{
    private const string Owner = "ccd";
    /// <summary>
    /// The gate is static, so every instance shares it and applies and reverts never overlap.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    internal sealed record Change(int Pid, long StartTimeUtcTicks, string ExecutablePath, ushort Group, ulong Original, ulong Applied, string Mode);
    internal sealed record Journal(int GameCcdIndex, List<Change> Changes);

    internal static string JournalPath => Path.Combine(AppDataPaths.Root, "procman-ccd.json");

    /// <summary>Read from the journal on disk, so a schedule left by an earlier run also counts; an unreadable journal counts as active.</summary>
    public static bool Active => DualActive || SingleActive;
    internal static bool DualActive => HasChanges("dual");
    internal static bool SingleActive => HasChanges("single");

    // ---------- 规则（纯函数） ----------
    /// <summary>
    /// Masks for dual-CCD scheduling: exactly two CCDs in one group are required; CPU0 of group 0
    /// is left to system interrupts on both sides unless that would empty a side.
    /// </summary>
    internal static (ushort Group, ulong Game, ulong Others)? DualMasks(IReadOnlyList<CcdInfo> ccds, int gameCcdIndex)
    {
        if (ccds.Count != 2 || gameCcdIndex is < 0 or > 1 || ccds[0].Group != ccds[1].Group || ccds.Any(c => c.Mask == 0)) return null;
        var group = (ushort)ccds[0].Group;
        // For example, in group 0 the mask 0xFF becomes 0xFE. A mask of 0x1 stays 0x1, because
        // removing CPU0 would leave it empty.
        ulong Trim(ulong mask) => group == 0 && (mask & ~1UL) != 0 ? mask & ~1UL : mask;
        return (group, Trim(ccds[gameCcdIndex].Mask), Trim(ccds[1 - gameCcdIndex].Mask));
    }

    /// <summary>The mask without CPU0 of group 0, or null when CPU0 is not in it or nothing else would remain.</summary>
    internal static ulong? ExcludeCpu0(ushort group, ulong mask)
        => group == 0 && (mask & 1UL) != 0 && (mask & ~1UL) != 0 ? mask & ~1UL : null;

    // ---------- 命令 ----------
    public async Task<OperationResult> ApplyDualAsync(int gameCcdIndex)
    {
        await Gate.WaitAsync();
        try
        {
            var journal = Load();
            // Dual and single modes are exclusive; the records of one must be reverted before the
            // other applies.
            if (journal.Changes.Any(c => c.Mode == "single")) return OperationResult.Fail("单 CCD 排除 CPU0 仍在生效，请先撤销再应用双 CCD 调度。");
            if (journal.Changes.Any(c => c.Mode == "dual")) return OperationResult.Fail("双 CCD 调度已在生效，请先撤销再更换 CCD。");
            var masks = DualMasks(ProcmanCpuTopologyReader.ReadCcds(), gameCcdIndex);
            if (masks is not { } m) return OperationResult.Fail("未确认本机为同一处理器组内的两个 CCD，未调整任何进程。");
            var games = GameIdentities();
            if (games.Count == 0) return OperationResult.Fail("目标游戏尚未运行，未调整任何进程。");
            // The CCD index is saved before any process is touched, so ResumeIfWanted can reapply
            // the same choice.
            Save(journal = journal with { GameCcdIndex = gameCcdIndex });
            // Games are matched by full identity and not by PID alone, so a reused PID does not
            // count as the game.
            var (applied, failed) = ApplyAll(journal, "dual", identity => games.Contains(identity) ? m.Game : m.Others, m.Group);
            // The wanted flag is set even when some processes failed.
            AppSettingsStore.Update(s => s.DualCcdImmediateEnabled = true);
            return Result($"双 CCD 调度已应用：游戏独占 CCD{gameCcdIndex}，其他 {applied} 个进程推到 CCD{1 - gameCcdIndex}", failed);
        }
        finally { Gate.Release(); }
    }

    public async Task<OperationResult> ApplySingleAsync()
    {
        await Gate.WaitAsync();
        try
        {
            var journal = Load();
            if (journal.Changes.Any(c => c.Mode == "dual")) return OperationResult.Fail("双 CCD 调度仍在生效，请先撤销再排除 CPU0。");
            if (journal.Changes.Any(c => c.Mode == "single")) return OperationResult.Ok("CPU0 排除已在生效。", stateChanged: false);
            // The mask function and group are unused in single mode, where ExcludeCpu0 picks each
            // target.
            var (applied, failed) = ApplyAll(journal, "single", _ => null, 0);
            AppSettingsStore.Update(s => s.SingleCcdExcludeCpu0Enabled = true);
            return Result($"已让 {applied} 个进程让出 CPU0", failed);
        }
        finally { Gate.Release(); }
    }

    public Task<OperationResult> RevertDualAsync() => RevertAsync("dual", () => AppSettingsStore.Update(s => s.DualCcdImmediateEnabled = false));
    public Task<OperationResult> RevertSingleAsync() => RevertAsync("single", () => AppSettingsStore.Update(s => s.SingleCcdExcludeCpu0Enabled = false));
    public Task<OperationResult> RevertAllAsync() => RevertAsync(null, null);

    /// <summary>Re-applies what the user left switched on once the previous session is restored; failures are only logged.</summary>
    public void ResumeIfWanted()
    {
        try
        {
            var settings = AppSettingsStore.Read();
            // Active reads the journal, and an unreadable journal counts as active, so nothing
            // resumes over records it cannot read.
            if (OfflineModeGuard.BlocksNormalAutomation || Active) return;
            var result = settings.DualCcdImmediateEnabled ? ApplyDualAsync(Load().GameCcdIndex).GetAwaiter().GetResult()
                : settings.SingleCcdExcludeCpu0Enabled ? ApplySingleAsync().GetAwaiter().GetResult() : null;
            if (result is { Success: false }) Log.Warn("CCD 调度恢复未完成：" + result.Message);
        }
        catch (Exception ex) { Log.Warn("CCD 调度恢复未完成：" + ex.Message); }
    }

    private async Task<OperationResult> RevertAsync(string? mode, Action? clearWanted)
    {
        await Gate.WaitAsync();
        try
        {
            Journal journal;
            // An unreadable journal is left as it is; nothing is reverted or overwritten.
            try { journal = Load(); }
            catch (Exception ex) { return OperationResult.Fail("CCD 调度记录无法读取，未撤销：" + ex.Message); }
            int restored = 0, gone = 0;
            var kept = new List<Change>();
            foreach (var change in journal.Changes)
            {
                // Records of the other mode are carried over untouched.
                if (mode is not null && change.Mode != mode) { kept.Add(change); continue; }
                switch (Restore(change))
                {
                    case "restored": restored++; break;
                    case "gone": gone++; break;
                    default: kept.Add(change); break;
                }
            }
            // The journal is saved even after a partial revert, so the records that remain can be
            // retried later.
            Save(journal with { Changes = kept });
            // For RevertAllAsync (mode null) every kept record counts as pending.
            var pending = kept.Count(c => mode is null || c.Mode == mode);
            if (pending > 0) return OperationResult.Fail($"CCD 调度撤销未完成：{pending} 个进程的原亲和性未能确认恢复，记录保留。");
            // The wanted flag is cleared only after a complete revert. RevertAllAsync passes null
            // and keeps it.
            clearWanted?.Invoke();
            return OperationResult.Ok($"CCD 调度已撤销：恢复 {restored} 个进程，{gone} 个已退出或已被外部修改。", stateChanged: restored > 0);
        }
        finally { Gate.Release(); }
    }

    // ---------- 执行 ----------
    private (int Applied, int Failed) ApplyAll(Journal journal, string mode, Func<ProcmanProcessIdentity, ulong?> dualMask, ushort dualGroup)
    {
        int applied = 0, failed = 0;
        var changes = journal.Changes;
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                var identity = ProcmanIdentity.TryIdentify(process.Id);
                if (identity is null || identity.Pid == Environment.ProcessId || ProcmanIdentity.IsProtectedPath(identity.ExecutablePath)
                    || ProcmanProcessProtection.IsAceProtected(identity.ExecutablePath) || ProcmanBackgroundFilter.IsSystemProcess(identity)) continue;
                try
                {
                    using var pin = ProcmanCapabilities.Pin(identity, writable: true);
                    // The lease is taken while the pin holds the PID, so the owner check and the
                    // write concern the same instance.
                    using var lease = ProcessPropertyGate.Default.Enter(identity, ProcmanEngine.CapabilityAffinity);
                    // Processes whose affinity another owner holds (rules, manual, frame) are left alone.
                    if (lease.Owner != "system") continue;
                    var current = ProcmanCapabilities.ReadAffinity(identity.Pid);
                    // Multi-group or unparsable affinity is skipped.
                    if (!current.Ok || ParseSingle(current.Value!) is not { } original) continue;
                    // Dual mode touches only processes in the CCD group. Single mode removes CPU0
                    // where that leaves something.
                    ulong? target = mode == "dual" ? (original.Group == dualGroup ? dualMask(identity) : null) : ExcludeCpu0(original.Group, original.Mask);
                    // A process already at its target gets no record, so a revert never writes it.
                    if (target is not { } mask || mask == original.Mask) continue;
                    var change = new Change(identity.Pid, identity.StartTimeUtcTicks, identity.ExecutablePath, original.Group, original.Mask, mask, mode);
                    // The original is on disk before the process is touched.
                    changes.Add(change);
                    Save(journal);
                    // The owner is claimed before the write so that other owners see the affinity
                    // as taken.
                    lease.SetOwner(Owner);
                    if (ProcmanCapabilities.SetAffinity(identity.Pid, [new ProcmanGroupMaskValue(original.Group, mask)]).Ok) applied++;
                    else
                    {
                        failed++;
                        // On failure the record is removed, saved and released, so a revert never
                        // restores something that was not written.
                        changes.Remove(change);
                        Save(journal);
                        lease.SetOwner(null!);
                    }
                }
                catch { failed++; }
            }
        }
        return (applied, failed);
    }

    /// <summary>"restored", "gone" (exited, reused or changed from outside: record dropped) or "kept".</summary>
    private static string Restore(Change change)
    {
        var identity = new ProcmanProcessIdentity(change.Pid, new DateTime(change.StartTimeUtcTicks, DateTimeKind.Utc), change.ExecutablePath);
        try
        {
            var state = ProcmanIdentity.State(identity);
            // An unknown state keeps the record so it can be retried.
            if (state == "unknown") return "kept";
            using var lease = ProcessPropertyGate.Default.Enter(identity, ProcmanEngine.CapabilityAffinity);
            // The process has exited or the PID was reused; the ownership is released and the
            // record dropped.
            if (state == "missing") { if (lease.Owner == Owner) lease.SetOwner(null!); return "gone"; }
            // The pin holds the PID from the read through the write.
            using var pin = ProcmanCapabilities.Pin(identity, writable: true);
            var current = ProcmanCapabilities.ReadAffinity(identity.Pid);
            if (!current.Ok) return "kept";
            var live = ParseSingle(current.Value!);
            if (live is not { } value || value.Group != change.Group || value.Mask != change.Applied)
            {
                // Someone else changed it since; the record is dropped without overwriting.
                if (lease.Owner == Owner) lease.SetOwner(null!);
                return "gone";
            }
            // If the write fails, the record and the ownership stay so the revert can be retried.
            if (!ProcmanCapabilities.SetAffinity(identity.Pid, [new ProcmanGroupMaskValue(change.Group, change.Original)]).Ok) return "kept";
            if (lease.Owner == Owner) lease.SetOwner(null!);
            return "restored";
        }
        catch { return "kept"; }
    }

    private static List<ProcmanProcessIdentity> GameIdentities()
    {
        var processes = GameTargetService.Default.GetProcesses(includeDeltaBackup: true);
        // Every Process object is disposed even if identification throws.
        try { return processes.Select(p => ProcmanIdentity.TryIdentify(p.Id)).OfType<ProcmanProcessIdentity>().ToList(); }
        finally { foreach (var process in processes) process.Dispose(); }
    }

    private static (ushort Group, ulong Mask)? ParseSingle(string text)
    {
        var parts = text.Split(':');
        // Accepts "g<group>:<hex mask>" with an optional 0x prefix. Any other text, such as
        // several groups, gives null.
        return parts.Length == 2 && parts[0].StartsWith('g') && ushort.TryParse(parts[0][1..], out var group)
            && ulong.TryParse(parts[1].Replace("0x", "", StringComparison.OrdinalIgnoreCase), System.Globalization.NumberStyles.HexNumber, null, out var mask)
            ? (group, mask) : null;
    }

    private static OperationResult Result(string message, int failed)
        => failed == 0 ? OperationResult.Ok(message + "。") : OperationResult.Ok($"{message}；{failed} 个进程因权限或状态未调整（原值未改）。");

    private static bool HasChanges(string mode)
    {
        // An unreadable journal counts as having changes, so Active is true and new schedules are
        // refused.
        try { return Load().Changes.Any(c => c.Mode == mode); }
        catch { return true; }
    }

    private static Journal Load()
        => File.Exists(JournalPath)
            ? JsonSerializer.Deserialize<Journal>(File.ReadAllText(JournalPath)) ?? throw new InvalidDataException("CCD 调度记录为空。")
            : new Journal(0, []);

    private static void Save(Journal journal)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(JournalPath)!);
        // The same temp-and-move write as the settings store, so a crash never leaves a
        // half-written journal.
        var temp = JournalPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(stream, journal); stream.Flush(true); }
            File.Move(temp, JournalPath, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
