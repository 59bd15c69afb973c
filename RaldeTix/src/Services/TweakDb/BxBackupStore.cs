using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
namespace RaldeTix.Services.TweakDb;

public static class BxBackupStore
{
    private static readonly object Gate = new();
    public static readonly string DefaultPath = System.IO.Path.Combine(AppDataPaths.Root, "optimize_backup.json");
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };
    private static IDisposable AcquireWriteLease()
    {
        // The mutex name comes from the upper-cased full path hash, so every process using the
        // same file shares one global lock regardless of path casing.
        var full = System.IO.Path.GetFullPath(DefaultPath).ToUpperInvariant();
        var hash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(full)));
        var mutex = new Mutex(false, @"Global\RaldeTix.BxBackup." + hash);
        try
        {
            bool entered;
            try { entered = mutex.WaitOne(TimeSpan.FromSeconds(30)); }
            catch (AbandonedMutexException) { entered = true; }
            if (!entered)
                throw new IOException("另一进程正在保存扩展库备份，请稍后重试。");
            return new WriteLease(mutex);
        }
        catch
        {
            // The mutex is disposed here only when no lease was returned. Otherwise the lease owns
            // release and dispose.
            mutex.Dispose();
            throw;
        }
    }

    private sealed class WriteLease(Mutex mutex) : IDisposable
    {
        public void Dispose()
        {
            try { mutex.ReleaseMutex(); }
            finally { mutex.Dispose(); }
        }
    }
    public static List<BxBackupEntry> ReadAll()
    {
        lock (Gate)
        {
            // Read failures are logged and yield an empty list. Use TryReadAll to tell a missing
            // file from an unreadable one.
            TryReadAllUnsafe(out var entries, out _);
            return entries;
        }
    }

    public static bool TryReadAll(out List<BxBackupEntry> entries, out string error)
    {
        lock (Gate) return TryReadAllUnsafe(out entries, out error);
    }

    private static bool TryReadAllUnsafe(out List<BxBackupEntry> entries, out string error)
    {
        entries = [];
        error = "";
        try
        {
            if (!File.Exists(DefaultPath)) return true;
            using var fs = new FileStream(DefaultPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            var file = JsonSerializer.Deserialize<BxBackupFile>(fs, JsonOptions);
            entries = file?.Entries ?? [];
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            Log.Warn($"优化备份读取失败：{DefaultPath}；{ex.Message}");
            return false;
        }
    }

    public static bool SaveOnce(BxBackupEntry entry)
    {
        // The cross-process lease is taken before the in-process lock, and every writer uses the
        // same order.
        using var lease = AcquireWriteLease();
        lock (Gate)
        {
            // The strict load throws on corrupt or null content, so a bad file is never replaced
            // by a list holding only new entries.
            var file = LoadUnsafeStrict();
            // Ids are unique case-insensitively. An existing backup is kept and the new one is
            // dropped, so the first-captured original state wins.
            if (file.Entries.Any(e => e.Id.Equals(entry.Id, StringComparison.OrdinalIgnoreCase)))
                return false;
            file.Entries.Add(entry);
            Persist(file);
            return true;
        }
    }

    public static void SaveMany(IEnumerable<BxBackupEntry> entries)
    {
        using var lease = AcquireWriteLease();
        lock (Gate)
        {
            var file = LoadUnsafeStrict();
            var changed = false;
            foreach (var entry in entries)
            {
                if (file.Entries.Any(e => e.Id.Equals(entry.Id, StringComparison.OrdinalIgnoreCase)))
                    continue;
                file.Entries.Add(entry);
                changed = true;
            }
            // Nothing is written when every id was already present.
            if (changed) Persist(file);
        }
    }

    public static void RemoveIds(IEnumerable<string> ids)
    {
        using var lease = AcquireWriteLease();
        lock (Gate)
        {
            var file = LoadUnsafeStrict();
            var done = ids.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The file is rewritten only if at least one entry was removed. Unknown ids are
            // ignored.
            if (file.Entries.RemoveAll(e => done.Contains(e.Id)) > 0) Persist(file);
        }
    }

    private static BxBackupFile LoadUnsafeStrict()
    {
        if (!File.Exists(DefaultPath)) return new();
        using var fs = new FileStream(DefaultPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        return JsonSerializer.Deserialize<BxBackupFile>(fs, JsonOptions)
            ?? throw new InvalidDataException("优化备份文件内容为空：" + DefaultPath);
    }

    private static void Persist(BxBackupFile file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DefaultPath)!);
        var tmp = DefaultPath + ".tmp";
        var json = JsonSerializer.Serialize(file, JsonOptions);
        File.WriteAllText(tmp, json);
        // The fixed .tmp name is safe only under the write lease. The overwrite replaces the old
        // file in a single step.
        File.Move(tmp, DefaultPath, overwrite: true);
    }
}
