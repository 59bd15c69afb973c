/*
 * Reads tweak statuses, service-group states and catalog item states in one background pass and
 * caches them in three dictionaries guarded by one lock. Callers query the caches instead of
 * repeating the reads. RunAsync tags each pass with the current generation, and Invalidate bumps
 * that generation so a running pass stops writing and returns at its next check. Per-cache epoch
 * counters, bumped by every Set or Forget call, let a pass drop a value it read before such a
 * change. The Read methods wait for the pass and then read only what is still missing.
 */
using RaldeTix.Inspection;
using RaldeTix.Services.TweakDb;

namespace RaldeTix.Services;

/// <summary>
/// Reads optimization states in the background and caches them; pages read these results
/// instead of repeating the same registry and service reads.
/// </summary>
public static class OptimizationScan
{
    /// <summary>
    /// Every access to the dictionaries, counters and task fields takes this lock.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly Dictionary<string, BxState> Items = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, BxState> Groups = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<SystemTweak, TweakStatus> Tweaks = [];
    private static bool _started;
    /// <summary>
    /// Invalidate bumps _generation, and _scanGeneration records which generation the running pass
    /// belongs to, so RunAsync can tell a current pass from a superseded one.
    /// </summary>
    private static int _generation;
    private static int _scanGeneration;
    /// <summary>
    /// A pass copies an epoch before awaiting a read and writes its result only if the epoch is
    /// unchanged afterwards, so a value set or forgotten meanwhile is not overwritten with an older
    /// reading.
    /// </summary>
    private static int _itemsEpoch;
    private static int _groupsEpoch;
    private static int _tweaksEpoch;
    private static Task _scan = Task.CompletedTask;
    /// <summary>
    /// It starts out completed so ReadTweaksAsync does not block before any pass has run; RunAsync
    /// replaces it with a pending source that completes once the tweak read is done.
    /// </summary>
    private static TaskCompletionSource _deepReady = Ready();
    /// <summary>
    /// Continuations of awaiters run asynchronously rather than inline on the thread that sets the
    /// result.
    /// </summary>
    private static TaskCompletionSource Ready() { var value = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously); value.SetResult(); return value; }

    public static event Action? Changed;
    public static bool IsScanning { get; private set; }
    public static DateTime? CompletedTime { get; private set; }
    public static bool HasData { get { lock (Gate) return Items.Count > 0 || Groups.Count > 0 || Tweaks.Count > 0; } }
    public static string ProgressText { get; private set; } = "等待预读优化项目";
    public static string Error { get; private set; } = "";

    public static Task RunIfNotScannedAsync()
    {
        // Once a pass has started, this returns that pass's task even after it has completed; only
        // Invalidate, by clearing _started, lets this start another pass.
        lock (Gate) return _started ? _scan : RunAsync();
    }

    public static Task RunAsync()
    {
        lock (Gate)
        {
            // A running pass of the same generation is joined. If the running pass was superseded
            // by Invalidate, a new pass starts alongside it.
            if (IsScanning && _scanGeneration == _generation) return _scan;
            IsScanning = _started = true;
            _scanGeneration = _generation;
            Error = "";
            var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _deepReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
            _scan = completion.Task;
            // The pass is not awaited here; it catches its own exceptions and completes the task
            // in its finally block.
            _ = ReadAllAsync(_generation, completion);
            return _scan;
        }
    }

    private static async Task ReadAllAsync(int generation, TaskCompletionSource completion)
    {
        // Checked before each group and section, so a superseded pass returns early, and the
        // finally block still runs.
        bool Current() { lock (Gate) return generation == _generation; }

        var errors = new List<string>();
        // Captures this pass's source, so a newer RunAsync replacing _deepReady does not make this
        // pass complete the newer one.
        var deepReady = _deepReady;
        try
        {
            ProgressText = "正在预读深度优化项目…";
            FireChanged();
            int tweaksEpoch; lock (Gate) tweaksEpoch = _tweaksEpoch;
            try
            {
                var tweaks = await new SystemTweakInspection().GetStatusesAsync();
                lock (Gate)
                {
                    if (generation == _generation && tweaksEpoch == _tweaksEpoch)
                        foreach (var status in tweaks) Tweaks[status.Tweak] = status;
                }
            }
            catch (Exception ex) { errors.Add("深度优化：" + ex.Message); }
            // Tweak readers are released as soon as the tweak read ends, even if it failed,
            // without waiting for groups and items.
            deepReady.TrySetResult();
            FireChanged();
            var reader = new BxInspection();
            foreach (var group in BxCatalog.ServiceGroups)
            {
                if (!Current()) return;
                ProgressText = "正在预读服务组：" + group.Name;
                FireChanged();
                int groupsEpoch; lock (Gate) groupsEpoch = _groupsEpoch;
                BxState state;
                try { state = await reader.GetServiceGroupStateAsync(group); }
                catch (Exception ex) { state = BxState.Uncertain; errors.Add(group.Name + "：" + ex.Message); }
                // A group whose read threw is stored as Uncertain, and its error is collected.
                lock (Gate) if (generation == _generation && groupsEpoch == _groupsEpoch) Groups[group.Id] = state;
                try { await SystemInspectionCache.ResolvedServices(group); }
                catch (Exception ex) { errors.Add(group.Name + "服务明细：" + ex.Message); }
                FireChanged();
            }
            bool? hdd = null;
            try
            {
                var disk = (await SystemInspectionCache.Drives()).FirstOrDefault(d => d.IsSystemDrive);
                // hdd is true for a mechanical system drive and false for a solid-state one. It is
                // null when no system drive is found or neither flag is set.
                hdd = disk is { IsMechanical: true } or { IsSolidState: true } ? disk.IsMechanical : null;
            }
            catch (Exception ex) { errors.Add("系统盘信息：" + ex.Message); }
            foreach (var section in BxCatalog.Sections.Where(s => s.JsonFile != null))
            {
                if (!Current()) return;
                ProgressText = "正在预读优化项目：" + section.Title;
                FireChanged();
                // A section with no database entries is recorded as an error and skipped.
                if (!BxCatalog.Database.TryGetValue(section.Id, out var entries)) { errors.Add(section.Title + "：优化数据库未读取，待核对"); continue; }
                int epoch; lock (Gate) epoch = _itemsEpoch;
                Dictionary<BxItem, BxState> states;
                try { states = await reader.GetItemStatesAsync(entries); }
                catch (Exception ex) { states = entries.ToDictionary(item => item, _ => BxState.Uncertain); errors.Add(section.Title + "：" + ex.Message); }
                lock (Gate)
                    if (generation == _generation && epoch == _itemsEpoch)
                        foreach (var item in entries) Items[Key(section.Id, item.Name)] = BxCatalog.GetUnavailableReason(item, Environment.OSVersion.Version.Build, hdd) != null ? BxState.Unknown : states.GetValueOrDefault(item, BxState.Uncertain);
                FireChanged();
                // Gear values are warmed one row at a time, so one failure does not stop the rest.
                foreach (var item in entries)
                {
                    try { await SystemInspectionCache.Gear(item); }
                    catch (Exception ex) { errors.Add(item.Name + "档位：" + ex.Message); }
                }
            }
            try { await SystemInspectionCache.PreloadAsync(); }
            catch (Exception ex) { errors.Add("辅助状态：" + ex.Message); }
            lock (Gate) if (generation == _generation) CompletedTime = DateTime.Now;
        }
        catch (Exception ex) { errors.Add(ex.Message); }
        finally
        {
            lock (Gate)
            {
                if (_scan == completion.Task) IsScanning = false;
                // A superseded pass clears IsScanning only when no newer pass has started, and
                // completes its task, but leaves Error and ProgressText to the newer state.
                if (generation == _generation)
                {
                    Error = string.Join("；", errors);
                    // Unknown rows are not counted. For example, two Uncertain rows plus one tweak
                    // of unknown state with no errors produce the completion message with 3.
                    var unknown = Items.Values.Count(s => s == BxState.Uncertain) + Groups.Values.Count(s => s == BxState.Uncertain) + Tweaks.Values.Count(s => !s.StateKnown);
                    ProgressText = errors.Count == 0 ? (unknown == 0 ? "优化项目预读完成" : $"优化项目预读完成，{unknown} 项状态待核对") : "预读部分完成，读取失败的项目需核对";
                }
            }
            // These are in finally so waiters are released even after an early return or a
            // failure.
            deepReady.TrySetResult();
            completion.TrySetResult();
            FireChanged();
        }
    }

    // Waits for a running background pass, then reads only the rows it did not cache.
    public static async Task<Dictionary<BxItem, BxState>> ReadItemsAsync(IReadOnlyList<BxItem> items)
    {
        // Only the current pass is awaited; rows still missing afterwards are read in one batch.
        Task task; lock (Gate) task = _scan; if (!task.IsCompleted) await task;
        var result = new Dictionary<BxItem, BxState>(); var missing = new List<BxItem>();
        lock (Gate)
            foreach (var item in items)
                if (Items.TryGetValue(Key(item.SectionId, item.Name), out var state)) result[item] = state;
                else missing.Add(item);
        if (missing.Count > 0)
        {
            var read = await new BxInspection().GetItemStatesAsync(missing);
            // Each SetItemState bumps the items epoch, so a concurrent pass drops its pending
            // section write.
            foreach (var item in missing) { result[item] = read.GetValueOrDefault(item, BxState.Uncertain); SetItemState(item.SectionId, item.Name, result[item]); }
        }
        return result;
    }

    public static async Task<BxState> ReadGroupAsync(BxServiceGroup group)
    {
        Task task; lock (Gate) task = _scan; if (!task.IsCompleted) await task;
        // On a miss, the group is read and stored, which bumps the groups epoch.
        if (TryGetGroupState(group.Id, out var cached)) return cached;
        var state = await new BxInspection().GetServiceGroupStateAsync(group);
        SetGroupState(group.Id, state);
        return state;
    }

    public static void Invalidate()
    {
        // Clearing _started lets RunIfNotScannedAsync start a fresh pass, and the generation bump
        // makes any running pass discard its results.
        lock (Gate) { _generation++; _started = false; Items.Clear(); Groups.Clear(); Tweaks.Clear(); CompletedTime = null; }
        SystemInspectionCache.Invalidate();
        FireChanged();
    }

    internal static async Task<List<TweakStatus>> ReadTweaksAsync()
    {
        Task task; lock (Gate) task = _deepReady.Task; if (!task.IsCompleted) await task;
        // The cache is used only when it holds a status for every SystemTweak value; otherwise all
        // statuses are read again and merged in.
        lock (Gate) if (Tweaks.Count == Enum.GetValues<SystemTweak>().Length) return [.. Tweaks.Values];
        var statuses = await new SystemTweakInspection().GetStatusesAsync();
        lock (Gate) foreach (var status in statuses) Tweaks[status.Tweak] = status;
        return statuses;
    }

    internal static void ForgetItem(string section, string name)
    {
        // Besides the row itself, every row in any section that shares a registry address is
        // removed, after hive names are shortened and case is ignored.
        lock (Gate) { _itemsEpoch++; Items.Remove(Key(section, name)); }
        SystemInspectionCache.ForgetGear(section, name);
        // Rows in any section that write the same registry values are stale as well.
        var item = BxCatalog.Database.GetValueOrDefault(section)?.FirstOrDefault(i => i.Name == name);
        if (item != null)
        {
            var paths = item.Tweaks.Select(TweakAddress).ToHashSet(StringComparer.OrdinalIgnoreCase);
            lock (Gate) foreach (var other in BxCatalog.Database)
                    foreach (var row in other.Value.Where(i => i.Tweaks.Any(t => paths.Contains(TweakAddress(t)))))
                        Items.Remove(Key(other.Key, row.Name));
        }
        // The whole tweak cache is cleared too, and the epoch bump makes a pass drop a tweak read
        // still in progress.
        lock (Gate) { _tweaksEpoch++; Tweaks.Clear(); }
        FireChanged();
    }

    internal static void ForgetGroups() { lock (Gate) { _groupsEpoch++; Groups.Clear(); } FireChanged(); }

    // Hive (abbreviated), key path, then |valueName.
    private static string TweakAddress(BxTweak tweak)
    {
        // For example, path "HKEY_CURRENT_USER\Software\A" with key "B" gives "HKCU\Software\A|B".
        // A path without a backslash gives the hive, then "|B". Other hive names stay as written.
        var split = tweak.Path.Split('\\', 2);
        var hive = split[0].ToUpperInvariant() switch { "HKEY_LOCAL_MACHINE" => "HKLM", "HKEY_CURRENT_USER" => "HKCU", _ => split[0] };
        return hive + (split.Length > 1 ? "\\" + split[1] : "") + "|" + tweak.Key;
    }
    internal static void ForgetTweaks() { lock (Gate) { _tweaksEpoch++; Tweaks.Clear(); } FireChanged(); }

    /// <summary>
    /// Items are keyed by section id and row name joined with "|".
    /// </summary>
    private static string Key(string section, string name) => section + "|" + name;
    public static bool TryGetItemState(string section, string name, out BxState state) { lock (Gate) return Items.TryGetValue(Key(section, name), out state); }
    public static bool TryGetGroupState(string id, out BxState state) { lock (Gate) return Groups.TryGetValue(id, out state); }
    internal static bool TryGetTweakStatus(SystemTweak tweak, out TweakStatus state) { lock (Gate) return Tweaks.TryGetValue(tweak, out state!); }
    public static bool TryGetTweakState(SystemTweak tweak, out bool enabled)
    { lock (Gate) { var known = Tweaks.TryGetValue(tweak, out var status); enabled = known && status!.IsOptimized; return known && !Uncertain(status!); } }
    // Scan caches must agree with inspection on what counts as “known”.
    internal static bool Uncertain(TweakStatus state) => !state.StateKnown;
    public static void SetItemState(string section, string name, BxState state) { lock (Gate) { _itemsEpoch++; Items[Key(section, name)] = state; } FireChanged(); }
    public static void SetGroupState(string id, BxState state) { lock (Gate) { _groupsEpoch++; Groups[id] = state; } FireChanged(); }
    public static void SetTweakState(SystemTweak tweak, bool enabled)
    {
        lock (Gate) // Only remove the cached state that no longer matches.
            if (!Tweaks.TryGetValue(tweak, out var status) || status.IsOptimized != enabled)
            {
                _tweaksEpoch++;
                Tweaks.Remove(tweak);
            }
        FireChanged();
    }
    private static void FireChanged()
    {
        // Each subscriber is called separately, so one that throws is logged and the rest still
        // run.
        foreach (Action subscriber in Changed?.GetInvocationList() ?? [])
            try { subscriber(); }
            catch (Exception ex) { Log.Error("优化预读状态订阅失败", ex); }
    }
}
