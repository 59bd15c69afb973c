using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RaldeTix.Services;

/// <summary>
/// Original values saved before a tweak changes them, kept in tweak_backup.json under the data
/// root. Entries are keyed by hive, key path and value name, ignoring case. The Strict members
/// throw when the file cannot be read, so a damaged file is never taken for "no backup" and never
/// overwritten; Get and Remove only log that case.
/// </summary>
public sealed class TweakBackupStore
{
    private static readonly object Gate = new();
    private readonly string _path;

    private TweakBackupStore(string path) => _path = path;

    /// <summary>
    /// The store of the current data root.
    /// </summary>
    public static TweakBackupStore Default => new(Path.Combine(AppDataPaths.Root, "tweak_backup.json"));

    public static string MakeId(string hive, string keyPath, string valueName) => hive + "|" + keyPath + "|" + valueName;

    public RegistryValueBackup? Get(string hive, string keyPath, string valueName)
    {
        try { return GetStrict(hive, keyPath, valueName); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Warn($"注册表原值备份读取失败：{_path}；{ex.Message}");
            return null;
        }
    }

    public RegistryValueBackup? GetStrict(string hive, string keyPath, string valueName)
    {
        var id = MakeId(hive, keyPath, valueName);
        lock (Gate) return Load().FirstOrDefault(e => e.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
    }

    public IReadOnlyList<RegistryValueBackup> GetAllStrict()
    {
        lock (Gate) return Load();
    }

    /// <summary>
    /// Replaces any entry for the same value.
    /// </summary>
    public void Save(RegistryValueBackup backup) => Write(entries =>
    {
        backup = backup with { Id = MakeId(backup.Hive, backup.KeyPath, backup.ValueName) };
        entries.RemoveAll(e => e.Id.Equals(backup.Id, StringComparison.OrdinalIgnoreCase));
        entries.Add(backup);
        return true;
    });

    /// <summary>
    /// Keeps an existing entry for the same value, so the first captured original wins over a value
    /// that an earlier apply already changed; a later owner of that value only joins its Owners.
    /// </summary>
    public void SaveStrict(RegistryValueBackup backup) => Write(entries =>
    {
        backup = backup with { Id = MakeId(backup.Hive, backup.KeyPath, backup.ValueName) };
        var index = entries.FindIndex(e => e.Id.Equals(backup.Id, StringComparison.OrdinalIgnoreCase));
        if (index < 0) entries.Add(backup);
        else if (backup.Owners.Except(entries[index].Owners).Any())
            entries[index] = entries[index] with { Owners = [.. entries[index].Owners.Union(backup.Owners)] };
        else return false;
        return true;
    });

    /// <summary>
    /// Takes one owner off a shared value. Returns the entry when no other owner holds the value, so
    /// the caller writes its original back and then removes it; returns null when this owner holds
    /// no entry or another owner still does (the value is then left as it is).
    /// </summary>
    public RegistryValueBackup? Release(string hive, string keyPath, string valueName, string owner)
    {
        var id = MakeId(hive, keyPath, valueName);
        RegistryValueBackup? last = null;
        Write(entries =>
        {
            var index = entries.FindIndex(e => e.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
            if (index < 0 || !entries[index].Owners.Contains(owner)) return false;
            if (entries[index].Owners.Count == 1) { last = entries[index]; return false; }
            entries[index] = entries[index] with { Owners = [.. entries[index].Owners.Where(o => o != owner)] };
            return true;
        });
        return last;
    }

    public void Remove(string hive, string keyPath, string valueName)
    {
        try { RemoveStrict(hive, keyPath, valueName); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Warn($"注册表原值备份删除失败：{MakeId(hive, keyPath, valueName)}；{ex.Message}");
        }
    }

    public void RemoveStrict(string hive, string keyPath, string valueName)
    {
        var id = MakeId(hive, keyPath, valueName);
        Write(entries => entries.RemoveAll(e => e.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) > 0);
    }

    private List<RegistryValueBackup> Load()
    {
        if (!File.Exists(_path)) return [];
        using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        return JsonSerializer.Deserialize<List<RegistryValueBackup>>(stream)
            ?? throw new InvalidDataException("注册表原值备份内容为空：" + _path);
    }

    /// <summary>
    /// Runs one change under the cross-process lock of this file and writes the result only when
    /// the change reports true; the write goes through a flushed temp file.
    /// </summary>
    private void Write(Func<List<RegistryValueBackup>, bool> change)
    {
        var full = Path.GetFullPath(_path);
        using var mutex = new Mutex(false, @"Global\RaldeTix.TweakBackup." +
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(full.ToUpperInvariant()))));
        bool owned;
        try { owned = mutex.WaitOne(TimeSpan.FromSeconds(30)); }
        catch (AbandonedMutexException) { owned = true; }
        if (!owned) throw new IOException("另一进程正在保存注册表原值备份，请稍后重试。");
        try
        {
            lock (Gate)
            {
                var entries = Load();
                if (!change(entries)) return;
                Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                var tmp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    using (var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        JsonSerializer.Serialize(stream, entries);
                        stream.Flush(true);
                    }
                    File.Move(tmp, full, overwrite: true);
                }
                finally { if (File.Exists(tmp)) File.Delete(tmp); }
            }
        }
        finally { mutex.ReleaseMutex(); }
    }
}
