using System.IO;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;

namespace RaldeTix.Services;

/// <summary>
/// 计时源/HPET 原始备份：每种记录一个文件（source.json、hpet.json），被替换的旧记录另存归档。
/// Lease 是跨进程读写租约（写入独占，读取共享）；Hold 在单步写入期间锁住记录文件并核对其内容未被替换。
/// </summary>
public sealed class ClockEnvironmentStore(string directory, string sid, string machine)
{
    public static ClockEnvironmentStore Default => new(Path.Combine(AppDataPaths.Root, "ClockEnvironment"),
        WindowsIdentity.GetCurrent().User?.Value ?? throw new IOException("无法确认当前用户。"), MachineId());

    public string Directory { get; } = directory;
    public string Sid { get; } = sid;
    public string Machine { get; } = machine;

    /// <summary>本机身份：系统 MachineGuid 的摘要。</summary>
    public static string MachineId()
    {
        // The 64-bit view gives a 32-bit process the same key. Only the hash of MachineGuid is
        // kept.
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return ClockEnvironmentPolicy.Hash(key?.GetValue("MachineGuid") as string ?? throw new IOException("无法读取本机身份。"));
    }

    private string PathOf(string kind) => Path.Combine(Directory, kind + ".json");

    public IReadOnlyList<ClockEnvironmentBackup> Read()
    {
        var records = new List<ClockEnvironmentBackup>();
        foreach (var kind in new[] { "source", "hpet" })
        {
            var path = PathOf(kind);
            if (!File.Exists(path)) continue;
            // Reparse points and files over 256 KiB are rejected before any parsing.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || new FileInfo(path).Length > 256 * 1024)
                throw new IOException("计时源原始记录类型或大小异常。");
            var record = JsonSerializer.Deserialize<ClockEnvironmentBackup>(File.ReadAllBytes(path)) ?? throw new IOException("计时源原始记录为空。");
            // The file name and Kind must agree, so one kind's record cannot stand in for the
            // other.
            if (record.Kind != kind || record.Steps is null) throw new IOException("计时源原始记录损坏。");
            records.Add(record);
        }
        return records;
    }

    public void Save(ClockEnvironmentBackup record)
    {
        if (record.Kind is not ("source" or "hpet")) throw new IOException("计时源记录类型无效。");
        System.IO.Directory.CreateDirectory(Directory);
        var path = PathOf(record.Kind);
        // The record goes to a unique temp file, is written through and flushed, then renamed over
        // the target. Readers see either the old or the new complete file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        { JsonSerializer.Serialize(stream, record); stream.Flush(true); }
        File.Move(temp, path, true);
    }

    /// <summary>新记录替换同类旧记录前，旧记录另存为带时间的归档文件。</summary>
    public void PreservePrevious(ClockEnvironmentBackup record)
    {
        System.IO.Directory.CreateDirectory(Directory);
        var path = Path.Combine(Directory, $"{record.Kind}-previous-{DateTime.UtcNow:yyyyMMddHHmmssfff}.json");
        File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(record));
    }

    /// <summary>exclusive 为修改租约，其他为读取租约；租约被占用时抛出 IOException。</summary>
    public IDisposable Lease(bool exclusive)
    {
        System.IO.Directory.CreateDirectory(Directory);
        try
        {
            // Exclusive opens with FileShare.None and shared opens with FileShare.Read. Any
            // conflicting open handle makes the constructor throw.
            return exclusive
                ? new FileStream(Path.Combine(Directory, "lease.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)
                : new FileStream(Path.Combine(Directory, "lease.lock"), FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read);
        }
        catch (IOException) { throw new IOException("计时源或 HPET 正在被其他操作使用，请稍后重试。"); }
    }

    /// <summary>锁住记录文件（禁止替换或删除）并确认其内容就是 record。</summary>
    public IDisposable Hold(ClockEnvironmentBackup record)
    {
        // FileShare.Read lets others read but blocks replacement or deletion, so Save cannot
        // replace the record while the hold is open.
        var stream = new FileStream(PathOf(record.Kind), FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            var saved = JsonSerializer.Deserialize<ClockEnvironmentBackup>(stream);
            // A null deserialization also fails this comparison.
            if (saved?.Digest != record.Digest) throw new IOException("原始记录已被替换，未执行。");
            return stream;
        }
        catch { stream.Dispose(); throw; }
    }
}
