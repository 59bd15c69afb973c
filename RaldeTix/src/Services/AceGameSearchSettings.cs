/*
 * Reads and edits the list of manual game search roots kept in the app settings. Read drops blank
 * entries, removes case-insensitive duplicates and returns at most 32 roots. Add and Remove change
 * the list inside the AppSettingsStore.UpdateRequired callback and call EnsureAllowed there first,
 * so cancellation or a false canCommit throws before the list is touched. A null root list makes
 * every method throw IOException.
 */
using System.IO;
using RaldeTix.Inspection;

namespace RaldeTix.Services;

/// <summary>游戏手动检索目录的设置读写。</summary>
internal static class AceGameSearchSettings
{
    internal static IReadOnlyList<string> Read(string? settingsPath = null) => (AppSettingsStore.ReadRequired(settingsPath).AceGameSearchRoots ?? throw new IOException("手动检索目录配置为空，请核对设置。"))
        .Where(static p => !string.IsNullOrWhiteSpace(p))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .Take(32)
        .ToArray();

    internal static OperationResult Add(string root, CancellationToken token = default, Func<bool>? canCommit = null, string? settingsPath = null)
    {
        // An invalid path returns a failure before the settings are opened.
        if (!AceManualGameInspection.TryNormalizePath(root, out var normalized, out var error))
        {
            return OperationResult.Fail(error);
        }
        // This flag is set inside the update callback and read after it. False means the root was
        // already stored.
        var added = false;
        AppSettingsStore.UpdateRequired(settingsPath ?? AppSettingsStore.DefaultPath, settings =>
        {
            EnsureAllowed(token, canCommit);
            var roots = settings.AceGameSearchRoots ?? throw new IOException("手动检索目录配置为空，未覆盖。");
            // Both sides are compared in normalized form, so a stored entry written differently
            // still counts as a match. Stored entries that fail to normalize never match.
            if (roots.Any(p => AceManualGameInspection.TryNormalizePath(p, out var item, out _) && item.Equals(normalized, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }
            // The cap counts the raw stored entries, including blanks and duplicates that Read
            // would drop.
            if (roots.Count >= 32)
            {
                throw new IOException($"最多保存 {32} 个检索目录，请先移除不再使用的目录。");
            }
            settings.AceGameSearchRoots = [.. roots, normalized];
            added = true;
        });
        // Both outcomes return success. A duplicate only changes the message.
        return OperationResult.Ok(added ? "已添加游戏检索目录，正在检测 ACE 组件。" : "该目录已在检索列表中，正在重新检测。", false, false, false, false);
    }

    internal static void Remove(string root, CancellationToken token = default, Func<bool>? canCommit = null, string? settingsPath = null) => AppSettingsStore.UpdateRequired(settingsPath ?? AppSettingsStore.DefaultPath, settings =>
    {
        EnsureAllowed(token, canCommit);
        var roots = settings.AceGameSearchRoots ?? throw new IOException("手动检索目录配置为空，未覆盖。");
        // Unlike Add, this compares raw strings without normalizing them. A root that is not in
        // the list leaves it unchanged without raising an error.
        settings.AceGameSearchRoots = roots.Where(p => !string.Equals(p, root, StringComparison.OrdinalIgnoreCase)).ToList();
    });

    private static void EnsureAllowed(CancellationToken token, Func<bool>? canCommit)
    {
        // Cancellation is checked before the caller's predicate.
        token.ThrowIfCancellationRequested();
        if (canCommit is not null && !canCommit())
        {
            throw new OperationCanceledException("已离开 ACE 栏目或游戏状态发生变化，未更改检索目录。");
        }
    }
}
