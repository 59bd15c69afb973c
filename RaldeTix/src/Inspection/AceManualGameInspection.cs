using System.IO;

namespace RaldeTix.Inspection;

/// <summary>用户添加的游戏检索目录：路径规范化、校验，以及在其子目录中查找 ACE 组件。</summary>
internal static class AceManualGameInspection
{
    internal const string ManualSource = "手动检索目录";

    internal static bool TryNormalizePath(string path, out string normalized, out string error)
    {
        normalized = "";
        error = "";
        // Surrounding spaces and quotes, as in a pasted path, are removed. Null becomes empty.
        var value = (path ?? "").Trim().Trim('"');
        try
        {
            // Empty, NUL-containing, relative and UNC paths are rejected before GetFullPath
            // resolves anything.
            if (value.Length == 0 || value.IndexOf('\0') >= 0 || !Path.IsPathFullyQualified(value) || value.StartsWith(@"\\", StringComparison.Ordinal))
            {
                error = "请选择本地磁盘上的完整目录路径。";
                return false;
            }
            // The trailing separator is trimmed so C:\Games\ and C:\Games compare equal. A drive
            // root keeps its separator.
            normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(value));
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            error = "目录路径无效：" + ex.Message;
            return false;
        }
    }

    internal static bool ValidateRoot(string root, out string fullPath, out string reason)
    {
        reason = "";
        if (!TryNormalizePath(root, out fullPath, out reason)) return false;
        if (!AceGameDiscovery.SafeDirectory(fullPath))
        {
            reason = "目录不存在、不可读或经过链接。";
            return false;
        }
        return true;
    }

    internal static IReadOnlyList<AceGameCandidate> ReadRoots(IEnumerable<string> roots, List<string> notes, Func<bool> blocked)
    {
        var list = new List<AceGameCandidate>();
        // Only the first 32 roots are read; any beyond that are dropped without a note.
        foreach (var root in roots.Take(32))
        {
            if (blocked()) throw new OperationCanceledException();
            if (!ValidateRoot(root, out var fullPath, out var reason))
            {
                notes.Add($"手动检索目录待核对（{root}）：{reason}");
                continue;
            }
            // A root that normalizes to one already listed (case-insensitive) is skipped silently.
            if (list.Any(c => c.Root.Equals(fullPath, StringComparison.OrdinalIgnoreCase))) continue;
            list.Add(new AceGameCandidate(Path.GetFileName(fullPath), fullPath, ManualSource, SearchChildren: true, ManuallyAssociated: true));
        }
        return list;
    }

    /// <summary>手动目录可能是多个游戏的上级目录，因此检索六层以内，并受累计时间预算限制。</summary>
    internal static List<string> FindAceDirectories(string root, Func<bool> blocked, Action touch, List<string> notes, Func<bool> timeUp)
        => AceGameDiscovery.Find(root, 6, blocked, touch, notes, timeUp);
}
