/*
 * Validates and locates the game executable. NormalizeTarget trims whitespace and quotes, accepts
 * only a fully qualified path whose file name matches ExecutableName ignoring case, and returns
 * the full path. FindTarget probes two layouts under each root in order, then falls back to saved
 * entries, else returns an empty string.
 */
using System.IO;

namespace RaldeTix.Services;

/// <summary>Delta 进程的固定规则；只在给定目录与已保存规则中查找，不扫描其它进程。</summary>
internal static class DeltaProcessRules
{
    internal const string ExecutableName = "DeltaForceClient-Win64-Shipping.exe";

    internal static string NormalizeTarget(string path)
    {
        path = path.Trim().Trim('"');
        // Relative paths and any other file name throw ArgumentException.
        if (!Path.IsPathFullyQualified(path)
            || !Path.GetFileName(path).Equals(ExecutableName, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("请选择三角洲主进程 DeltaForceClient-Win64-Shipping.exe 的完整路径。");
        return Path.GetFullPath(path);
    }

    internal static string FindTarget(IEnumerable<string> roots,
        IEnumerable<ProcmanRuleEntry> saved, Func<string, bool>? exists = null)
    {
        // When no check is given, real file existence is used.
        exists ??= File.Exists;
        foreach (var root in roots)
            foreach (var p in new[] {
                Path.Combine(root, "Binaries", "Win64", ExecutableName),
                Path.Combine(root, "DeltaForce", "Binaries", "Win64", ExecutableName) })
                if (exists(p)) return NormalizeTarget(p);
        // Saved entries are checked only for form, not existence. The first one that validates
        // wins.
        foreach (var entry in saved)
        {
            try { return NormalizeTarget(entry.ExecutablePath); }
            catch (ArgumentException) { }
        }
        // An empty string means nothing was found.
        return "";
    }
}
