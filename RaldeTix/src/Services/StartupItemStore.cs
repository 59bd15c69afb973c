using System.IO;
using System.Text.Json;

namespace RaldeTix.Services;

/// <summary>
/// 自启动原始备份：每条登记一个文件（&lt;Id&gt;.json），恢复或保留当前后移入 archive 子目录。
/// 备份只属于保存它的账户；修改在跨进程独占锁内进行。
/// </summary>
public sealed class StartupItemStore(string directory, string sid)
{
    public string Directory { get; } = directory;
    public string Sid { get; } = sid;

    /// <summary>
    /// Uri.IsHexDigit accepts both cases, so uppercase and lowercase ids both pass.
    /// </summary>
    public static bool ValidId(string value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    public static void Validate(StartupItemOriginal item)
    {
        // The limits are a name of 260 characters, data of 2 MiB, zone of 128 KiB and ACL of 64
        // KiB, all counted in characters.
        if (!Enum.IsDefined(item.Scope) || item.Name.Length > 260 || item.Name.IndexOf('\0') >= 0 || item.Data.Length > 2 * 1024 * 1024
            || item.Zone?.Length > 128 * 1024 || item.Acl.Length > 64 * 1024)
            throw new IOException("启动登记内容超出可核对范围，保留只读。");
        bool folder = item.Scope is StartupItemScope.CurrentUserStartupFolder or StartupItemScope.LocalMachineStartupFolder;
        // Run values must be REG_SZ (1) or REG_EXPAND_SZ (2); shortcut files carry kind 0.
        if (folder ? item.ValueKind != 0 : item.ValueKind is not (1 or 2)) throw new IOException("启动登记类型无效。");
    }

    /// <summary>路径本身或任一上级是重解析点（链接、联接）时拒绝。</summary>
    public static void RejectLinks(string path)
    {
        // The loop walks up to the root, where GetDirectoryName returns null. Components that do
        // not exist are skipped.
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || System.IO.Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("路径经过重解析点，已拒绝：" + current);
    }

    public T Exclusive<T>(Func<T> action)
    {
        System.IO.Directory.CreateDirectory(Directory);
        // The name is per SID, so different accounts do not block each other. The Global prefix
        // spans sessions.
        using var mutex = new Mutex(false, @"Global\RaldeTix.StartupItems." + Sid);
        try { if (!mutex.WaitOne(TimeSpan.FromSeconds(10))) throw new IOException("另一个自启动操作正在进行。"); }
        catch (AbandonedMutexException) { }
        try { return action(); }
        finally { mutex.ReleaseMutex(); }
    }

    private string PathOf(string id) => Path.Combine(Directory, id + ".json");

    public IReadOnlyList<StartupItemBackup> ReadAll()
    {
        if (!System.IO.Directory.Exists(Directory)) return [];
        RejectLinks(Directory);
        var result = new List<StartupItemBackup>();
        // Only top-level files are read, so archived backups and files not named by a valid id are
        // ignored.
        foreach (var file in System.IO.Directory.GetFiles(Directory, "*.json", SearchOption.TopDirectoryOnly))
        {
            var id = Path.GetFileNameWithoutExtension(file);
            if (!ValidId(id)) continue;
            // A null here means the file vanished between listing and reading it.
            result.Add(Read(id) ?? throw new IOException("启动备份已变化，请刷新。"));
        }
        // The cap is checked only after every file has been read and validated.
        if (result.Count > 1024) throw new IOException("启动备份超过1024项。");
        return result;
    }

    public StartupItemBackup? Read(string id)
    {
        if (!ValidId(id)) throw new IOException("启动备份身份无效。");
        var path = PathOf(id);
        if (!File.Exists(path)) return null;
        RejectLinks(path);
        // The size is checked before the file is read into memory or deserialized.
        if (new FileInfo(path).Length > 4 * 1024 * 1024) throw new IOException("启动备份超过大小上限。");
        var backup = JsonSerializer.Deserialize<StartupItemBackup>(File.ReadAllBytes(path)) ?? throw new IOException("启动备份为空。");
        Validate(backup.Original);
        // The file name must be the entry's own id and the backup must belong to this account.
        if (backup.Original.Id != id || backup.Sid != Sid) throw new IOException("启动备份身份不匹配，保留原件。");
        return backup;
    }

    /// <summary>保存一条新备份；同一登记已有备份时拒绝覆盖。</summary>
    public StartupItemBackup Save(StartupItemOriginal original)
    {
        Validate(original);
        System.IO.Directory.CreateDirectory(Directory);
        RejectLinks(Directory);
        var backup = new StartupItemBackup(original, Sid, DateTimeOffset.UtcNow);
        var temp = Path.Combine(Directory, Guid.NewGuid().ToString("N") + ".tmp");
        // The backup is flushed to disk through a temp file first. The move refuses to overwrite,
        // so an existing backup for the same id makes Save throw and deletes the temp.
        using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        { JsonSerializer.Serialize(stream, backup); stream.Flush(true); }
        try { File.Move(temp, PathOf(original.Id), false); }
        catch { File.Delete(temp); throw; }
        // The read-back runs the same id, SID and content checks as any later read.
        if (Read(original.Id)?.Fingerprint != backup.Fingerprint) throw new IOException("启动备份落盘回读失败。");
        return backup;
    }

    /// <summary>备份仍是 fingerprint 所指的那一份时，移入归档目录。</summary>
    public void Archive(string id, string fingerprint)
    {
        var backup = Read(id) ?? throw new IOException("启动备份已不存在。");
        if (backup.Fingerprint != fingerprint) throw new IOException("启动备份已变化，未归档。");
        var archive = Path.Combine(Directory, "archive");
        System.IO.Directory.CreateDirectory(archive);
        RejectLinks(archive);
        // The millisecond timestamp keeps repeated archives of the same id from colliding.
        File.Move(PathOf(id), Path.Combine(archive, $"{id}-{DateTime.UtcNow:yyyyMMddHHmmssfff}.json"));
    }
}
