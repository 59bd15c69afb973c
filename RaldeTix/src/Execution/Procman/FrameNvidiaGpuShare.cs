using System.Text.Json;
using RaldeTix.Services;

namespace RaldeTix.Execution.Procman;

/// <summary>
/// 帧格 NVIDIA 前后台比例：写入前先落盘原值记录（显卡身份 + 原比例 + 目标比例），停用时仅当当前值
/// 仍是本功能写入的值才写回原值；显卡变化或外部修改时保留记录等待核对。全机只允许一个实例持有。
/// </summary>
internal sealed class FrameNvidiaGpuShare(string path, INvidiaGpuShareApi api, Func<IDisposable> lease) : IDisposable
{
    private sealed record Backup(string HardwareKey, int Original, int Applied);

    private readonly object _gate = new();
    /// <summary>
    /// A backup file left from an earlier run marks a restore as pending from construction onward,
    /// before any Sync call.
    /// </summary>
    private FrameNvidiaGpuShareSnapshot _snapshot = new() { ProtocolVersion = 1, RestorePending = File.Exists(path), Message = File.Exists(path) ? "存在 NVIDIA 前后台比例恢复记录，等待核对原值" : "尚未检测 NVIDIA 前后台比例" };

    internal FrameNvidiaGpuShareSnapshot Snapshot => Volatile.Read(ref _snapshot);

    /// <summary>
    /// Holds the requested percent while requested and the target is current; otherwise (or in
    /// restore mode) returns the recorded original. Returns false on any unconfirmed step.
    /// </summary>
    internal bool Sync(bool requested, int percent, Func<bool> current, bool restore)
    {
        lock (_gate)
        {
            Backup? record = null;
            try
            {
                record = Load();
                var apply = requested && !restore;
                // Nothing held and nothing wanted: the driver library is not even loaded.
                if (!apply && record is null) return Publish(new() { Message = "NVIDIA 前后台比例未启用，未持有记录" }, true);
                // The lease is held for the whole read, check and write sequence, and is released
                // on return or on any throw.
                using var owner = lease();
                var info = api.Read();
                if (!apply)
                {
                    // A record for different hardware is never applied to the current card. It is
                    // kept so its original value is not lost.
                    if (info.HardwareKey != record!.HardwareKey) throw new IOException("显卡已变化，保留原比例记录等待核对");
                    if (info.Current != record.Original)
                    {
                        // A value that is neither the original nor the one this class wrote counts
                        // as an outside change. It is left as is and the record stays.
                        if (info.Current != record.Applied) throw new IOException($"当前比例 {info.Current}% 与本功能写入值 {record.Applied}% 不符，未覆盖外部修改");
                        api.Write(info, record.Original);
                    }
                    // The record is deleted only after the original is back in place, either
                    // written here or already current.
                    File.Delete(path);
                    return Publish(new() { Info = api.Read(), Message = $"NVIDIA 前后台比例已恢复为 {record.Original}%" }, true);
                }
                if (!info.Supported || !info.Allows(percent)) throw new IOException($"当前显卡或驱动不支持后台比例 {percent}%");
                if (record is not null && record.HardwareKey != info.HardwareKey) throw new IOException("显卡已变化，旧原比例记录未恢复，未施加新比例");
                // The record is saved before the driver write. If the process dies in between, the
                // original can still be restored later.
                if (record is null || record.Applied != percent)
                {
                    // The first-seen original is kept when only the requested percent changes.
                    record = new Backup(info.HardwareKey, record?.Original ?? info.Current, percent);
                    Save(record);
                }
                if (info.Current != percent)
                {
                    // The target is checked right before writing. If it changed, the saved record
                    // stays and the next restore call still finds it.
                    if (!current()) throw new IOException("游戏目标或帧格状态已变化，未写入");
                    api.Write(info, percent);
                }
                return Publish(new() { Maintaining = true, Info = api.Read(), Message = $"NVIDIA 后台比例保持 {percent}%（原 {record.Original}%）" }, true);
            }
            catch (Exception ex)
            {
                // The record counts as pending if it was loaded or if the file exists, even when
                // loading it threw.
                return Publish(new() { HasError = true, RestorePending = record is not null || File.Exists(path), Message = "NVIDIA 前后台比例未完成：" + ex.Message }, false);
            }
        }
    }

    private bool Publish(FrameNvidiaGpuShareSnapshot snapshot, bool ok)
    {
        // While not maintaining, an existing backup file always forces RestorePending on, whatever
        // the caller passed.
        Volatile.Write(ref _snapshot, snapshot with { ProtocolVersion = 1, RestorePending = snapshot.RestorePending || (!snapshot.Maintaining && File.Exists(path)), UpdatedUtc = DateTimeOffset.UtcNow });
        return ok;
    }

    private Backup? Load()
    {
        if (!File.Exists(path)) return null;
        var info = new FileInfo(path);
        // Files over 64 KiB and reparse points are rejected before any content is read.
        if (info.Length > 65536 || (info.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("NVIDIA 比例恢复记录大小或文件类型异常");
        var record = JsonSerializer.Deserialize<Backup>(File.ReadAllText(path)) ?? throw new IOException("NVIDIA 比例恢复记录为空");
        if (record.HardwareKey.Length == 0 || record.Original is < 0 or > 100 || record.Applied is < 0 or > 100) throw new IOException("NVIDIA 比例恢复记录无效");
        return record;
    }

    private void Save(Backup record)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The record is written to a unique temp file and flushed to disk before the replacing
        // move. The path therefore holds either the old record or the complete new one.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(stream, record); stream.Flush(true); }
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    public void Dispose() => api.Dispose();
}
