/*
 * Keeps one JSON evidence file per backend module, recording which backend process (PID, start
 * time, image path) ran a write whose result may be unknown, and uses it to block new executors
 * for that module. A run begins with BeginIntent writing an intent record; ResolveIntent then
 * deletes it or turns it into an unconfirmed record, while PromoteIntent, Save and
 * SavePageStopFailure write unconfirmed records directly. Check, HasLiveBackend and
 * AttentionFingerprint read the record to decide whether work may go ahead or the user must look.
 * ReviewAll builds Review items whose SHA-256 fingerprint of the raw file must still match when
 * AcknowledgeCurrentState or ArchiveAfterRecovery later moves the file into the reviewed folder.
 * The archive paths reread the raw bytes and compare them before moving, so a record that changed
 * between review and action makes the call throw instead of acting on stale evidence.
 */
using System.Diagnostics;
using System.Management;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using RaldeTix.Backends;

namespace RaldeTix.Services.Backends;

/// <summary>后端未知执行结果证据；保留原文件并拒绝在证据建立后自动重试。</summary>
internal static class BackendUnconfirmedStore
{
    /// <summary>
    /// Phase written before the backend runs; only ResolveIntent and PromoteIntent act on a record
    /// in this phase, and both require the matching request ID.
    /// </summary>
    internal const string PhaseIntent = "intent";
    /// <summary>
    /// Phase for a finished or abandoned operation whose effect still needs review; also the
    /// default phase of Evidence.
    /// </summary>
    internal const string PhaseUnconfirmed = "unconfirmed";

    /// <summary>
    /// When set, CaptureDescendants returns this function's result for the root PID directly and
    /// skips its own identity checks and snapshot.
    /// </summary>
    internal static Func<int, (IReadOnlyList<ChildProcess> Children, bool Known)>? DescendantsForTests { get; set; }
    /// <summary>
    /// When set, replaces the native process snapshot passed to BackendProcessTree.Capture; the
    /// identity checks still run.
    /// </summary>
    internal static Func<IReadOnlyList<BackendProcessTree.Entry>>? ProcessSnapshotForTests { get; set; }

    /// <summary>
    /// The file name is the module key, so each module has at most one live record at a time.
    /// </summary>
    private static string RecordPath(string module) =>
        Path.Combine(AppDataPaths.Root, "official-backend-unconfirmed", module + ".json");

    internal static string RecordPathForTests(string module) => RecordPath(module);

    /// <summary>
    /// Retired modules are included so their old records still surface for review. A directory at
    /// the record path also counts as pending, so Check and BeginIntent then throw for it instead
    /// of treating the module as clear.
    /// </summary>
    public static IReadOnlyList<string> PendingModules() =>
        BackendModules.All.Keys.Concat(BackendModules.Retired.Keys)
            .Where(m => File.Exists(RecordPath(m)) || Directory.Exists(RecordPath(m)))
            .ToArray();

    /// <summary>
    /// Returns null when nothing needs attention, otherwise a value that changes whenever the
    /// record changes: a SHA-256 hex of the raw bytes, or a fixed marker for a directory or an
    /// unreadable file.
    /// </summary>
    internal static string? AttentionFingerprint(string module)
    {
        var path = RecordPath(module);
        if (Directory.Exists(path)) return "invalid-directory";
        if (!File.Exists(path)) return null;
        try
        {
            var bytes = ReadEvidence(path);
            var e = JsonSerializer.Deserialize<Evidence>(bytes);
            // An intent whose recorded process is still running with the same start time is an
            // operation in progress, not something to flag.
            if (e is not null && e.Phase == PhaseIntent && e.Pid > 0 && e.StartTicks > 0 && IsProcessAlive(e.Pid, e.StartTicks))
                return null;
            // Unconfirmed records with reason "ok" are left for ArchiveCompletedStaticBackup and
            // do not raise attention.
            if (e is not null && e.Reason == "ok" && e.Phase == PhaseUnconfirmed)
                return null;
            return Convert.ToHexString(SHA256.HashData(bytes));
        }
        catch
        {
            // Any read or parse failure, including the size and reparse-point checks in
            // ReadEvidence, yields this fixed marker, so a corrupt file still counts as needing
            // attention.
            return "unreadable-evidence";
        }
    }

