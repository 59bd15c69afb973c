/*
 * Turns off power throttling for a set of game processes and restores the saved original state of
 * processes that drop out of that set. Originals are kept in a JSON file. Sync takes an in-process
 * lock and a machine-wide named mutex keyed on that file, rereads the file, then runs SyncCore.
 * SyncCore first undoes records whose process is no longer wanted, then applies the disabled state
 * to each wanted process. Each process is touched only while holding a ProcessPropertyGate lease
 * for "ecoQos" whose owner is "system" or "game". The outcome is exposed through AppliedCount,
 * HasError and Status.
 */
using System.Buffers;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RaldeTix.Execution.Procman;
using RaldeTix.Native;
using RaldeTix.Services;
using Microsoft.Win32.SafeHandles;

namespace RaldeTix.Execution.CpuFrame;

// 先持久恢复记录再写入；仅当当前值仍为禁用节能状态时恢复原值。
internal sealed class GamePowerThrottling
{
    private readonly string _path, _mutexName;
    private readonly ProcessPropertyGate _ownership;
    private readonly IGamePowerApi _api;
    private readonly object _gate = new();
    /// <summary>
    /// A cached copy of the record file. Null forces the next Load to reread disk. Save replaces it
    /// only after the file is written.
    /// </summary>
    private List<Backup>? _backups;

    internal int AppliedCount { get; private set; }
    internal bool HasError { get; private set; }
    internal string Status { get; private set; } = "未启用";
    internal int PendingCount
    {
        // Drops the cache so the file is reread. Any read failure counts as 1 pending record, so
        // an unreadable file never reports zero.
        get { lock (_gate) { try { _backups = null; return Load().Count; } catch { return 1; } } }
    }

