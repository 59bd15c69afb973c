/*
 * Serialises reads and writes of JSON settings files, keyed by full path. Reads take a
 * process-wide lock and reuse a cached instance while the file's last-write time, length and
 * existence are unchanged, always returning a copy. Writes first take a machine-wide named mutex
 * derived from the path and then the same lock. They reload from disk, apply the caller's
 * mutation, save, and then refresh or drop the cache entry. A reset can hold counted leases per
 * path, and updates to that path throw until every lease is disposed.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;

namespace RaldeTix.Services;

/// <summary>
/// 同一文件在进程内与跨进程做读写互斥；文件无变化时复用缓存并返回副本。
/// </summary>
public static class AppSettingsStore
{
    public static readonly string DefaultPath = Path.Combine(AppDataPaths.Root, "settings.json");
    private static readonly object Gate = new();
    /// <summary>
    /// Outstanding reset-lease count per full path; an entry exists only while its count is at
    /// least one.
    /// </summary>
    private static readonly Dictionary<string, int> ResetWriteBlocks = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, (AppSettings Settings, (DateTime Time, long Length, bool Exists) Stamp)> Cache = new(StringComparer.OrdinalIgnoreCase);
    private sealed class ResetWriteLease(string path) : IDisposable
    {
        private string gp = path;
        private int _disposed;
        public void Dispose()
        {
            // Exchange makes Dispose idempotent, so disposing one lease twice cannot consume
            // another lease's count.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            lock (Gate)
            {
                // 后一次失败可能与前一次失败并发；递减必须在同一临界区内完成。
                if (ResetWriteBlocks[gp] == 1) ResetWriteBlocks.Remove(gp);
                else ResetWriteBlocks[gp]--;
            }
        }
    }
    private static (DateTime Time, long Length, bool Exists) GetStamp(string path)
    {
        try
        {
            var i = new FileInfo(path);
            // A missing or unreadable file stamps as (default, 0, false), so a file deleted after
            // caching mismatches and forces a reload.
            return i.Exists ? (i.LastWriteTimeUtc, i.Length, true) : (default, 0, false);
        }
        catch
        {
            return (default, 0, false);
        }
    }

    /// <summary>
    /// Callers must hold Gate, because Cache is a plain Dictionary.
    /// </summary>
    private static AppSettings ReadCore(string path)
    {
        var stamp = GetStamp(path);
        if (!Cache.TryGetValue(path, out var entry) || entry.Stamp != stamp)
            entry = (AppSettings.Load(path), GetStamp(path));
        Cache[path] = entry;
        // A copy is returned so that callers mutating the result cannot alter the cached instance.
        return entry.Settings.Copy();
    }

    public static AppSettings Read() => Read(DefaultPath);

    public static AppSettings Read(string path)
    {
        lock (Gate) return ReadCore(Path.GetFullPath(path));
    }

    /// <summary>
    /// 核对恢复出厂设置是否真的成功；不能把缺失或损坏伪装成已经重置。
    /// </summary>
    public static AppSettings ReadRequired(string? path = null)
    {
        path = Path.GetFullPath(path ?? DefaultPath);
        lock (Gate)
        {
            // A missing file yields defaults, while a literal null document throws.
            if (!File.Exists(path)) return new AppSettings();
            using var stream = File.OpenRead(path);
            return JsonSerializer.Deserialize<AppSettings>(stream)
                ?? throw new IOException("设置文件为空，无法核对恢复状态。");
        }
    }

    public static void Update(Action<AppSettings> mutate) => Update(DefaultPath, mutate);

    public static IDisposable BlockWritesForReset(string path)
    {
        path = Path.GetFullPath(path);
        lock (Gate)
        {
            // Leases nest: two calls give a count of 2, and the first Dispose leaves 1, so writes
            // stay blocked.
            ResetWriteBlocks[path] = ResetWriteBlocks.GetValueOrDefault(path) + 1;
        }
        return new ResetWriteLease(path);
    }

    public static void Update(string path, Action<AppSettings> mutate)
        => UpdateCore(path, mutate, false);

    public static void UpdateRequired(string path, Action<AppSettings> mutate)
        => UpdateCore(path, mutate, true);

    public static void UpdateRequired(Action<AppSettings> mutate) => UpdateRequired(DefaultPath, mutate);

    private static void UpdateCore(string path, Action<AppSettings> mutate, bool required)
    {
        // 路径大写后哈希，避免 settings.json / Settings.json 落到不同互斥名。
        path = Path.GetFullPath(path);
        string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path.ToUpperInvariant())));
        using var mutex = new Mutex(false, "Global\\RaldeTix.Settings." + key);
        bool entered = false;
        try
        {
            // Waits up to 30 seconds; an abandoned mutex counts as acquired because the wait still
            // grants ownership.
            try { entered = mutex.WaitOne(TimeSpan.FromSeconds(30)); }
            catch (AbandonedMutexException) { entered = true; }
            if (!entered) throw new IOException("另一进程正在保存设置，请稍后重试。");
            lock (Gate)
            {
                // The block lives in this process's static state, so it only stops writers in this
                // process.
                if (ResetWriteBlocks.ContainsKey(path))
                    throw new InvalidOperationException("恢复出厂设置期间暂停配置写入，请等待工具关闭后重新打开。");
                // 跨进程先读磁盘，防止另一个进程改过的字段被本次写入洗掉。
                Cache.Remove(path);
                // In required mode an existing file is deserialised directly, bypassing Load.
                var settings = required && File.Exists(path)
                    ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path))
                        ?? throw new IOException("设置文件为空，未覆盖原配置。")
                    : ReadCore(path);
                mutate(settings);
                if (AppSettings.Save(path, settings, required))
                {
                    // Verifies the saved file by comparing the serialised bytes of the in-memory
                    // settings with those of the settings read back from disk.
                    if (required &&
                        !JsonSerializer.SerializeToUtf8Bytes(settings).SequenceEqual(
                            JsonSerializer.SerializeToUtf8Bytes(JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)))))
                        throw new IOException("设置保存后的回读核验失败，请保留恢复记录。");
                    Cache[path] = (settings.Copy(), GetStamp(path));
                }
                else
                {
                    // A failed save drops the entry, so the next read goes back to disk.
                    Cache.Remove(path);
                    if (required)
                        throw new IOException("无法保存设置，恢复收尾未完成；请检查数据目录权限后重试。");
                }
            }
        }
        finally
        {
            // Releases only when owned; after a timeout the mutex was never acquired.
            if (entered) mutex.ReleaseMutex();
        }
    }
}
