/*
 * Builds the presentation-side helpers: status text for shader-cache scopes, in-place syncing of
 * observable lists, the hidden-at-logon startup flow, and lock-guarded caches of inspection tasks.
 * The caches hold the tasks themselves, so concurrent callers share one running inspection and
 * later callers reuse its result, including a failure, until an entry is cleared.
 * StartupPresentation is stateful: Present may create the pending visibility signal that Reveal
 * completes and WaitForVisibleAsync awaits.
 */
using System.Collections.ObjectModel;
using RaldeTix.Inspection;
using RaldeTix.Services.TweakDb;

namespace RaldeTix.Services;

internal static class ShaderCacheStatusPresentation
{
    /// <summary>
    /// True only for a non-null report holding exactly one row for each of the two fixed scope
    /// names, each in a recognised state. A null report makes the count comparison null == 1, which
    /// is false.
    /// </summary>
    internal static bool Complete(NvShaderCacheReport report) =>
        new[] { "全局设置", "三角洲程序设置" }.All(scope =>
            report?.Scopes.Count(row => row.Scope == scope) == 1 &&
            report.Scopes.Single(row => row.Scope == scope).State is "default" or "inherited" or "custom");

    internal static string Scope(NvShaderCacheReport? report, string scope)
    {
        var rows = report?.Scopes.Where(s => s.Scope == scope).ToArray() ?? [];
        // Both a missing row and a duplicated row fall back to the unconfirmed message, so
        // ambiguous data is never shown as a state.
        if (rows.Length != 1) return "状态未确认，重新检测后再核对。";
        var row = rows[0];
        var status = row.State switch
        {
            "default" => "驱动默认",
            "inherited" => "继承全局设置",
            "custom" => "非默认设置",
            _ => "状态未确认",
        };
        // A blank detail leaves the status alone; otherwise it is appended after " · ".
        return string.IsNullOrWhiteSpace(row.Detail) ? status : $"{status} · {row.Detail}";
    }
}

internal static class StableList
{
    /// <summary>
    /// Reorders rows to match snapshots while keeping existing row instances, so bindings to them
    /// survive. Duplicate keys in either list make ToDictionary throw. Example: rows [A,B,C],
    /// snapshots [C,A]: B is removed, leaving [A,C]; C moves to index 0, giving [C,A]; A is already
    /// in place.
    /// </summary>
    internal static void Apply<T, TKey>(
        ObservableCollection<T> rows, IReadOnlyList<T> snapshots,
        Func<T, TKey> key, Action<T, T> update)
        where TKey : notnull
    {
        var next = snapshots.ToDictionary(key);
        // Runs backwards so RemoveAt does not shift rows still to be checked.
        for (var index = rows.Count - 1; index >= 0; index--)
        {
            if (!next.ContainsKey(key(rows[index]))) rows.RemoveAt(index);
        }
        var current = rows.ToDictionary(key);
        // Rows before index already match the snapshot order and rows hold only snapshot keys, so
        // index never exceeds rows.Count and Insert stays valid.
        for (var index = 0; index < snapshots.Count; index++)
        {
            var snapshot = snapshots[index];
            if (!current.TryGetValue(key(snapshot), out var existing))
            {
                rows.Insert(index, snapshot);
                continue;
            }
            // Existing rows take the snapshot's data through update; the snapshot object is only
            // added when its key is new.
            update(existing, snapshot);
            // Move only that row. The list, columns, and every other row remain.
            if (!ReferenceEquals(rows[index], existing))
                rows.Move(rows.IndexOf(existing), index);
        }
    }
}

internal sealed class StartupPresentation
{
    internal const string LogonArgument = "--autostart";

    // Set only when the first presentation may hide the window; completed
    // once the window is revealed.
    private TaskCompletionSource? _visible;

    internal bool IsHidden => _visible?.Task is { IsCompleted: false };

    // A logon launch passes exactly the executable plus "--autostart".
    // A manual start passes no arguments, so it always presents the window.
    internal static bool IsLogonLaunch(IReadOnlyList<string> commandLine) =>
        commandLine.Count == 2 && commandLine[1] == LogonArgument;

    internal static bool ShouldStartHidden(
        IReadOnlyList<string> commandLine, bool silentEnabled, bool blocked) =>
        IsLogonLaunch(commandLine) && silentEnabled && !blocked;

