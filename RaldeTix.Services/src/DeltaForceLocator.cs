using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace RaldeTix.Services;

/// <summary>
/// 三角洲行动安装目录与进程定位：手动登记目录、旧手动指定目录，以及卸载登记和 Steam 库中的自动识别目录。
/// 只返回含有游戏内容的本地绝对路径。
/// </summary>
public static class DeltaForceLocator
{
    /// <summary>
    /// Process.GetProcessesByName takes the name without ".exe", so the extension is added only for
    /// the file check below.
    /// </summary>
    public const string ProcessName = "DeltaForceClient-Win64-Shipping";
    private const string Executable = ProcessName + ".exe";

    /// <summary>当前操作范围内的安装目录：已进入安装目录范围时只返回所选目录，否则返回全部。</summary>
    public static IEnumerable<string> FindRoots() => GameInstallationScope.CurrentRoots ?? FindAllRoots();

    public static IReadOnlyList<string> FindAllRoots()
    {
        var settings = AppSettingsStore.Read();
        // Candidates are ordered manual roots, then the older override, then automatic ones.
        // ValidRoots keeps the first spelling of a duplicate, and a missing override is dropped by
        // Normalize.
        return ValidRoots((settings.GameInstallRoots ?? []).Append(settings.GameRootOverride ?? "").Concat(AutomaticRoots()));
    }

    /// <summary>只含自动识别（卸载登记与 Steam 库）的有效目录，供设置页按来源列出。</summary>
    internal static IReadOnlyList<string> FindAutomaticRoots() => ValidRoots(AutomaticRoots());

    private static IReadOnlyList<string> ValidRoots(IEnumerable<string> candidates)
    {
        var roots = new List<string>();
        // Only here because TryGetValidGameRoot takes a ref; the executable path it returns is not
        // used.
        string found = "";
        foreach (var candidate in candidates)
        {
            var path = Normalize(candidate);
            // Duplicates are compared case-insensitively after normalization, so "D:\Games\" and
            // "d:\games" count once.
            if (path is null || roots.Contains(path, StringComparer.OrdinalIgnoreCase)) continue;
            if (TryGetValidGameRoot(path, ref found)) roots.Add(path);
        }
        return roots;
    }

    /// <summary>目录（或其 DeltaForce 子目录）含有游戏主程序或 Paks 时成立；found 返回找到的主程序路径。</summary>
    public static bool TryGetValidGameRoot(string root, ref string found)
    {
        // Any path or IO exception counts as not a game root rather than failing the whole lookup.
        try
        {
            // The root is checked before its DeltaForce subfolder, and the first match wins.
            foreach (var payload in new[] { root, Path.Combine(root, "DeltaForce") })
            {
                var exe = Path.Combine(payload, "Binaries", "Win64", Executable);
                if (File.Exists(exe)) { found = exe; return true; }
                if (Directory.Exists(Path.Combine(payload, "Content", "Paks"))) return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>各安装目录的 PSOCache 着色器缓存目录（游戏内容目录下的 Saved\PSOCache）。</summary>
    public static IEnumerable<string> FindPsoCachePaths() =>
        FindRoots().Select(root => Path.Combine(GameInstallationScope.PayloadKey(root), "Saved", "PSOCache"))
            .Distinct(StringComparer.OrdinalIgnoreCase);

    public static bool IsGameRunning()
    {
        var processes = Process.GetProcessesByName(ProcessName);
        // Handles are released right away; the array length stays valid after Dispose.
        foreach (var process in processes) process.Dispose();
        return processes.Length > 0;
    }

    private static string? Normalize(string? value)
    {
        // Registry values may be quoted, so whitespace is trimmed first and then the quotes.
        var path = (value ?? "").Trim().Trim('"');
        try
        {
            // Relative and UNC paths are skipped, so only local absolute roots are returned.
            if (path.Length == 0 || !Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal)) return null;
            // GetFullPath resolves "." and ".." segments. The trailing separator is trimmed so
            // that equal folders compare equal.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch { return null; }
    }

    private static IEnumerable<string> AutomaticRoots()
    {
        var roots = new List<string>();
        // 32-bit and 64-bit installers register under different HKLM views, so both are read. HKCU
        // is read only in its 64-bit view.
        foreach (var (hive, view) in new[] { (RegistryHive.LocalMachine, RegistryView.Registry64),
                     (RegistryHive.LocalMachine, RegistryView.Registry32), (RegistryHive.CurrentUser, RegistryView.Registry64) })
        {
            // A failure in one hive skips only that hive.
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, view);
                using var uninstall = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                if (uninstall is null) continue;
                foreach (var name in uninstall.GetSubKeyNames())
                {
                    using var entry = uninstall.OpenSubKey(name);
                    var display = entry?.GetValue("DisplayName") as string ?? "";
                    // Matches either the Chinese or the English display name; only the English
                    // name is compared case-insensitively.
                    if (!display.Contains("三角洲行动") && !display.Contains("Delta Force", StringComparison.OrdinalIgnoreCase)) continue;
                    if (entry?.GetValue("InstallLocation") is string location && location.Length > 0) roots.Add(location);
                }
            }
            catch { }
        }
        try
        {
            using var steam = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            if (steam?.GetValue("SteamPath") is string steamPath)
            {
                var libraries = new List<string> { steamPath };
                var vdf = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
                if (File.Exists(vdf))
                    libraries.AddRange(Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\"")
                        .Select(m => m.Groups[1].Value.Replace(@"\\", @"\")));
                // These candidates are not checked here; ValidRoots removes those that do not
                // exist or hold no game content.
                roots.AddRange(libraries.Select(l => Path.Combine(l, "steamapps", "common", "Delta Force")));
            }
        }
        catch { }
        // Can contain duplicates and invalid paths; callers filter them through ValidRoots.
        return roots;
    }
}