    /// <summary>
    /// Throws when the module must not start a new executor. It returns quietly both when there is
    /// no record and when the recorded process is known to have exited; in the second case the
    /// record stays on disk. Child processes are not checked here.
    /// </summary>
    public static void Check(string module)
    {
        // Runs first so an old successful static-optimization record gets archived instead of
        // blocking.
        ArchiveCompletedStaticBackup(module);
        // 直接查询原始文件，避免目录枚举把 BOM 等损坏状态伪装成“无记录”。
        var path = RecordPath(module);
        if (Directory.Exists(path)) throw new IOException("后端未知记录路径不是文件。");
        if (!File.Exists(path)) return;
        Evidence e;
        try
        {
            // A JSON body of null counts as corruption; a record naming another module is rejected
            // so a renamed or copied file cannot clear this module.
            e = JsonSerializer.Deserialize<Evidence>(ReadEvidence(path)) ?? throw new InvalidDataException("记录为空。");
            if (e.Module != module) throw new InvalidDataException("记录模块不符。");
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException)
        {
            // The file is not deleted or rewritten; the message carries its path for manual
            // review.
            throw new InvalidDataException("后端操作记录损坏，无法确认原执行者；原文件已保留，请在设置中核对未确认操作。记录：" + path, ex);
        }

        // A missing PID or start time counts as an unprovable identity and blocks just like a
        // running process.
        if (e.Pid <= 0 || e.StartTicks <= 0 || IsProcessAlive(e.Pid, e.StartTicks))
            throw new InvalidOperationException("该模块原后端仍在运行或身份无法确认，禁止启动新的执行者；请先人工核对：" + path);
    }

    /// <summary>只读判断阻断记录是否仍指向运行中的后端；会话关闭策略使用，不触发读侧归档副作用。</summary>
    public static bool HasLiveBackend(string module)
    {
        // Reads with File.ReadAllText rather than ReadEvidence, so the size and reparse-point
        // limits are not applied here. A directory at the path makes File.Exists false and the
        // result false.
        var path = RecordPath(module);
        if (!File.Exists(path)) return false;
        try
        {
            var evidence = JsonSerializer.Deserialize<Evidence>(File.ReadAllText(path));
            // A null body or missing identity is treated as live.
            return evidence is null || evidence.Pid <= 0 || evidence.StartTicks <= 0 ||
                   IsProcessAlive(evidence.Pid, evidence.StartTicks);
        }
        catch
        {
            // Any parse or read error is treated as live, keeping the close policy on the cautious
            // side.
            return true;
        }
    }

    /// <summary>
    /// Refuses to start while any record for the module exists, after first giving a completed
    /// static-backup record the chance to be archived.
    /// </summary>
    public static void BeginIntent(OperationIntent intent)
    {
        ArchiveCompletedStaticBackup(intent.Module);
        var path = RecordPath(intent.Module);
        if (Directory.Exists(path)) throw new IOException("后端未知记录路径不是文件。");
        if (File.Exists(path))
            throw new InvalidOperationException("该模块存在待核对的记录，禁止执行新的写入操作：" + path);
        // Request and session GUIDs are stored in "D" form; the later string compares in
        // ResolveIntent, PromoteIntent and the archive methods depend on that format.
        var evidence = new Evidence(intent.Module, PhaseIntent, intent.Command, intent.RequestId.ToString("D"),
            intent.SessionId.ToString("D"), intent.Pid, intent.StartTicks, intent.ImagePath,
            DateTimeOffset.UtcNow, null, intent.ArgsDigest);
        // Create-only write; if another writer created the file first, WriteNew keeps that file
        // and raises no error.
        WriteNew(path, evidence);
    }

    /// <summary>
    /// Settles the intent for one request: either deletes the record or turns it into an
    /// unconfirmed record. A missing record, a non-intent phase or a different request ID makes it
    /// a no-op; a corrupt file throws via TryRead.
    /// </summary>
    public static void ResolveIntent(string module, Guid requestId, string status, bool pendingRestore,
        IReadOnlyList<string>? completedItems = null, bool requiresReview = true, string? resultDetail = null)
    {
        var path = RecordPath(module);
        var e = TryRead(path);
        if (e is null || !string.Equals(e.Phase, PhaseIntent, StringComparison.Ordinal) ||
            !string.Equals(e.RequestId, requestId.ToString("D"), StringComparison.OrdinalIgnoreCase)) return;
        // True only for a status of "ok" on a module and command whose static backup is kept on
        // purpose; such a result never leaves a pending-restore block.
        var retainedStaticOptimization = status == "ok" &&
            BackendModules.RetainsStaticBackup(module, e.Command ?? "");
        // The record is kept when a restore is pending (except for retained static optimization)
        // or when a partial result needs review. Examples: "timeout" with pendingRestore true
        // keeps it; "ok" with pendingRestore true on a retained-backup command deletes it;
        // "partial" with requiresReview false and pendingRestore false deletes it.
        if (!((!retainedStaticOptimization && pendingRestore) || (status == "partial" && requiresReview)))
        {
            File.Delete(path);
            if (retainedStaticOptimization)
                Log.Info($"官方后端静态优化已确认完成：module={module}；command={e.Command}；request={requestId}；仅解除执行意图，原值备份保留。");
            else if (status == "partial")
                Log.Info($"官方后端已知部分完成已落定，不建立未确认记录：module={module}；command={e.Command}；request={requestId}；{(completedItems is { Count: > 0 } ? string.Join(",", completedItems.Take(5)) : "无逐项明细")}");
            return;
        }

        // 重启恢复已停止进程后，intent 证据仍保留原始执行身份；保存恢复结论，避免确认后误报“系统仍在运行”。
        var unconfirmed = e with
        {
            Phase = PhaseUnconfirmed,
            Reason = status,
            CompletedItems = completedItems ?? Array.Empty<string>(),
            ResultDetail = resultDetail is null ? null : resultDetail[..Math.Min(resultDetail.Length, 1024)]
        };
        // Keeps the original PID, start time and request ID from the intent, so later liveness
        // checks still point at the process that did the work.
        WriteReplace(path, unconfirmed);
    }

