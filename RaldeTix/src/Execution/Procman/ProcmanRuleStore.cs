using System.Text.Encodings.Web;
using System.Text.Json;
using RaldeTix.Services;

namespace RaldeTix.Execution.Procman;

/// <summary>
/// “总是”规则文件：以可执行文件路径（不区分大小写）+ 能力为键。文件未变化时复用上次解析结果，
/// 规则循环每秒读取也不会重复解析。写入先落临时文件再替换。
/// </summary>
internal sealed class ProcmanRuleStore(string path)
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly object _gate = new();
    private List<ProcmanRuleEntry> _cached = [];
    /// <summary>
    /// Last write time and length of the file last parsed. Null forces a reparse on the next Load.
    /// </summary>
    private (DateTime Written, long Length)? _stamp;

    /// <summary>
    /// Counts real parses only, so it shows whether the stamp cache is being hit.
    /// </summary>
    internal int ParseCount { get; private set; }

    internal List<ProcmanRuleEntry> Load()
    {
        lock (_gate)
        {
            var info = new FileInfo(path);
            // A missing file means no rules, not an error, and it also clears the cache.
            if (!info.Exists) { _stamp = null; _cached = []; return []; }
            var stamp = (info.LastWriteTimeUtc, info.Length);
            // An edit that keeps both the write time and the length is not seen until one of them
            // changes.
            if (_stamp != stamp)
            {
                // A file holding JSON null throws, as does malformed JSON. Either way the old
                // cache and stamp stay as they were.
                _cached = JsonSerializer.Deserialize<List<ProcmanRuleEntry>>(File.ReadAllText(path), JsonOptions)
                    ?? throw new InvalidDataException("进程规则文件为空。");
                ParseCount++;
                _stamp = stamp;
            }
            // A copy is returned so callers cannot alter the cached list.
            return [.. _cached];
        }
    }

    internal List<ProcmanRuleEntry> EnabledRules() => Load().Where(r => r.Enabled).ToList();

    internal void Save(ProcmanRuleEntry rule)
    {
        // Monitor locks are reentrant, so the Load call inside this lock does not deadlock.
        lock (_gate)
        {
            // A rule with the same path (case-insensitive) and the same capability is replaced,
            // which keeps one entry per key.
            var rules = Load().Where(r => !Same(r, rule.ExecutablePath, rule.Capability)).ToList();
            rule.UpdatedUtc = DateTimeOffset.UtcNow;
            rules.Add(rule);
            Write(rules);
        }
    }

    internal bool Delete(string executablePath, string capability)
    {
        lock (_gate)
        {
            var rules = Load();
            var kept = rules.Where(r => !Same(r, executablePath, capability)).ToList();
            if (kept.Count == rules.Count) return false;
            Write(kept);
            return true;
        }
    }

    private static bool Same(ProcmanRuleEntry rule, string executablePath, string capability)
        => string.Equals(rule.ExecutablePath, executablePath, StringComparison.OrdinalIgnoreCase) && string.Equals(rule.Capability, capability, StringComparison.Ordinal);

    private void Write(List<ProcmanRuleEntry> rules)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The temp name is unique and sits beside the target, so concurrent writers never share a
        // temp file and the move stays on one volume.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, rules, JsonOptions);
                stream.Flush(true);
            }
            // The target is replaced only after the temp file is fully written and flushed to
            // disk.
            File.Move(temp, path, true);
            // The stamp is cleared so the next Load reparses even if the new file has the same
            // time and length.
            _stamp = null;
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
