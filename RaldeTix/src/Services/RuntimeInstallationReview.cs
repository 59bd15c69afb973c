/*
 * Decides whether a JSON record of an earlier runtime repair installer run under root can be
 * archived, and builds the restart evidence needed for that. Each check reads the record,
 * validates it, and tests whether the installer or its owner process is still alive by matching
 * PID plus start time. A record with no tracked installer also needs proof of a Windows restart:
 * either the boot id stored in the record, or a checkpoint file tied to the record's SHA-256, must
 * differ from the current boot id. Fingerprint lets a caller detect changes between an inspection
 * and a later call that acts on the record.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace RaldeTix.Services;

internal sealed class RuntimeInstallationReview
{
    /// <summary>
    /// When bootIdentity or alive is null, WindowsBootIdentity.Read and a live process lookup are
    /// used instead.
    /// </summary>
    private readonly string root; private readonly Func<string?>? bootIdentity; private readonly Func<int, long, bool>? alive;
    public RuntimeInstallationReview(string root, Func<string?>? bootIdentity = null, Func<int, long, bool>? alive = null)
    { this.root = root; this.bootIdentity = bootIdentity; this.alive = alive; }
    private string RecordPath => Path.Combine(root, "runtime-repair-active.json");
    private string CheckpointPath => Path.Combine(root, "runtime-repair-restart.json");
    private static byte[] ReadEvidence(string path)
    {
        // Both the record and the checkpoint pass through here, so a reparse point, an empty file
        // or one over 1 MiB is rejected before any parsing.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("安装记录含重解析点。");
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length is <= 0 or > 1_048_576) throw new InvalidDataException("安装记录大小无效。");
        byte[] data = new byte[(int)stream.Length]; stream.ReadExactly(data); return data;
    }
    private Activity ReadActivity(out byte[] bytes)
    {
        bytes = ReadEvidence(RecordPath);
        Activity record = JsonSerializer.Deserialize<Activity>(bytes) ?? throw new InvalidDataException("安装记录为空");
        // Requires a non-empty Guid id, a positive owner PID and start ticks, a fully qualified
        // executable path and a stage of "prepared" or "running"; a BootId, when present, must be
        // a non-empty "D"-format Guid.
        if (!Guid.TryParse(record.Id, out Guid activityId) || activityId == Guid.Empty || record.OwnerPid <= 0 || record.OwnerStartTicks <= 0
            || !Path.IsPathFullyQualified(record.Executable) || record.Stage is not ("prepared" or "running")
            || !string.IsNullOrEmpty(record.BootId) && !ValidBoot(record.BootId)) throw new InvalidDataException("安装身份记录无效");
        return record;
    }
    private static bool ValidBoot(string? value) => Guid.TryParseExact(value, "D", out Guid boot) && boot != Guid.Empty;
    /// <summary>
    /// An invalid identity becomes null, which the callers treat as having no restart evidence.
    /// </summary>
    private string? Boot() { string? boot = (bootIdentity ?? WindowsBootIdentity.Read).Invoke(); return ValidBoot(boot) ? boot : null; }
    private bool Alive(int pid, long ticks)
    {
        if (alive is not null) return alive(pid, ticks);
        using Process? process = TryFind(pid);
        // Comparing the UTC start ticks keeps a reused PID from counting as the original process.
        return process is { HasExited: false } && process.StartTime.ToUniversalTime().Ticks == ticks;
    }
    /// <summary>
    /// A "running" record with Pid 0 also counts as untracked, because nothing is left to watch for
    /// an exit.
    /// </summary>
    private static bool Untracked(Activity record) => record.Stage == "prepared" || record.Pid <= 0 || record.StartTicks <= 0;
    private bool CrossedRestart(Activity record, byte[] bytes, string? currentBoot)
    {
        // Without a current boot id there is no evidence at all.
        if (currentBoot is null) return false;
        if (ValidBoot(record.BootId)) return !string.Equals(record.BootId, currentBoot, StringComparison.OrdinalIgnoreCase);
        if (Directory.Exists(CheckpointPath)) throw new IOException("重启核对点路径被目录占用。");
        if (!File.Exists(CheckpointPath)) return false;
        RestartCheckpoint checkpoint = JsonSerializer.Deserialize<RestartCheckpoint>(ReadEvidence(CheckpointPath))
            ?? throw new InvalidDataException("重启核对点为空。");
        if (!ValidBoot(checkpoint.BootId)) throw new InvalidDataException("重启核对点启动身份无效。");
        // The checkpoint counts only for the exact record bytes. For example, a matching id and
        // hash but the same boot id as now returns false, because no restart has happened yet.
        return checkpoint.ActivityId == record.Id && checkpoint.ActivityHash == Convert.ToHexString(SHA256.HashData(bytes))
            && !string.Equals(checkpoint.BootId, currentBoot, StringComparison.OrdinalIgnoreCase);
    }
    internal bool CanPrepareRestartCheckpoint(bool installerBusy)
    {
        try
        {
            Activity record = ReadActivity(out byte[] bytes); string? currentBoot = Boot();
            // A checkpoint is only for an untracked record that has no boot id of its own and
            // whose processes are gone, and only while no restart has been proven yet.
            if (installerBusy || !Untracked(record) || ValidBoot(record.BootId) || currentBoot is null || Alive(record.OwnerPid, record.OwnerStartTicks)
                || record.Pid > 0 && record.StartTicks > 0 && Alive(record.Pid, record.StartTicks) || CrossedRestart(record, bytes, currentBoot)) return false;
            if (!File.Exists(CheckpointPath)) return !Directory.Exists(CheckpointPath);
            RestartCheckpoint? checkpoint = JsonSerializer.Deserialize<RestartCheckpoint>(ReadEvidence(CheckpointPath));
            // An existing checkpoint may be replaced only when it is stale, meaning it has a
            // different id, hash or boot; an unparseable (null) checkpoint blocks replacement.
            return checkpoint is not null && (checkpoint.ActivityId != record.Id || checkpoint.ActivityHash != Convert.ToHexString(SHA256.HashData(bytes))
                || !string.Equals(checkpoint.BootId, currentBoot, StringComparison.OrdinalIgnoreCase));
        }
        catch { return false; }
    }
    internal string PrepareRestartCheckpoint(bool installerBusy, string expectedFingerprint)
    {
        if (!CanPrepareRestartCheckpoint(installerBusy)) throw new IOException("尚不满足建立重启核对点的条件；请重新核对。");
        Activity record = ReadActivity(out byte[] bytes); string boot = Boot() ?? throw new IOException("无法读取启动身份。");
        // expectedFingerprint is normally the value that Fingerprint returned when the caller
        // showed the record, so a record that was changed after review is refused.
        if (Convert.ToHexString(SHA256.HashData(bytes)) != expectedFingerprint) throw new IOException("安装记录已变化，请重新核对。");
        if (Alive(record.OwnerPid, record.OwnerStartTicks)) throw new IOException("原执行者仍在运行，未建立核对点。");
        if (File.Exists(CheckpointPath))
        {
            string history = Path.Combine(root, "runtime-repair-history"); Directory.CreateDirectory(history);
            // The old checkpoint is copied to history under a random name, so the evidence is kept
            // before it is overwritten.
            File.Copy(CheckpointPath, Path.Combine(history, $"restart-checkpoint-{Guid.NewGuid():N}.json"));
        }
        // The record is read again just before writing, so the checkpoint cannot bind to bytes
        // that changed during the steps above.
        if (!ReadEvidence(RecordPath).SequenceEqual(bytes)) throw new IOException("安装记录已变化，请重新核对。");
        RuntimeOperationJournal.Write(CheckpointPath, new RestartCheckpoint(record.Id, Convert.ToHexString(SHA256.HashData(bytes)), boot), true);
        return "已建立重启核对点，原始事务和模块阻塞仍保留。请保存工作，在方便时使用 Windows 的“重启”，再回到此处核对。\n不会自动重启，也不会重新执行上次修复；重启后仍须确认 MSI 空闲并扫描当前运行库。";
    }
    internal string Fingerprint() => Directory.Exists(RecordPath)
        ? throw new IOException("安装记录路径被目录占用。")
        : File.Exists(RecordPath) ? Convert.ToHexString(SHA256.HashData(ReadEvidence(RecordPath))) : "";
    internal string? CheckPending(bool installerBusy, string? expectedFingerprint = null) =>
        ReadPending(installerBusy, archiveEnded: true, out _, expectedFingerprint);
    internal string? InspectPending(bool installerBusy, out bool endedUnknown) =>
        ReadPending(installerBusy, archiveEnded: false, out endedUnknown);
    private string? ReadPending(bool installerBusy, bool archiveEnded, out bool endedUnknown, string? expectedFingerprint = null)
    {
        endedUnknown = false;
        if (Directory.Exists(RecordPath)) return "安装记录路径被目录占用，状态无法确认。";
        // A missing record is normal (null) unless the caller expected a non-empty fingerprint, in
        // which case the record has vanished since it was reviewed.
        if (!File.Exists(RecordPath)) return expectedFingerprint is { Length: > 0 } ? "安装记录已变化，请重新核对。" : null;
        try
        {
            if (expectedFingerprint is not null && Fingerprint() != expectedFingerprint) return "安装记录已变化，请重新核对。";
            Activity record = ReadActivity(out byte[] bytes);
            if (record.Pid > 0 && record.StartTicks > 0 && Alive(record.Pid, record.StartTicks)) return $"上次安装器仍运行（PID {record.Pid}），暂不能归档。";
            if (Untracked(record))
            {
                if (Alive(record.OwnerPid, record.OwnerStartTicks)) return "原安装执行者仍在运行，暂不能核对结束。";
                // Restart evidence is demanded only for untracked records; the message depends on
                // whether the record carries its own boot id or needs a checkpoint first.
                if (!CrossedRestart(record, bytes, Boot())) return ValidBoot(record.BootId)
                    ? "安装器身份未确认，尚未取得启动身份变化的证据。请在方便时使用 Windows 的“重启”，然后重新核对；启动身份读取失败时继续保留阻塞。"
                    : "安装器启动结果或身份未确认。请先建立重启核对点，在方便时使用 Windows 的“重启”，然后重新核对；已有核对点时直接重启即可。启动身份读取失败时继续保留阻塞。";
            }
            if (installerBusy) return "旧安装器进程已退出，但 Windows Installer 事务仍忙，暂不能归档。";
            // InspectPending stops here, returning null with endedUnknown true to signal that the
            // record could be archived.
            endedUnknown = true;
            if (!archiveEnded) return null;
            string history = Path.Combine(root, "runtime-repair-history"); Directory.CreateDirectory(history);
            if (!ReadEvidence(RecordPath).SequenceEqual(bytes)) throw new IOException("安装记录已变化，请重新核对。");
            // File.Move does not overwrite, so an existing archive with the same id throws and is
            // reported by the catch below, leaving the record in place.
            File.Move(RecordPath, Path.Combine(history, $"{record.Id}-ended-unknown.json"));
            Log.Warn("安装器已确认退出，未确认结果的证据已归档；不代表操作成功或已恢复。");
            return null;
        }
        catch (Exception ex) { return "上次安装记录无法确认，记录保持待核对：" + ex.Message; }
    }
    /// <summary>
    /// Only ArgumentException (no such process) maps to null; other exceptions reach the caller.
    /// </summary>
    private static Process? TryFind(int pid) { try { return Process.GetProcessById(pid); } catch (ArgumentException) { return null; } }
    internal static bool InstallerBusy()
    {
        // Both the global and the session-local mutex names are probed.
        foreach (string name in new[] { @"Global\_MSIExecute", "_MSIExecute" })
        {
            if (!Mutex.TryOpenExisting(name, out Mutex? mutex)) continue;
            using (mutex)
            {
                bool owns = false;
                try
                {
                    // A zero-timeout wait that succeeds, or is abandoned, means no one holds the
                    // mutex, so it is released at once; a failed wait means an installer
                    // transaction is running.
                    try { owns = mutex.WaitOne(0); } catch (AbandonedMutexException) { owns = true; }
                    if (!owns) return true;
                }
                finally { if (owns) mutex.ReleaseMutex(); }
            }
        }
        return false;
    }
    private sealed record Activity(string Id, string Stage, int Pid, long StartTicks, string Executable, int OwnerPid, long OwnerStartTicks,
        DateTimeOffset CreatedUtc, string? BootId = null);
    /// <summary>
    /// Binds a checkpoint to one record by its id and the hex SHA-256 of its exact bytes, plus the
    /// boot id at the time it was written.
    /// </summary>
    private sealed record RestartCheckpoint(string ActivityId, string ActivityHash, string? BootId);
}