    internal GamePowerThrottling(string path, ProcessPropertyGate ownership, IGamePowerApi? api = null)
    {
        _path = path;
        _ownership = ownership;
        _api = api ?? new NativeApi();
        // The full path is upper-cased and SHA-256 hashed to 64 hex characters. Callers spelling
        // the same file differently therefore share one mutex, and the Global\ prefix makes it
        // visible across sessions.
        _mutexName = @"Global\RaldeTix.FrameGamePower." +
                     Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant())));
    }

    /// <summary>
    /// A missing file yields an empty list. A file holding JSON null throws, and other parse errors
    /// propagate.
    /// </summary>
    private List<Backup> Load()
        => _backups ??= File.Exists(_path)
            ? JsonSerializer.Deserialize<List<Backup>>(File.ReadAllText(_path)) ?? throw new IOException("游戏节能恢复记录为空。")
            : [];

    private void Save(List<Backup> next)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // The list is written to a uniquely named temp file and flushed to disk, then moved over
        // the target. Readers see either the old or the new complete file. If the move fails,
        // finally removes the temp file and the cache is left unchanged.
        var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, next);
                stream.Flush(true);
            }
            File.Move(temp, _path, true);
            _backups = next;
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    internal bool Sync(IReadOnlyList<ProcmanProcessIdentity> wanted)
    {
        lock (_gate)
        using (var mutex = new Mutex(false, _mutexName))
        {
            var owns = false;
            try
            {
                // An AbandonedMutexException still grants ownership after a previous holder exited
                // without releasing, so it is treated as acquired.
                try { owns = mutex.WaitOne(TimeSpan.FromSeconds(10)); } catch (AbandonedMutexException) { owns = true; }
                if (!owns) throw new IOException("游戏节能原值记录交接超时，未修改进程。");
                // Another process may have changed the file while this one waited, so the cache is
                // discarded.
                _backups = null;
                return SyncCore(wanted);
            }
            catch (Exception ex)
            {
                HasError = true;
                Status = "游戏节能交接失败：" + ex.Message;
                return false;
            }
            finally
            {
                // The mutex is released only if it was acquired. After a timeout there is nothing
                // to release.
                if (owns) mutex.ReleaseMutex();
            }
        }
    }

    private bool SyncCore(IReadOnlyList<ProcmanProcessIdentity> wanted)
    {
        AppliedCount = 0;
        var errors = new List<string>();
        List<Backup> loaded;
        // The loop works on a snapshot. If the file cannot be read, no process is touched and the
        // method returns false.
        try { loaded = [.. Load()]; }
        catch (Exception ex) { HasError = true; Status = "恢复记录不可读，未修改：" + ex.Message; return false; }
        foreach (var backup in loaded.Where(b => !wanted.Contains(b.Identity)))
        {
            try
            {
                using var lease = _ownership.Enter(backup.Identity, "ecoQos");
                var id = _api.IdentityState(backup.Identity);
                // When the process is gone, its record is dropped and the lease is returned as
                // after a normal restore.
                if (id == "missing")
                {
                    // Backup is a record, so != compares by value and removes every entry equal to
                    // this one.
                    Save([.. Load().Where(b => b != backup)]);
                    lease.Game(true, "game");
                    continue;
                }
                // Any state other than "same" or "missing" keeps the record for a later sync.
                if (id != "same") throw new IOException("原进程身份无法确认，保留恢复记录");
                if (lease.Owner is not "system" and not "game")
                    throw new IOException("进程管理已接管，请先恢复其手动/规则设置");
                using var handle = _api.Open(backup.Identity);
                var current = handle.Read();
                // If the current value differs from the disabled form, nothing is written but the
                // record is still removed.
                if (current.SameExecution(backup.Original.Disable()))
                {
                    var restored = current.Restore(backup.Original);
                    handle.Write(restored);
                    var read = handle.Read();
                    // A read-back mismatch throws before the record is removed, so the restore is
                    // retried next sync.
                    if (!read.SameExecution(restored)) throw new IOException("恢复回读不符");
                }
                lease.Game(true, "game");
                Save([.. Load().Where(b => b != backup)]);
            }
            catch (Exception e) { errors.Add($"PID {backup.Identity.Pid}：{e.Message}"); }
        }
        foreach (var identity in wanted.Distinct())
        {
            try
            {
                using var lease = _ownership.Enter(identity, "ecoQos");
                if (lease.Owner is not "system" and not "game")
                    throw new IOException("由进程管理手动/规则设置接管，未覆盖");
                using var handle = _api.Open(identity);
                var original = handle.Read();
                // An existing record keeps the original first captured. A repeat sync never
                // replaces it with the already-disabled value.
                if (Load().FirstOrDefault(b => b.Identity == identity) is null)
                    Save([.. Load(), new Backup(identity, original)]);
                // The record is persisted before the lease is marked and before any write, so a
                // crash after writing still leaves the original on disk.
                lease.Game(false, "game");
                var target = original.Disable();
                // The write is skipped when the state already matches, but the read-back check
                // still runs.
                if (!original.SameExecution(target)) handle.Write(target);
                var read = handle.Read();
                if (!read.SameExecution(target)) throw new IOException("生效回读不符");
                // Only processes whose read-back matched are counted.
                AppliedCount++;
            }
            catch (Exception ex) { errors.Add($"PID {identity.Pid}：{ex.Message}"); }
        }
        HasError = errors.Count > 0;
        // For example, two wanted processes with no errors yield "已生效 · 2 个游戏进程". An empty wanted
        // list with no errors reports control handed back. Errors are joined with "；".
        Status = errors.Count == 0
            ? wanted.Count == 0 ? "已交还游戏节能控制" : $"已生效 · {AppliedCount} 个游戏进程"
            : "未全部完成：" + string.Join("；", errors);
        return errors.Count == 0;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int pid);

    private sealed class NativeApi : IGamePowerApi
    {
        public string IdentityState(ProcmanProcessIdentity identity) => ProcmanIdentity.State(identity);
        public IGamePowerHandle Open(ProcmanProcessIdentity identity)
        {
            const uint access = 0x1200; // QUERY_LIMITED_INFORMATION | SET_INFORMATION
            var handle = OpenProcess(access, false, identity.Pid);
            if (handle.IsInvalid)
            {
                // The last error is captured before Dispose, which could overwrite it.
                var error = Marshal.GetLastWin32Error();
                handle.Dispose();
                throw NativeError("打开游戏节能句柄", error);
            }
            // Opening by PID is not enough. The handle is disposed and rejected unless
            // ProcmanIdentity.Matches accepts it for this identity.
            if (!ProcmanIdentity.Matches(handle, identity))
            {
                handle.Dispose();
                throw new IOException("进程已退出或身份变化，未写入");
            }
            return new NativeHandle(handle);
        }
    }

    private sealed class NativeHandle(SafeProcessHandle handle) : IGamePowerHandle
    {
        public GamePowerState Read() { var state = ProcessPowerThrottling.Read(handle); return new(state.ControlMask, state.StateMask); }
        /// <summary>
        /// The state is converted by ForWrite into the control and state masks the native call
        /// takes.
        /// </summary>
        public void Write(GamePowerState state) { var next = state.ForWrite(); ProcessPowerThrottling.Write(handle, next.Control, next.State); }
        public void Dispose() => handle.Dispose();
    }

    private static Win32Exception NativeError(string stage, int code)
        => new(code, $"{stage}失败（Win32 {code}）：{new Win32Exception(code).Message}");

    /// <summary>
    /// Value equality on this record is what the removals in SyncCore rely on.
    /// </summary>
    public sealed record Backup(ProcmanProcessIdentity Identity, GamePowerState Original);
}