    // Ensures the tray when silent, activates the window, then hides it
    // again only while it is still meant to be hidden.
    internal void Present(
        bool silent,
        Func<bool> ensureTray,
        Action activate,
        Action hide)
    {
        var trayReady = false;
        // ensureTray runs only when silent, through short-circuiting.
        try { trayReady = silent && ensureTray(); }
        catch (Exception error)
        {
            // Without a tray the window is shown normally.
            Log.Warn($"静默启动：托盘不可用，改为显示窗口：{error.Message}");
        }
        if (trayReady)
            _visible = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        activate();
        // Reveal may have completed the signal during activate, in which case the window stays
        // shown.
        if (trayReady && IsHidden) hide();
    }

    // Completes once the window has been revealed, or at once when it was
    // never hidden.
    internal Task WaitForVisibleAsync() => _visible?.Task ?? Task.CompletedTask;

    /// <summary>
    /// TrySetResult makes repeated reveals, or a reveal with no pending signal, harmless.
    /// </summary>
    internal void Reveal() => _visible?.TrySetResult();
}

internal static class SystemInspectionCache
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, Task<BxGearInfo>> Gears =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Task<List<string>>> Services =
        new(StringComparer.OrdinalIgnoreCase);
    private static Task<PagefileInfo>? _pagefile;
    private static Task<BxBackupStatus>? _backups;
    private static Task<List<AdvancedTweakGroup>>? _groups;
    private static Task<IReadOnlyList<DriveTypeReport>>? _drives;
    /// <summary>
    /// The drive task is not reset by Invalidate, so it is read once per process.
    /// </summary>
    internal static Task<IReadOnlyList<DriveTypeReport>> Drives()
    { lock (Gate) return _drives ??= InspectionScheduler.Run(DriveInspector.GetFixedDriveReports); }
    /// <summary>
    /// The key joins section and name with "|", compared case-insensitively, and ForgetGear must
    /// build the same key.
    /// </summary>
    internal static Task<BxGearInfo> Gear(BxItem item)
    { lock (Gate) { var key = $"{item.SectionId}|{item.Name}"; if (!Gears.TryGetValue(key, out var t)) Gears[key] = t = new BxInspection().GetGearInfoAsync(item); return t; } }
    internal static Task<List<string>> ResolvedServices(BxServiceGroup group)
    { lock (Gate) { if (!Services.TryGetValue(group.Id, out var t)) Services[group.Id] = t = new BxInspection().ResolveServiceGroupAsync(group); return t; } }
    internal static void ForgetGear(string section, string name)
    { lock (Gate) Gears.Remove($"{section}|{name}"); }
    internal static Task<PagefileInfo> Pagefile()
    { lock (Gate) return _pagefile ??= new PagefileInspection().GetInfoAsync(); }
    internal static Task<BxBackupStatus> Backups()
    { lock (Gate) return _backups ??= OptimizationBackupInspection.ReadAsync(); }
    internal static Task<List<AdvancedTweakGroup>> Groups()
    { lock (Gate) return _groups ??= new AdvancedTweakInspection().GetGroupsAsync(); }
    internal static async Task PreloadAsync()
    {
        var errors = new List<string>();
        // The three loads run one after another. A failure is recorded and does not stop the rest.
        foreach (Func<Task> task in new Func<Task>[] {
            async () => await Pagefile(),
            async () => { var status = await Backups(); if (!status.Readable) throw new IOException(status.Error); },
            async () => await Groups()
        })
        {
            try { await task(); } catch (Exception error) { errors.Add(error.Message); }
        }
        // All messages are joined into one exception, so callers see every failure at once.
        if (errors.Count > 0) throw new IOException(string.Join("；", errors));
    }
    internal static void Invalidate()
    { lock (Gate) { _pagefile = null; _backups = null; _groups = null; Gears.Clear(); Services.Clear(); } }
}

internal static class TimerHealthCache
{
    private static readonly object Gate = new();
    private static Task<TimerRecoveryStatus>? _read;
    public static Task<TimerRecoveryStatus> ReadAsync(bool force = false)
    {
        lock (Gate)
        {
            // An unfinished read is shared even when force is set, so at most one read runs at a
            // time.
            if (_read is { IsCompleted: false }) return _read;
            // A completed result, failed or not, is reused until force is passed.
            if (_read is null || force) _read = TimerConfigurationInspection.ReadAsync();
            return _read;
        }
    }
}
