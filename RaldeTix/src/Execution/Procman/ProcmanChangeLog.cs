/*
 * Persists a JSON list of process property changes, keyed by pid, start time, normalized path and
 * capability, so that original values can be restored later. Each write first takes a machine-wide
 * named mutex and then the in-process lock. It then reloads the file, edits that fresh list,
 * writes it atomically, and only after that replaces the cached list that reads use. An invalid
 * file, or a missing file with leftover ".corrupt-*" files beside it, makes every load throw, and
 * this blocks all writes.
 */
namespace RaldeTix.Execution.Procman;

using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

/// <summary>回收记录逻辑身份和可恢复值，不保存令牌或授权失败日志。</summary>
public sealed class ProcmanChangeLog
{
    public sealed record ChangeRecord(
        int Pid,
        long StartTimeUtcTicks,
        string ExecutablePath,
        string Capability,
        string OriginalValue,
        string AppliedValue,
        string Owner,
        DateTimeOffset AppliedUtc)
    { public string Key => ChangeKey(Pid, StartTimeUtcTicks, ExecutablePath, Capability); public ChangeRecord? Parent { get; init; } }
    /// <summary>
    /// The path is made absolute and upper-cased so that different spellings of one file collide;
    /// for example, pid 1234, ticks 5, "c:\app\a.exe" and "priority" give
    /// "1234|5|C:\APP\A.EXE|priority".
    /// </summary>
    public static string ChangeKey(int pid, long startTimeUtcTicks, string path, string capability) => $"{pid}|{startTimeUtcTicks}|{Path.GetFullPath(path).ToUpperInvariant()}|{capability}";
    private readonly object _gate = new();
    private readonly string _filePath; private readonly Mutex _mutex;
    private List<ChangeRecord> _records = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>
    /// Hashing the upper-cased full path gives every instance in any process that opens the same
    /// file the same Global mutex name; loading here means a bad log fails construction.
    /// </summary>
    public ProcmanChangeLog(string filePath)
    { _filePath = filePath; string scope = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(filePath).ToUpperInvariant()))); _mutex = new Mutex(false, @"Global\RaldeTix.ProcmanLog."+scope); _records = LoadAll(); }
    public IReadOnlyList<ChangeRecord> Records { get { lock(_gate) return _records.ToArray(); } }
    /// <summary>
    /// A second record for an existing key is rejected rather than overwritten, so an original
    /// value that has already been saved is never lost.
    /// </summary>
    public void Add(ChangeRecord record) { using(AcquireWriteLease()) lock(_gate) { var list = LoadAll(); if (list.Any(r => r.Key == record.Key)) throw new InvalidOperationException("该进程属性已有修改记录，必须先还原或明确接管。"); list.Add(record); WriteAll(list); _records = list; } }

    /// <summary>
    /// On a repeated key the new applied value wins, but the first OriginalValue and Parent are
    /// kept, so a restore still returns to the state before any change.
    /// </summary>
    public void AddOrPreserveOriginal(ChangeRecord record) { using (AcquireWriteLease()) lock (_gate) { var list = LoadAll(); var existing = list.FirstOrDefault(r => r.Key == record.Key); if (existing is not null) list.Remove(existing); list.Add(existing is not null ? record with { OriginalValue = existing.OriginalValue, Parent = existing.Parent } : record); WriteAll(list); _records = list; } }
    public bool Remove(ChangeRecord record) { using(AcquireWriteLease()) lock(_gate) { var l=LoadAll(); bool ok=l.RemoveAll(r=>r.Key==record.Key)>0; if(ok){WriteAll(l); _records=l;} return ok; } }

    public void Replace(ChangeRecord record)
    {
        using (AcquireWriteLease())
        lock (_gate)
        {
            var list = LoadAll();
            list.RemoveAll(r => r.Key.Equals(record.Key, StringComparison.OrdinalIgnoreCase));
            list.Add(record); WriteAll(list); _records = list;
        }
    }

    public List<ChangeRecord> ForProcess(int pid, long startTimeUtcTicks, string path) { lock(_gate) return _records.Where(r=>r.Pid==pid && r.StartTimeUtcTicks==startTimeUtcTicks && string.Equals(r.ExecutablePath,path,StringComparison.OrdinalIgnoreCase)).ToList(); }
    public ChangeRecord? Find(int pid, long startTimeUtcTicks, string path, string capability) => ForProcess(pid,startTimeUtcTicks,path).FirstOrDefault(r=>r.Capability==capability);
    private List<ChangeRecord> LoadAll()
    {
        try {
            if (!File.Exists(_filePath))
            {
                string dir = Path.GetDirectoryName(_filePath)!;
                if (Directory.Exists(dir) && Directory.EnumerateFiles(dir, Path.GetFileName(_filePath) + ".corrupt-*").Any())
                    throw new InvalidDataException("存在历史损坏日志，必须先人工核对，不能视为无恢复记录。");
                return new();
            }
            using var input = new FileStream(_filePath, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Delete);
            var loaded = JsonSerializer.Deserialize<List<ChangeRecord>>(input, JsonOptions)
                ?? throw new InvalidDataException("修改日志为空对象。");
            // Limits are at most 10000 entries, positive pid and ticks, a fully qualified path, a
            // non-blank capability, and keys that are unique ignoring case.
            if (loaded.Count > 10000
                || loaded.Any(r => r.Pid <= 0 || r.StartTimeUtcTicks <= 0
                    || !Path.IsPathFullyQualified(r.ExecutablePath) || string.IsNullOrWhiteSpace(r.Capability))
                || loaded.Select(r => r.Key.ToUpperInvariant()).Distinct().Count() != loaded.Count)
                throw new InvalidDataException("修改日志身份/重复键无效，原文件保留。");
            return loaded;
        } catch (Exception ex) {
            throw new InvalidDataException("进程修改日志无法读取；禁止新写入，原文件保留，请核对备份。", ex);
        }
    }
    private void WriteAll(List<ChangeRecord> records)
    {
        string? dir=Path.GetDirectoryName(_filePath); if(!string.IsNullOrEmpty(dir))Directory.CreateDirectory(dir); string temp=_filePath+".tmp";
        // The temporary file is flushed to disk before it is moved over the log, so a crash leaves
        // either the old file or the complete new one.
        using(var fs=File.Create(temp)){JsonSerializer.Serialize(fs,records,JsonOptions);fs.Flush(true);} File.Move(temp,_filePath,true);
    }
    private sealed class WriteLease(Mutex mutex) : IDisposable
    { private Mutex? _mutex = mutex; public void Dispose() { var current = Interlocked.Exchange(ref _mutex, null); current?.ReleaseMutex(); } }
    private IDisposable AcquireWriteLease()
    {
        // An abandoned mutex still grants ownership, so it counts as acquired; the wait gives up
        // after 30 seconds.
        try { bool got; try { got = _mutex.WaitOne(TimeSpan.FromSeconds(30)); } catch (AbandonedMutexException) { got = true; }
            if (!got) throw new IOException("另一进程正在保存进程修改记录，请稍后重试。"); return new WriteLease(_mutex); }
        catch (IOException) { throw; } catch { throw new IOException("获取进程修改记录锁失败。"); }
    }
}
