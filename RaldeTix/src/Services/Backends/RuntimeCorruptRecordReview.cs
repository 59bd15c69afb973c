/*
 * Handles a runtime record that no longer parses as JSON with a two-step check tied to the Windows
 * boot identity. Inspect hashes the corrupt bytes and reports whether a checkpoint can be created
 * or the record can be archived. Prepare stores a copy of the bytes and a checkpoint holding the
 * hash and the current boot id. Once the boot id has changed and nothing is busy, Preserve writes
 * an outcome file and moves the record into an archive directory. Both actions re-run Inspect and
 * compare fingerprints, so a state shown to the user is acted on only if it is still current.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace RaldeTix.Services.Backends;

/// <summary>损坏记录的重启核对与归档；成功不代表当前运行库安装或配置可用。</summary>
internal static class RuntimeCorruptRecordReview
{
    /// <summary>
    /// When set, these hooks replace the boot identity read and the busy check.
    /// </summary>
    internal static Func<string>? BootForTests { get; set; }
    internal static Func<bool>? BusyForTests { get; set; }
    /// <summary>
    /// Fingerprint is the uppercase hex SHA-256 of the record bytes; Inspect never returns
    /// CanPrepare and CanPreserve both true.
    /// </summary>
    internal sealed record State(string Fingerprint, bool CanPrepare, bool CanPreserve, string Detail);
    private static string Record => Path.Combine(AppDataPaths.Root, "official-backend-unconfirmed", "runtime.json");
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    private static string CheckpointPath(string hash) => Path.Combine(AppDataPaths.Root, "official-backend-corrupt-review", "runtime-" + hash + ".restart.json");
    private static string? Boot()
    {
        Func<string> read = BootForTests ?? WindowsBootIdentity.Read;
        // Only a non-empty GUID in "D" form is accepted, and it is re-emitted in lowercase "D"
        // form so string comparison with a stored checkpoint does not depend on input case.
        return Guid.TryParseExact(read(), "D", out Guid id) && id != Guid.Empty ? id.ToString("D") : null;
    }
    private static byte[] Read(string path)
    {
        // A file that is a reparse point, such as a symlink, is refused before it is opened.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("记录含重解析点。");
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The 1 MiB cap also keeps the int cast below in range.
        if (stream.Length > 1024L * 1024L) throw new IOException("损坏记录超过读取上限。");
        byte[] bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }
    private static byte[] CorruptBytes()
    {
        byte[] bytes = Read(Record);
        // The record qualifies only when parsing throws JsonException; a record that still parses
        // is rejected.
        try { using JsonDocument document = JsonDocument.Parse(bytes); }
        catch (JsonException) { return bytes; }
        throw new IOException("记录仍可解析，不适用损坏记录处理；请使用原核对流程。");
    }
    private static bool Busy()
    {
        if (BusyForTests is not null) return BusyForTests();
        // Busy means a runtime session has not confirmed exit, a process with this name is still
        // running, or another holder owns either MSI execute mutex.
        if (BackendSessions.Snapshot().Any(c => c.ModuleId == "runtime" && !c.ExitConfirmed)) return true;
        System.Diagnostics.Process[] candidates = System.Diagnostics.Process.GetProcessesByName("RaldeTix.Backend.Runtime");
        try { if (candidates.Any(p => !p.HasExited)) return true; }
        finally { foreach (var p in candidates) p.Dispose(); }
        foreach (string name in new[] { @"Global\_MSIExecute", "_MSIExecute" })
        {
            if (!Mutex.TryOpenExisting(name, out Mutex? mutex)) continue;
            using (mutex)
            {
                bool owned = false;
                try
                {
                    // A zero-timeout wait probes ownership; an abandoned mutex counts as acquired,
                    // and an acquired mutex is released at once and treated as idle.
                    try { owned = mutex.WaitOne(0); }
                    catch (AbandonedMutexException) { owned = true; }
                    if (!owned) return true;
                }
                finally { if (owned) mutex.ReleaseMutex(); }
            }
        }
        return false;
    }
    internal static State? Inspect()
    {
        try
        {
            string hash = Hash(CorruptBytes());
            string? boot = Boot();
            // Without a boot id, neither action is offered.
            if (boot is null) return new(hash, false, false, "无法读取本次 Windows 启动身份，保留阻塞。");
            string path = CheckpointPath(hash);
            if (Directory.Exists(path)) throw new IOException("核对点路径被目录占用。");
            if (!File.Exists(path)) return new(hash, true, false, "旧记录损坏，无法取得原执行者身份。先建立核对点，保存工作后手动使用 Windows“重启”，再回到此处核对。建立核对点不会解除阻塞。");
            // Checkpoint reads get the same reparse-point and size checks; a fingerprint mismatch
            // or invalid boot id throws, and the catch below turns that into null.
            Checkpoint checkpoint = JsonSerializer.Deserialize<Checkpoint>(Read(path))!;
            if (checkpoint is null || checkpoint.Fingerprint != hash || !Guid.TryParseExact(checkpoint.BootId, "D", out Guid old) || old == Guid.Empty) throw new IOException("核对点损坏，保留原件和阻塞。");
            // Same boot id means no restart has happened since the checkpoint was made.
            if (checkpoint.BootId == boot) return new(hash, false, false, "核对点已建立，尚未确认 Windows 启动实例变化。请在方便时手动重启后再核对。");
            if (Busy()) return new(hash, false, false, "已确认启动实例变化，但运行库后端或 Windows Installer 尚未空闲，暂不归档。");
            return new(hash, false, true, "已确认核对点之后 Windows 启动实例变化，旧进程无法继续存活，且当前运行库后端与 Installer 空闲。可显式保留当前状态并归档损坏原件；不表示运行库安装或 DLL 已恢复。独立安装事务、防护和 DLL 备份保持，后续仍须到运行库页重新检测。");
        }
        catch (Exception) { return null; }
    }
    internal static string Prepare(State confirmed)
    {
        // The passed State is re-checked against a fresh Inspect instead of being trusted.
        State? current = Inspect();
        if (current is null || !current.CanPrepare || current.Fingerprint != confirmed.Fingerprint) throw new IOException("损坏记录或核对条件已变化，请重新核对。");
        string boot = Boot() ?? throw new IOException("启动身份未知。");
        byte[] bytes = CorruptBytes();
        if (Hash(bytes) != confirmed.Fingerprint) throw new IOException("记录已变化。");
        string copy = Path.Combine(Path.GetDirectoryName(CheckpointPath(confirmed.Fingerprint))!, "runtime-" + confirmed.Fingerprint + ".original.bin");
        // An existing copy is kept only if byte-identical, and the copy is written before the
        // checkpoint.
        if (File.Exists(copy) && !Read(copy).SequenceEqual(bytes)) throw new IOException("已有原件副本指纹不符，未覆盖。");
        if (!File.Exists(copy)) BackendEvidenceFiles.WriteBytes(copy, bytes, false);
        // Inspect offers CanPreserve only after a later boot reports a different id than the one
        // saved here.
        BackendEvidenceFiles.WriteJson(CheckpointPath(confirmed.Fingerprint), new Checkpoint(confirmed.Fingerprint, boot), false);
        return "核对点已建立，损坏原件和阻塞保留。请保存工作，在方便时手动使用 Windows 的“重启”，然后回来重新核对。不会自动重启或重新安装运行库。";
    }
    internal static string Preserve(State confirmed)
    {
        State? current = Inspect();
        if (current is null || !current.CanPreserve || current.Fingerprint != confirmed.Fingerprint) throw new IOException("尚未满足重启核对条件，原件和阻塞保留。");
        byte[] bytes = CorruptBytes();
        // Record and busy checks are repeated after Inspect to narrow the window for change.
        if (Hash(bytes) != confirmed.Fingerprint || Busy()) throw new IOException("记录或进程状态已变化，未归档。");
        string dir = Path.Combine(AppDataPaths.Root, "official-backend-reviewed"); Directory.CreateDirectory(dir);
        if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) throw new IOException("归档目录含重解析点。");
        string archive = Path.Combine(dir, "runtime-corrupt-kept-current-" + Guid.NewGuid().ToString("N") + ".json");
        // The outcome file is written before the move, so it can exist even if the move below
        // fails.
        BackendEvidenceFiles.WriteJson(archive + ".outcome.json", new { Operation = "corrupt-kept-current-after-restart", Fingerprint = confirmed.Fingerprint, BootId = Boot(), IdentityConfirmed = false, DateTimeOffset.UtcNow }, false);
        // FileShare.Delete lets File.Move rename the file while this handle is open, so the bytes
        // compared are the ones being moved.
        using (FileStream source = new(Record, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
        {
            byte[] currentBytes = new byte[(int)source.Length]; source.ReadExactly(currentBytes);
            if (!currentBytes.SequenceEqual(bytes) || Busy()) throw new IOException("归档前条件已变化。");
            File.Move(Record, archive);
        }
        // After the move, the archived content is read back and compared again.
        if (!Read(archive).SequenceEqual(bytes)) throw new IOException("归档内容未能复核，保留证据。");
        return archive;
    }
    private sealed record Checkpoint(string Fingerprint, string BootId);
}