    // 只读已成功的旧记录；禁止复制原值，也禁止改写原始证据。归档可在维护会话内完成。
    internal static bool ArchiveCompletedStaticBackup(string module)
    {
        var recordPath = RecordPath(module);
        if (!File.Exists(recordPath)) return false;
        try
        {
            var bytes = ReadEvidence(recordPath);
            var evidence = JsonSerializer.Deserialize<Evidence>(bytes);
            if (evidence is not { Module: var eviModule } || eviModule != module ||
                evidence.Phase != PhaseUnconfirmed || evidence.Reason != "ok" ||
                !BackendModules.RetainsStaticBackup(module, evidence.Command ?? "") ||
                !Guid.TryParse(evidence.RequestId, out var request) || request == Guid.Empty ||
                !Guid.TryParse(evidence.SessionId, out var session) || session == Guid.Empty ||
                evidence.Pid <= 0 || evidence.StartTicks <= 0 || !Path.IsPathFullyQualified(evidence.Path) ||
                !Path.GetFileName(evidence.Path).Equals(BackendModules.RequireForReview(module).ExecutableName, StringComparison.OrdinalIgnoreCase) ||
                evidence.ChildrenUnknown || (evidence.Children?.Count > 0) ||
                (evidence.CompletedItems?.Any(i => !i.EndsWith(":ok", StringComparison.Ordinal) &&
                    !i.EndsWith(":skipped", StringComparison.Ordinal)) ?? false))
                return false;

            var root = Path.Combine(AppDataPaths.Root, "official-backend-reviewed");
            Directory.CreateDirectory(root);
            // Refuses an archive folder that is a reparse point, so the moved evidence cannot be
            // sent to another location.
            if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) throw new IOException("归档目录含重解析点。");
            // A fresh GUID keeps each archive's file names unique.
            var prefix = Path.Combine(root, module + "-completed-static-backup-" + Guid.NewGuid().ToString("N"));
            // The outcome note is written before the move, so an archived record always has its
            // note beside it.
            File.WriteAllText(prefix + ".outcome.json", JsonSerializer.Serialize(new
            {
                Module = module,
                Command = evidence.Command,
                Outcome = "completed-settings-retained",
                Message = "旧记录明确返回成功，静态设置和原值备份保留；不是还原或重放操作。"
            }));
            // Compares against the bytes that were validated; if the file changed meanwhile it
            // stays in place and the exception is logged below.
            if (!ReadEvidence(recordPath).SequenceEqual(bytes)) throw new IOException("静态优化记录已变化，保留待核对状态。");
            var archivedPath = prefix + ".json";
            File.Move(recordPath, archivedPath);
            Log.Info($"官方后端：已归档旧版已成功静态优化记录；module={module}；command={evidence.Command}；request={request}；证据={archivedPath}；原值备份未修改。");
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn("官方后端静态优化旧记录无法安全归档，继续保留阻塞：" + module + "；" + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Archives a late-confirmed cpuframe restore. It needs the record's request and session IDs to
    /// match exactly (ordinal), the result status "ok" with no pending restore, and a data payload
    /// that parses as a successful OperationResult; read and parse errors are not caught here.
    /// </summary>
    internal static bool ArchiveConfirmedRestore(string module, Guid requestId, Guid sessionId,
        BackendResult result)
    {
        var path = RecordPath(module);
        if (!File.Exists(path)) return false;
        var bytes = ReadEvidence(path);
        var e = JsonSerializer.Deserialize<Evidence>(bytes);
        if (module != "cpuframe" || e?.Module != module || e.Command != "cpuframe.restore" ||
            e.RequestId != requestId.ToString("D") || e.SessionId != sessionId.ToString("D") ||
            result.Status != "ok" || result.PendingRestore || result.Data is not { } data ||
            !BackendJson.Deserialize<OperationResult>(data).Success)
            return false;
        // When child state is unknown, a fresh scan is tried; false means it stayed unknown and
        // the record is kept.
        if (e.ChildrenUnknown)
        {
            if (!RefreshChildren(module)) return false;
            bytes = ReadEvidence(path);
            e = JsonSerializer.Deserialize<Evidence>(bytes)!;
            // The record was reread after RefreshChildren, so the request and session are checked
            // again against the new bytes.
            if (e.RequestId != requestId.ToString("D") || e.SessionId != sessionId.ToString("D")) return false;
        }
        // Any recorded child still running, matched by PID and start time, keeps the block.
        if (e.ChildrenUnknown || ChildrenAlive(e.Children)) return false;
        Archive(module, bytes, "late-restore-confirmed", new
        {
            Outcome = "restored", RequestId = requestId, Result = result
        });
        return true;
    }

    /// <summary>
    /// Archives the system module's record after Defender cleanup for the given session. Only the
    /// two Defender commands qualify, and child state must be known with no child still running;
    /// the phase is not checked.
    /// </summary>
    internal static bool ArchiveDefenderCleanup(Guid sessionId)
    {
        var path = RecordPath("system");
        if (!File.Exists(path)) return false;
        var bytes = ReadEvidence(path);
        var e = JsonSerializer.Deserialize<Evidence>(bytes);
        if (e?.Module != "system" || e.SessionId != sessionId.ToString("D") ||
            e.Command is not ("system.defender.exclusions.add" or "system.defender.post-apply") ||
            e.ChildrenUnknown || ChildrenAlive(e.Children)) return false;
        Archive("system", bytes, "defender-cleanup-confirmed", new
        {
            Outcome = "restored", SessionId = sessionId
        });
        return true;
    }

    /// <summary>
    /// Rescans the processes descending from the recorded backend and updates the record's child
    /// list. Returns true when the list is known (rewriting only if it changed), false when it
    /// cannot be proved; it throws if the file changes during the scan.
    /// </summary>
    internal static bool RefreshChildren(string module)
    {
        var path = RecordPath(module);
        var bytes = ReadEvidence(path);
        var e = JsonSerializer.Deserialize<Evidence>(bytes) ?? throw new InvalidDataException("记录为空。");
        if (e.Module != module || e.Pid <= 0 || e.StartTicks <= 0) return false;

        // Records that the child set is unknown, writing only when the flag is not already set,
        // and always returns false to its caller.
        bool MarkUnknown()
        {
            // 不能因为随后的只读快照不完整，就用上一条快照覆盖“逐进程退出未确认”的判断。
            if (!e.ChildrenUnknown)
            {
                if (!ReadEvidence(path).SequenceEqual(bytes)) throw new IOException("记录已变化，请重新核对。");
                WriteReplace(path, e with { ChildrenUnknown = true });
            }
            return false;
        }

        var root = CaptureDescendants(e.Pid, e.StartTicks);
        var current = root.Children;
        // A failed snapshot or any child without a start time makes the whole set unprovable.
        if (!root.Known || current.Any(c => c.StartTicks <= 0))
            return MarkUnknown();
        var retained = new List<ChildProcess>();
        foreach (var child in e.Children ?? [])
        {
            // Start times are compared at 10-tick (1 µs) granularity. A recorded child that
            // started before the backend is dropped as a different process: root 1234567 (bucket
            // 123456) versus child 1234549 (bucket 123454) is dropped, while child 1234561 shares
            // bucket 123456 and is kept.
            if (child.StartTicks > 0 && child.StartTicks / 10 < e.StartTicks / 10)
                continue;
            if (child.StartTicks <= 0)
            {
                // A child stored without a start time is matched to a current process by PID and
                // name that started no earlier than the backend.
                var observed = current.FirstOrDefault(c => c.Pid == child.Pid && c.Name == child.Name &&
                    c.StartTicks >= e.StartTicks);
                if (observed is not null) retained.Add(observed);
                else
                {
                    try
                    {
                        using var p = Process.GetProcessById(child.Pid);
                        // A process with that PID still running cannot be proved to be or not be
                        // the child, so the set becomes unknown.
                        if (!p.HasExited) return MarkUnknown();
                    }
                    catch (ArgumentException) { }
                    catch { return MarkUnknown(); }
                }
                continue;
            }
            retained.Add(child);
        }
        // New descendants of the backend join the retained children, de-duplicated by PID and
        // start time.
        var newChildren = retained
            .Concat(current.Where(c => c.StartTicks / 10 >= e.StartTicks / 10))
            .DistinctBy(c => (c.Pid, c.StartTicks)).ToArray();
        // Each retained child is scanned for its own descendants; a failed scan makes the set
        // unknown.
        foreach (var child in retained)
        {
            var nested = CaptureDescendants(child.Pid, child.StartTicks);
            if (!nested.Known || child.StartTicks <= 0 || nested.Children.Any(c => c.StartTicks <= 0))
                return MarkUnknown();
            newChildren = newChildren
                .Concat(nested.Children.Where(c => c.StartTicks / 10 >= child.StartTicks / 10))
                .DistinctBy(c => (c.Pid, c.StartTicks)).ToArray();
        }
        // Refuses to overwrite if another writer changed the record during the scan.
        if (!ReadEvidence(path).SequenceEqual(bytes)) throw new IOException("记录已变化，请重新核对。");
        // No write when the set was already known and is unchanged in order and content.
        if (!e.ChildrenUnknown && newChildren.SequenceEqual(e.Children ?? []))
            return true;
        // 不要丢弃上一条可审计快照；每个核对批次的原始证据保留为普通文件。
        var reviewRoot = Path.Combine(AppDataPaths.Root, "official-backend-reviewed");
        Directory.CreateDirectory(reviewRoot);
        // The prior bytes are kept as their own file before the record is rewritten, so each
        // earlier snapshot stays on disk.
        BackendEvidenceFiles.WriteBytes(Path.Combine(reviewRoot, module + "-children-recheck-" + Guid.NewGuid().ToString("N") + ".json"), bytes, false);
        WriteReplace(path, e with { Children = newChildren, ChildrenUnknown = false });
        return true;
    }

    /// <summary>执行确认后的写阶段替换 intent，避免同一 requestId 同时被重启当成两个事件。</summary>
    public static void PromoteIntent(string module, Guid requestId, string reason, int pid, long startTicks,
        string imagePath, string? command, IReadOnlyList<ChildProcess>? children, bool childrenUnknown,
        Guid? sessionId = null)
    {
        // Moves the record to the unconfirmed phase, creating it from the arguments if none
        // exists. An existing unconfirmed record keeps its reason when it has one, gains the new
        // children (union by PID and start time), and keeps ChildrenUnknown once it is set.
        var path = RecordPath(module);
        var old = TryRead(path);
        // 取消路径会保留最新 Unconfirmed；迟到的 intent 阶段提升不得覆盖它。
        if (old is not null && string.Equals(old.Phase, PhaseIntent, StringComparison.Ordinal) &&
            !string.Equals(old.RequestId, requestId.ToString("D"), StringComparison.OrdinalIgnoreCase))
            return;
        // A record built here has no ArgsDigest and its created time is the moment of promotion.
        old ??= new Evidence(module, PhaseIntent, command, requestId.ToString("D"),
            sessionId?.ToString("D"), pid, startTicks, imagePath, DateTimeOffset.UtcNow, null, null);
        var evidence = old with
        {
            Phase = PhaseUnconfirmed,
            Reason = old.Phase == PhaseUnconfirmed ? old.Reason ?? reason : reason,
            Children = (old.Children ?? []).Concat(children ?? []).DistinctBy(c => (c.Pid, c.StartTicks)).ToArray(),
            ChildrenUnknown = childrenUnknown || old.ChildrenUnknown
        };
        // Skips the write when nothing would change, so repeated promotions leave the bytes and
        // fingerprint unchanged.
        if (old.Phase == PhaseUnconfirmed && evidence.Reason == old.Reason &&
            evidence.ChildrenUnknown == old.ChildrenUnknown &&
            (evidence.Children ?? []).SequenceEqual(old.Children ?? []))
            return;
        WriteReplace(path, evidence);
    }

    /// <summary>
    /// Writes a fallback unconfirmed record with reason "unknown" for a running backend process;
    /// any existing record is left as it is.
    /// </summary>
    public static void Save(string module, Process process, string? command = null)
    {
        var path = RecordPath(module);
        // 可覆盖补记只允许内容完全相同；绝不等待或猜测同模块旧子进程。
        if (File.Exists(path))
        {
            return;
        }

        // Start time and image are best effort. If StartTime cannot be read, ticks stays 0, and
        // Check and ConfirmExited then treat the identity as unprovable.
        long ticks = 0;
        string image = "";
        try
        {
            ticks = process.StartTime.ToUniversalTime().Ticks;
            image = process.MainModule?.FileName ?? "";
        }
        catch
        {
        }

        WriteNew(path, new Evidence(module, PhaseUnconfirmed, command, null, null, process.Id, ticks, image, DateTimeOffset.UtcNow,
            "unknown"));
    }

    /// <summary>栏目级原后端退出未知会导致“离开时断开”策略永久停用；以现有未确认原子承载，不假设修改已发生。</summary>
    internal static void SavePageStopFailure(string module, int pid, long ticks, string image, Guid session)
    {
        // Records that a page's backend exit could not be confirmed, unless any record for the
        // module already exists.
        var path = RecordPath(module);
        if (File.Exists(path)) return;
        WriteNew(path, new Evidence(
            module, PhaseUnconfirmed, "page.session.stop", null, session.ToString("D"),
            pid, ticks, image, DateTimeOffset.UtcNow, "page-stop-unconfirmed"));
    }

    /// <summary>
    /// Create-only write. An IOException is swallowed only when the file exists afterwards, so the
    /// existing record is kept; other failures propagate.
    /// </summary>
    private static void WriteNew(string path, Evidence evidence)
    {
        try
        {
            BackendEvidenceFiles.WriteJson(path, evidence, false);
        }
        catch (IOException) when (File.Exists(path))
        {
        }
    }

    /// <summary>
    /// Overwriting write used for phase changes and child-list updates.
    /// </summary>
    private static void WriteReplace(string path, Evidence evidence)
    {
        BackendEvidenceFiles.WriteJson(path, evidence, true);
    }

    /// <summary>
    /// Returns null only when no file exists. Corrupt JSON becomes InvalidDataException so callers
    /// do not treat it as missing; other I/O errors propagate.
    /// </summary>
    private static Evidence? TryRead(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            return JsonSerializer.Deserialize<Evidence>(File.ReadAllText(path));
        }
        catch (JsonException)
        {
            // 已知坏记录仍保留；将其视为可覆盖会丢失证据。
            throw new InvalidDataException("后端未知记录损坏。");
        }
    }

    /// <summary>
    /// Reads the whole record as raw bytes, which are used both for parsing and for fingerprint and
    /// change comparisons.
    /// </summary>
    private static byte[] ReadEvidence(string path)
    {
        // A reparse point could send the read to another file, so it is refused.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("记录含重解析点。");
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Empty files and files over 1 MiB (1048576 bytes) are rejected before any bytes are
        // allocated.
        if (stream.Length is <= 0 or > 1048576) throw new InvalidDataException("记录大小无效。");
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>
    /// True only with a full identity, a fully qualified image path, the root process gone and no
    /// recorded child alive; ChildrenUnknown is not checked here, so callers check it themselves.
    /// </summary>
    private static bool ConfirmExited(Evidence evidence)
    {
        if (evidence.Pid <= 0 || evidence.StartTicks <= 0 ||
            !Path.IsPathFullyQualified(evidence.Path)) return false;

        if (IsProcessAlive(evidence.Pid, evidence.StartTicks)) return false;

        return !ChildrenAlive(evidence.Children);
    }

    /// <summary>
    /// Defaults to true whenever absence cannot be proved, which keeps blocks in place.
    /// </summary>
    private static bool IsProcessAlive(int pid, long startTicks)
    {
        if (pid <= 0 || startTicks <= 0) return true;
        try
        {
            using var p = Process.GetProcessById(pid);
            // A process with the same PID but a different start time at 1 µs granularity counts as
            // a reused PID, so the original is taken as exited.
            return !p.HasExited && p.StartTime.ToUniversalTime().Ticks / 10 ==
                   startTicks / 10;
        }
        catch (ArgumentException)
        {
            // GetProcessById throws ArgumentException when no process has that PID.
            return false;
        }
        catch
        {
            // Other failures, such as being unable to read StartTime, count as alive.
            return true;
        }
    }

    /// <summary>
    /// Null or empty lists count as no live children.
    /// </summary>
    private static bool ChildrenAlive(IReadOnlyList<ChildProcess>? children)
        => children?.Any(c => IsProcessAlive(c.Pid, c.StartTicks)) == true;

    /// <summary>
    /// Formats children as "name(pid)" joined with 、; null or empty gives an empty string.
    /// </summary>
    private static string DescribeChildren(IReadOnlyList<ChildProcess>? children) =>
        children is null or { Count: 0 } ? ""
        : string.Join("、", children.Select(c => $"{c.Name}({c.Pid})"));

    /// <summary>供设置页展示待核对变更。</summary>
    public static IReadOnlyList<Review> ReviewAll()
    {
        // Builds one Review per pending module for the settings page; a module whose record cannot
        // be read still gets an entry.
        var list = new List<Review>();
        foreach (var module in PendingModules())
        {
            try
            {
                var bytes = ReadEvidence(RecordPath(module));
                var evidence = JsonSerializer.Deserialize<Evidence>(bytes) ?? throw new InvalidDataException("记录为空。");
                if (evidence.Module != module) throw new InvalidDataException("模块身份不符。");
                // Exited root and children, checked against the records' PIDs and start times.
                var child = ConfirmExited(evidence);
                var alive = ChildrenAlive(evidence.Children);
                var childNames = (evidence.Children ?? []).Select(c => $"{c.Name}({c.Pid})").ToArray();
                var kind = new List<string> { "模块:" + module };
                kind.Add("阶段:" + (evidence.Phase == PhaseIntent ? "执行意图（结果未知）" : "未确认操作"));
                kind.Add("命令:" + (string.IsNullOrEmpty(evidence.Command) ? "旧记录未保存" : evidence.Command));
                kind.Add("请求:" + (string.IsNullOrEmpty(evidence.RequestId) ? "旧记录未保存" : evidence.RequestId));
                kind.Add("PID:" + evidence.Pid);
                kind.Add("程序:" + evidence.Path);
                kind.Add("时间:" + evidence.CreatedUtc.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss"));
                if (!string.IsNullOrEmpty(evidence.Reason)) kind.Add("原因:" + DescribeReason(evidence.Reason));
                if (!string.IsNullOrWhiteSpace(evidence.ResultDetail)) kind.Add("操作详情:" + evidence.ResultDetail);
                if (childNames.Length > 0) kind.Add($"子进程:{string.Join("、", childNames)}（{(alive ? "仍在运行" : "已退出")}）");
                if (evidence.ChildrenUnknown) kind.Add("子进程状态:未知（禁止解除阻塞）");
                if (evidence.CompletedItems is { Count: > 0 })
                    kind.Add("已完成:" + string.Join("；", evidence.CompletedItems.Take(5)));
                kind.Add(child ? "原后端已确认退出；这不代表修改已还原。" : "进程仍在运行或身份无法确认，禁止解除阻塞。");
                if (evidence.ChildrenUnknown) kind.Add("无法确认相关子进程状态，继续保留阻塞；请刷新并重新核对。");
                // The fingerprint is the SHA-256 hex of the exact bytes shown, which
                // AcknowledgeCurrentState and ArchiveAfterRecovery compare again before archiving.
                list.Add(new Review(
                    module,
                    Convert.ToHexString(SHA256.HashData(bytes)),
                    string.Join("\n", kind), child && !evidence.ChildrenUnknown)
                {
                    // Any phase other than intent is shown as unconfirmed.
                    Phase = evidence.Phase == PhaseIntent ? PhaseIntent : PhaseUnconfirmed,
                    Command = evidence.Command ?? "",
                    RequestId = evidence.RequestId ?? "",
                    SessionId = evidence.SessionId ?? "",
                    Reason = evidence.Reason ?? "",
                    ChildrenAlive = alive,
                    ChildrenUnknown = evidence.ChildrenUnknown,
                    CanRestore = child && !evidence.ChildrenUnknown && !alive &&
                                 !BackendModules.Retired.ContainsKey(module) && evidence.Command != "page.session.stop",
                    ChildNames = childNames
                });
            }
            catch (Exception ex)
            {
                // An empty fingerprint never matches a real hash, so this entry cannot be
                // acknowledged or archived.
                list.Add(new Review(module, "", "记录无法核对，证据保留：" + ex.Message, false));
            }
        }

        return list;
    }

    /// <summary>
    /// Maps stored reason codes to display text; unknown codes are shown as they are.
    /// </summary>
    private static string DescribeReason(string reason) => reason switch
    {
        "timeout" => "执行超时，结果未知",
        "disconnected" => "连接中断，结果未知",
        "cancel-unconfirmed" => "取消未确认",
        "partial" => "部分完成",
        "failed" => "执行失败",
        "unknown" => "上次未记录结果",
        "page-stop-unconfirmed" => "栏目后端退出未确认；此记录本身不表示系统被修改，确认进程退出后可核对归档",
        _ => reason
    };

    internal sealed record ChildProcess(string Name, int Pid, long StartTicks);
    /// <summary>
    /// The persisted record. Property names become the JSON keys, so renaming one stops older files
    /// from filling that field.
    /// </summary>
    private sealed record Evidence(string Module, string Phase = PhaseUnconfirmed, string? Command = null, string? RequestId = null,
        string? SessionId = null, int Pid = 0, long StartTicks = 0, string Path = "", DateTimeOffset CreatedUtc = default,
        string? Reason = null, string? ArgsDigest = null, IReadOnlyList<ChildProcess>? Children = null,
        bool ChildrenUnknown = false, IReadOnlyList<string>? CompletedItems = null, string? ResultDetail = null);

    /// <summary>
    /// Snapshot of one record as shown to the user; Fingerprint ties later actions to these exact
    /// bytes.
    /// </summary>
    internal sealed record Review(string Module, string Fingerprint, string Description, bool CanAcknowledge)
    {
        public string Phase { get; init; } = PhaseUnconfirmed;
        public string Command { get; init; } = "";
        public string RequestId { get; init; } = "";
        public string SessionId { get; init; } = "";
        public string Reason { get; init; } = "";
        public bool ChildrenAlive { get; init; }
        public bool ChildrenUnknown { get; init; }
        public bool CanRestore { get; init; }
        public IReadOnlyList<string> ChildNames { get; init; } = [];
    }

    /// <summary>开始执行前的不可变归因 ID；只保存摘要而非原始 Delta 路径，防止诊断包泄露 AppData。</summary>
    internal sealed record OperationIntent(string Module, string Command, Guid RequestId, Guid SessionId,
        string ArgsDigest, int Pid, long StartTicks, string ImagePath);

    /// <summary>
    /// Archives the record as "kept-current-state" without restoring anything, after checking that
    /// the file still matches the reviewed fingerprint, names the same module, and shows the
    /// backend and children exited with child state known. Returns the archived path.
    /// </summary>
    public static string AcknowledgeCurrentState(Review confirmed)
    {
        BackendModules.RequireForReview(confirmed.Module);
        var bytes = ReadEvidence(RecordPath(confirmed.Module));
        if (Convert.ToHexString(SHA256.HashData(bytes)) != confirmed.Fingerprint)
            throw new IOException("记录已变化，请重新核对。");

        var evidence = JsonSerializer.Deserialize<Evidence>(bytes) ?? throw new InvalidDataException("记录为空。");
        if (evidence.Module != confirmed.Module || !ConfirmExited(evidence))
            throw new IOException("原后端未确认退出，不能解除阻塞。");
        if (evidence.ChildrenUnknown)
            throw new IOException("无法确认子进程状态，不能解除阻塞。");
        return Archive(confirmed.Module, bytes, "kept-current-state");
    }

    // 已废弃操作没有批准的逆操作；排除它们后才能处理子系统中的其他记录。
    internal static bool IsRetiredDriverPriorityOperation(Review review) =>
        review.Module == "system" && review.Command is
            "system.driver-priority.change" or "system.driver-priority.restore-all";

    /// <summary>
    /// Archives the record after a recovery, naming the outcome "installation-reviewed" for a
    /// runtime repair-review scope and "restored" otherwise. Clock-environment and startup commands
    /// also need a complete system snapshot whose matching scope is no longer available with zero
    /// affected items; the checks run before the fingerprint and verified checks.
    /// </summary>
    public static string ArchiveAfterRecovery(Review confirmed, string scope, bool verified,
        string message, ReconcileSnapshot? snapshot)
    {
        BackendModules.RequireForReview(confirmed.Module);
        if (confirmed.Module == "system" && confirmed.Command == "system.clock-environment.change" &&
            (scope != "clock-environment" || snapshot is not { Complete: true, Module: "system" } ||
             !snapshot.RecoveryScopes.Any(s => s.Id == "clock-environment" &&
                 !s.Available && s.AffectedCount == 0)))
            throw new IOException("计时源与 HPET 操作未通过对应范围复核，原始记录保留。");
        // Driver-priority records are always refused here and stay in place.
        if (IsRetiredDriverPriorityOperation(confirmed))
            throw new IOException("本版本已移除驱动优先级恢复；保留原始记录与备份。");
        if (confirmed.Module == "system" && confirmed.Command is "system.startup.change" or "system.startup.restore-all" &&
            (scope != "startup" || snapshot is not { Complete: true, Module: "system" } ||
             !snapshot.RecoveryScopes.Any(s => s.Id == "startup" &&
                 !s.Available && s.AffectedCount == 0)))
            throw new IOException("自启动操作未通过对应范围完整复核，保留原始记录。");
        var bytes = ReadEvidence(RecordPath(confirmed.Module));
        if (Convert.ToHexString(SHA256.HashData(bytes)) != confirmed.Fingerprint)
            throw new IOException("记录已变化，请重新核对。");
        if (!verified)
            throw new IOException("恢复未通过复核，保留阻塞与原始证据。");

        var detail = new { Module = confirmed.Module,
            Outcome = confirmed.Module == "runtime" && scope == "repair-review" ? "installation-reviewed" : "restored",
            Scope = scope, Message = message,
            VerifiedUtc = DateTimeOffset.UtcNow, Snapshot = snapshot };
        var evidence = JsonSerializer.Deserialize<Evidence>(bytes) ?? throw new InvalidDataException("记录为空。");
        // The exit check runs last, so a record whose backend is alive is refused even after a
        // verified recovery.
        if (!ConfirmExited(evidence) || evidence.ChildrenUnknown)
            throw new IOException("原后端或子进程未确认退出，不能归档恢复结果。");
        return Archive(confirmed.Module, bytes, confirmed.Module == "runtime" && scope == "repair-review" ? "installation-reviewed" : "restored", detail);
    }

    /// <summary>
    /// Moves the record into the reviewed folder under a unique name, writing the optional outcome
    /// note first, and returns the new path.
    /// </summary>
    private static string Archive(string module, byte[] original, string outcomeName, object? outcome = null)
    {
        // 归档目录合并时不能形成第二个可自动处理的 official-backend-unconfirmed 根。
        var root = Path.Combine(AppDataPaths.Root, "official-backend-reviewed");
        Directory.CreateDirectory(root);
        if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("归档目录含重解析点。");

        var stamp = Guid.NewGuid().ToString("N");
        var prefix = Path.Combine(root, $"{module}-{outcomeName}-{stamp}");
        var target = prefix + ".json";
        if (outcome is not null)
            BackendEvidenceFiles.WriteJson(prefix + ".outcome.json", outcome, false);
        // The bytes are checked just before the move so a record rewritten since review is not
        // archived.
        if (!ReadEvidence(RecordPath(module)).SequenceEqual(original))
            throw new IOException("记录已变化，请重新核对。");
        File.Move(RecordPath(module), target);
        // The moved file is checked against the original bytes; a mismatch throws after the move,
        // with the file already in the reviewed folder.
        if (!ReadEvidence(target).SequenceEqual(original))
            throw new IOException("归档证据已变化，不能宣称核对完成。");
        return target;
    }

    /// <summary>
    /// Returns the descendants of a backend process and whether the list can be trusted. A missing
    /// identity or any failure returns an empty list marked unknown, which callers treat as
    /// blocking.
    /// </summary>
    public static (IReadOnlyList<ChildProcess> Children, bool Known) CaptureDescendants(int rootPid, long rootStartTicks,
        long? rootExitTicks = null)
    {
        if (DescendantsForTests is not null) return DescendantsForTests(rootPid);

        if (rootPid <= 0 || rootStartTicks <= 0) return ([], false);
        try
        {
            var snapshot = ProcessSnapshotForTests?.Invoke() ?? BackendNativeProcessSnapshot.Read();
            return BackendProcessTree.Capture(rootPid, rootStartTicks, snapshot, rootExitTicks);
        }
        catch (Exception ex)
        {
            Log.Warn("官方后端子进程快照未完成，保留核对阻塞：" + ex.GetType().Name + "；" + ex.Message);
            return ([], false);
        }
    }
}
