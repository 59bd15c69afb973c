/*
 * Keeps a timer-request-ignore setting applied to accepted game processes. Each process's original
 * values are kept in a JSON journal, and they are restored once the process leaves the wanted set.
 * Sync is the single entry point: it holds an in-process lock and a machine-wide named mutex keyed
 * by the journal path, then loads and validates the journal. It first restores or retires every
 * record outside the current target set, and applies to targets only when no such record remains.
 * Each apply saves its journal record before writing, and a peer journal is checked so two
 * capabilities never take over the same process.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RaldeTix.Services;

namespace RaldeTix.Execution.Procman;

/// <summary>对经核验的游戏进程设置定时器请求忽略位；先保存原值记录，进程不再是目标时按记录恢复原值。</summary>
internal sealed class FrameGameTimerIgnore
{
    internal const string Capability = "timer-ignore";
    /// <summary>
    /// Serializes Sync and PendingCount within this process; exclusion across processes comes from
    /// the named mutex instead.
    /// </summary>
    private readonly object _gate = new();
    private readonly Func<ProcmanProcessIdentity, bool> _accept;
    private readonly Func<ProcmanProcessIdentity, bool> _validate;
    private readonly Func<ProcmanProcessIdentity, string?>? _customScope;
    private readonly string _capability;
    private readonly string _label;
    /// <summary>
    /// Journal of the sibling capability; any process listed there is refused here.
    /// </summary>
    private readonly string? _peerJournalPath;
    private readonly string _path;
    private readonly string _mutexName;
    private readonly ProcessPropertyGate _ownership;
    private readonly IFrameTimerIgnoreApi _api;
    private readonly FrameTimerLegacyProbe _probe;
    /// <summary>
    /// Last journal contents successfully loaded or saved; Load uses it to notice a deleted
    /// journal, and error paths use its count as a floor.
    /// </summary>
    private List<Backup> _known = new();
    /// <summary>
    /// Replaced whole through Volatile writes and never mutated, so readers of Snapshot always see
    /// one consistent state.
    /// </summary>
    private FrameTimerIgnoreSnapshot _snapshot = new();
    /// <summary>
    /// Failure messages keyed by Key; once a process instance is listed, Sync stops writing to it
    /// until a Sync with no targets clears the map.
    /// </summary>
    private readonly Dictionary<string, string> _blocked = new();
    /// <summary>
    /// Incremented just before every apply write attempt, so observers can tell that a write was
    /// tried even if it later failed.
    /// </summary>
    private long _applyWriteRevision;
    internal Action? BeforeSaveForTests { get; set; }
    internal FrameTimerIgnoreSnapshot Snapshot => Volatile.Read(ref _snapshot);
    internal FrameTimerLegacyProbe Probe => _probe;
    internal long ApplyWriteRevision => Interlocked.Read(ref _applyWriteRevision);

    internal FrameGameTimerIgnore(string path, ProcessPropertyGate ownership, IFrameTimerIgnoreApi? api = null, FrameTimerLegacyProbe? probe = null,
        Func<ProcmanProcessIdentity, bool>? accept = null, Func<ProcmanProcessIdentity, bool>? validate = null,
        string capability = Capability, string label = "三角洲", string? peerJournalPath = null,
        Func<ProcmanProcessIdentity, string?>? customScope = null)
    {
        // Without callers' delegates, both the accept check for new targets and the validate check
        // for journal records fall back to IsDelta.
        _accept = accept ?? IsDelta; _validate = validate ?? IsDelta; _customScope = customScope; _capability = capability; _label = label;
        _path = path;
        // The two known journal file names point at each other as peers; any other name gets no
        // peer, and the cross-check is skipped.
        _peerJournalPath = peerJournalPath ?? Path.GetFileName(path) switch
        {
            "frame-game-timer-ignore.json" => Path.Combine(Path.GetDirectoryName(path)!, "timer-ignore-list.json"),
            "timer-ignore-list.json" => Path.Combine(Path.GetDirectoryName(path)!, "frame-game-timer-ignore.json"),
            _ => null,
        };
        _ownership = ownership;
        _api = api ?? new NativeFrameTimerIgnoreApi(capability == "timer-ignore-list", customScope is not null);
        // Hashing the upper-cased full path makes differently cased or relative spellings of one
        // journal share a mutex; the Global prefix makes it visible across sessions.
        _probe = probe ?? new(null); _mutexName = "Global\\RaldeTix.FrameTimerIgnore." +
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant())));
        // The journal is read here only to seed the snapshot; an unreadable file is reported as
        // pending with one backup, so restore is never shown as complete.
        if (File.Exists(path))
        {
            try
            {
                int count = Load().Count;
                _snapshot = new() { RestorePending = count > 0, BackupCount = count,
                    Message = count > 0 ? $"存在{_label}定时器忽略原值记录，等待核对" : $"未持有{_label}定时器忽略原值记录", UpdatedUtc = DateTimeOffset.UtcNow };
            }
            catch (Exception ex) { _snapshot = new() { HasError = true, RestorePending = true, BackupCount = 1,
                Message = $"定时器忽略原值记录无法读取：{ex.Message}", UpdatedUtc = DateTimeOffset.UtcNow }; }
        }
    }

    /// <summary>
    /// Requires a positive pid and start time, a fully qualified path and one specific executable
    /// file name, compared case-insensitively.
    /// </summary>
    private static bool IsDelta(ProcmanProcessIdentity identity) => identity.Pid > 0 && identity.StartTimeUtcTicks > 0 && Path.IsPathFullyQualified(identity.ExecutablePath) &&
        Path.GetFileName(identity.ExecutablePath).Equals("DeltaForceClient-Win64-Shipping.exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Records without a custom target path use _validate; custom-path records pass only with a
    /// custom scope on the default capability. Both applied words must carry bit 0x4.
    /// </summary>
    private bool Valid(Backup? backup) =>
        backup is not null && backup.Identity is not null &&
        ((backup.CustomTargetPath is null ? _validate(backup.Identity) :
          _customScope is not null && _capability == Capability && FrameGameTargetPolicy.CustomBackup(backup.Identity, backup.CustomTargetPath)) &&
         (backup.AppliedControl & 0x4u) != 0 && (backup.AppliedState & 0x4u) != 0);

    private List<Backup> Load()
    {
        // A journal that disappears after records were known is an error rather than an empty
        // list, so current process values are never mistaken for originals.
        if (!File.Exists(_path))
        {
            if (_known.Count > 0) throw new IOException("定时器忽略原值记录已丢失，未把当前值当作原值；请保留并核对恢复记录。");
            return new();
        }
        var info = new FileInfo(_path);
        // Rejects files over 1 MiB and reparse points before reading.
        if (info.Length > 1_048_576 || (info.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("定时器忽略恢复记录大小或文件类型异常。");
        var list = JsonSerializer.Deserialize<List<Backup>>(File.ReadAllText(_path)) ?? throw new IOException("定时器忽略恢复记录为空。");
        // One invalid record or one repeated identity rejects the whole journal, rather than
        // silently dropping entries.
        if (list.Any(b => !Valid(b)) || list.Select(b => b.Identity).Distinct().Count() != list.Count) throw new IOException("定时器忽略恢复记录包含无效或重复项。");
        // Returns a copy, so callers can rebuild and reassign lists without changing _known.
        _known = list; return list.ToList();
    }
    /// <summary>
    /// Writes to a unique temp file, flushes it to disk, then moves it over the journal, so the
    /// file on disk is always a complete old or new version.
    /// </summary>
    private void Save(List<Backup> records)
    {
        BeforeSaveForTests?.Invoke();
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        string temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(stream, records); stream.Flush(true); }
            // _known changes only after the move succeeds; the finally block removes the temp file
            // if the move never happened.
            File.Move(temp, _path, overwrite: true); _known = records.ToList();
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// When the journal cannot be loaded, reports at least 1, so callers never see zero while the
    /// journal state is unknown.
    /// </summary>
    internal int PendingCount { get { lock (_gate) { try { return Load().Count; } catch { return Math.Max(1, _known.Count); } } } }
    /// <summary>
    /// Includes the start time, so a reused pid belongs to a new instance and is not blocked by an
    /// old failure.
    /// </summary>
    private string Key(ProcmanProcessIdentity id) => $"{id.Pid}:{id.StartTimeUtcTicks}:{id.ExecutablePath}:{_capability}";
    /// <summary>
    /// Throws when the peer journal holds the same pid, start time and path (path
    /// case-insensitive); a missing file or directory means no peer claim. An oversized,
    /// reparse-point, null or malformed peer file also throws.
    /// </summary>
    private void RejectPeerResponsibility(ProcmanProcessIdentity identity)
    {
        if (_peerJournalPath is null) return;
        var info = new FileInfo(_peerJournalPath);
        long length;
        try { length = info.Length; }
        catch (FileNotFoundException) { return; }
        catch (DirectoryNotFoundException) { return; }
        if (length > 1_048_576 || (info.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("另一项定时器忽略恢复记录无法核验，未修改进程");
        var peer = JsonSerializer.Deserialize<List<Backup>>(File.ReadAllText(_peerJournalPath));
        if (peer is null) throw new IOException("另一项定时器忽略恢复记录无法核验");
        if (peer.Any(static b => b is null || b.Identity is null || b.Identity.Pid <= 0 || b.Identity.StartTimeUtcTicks <= 0 ||
            !Path.IsPathFullyQualified(b.Identity.ExecutablePath) || (b.AppliedControl & 0x4u) == 0 || (b.AppliedState & 0x4u) == 0))
            throw new IOException("另一项定时器忽略恢复记录损坏，未修改进程");
        if (peer.Any(b => b.Identity.Pid == identity.Pid && b.Identity.StartTimeUtcTicks == identity.StartTimeUtcTicks &&
            b.Identity.ExecutablePath.Equals(identity.ExecutablePath, StringComparison.OrdinalIgnoreCase)))
            throw new IOException("另一项定时器忽略功能仍持有此进程的原值记录；禁止重叠接管。若已有双份记录，无法证明最早原值，已保留记录等待核对");
    }

    /// <summary>
    /// Returns true only when every restore and apply succeeded. The unsupported path returns true
    /// only if no records remain. allowed is rechecked just before each write, and idle is the
    /// message used when there are no targets and no records.
    /// </summary>
    internal bool Sync(IReadOnlyList<ProcmanProcessIdentity> wanted, Func<ProcmanProcessIdentity, bool> allowed, string idle, bool supported)
    {
        lock (_gate)
        {
            // An abandoned mutex still grants ownership to this thread, so it is treated as
            // acquired.
            using var mutex = new Mutex(false, _mutexName); bool owns = false;
            try
            {
                try { owns = mutex.WaitOne(TimeSpan.FromSeconds(10)); }
                catch (AbandonedMutexException) { owns = true; }
                if (!owns) throw new IOException("定时器忽略原值记录交接超时，未修改进程。");
                var records = Load();
                if (!supported)
                {
                    Volatile.Write(ref _snapshot, new()
                    {
                        Supported = false, RestorePending = records.Count > 0, BackupCount = records.Count,
                        SystemCurrentMilliseconds = RaldeTix.Native.ProcessPerf.QueryTimerResolutionMs(),
                        Message = records.Count > 0 ? "本系统未通过进程策略支持检查，存在未恢复的原值记录" : "本系统未通过进程策略支持检查",
                        UpdatedUtc = DateTimeOffset.UtcNow,
                    });
                    return records.Count == 0;
                }
                // A single unacceptable identity aborts the whole call before any restore or
                // write.
                if (wanted.Any(id => !_accept(id))) throw new IOException($"只允许操作经核验的{_label}进程，未操作其他进程。");
                var effective = wanted.Distinct().ToArray();
                var failures = new List<string>();
                bool reachable = effective.Length > 0; bool? probedLegacy = null;
                // Unless the probe returns true, effectiveSet is empty, so every record goes to
                // the restore path and nothing is applied. Example: one wanted process and a false
                // probe means that process's record is restored.
                if (reachable) { probedLegacy = _probe.Probe(false); if (probedLegacy is not true) reachable = false; }
                var effectiveSet = reachable ? effective : Array.Empty<ProcmanProcessIdentity>();

                // Iterates a snapshot array because records is reassigned after each successful
                // save.
                foreach (var saved in records.Where(b => !effectiveSet.Contains(b.Identity)).ToArray())
                {
                    try
                    {
                        // The gate may finish the recovery of an exited process by itself; its
                        // callback saves the journal without this record.
                        if (_ownership.TryCompleteMissingTimerRecovery(saved.Identity, _capability,
                                () => _api.IdentityState(saved.Identity),
                                () => { var after = records.Where(b => b != saved).ToList(); Save(after); records = after; }))
                            continue;
                        using var lease = _ownership.Enter(saved.Identity, _capability);
                        string state = _api.IdentityState(saved.Identity);
                        if (state == "missing")
                        {
                            // 原值恢复后的外部退出若先于协调者取锁，同一锁内再次确认即可闭合竞态；
                            // 身份仍存在、改名或状态不可读时一律保留记录。
                            if (!_ownership.TryCompleteMissingTimerRecovery(saved.Identity, _capability,
                                    () => _api.IdentityState(saved.Identity),
                                    () => { var after = records.Where(b => b != saved).ToList(); Save(after); records = after; }))
                                throw new IOException("原进程退出状态无法再次确认，保留记录");
                            continue;
                        }
                        // Any state other than missing or same keeps the record and counts as a
                        // failure.
                        if (state != "same") throw new IOException("原进程身份无法确认，保留原值记录");
                        RejectPeerResponsibility(saved.Identity);
                        using var h = _api.OpenForRestore(saved.Identity, saved.CustomTargetPath is not null);
                        var actual = h.Read();
                        var original = new FrameTimerPowerState(saved.OriginalControl, saved.OriginalState);
                        // If the timer bit already equals the original, nothing is written, but
                        // the record is still dropped below.
                        if (!actual.SameTimerBit(original))
                        {
                            string? owner = lease.Owner; if (owner is not "system" and not "game" && owner != _capability) throw new IOException("进程管理手动/规则设置优先，请先解除该属性的接管");
                            var written = new FrameTimerPowerState(saved.AppliedControl, saved.AppliedState);
                            // Restores only while the current bit still matches what this class
                            // wrote; otherwise an external change is left alone and the record is
                            // kept.
                            if (!actual.SameTimerBit(written)) throw new IOException("当前值与本功能写入值不符，未覆盖外部变更");
                            h.Write(actual.Restore(original));
                            var after = h.Read(); if (!after.SameTimerBit(original)) throw new IOException("原值恢复回读不符");
                        }
                        // The journal is saved after the lease update, so a failed save keeps the
                        // record for a later Sync.
                        lease.Game(true, "game");
                        var next = records.Where(b => b != saved).ToList(); Save(next); records = next;
                    }
                    catch (Exception ex) { failures.Add($"{_label} PID {saved.Identity.Pid} 恢复失败：{ex.Message}"); }
                }
                // A leftover non-target record blocks every apply in this round.
                bool hasBlockingBackup = records.Any(b => !effectiveSet.Contains(b.Identity));
                int applied = 0;
                if (!hasBlockingBackup) foreach (var identity in effectiveSet)
                {
                    string key = Key(identity);
                    try
                    {
                        using var lease = _ownership.Enter(identity, _capability);
                        RejectPeerResponsibility(identity);
                        // Applies only when the property owner is system or this capability.
                        if (lease.Owner is not "system" && lease.Owner != _capability) throw new IOException("该属性已由其他自动功能或进程管理手动/规则设置接管，未覆盖");
                        using var h = _api.OpenForApply(identity);
                        var actual = h.Read();
                        // Rechecked after opening the handle, because the gates may have changed
                        // since the start of Sync.
                        if (!allowed(identity) || !_accept(identity)) throw new IOException("帧格、游戏目标或恢复门禁已变化，未写入");
                        if (_blocked.TryGetValue(key, out string? failure)) throw new IOException(failure + "（本次进程不再重复写入；关闭并重新开启功能后可重试）");
                        var applyPrediction = actual.Apply();
                        // The record is rewritten only when missing or when the predicted applied
                        // value changed. The original words are carried over, so the earliest
                        // original survives: a saved original (C0,S0) with a new prediction
                        // (C2,S2) becomes (C0,S0,C2,S2).
                        var saved = records.FirstOrDefault(b => b.Identity == identity);
                        if (saved is null || saved.AppliedControl != applyPrediction.Control || saved.AppliedState != applyPrediction.State)
                        {
                            string? op = _customScope?.Invoke(identity);
                            // With a custom scope, a null scope falls back to IsDelta; otherwise
                            // the custom path must pass FrameGameTargetPolicy.CustomBackup.
                            if (_customScope is not null) { if (op is null ? !IsDelta(identity) : !FrameGameTargetPolicy.CustomBackup(identity, op)) throw new IOException("当前游戏目标的恢复范围未确认，未写入。"); }
                            var backup = new Backup(identity, saved?.OriginalControl ?? actual.Control,
                                saved?.OriginalState ?? actual.State,
                                applyPrediction.Control, applyPrediction.State, op);
                            var next = records.Where(b => b != saved).Append(backup).ToList();
                            // Saved before any write, so a crash after the write still leaves the
                            // original on disk.
                            Save(next); records = next;
                        }
                        // An already-forced value is not written again, yet the apply still counts
                        // as successful.
                        if (!actual.Forced)
                        {
                            if (!allowed(identity) || !_accept(identity))
                                throw new IOException("提交前执行条件已失效，未写入");
                            try
                            {
                                // Any write or read-back failure is stored in _blocked under this
                                // key and rethrown.
                                Interlocked.Increment(ref _applyWriteRevision);
                                h.Write(applyPrediction);
                                var back = h.Read();
                                if (!back.Forced) throw new IOException("忽略位回读未确认");
                            }
                            catch (Exception ex) { _blocked[key] = ex.Message; throw; }
                        }
                        lease.Game(false, _capability);
                        applied++;
                    }
                    catch (Exception ex) { failures.Add($"{_label} PID {identity.Pid} 未生效：{ex.Message}"); }
                }
                // Only a Sync with no wanted targets clears _blocked, which re-enables writes to
                // previously failed instances.
                if (effective.Length == 0) _blocked.Clear();
                // && binds before ||, so failures alone mark restore as pending only while records
                // remain.
                bool restorePending = hasBlockingBackup || failures.Count > 0 && records.Count > 0;
                string message = BuildMessage(effective.Length, applied, hasBlockingBackup, records.Count, idle,
                    probedLegacy, _probe, failures);
                if (failures.Count > 0) message = string.Join("；", failures) + "；" + message;
                Volatile.Write(ref _snapshot, new()
                {
                    Supported = true, Maintaining = reachable && !restorePending && applied > 0, HasError = failures.Count > 0,
                    RestorePending = restorePending, BackupCount = records.Count,
                    InstanceCount = effective.Length, AppliedCount = applied,
                    SystemCurrentMilliseconds = RaldeTix.Native.ProcessPerf.QueryTimerResolutionMs(),
                    LegacyGlobalReachable = probedLegacy,
                    RequestlessGranularityMilliseconds = _probe.GranularityMs,
                    IgnoreApplied = applied > 0, Message = message, UpdatedUtc = DateTimeOffset.UtcNow,
                });
                return failures.Count == 0;
            }
            catch (Exception ex)
            {
                // Failures outside the per-process loops (mutex timeout, journal load, a rejected
                // target) land here and mark restore as pending with at least one backup.
                Volatile.Write(ref _snapshot, new()
                {
                    Supported = true, HasError = true, RestorePending = true, BackupCount = Math.Max(1, _known.Count),
                    SystemCurrentMilliseconds = RaldeTix.Native.ProcessPerf.QueryTimerResolutionMs(),
                    LegacyGlobalReachable = _probe.Reachable,
                    RequestlessGranularityMilliseconds = _probe.GranularityMs,
                    Message = _label + "定时器请求忽略未完成：" + ex.Message, UpdatedUtc = DateTimeOffset.UtcNow,
                });
                return false;
            }
            finally { if (owns) mutex.ReleaseMutex(); }
        }
    }
    /// <summary>
    /// Checks are ordered: no instances, then a blocking backup, then an unreachable probe, then
    /// zero applied; only the last case reports counts and the measured granularity.
    /// </summary>
    private string BuildMessage(int instanceCount, int appliedCount, bool restorePending, int backupCount, string idle, bool? reachable, FrameTimerLegacyProbe probe, List<string> failures)
    {
        if (instanceCount == 0) return backupCount == 0 ? idle : $"{_label}定时器忽略原值恢复尚未完成，已保留记录。";
        if (restorePending) return "旧定时器忽略记录恢复未完成，未开始新的施加。";
        if (reachable is not true) return $"未施加忽略位：{probe.Message}；已保留三角洲自身精度";
        if (appliedCount == 0) return "忽略位尚未确认生效";
        string message = $"已忽略 {appliedCount}/{instanceCount} 个{_label}进程的精度请求";
        string suffix = "";
        if (probe.GranularityMs is { } ms)
            suffix = $"（无请求进程实测 {ms:0.##} ms）";
        return message + suffix;
    }

    /// <summary>
    /// Original words are captured before the first write; Applied words are the predicted value
    /// after the write; CustomTargetPath is set only for custom-scope targets.
    /// </summary>
    internal sealed record Backup(ProcmanProcessIdentity Identity, uint OriginalControl, uint OriginalState, uint AppliedControl, uint AppliedState, string? CustomTargetPath = null);
}
