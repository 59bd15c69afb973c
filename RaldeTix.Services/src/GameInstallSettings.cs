/*
 * Lists and edits game install roots, merging hand-registered ones with roots found automatically.
 * The listing combines the GameInstallRoots list, the single GameRootOverride setting and the
 * supplied automatic paths. Entries are keyed by a normalized full path compared ignoring case, so
 * one folder appears once with all its source labels joined. An entry is removable only when it
 * has a manual source. The edit methods write through AppSettingsStore.UpdateRequired and change
 * only the manual settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace RaldeTix.Services;

internal static class GameInstallSettings
{
    internal sealed record Entry(string Path, string Source, bool CanRemove);

    internal static IReadOnlyList<Entry> List(
        IEnumerable<string> automatic, string? settingsPath = null)
    {
        var settings = AppSettingsStore.ReadRequired(settingsPath);
        var sources = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in settings.GameInstallRoots ?? [])
            Add(path, "手动登记", sources);
        Add(settings.GameRootOverride, "旧手动指定", sources);
        foreach (var path in automatic) Add(path, "自动识别", sources);
        // For example, a folder that is both registered and auto-detected gets the source "手动登记 /
        // 自动识别" and CanRemove true.
        return sources.Select(row => new Entry(row.Key,
            string.Join(" / ", row.Value), row.Value.Any(s => s != "自动识别"))).ToArray();
    }

    internal static void ClearManual(string? settingsPath = null)
    {
        AppSettingsStore.UpdateRequired(settingsPath ?? AppSettingsStore.DefaultPath, settings =>
        {
            settings.GameRootOverride = "";
            settings.GameInstallRoots = [];
        });
    }

    internal static void RemoveManual(string path, string? settingsPath = null)
    {
        AppSettingsStore.UpdateRequired(settingsPath ?? AppSettingsStore.DefaultPath, settings =>
        {
            // Matching uses the same normalization as List, so a listed path removes a stored
            // entry even if it differs in quotes, trailing separator or case.
            var normalized = Normalize(path);
            settings.GameInstallRoots = (settings.GameInstallRoots ?? [])
                .Where(p => !string.Equals(Normalize(p), normalized, StringComparison.OrdinalIgnoreCase)).ToList();
            if (string.Equals(Normalize(settings.GameRootOverride), normalized, StringComparison.OrdinalIgnoreCase))
                settings.GameRootOverride = "";
        });
    }

    private static string Normalize(string? path)
    {
        var value = (path ?? "").Trim().Trim('"');
        // GetFullPath resolves a relative path against the current directory. If it throws, the
        // trimmed text is used as it is.
        try { return value.Length == 0 ? "" : Path.TrimEndingDirectorySeparator(Path.GetFullPath(value)); }
        catch { return value; }
    }

    private static void Add(string? value, string source,
        Dictionary<string, List<string>> sources)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        var normalized = Normalize(value);
        // Source labels keep first-seen order without repeats.
        if (!sources.TryGetValue(normalized, out var list)) sources[normalized] = list = [];
        if (!list.Contains(source)) list.Add(source);
    }
}
