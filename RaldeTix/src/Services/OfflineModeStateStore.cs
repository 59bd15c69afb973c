using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;

namespace RaldeTix.Services;

/// <summary>旧版脱机模式记录（数据目录 OfflineMode\state.json）及其锁文件所在目录。</summary>
public sealed class OfflineModeStateStore(string directory)
{
    public static OfflineModeStateStore Default => new(Path.Combine(AppDataPaths.Root, "OfflineMode"));

    public string Directory { get; } = directory;
    private string StatePath => Path.Combine(Directory, "state.json");
    public bool Exists => File.Exists(StatePath);

    /// <summary>没有记录时读出 Inactive 空记录；记录损坏或不可读时返回 false。</summary>
    public bool TryRead([NotNullWhen(true)] out OfflineModeState? state, out string error)
    {
        state = null;
        error = "";
        try
        {
            if (!File.Exists(StatePath)) { state = new OfflineModeState(); return true; }
            // Reparse points and files over 1 MiB are rejected before anything is read.
            if ((File.GetAttributes(StatePath) & FileAttributes.ReparsePoint) != 0 || new FileInfo(StatePath).Length > 1024 * 1024)
                throw new IOException("脱机记录类型或大小异常。");
            state = JsonSerializer.Deserialize<OfflineModeState>(File.ReadAllBytes(StatePath)) ?? throw new IOException("脱机记录为空。");
            // A JSON null for CpuSetChanges bypasses the property initializer, so it is checked
            // here.
            if (state.CpuSetChanges is null) throw new IOException("脱机记录缺少 CPU Sets 原值。");
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            state = null;
            error = "旧版脱机记录不可读，原记录保留：" + ex.Message;
            return false;
        }
    }

    public void Save(OfflineModeState state)
    {
        System.IO.Directory.CreateDirectory(Directory);
        // The temp name is unique, and CreateNew fails rather than reuse an existing file. The
        // content is flushed to disk before it replaces state.json.
        var temp = StatePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        { JsonSerializer.Serialize(stream, state); stream.Flush(true); }
        // Overwrite is true, so this replaces any existing state.json.
        File.Move(temp, StatePath, true);
    }

    public void Delete() => File.Delete(StatePath);

    /// <summary>以独占方式打开锁文件；已被其他进程或实例持有时返回 null。</summary>
    internal FileStream? TryLock(string name)
    {
        System.IO.Directory.CreateDirectory(Directory);
        // FileShare.None makes a second open fail with IOException while a handle is held;
        // disposing the stream releases the lock. The file itself is never deleted.
        try { return new FileStream(Path.Combine(Directory, name), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { return null; }
    }
}
