using System.IO;

namespace RaldeTix.Inspection;

/// <summary>在游戏安装目录中查找 ACE（AntiCheatExpert）组件目录；不跟随链接，只读。</summary>
internal static class AceGameDiscovery
{
    internal const string AceFolder = "AntiCheatExpert";

    /// <summary>本地完整路径、确为目录，且自身与各级上级都不是重解析点。</summary>
    internal static bool SafeDirectory(string path)
    {
        try
        {
            // UNC paths are rejected, so only local drives qualify.
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal)) return false;
            // The walk goes all the way up to the drive root, so a link anywhere in the chain
            // rejects the path.
            for (var current = new DirectoryInfo(Path.GetFullPath(path)); current is not null; current = current.Parent)
            {
                if (!current.Exists || (current.Attributes & FileAttributes.ReparsePoint) != 0) return false;
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return false; }
    }

    /// <summary>在安装目录下四层以内查找 ACE 组件目录。</summary>
    internal static List<string> FindAceDirectories(string root, Func<bool> blocked, Action touch, List<string> notes)
        => Find(root, 4, blocked, touch, notes, () => false);

    /// <summary>
    /// Depth-first walk where the root is depth 0. A child is pushed only while depth + 1 &lt;
    /// maxDepth, so maxDepth 4 reaches four levels below the root. A matching folder is not
    /// descended into.
    /// </summary>
    internal static List<string> Find(string root, int maxDepth, Func<bool> blocked, Action touch, List<string> notes, Func<bool> timeUp)
    {
        var found = new List<string>();
        var stack = new Stack<(string Path, int Depth)>();
        stack.Push((root, 0));
        while (stack.TryPop(out var item))
        {
            // Blocked aborts the whole search. Running out of time keeps what was already found
            // and adds a note.
            if (blocked()) throw new OperationCanceledException();
            if (timeUp()) { notes.Add("目录检索达到时间预算，部分目录未读全：" + root); break; }
            // Cancellation passes through. Any other error on one directory is noted, and the walk
            // continues with the rest.
            try
            {
                foreach (var child in Directory.EnumerateDirectories(item.Path))
                {
                    touch();
                    // Reparse points are skipped so links cannot lead out of the tree or into
                    // cycles.
                    if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) != 0) continue;
                    if (Path.GetFileName(child).Equals(AceFolder, StringComparison.OrdinalIgnoreCase)) found.Add(Path.GetFullPath(child));
                    else if (item.Depth + 1 < maxDepth) stack.Push((child, item.Depth + 1));
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { notes.Add($"游戏目录读取不完整：{item.Path}（{ex.Message}）"); }
        }
        // The same folder reached under different casing is kept once. The result is sorted so
        // output is stable.
        return found.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>手动目录并入候选；与已有候选同一目录时只标记为手动关联。</summary>
    internal static void MergeManual(List<AceGameCandidate> list, IReadOnlyList<AceGameCandidate> manual)
    {
        foreach (var candidate in manual)
        {
            // Roots compare case-insensitively. On a match the existing entry keeps its source and
            // is only flagged.
            var index = list.FindIndex(c => c.Root.Equals(candidate.Root, StringComparison.OrdinalIgnoreCase));
            if (index >= 0) list[index] = list[index] with { ManuallyAssociated = true };
            else list.Add(candidate);
        }
    }
}
