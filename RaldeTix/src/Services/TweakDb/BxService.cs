using Microsoft.Win32;
using RaldeTix.Backends;

namespace RaldeTix.Services.TweakDb;

/// <summary>
/// 扩展库条目的读取与写入。条目只来自 BxCatalog；每个值第一次改动前按原值存入 BxBackupStore（首个原值优先），
/// 一键恢复按这些记录写回并删除已恢复的记录。计划任务与应用包状态经 PowerShell 读取并缓存，可单独作废。
/// </summary>
public sealed class BxService : IBxService
{
    /// <summary>
    /// The caches are static, so every instance shares them and the invalidation methods.
    /// </summary>
    private static readonly object CacheGate = new();
    private static Dictionary<string, string>? _tasks;
    private static HashSet<string>? _appx;

    // ---- 注册表 ----

    private static (RegistryKey Root, string SubKey) Split(string path)
    {
        var parts = path.Split('\\', 2);
        // Only HKCU or HKEY_CURRENT_USER map to the current user; any other prefix goes to HKLM.
        // The path needs at least one backslash.
        return (parts[0].ToUpperInvariant() is "HKCU" or "HKEY_CURRENT_USER" ? Registry.CurrentUser : Registry.LocalMachine, parts[1]);
    }

    private static string? ReadString(RegistryKey root, string path, string name)
    {
        using var key = root.OpenSubKey(path);
        // Expandable strings are read unexpanded. A DWORD is shown unsigned, e.g. -1 becomes
        // "4294967295". Multi-strings are joined with \0 and binary is base64. RestoreRegEntry
        // parses exactly this text form.
        return key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) switch
        {
            null => null,
            int dword => unchecked((uint)dword).ToString(),
            long qword => qword.ToString(),
            string[] multi => string.Join("\0", multi),
            byte[] bytes => Convert.ToBase64String(bytes),
            var other => other.ToString(),
        };
    }

    /// <summary>读取一个注册表值的原状态；值不存在时 ValueKind 为 0、Data 为空。</summary>
    public static BxBackupEntry CaptureRegEntry(RegistryKey root, string path, string name)
    {
        using var key = root.OpenSubKey(path);
        var exists = key?.GetValue(name) is not null;
        return new BxBackupEntry
        {
            Kind = "Reg", Id = "Reg|" + root.Name + "|" + path + "|" + name, KeyPath = path, ValueName = name,
            ValueKind = exists ? (int)key!.GetValueKind(name) : 0, Data = exists ? ReadString(root, path, name) : "",
        };
    }

    /// <summary>按记录写回注册表值；ValueKind 为 0 时删除该值。</summary>
    public static void RestoreRegEntry(BxBackupEntry entry)
    {
        // Any hive text other than the current user restores into HKLM.
        var hive = entry.Id.Split('|').ElementAtOrDefault(1) ?? "";
        var root = hive.ToUpperInvariant() is "HKCU" or "HKEY_CURRENT_USER" ? Registry.CurrentUser : Registry.LocalMachine;
        // CreateSubKey recreates the key if it was deleted since the backup.
        using var key = root.CreateSubKey(entry.KeyPath, writable: true) ?? throw new IOException("无法打开 " + entry.KeyPath);
        var kind = (RegistryValueKind)entry.ValueKind;
        if (entry.ValueKind == 0) { key.DeleteValue(entry.ValueName, throwOnMissingValue: false); return; }
        object value = kind switch
        {
            RegistryValueKind.DWord => unchecked((int)uint.Parse(entry.Data ?? "0")),
            RegistryValueKind.QWord => long.Parse(entry.Data ?? "0"),
            RegistryValueKind.MultiString => (entry.Data ?? "").Split('\0'),
            RegistryValueKind.Binary => Convert.FromBase64String(entry.Data ?? ""),
            _ => entry.Data ?? "",
        };
        key.SetValue(entry.ValueName, value, kind);
    }

    // ---- 计划任务与应用包 ----

    private static Dictionary<string, string> Tasks()
    {
        // The query runs outside the lock. Concurrent first calls may each run it, and the later
        // result is kept.
        lock (CacheGate) if (_tasks is not null) return _tasks;
        var r = SystemProcess.PowerShellAsync("Get-ScheduledTask | ForEach-Object { $_.TaskPath + $_.TaskName + '|' + $_.State }").GetAwaiter().GetResult();
        if (r.Code != 0) throw new IOException("计划任务读取失败：" + r.StandardError.Trim());
        // Each line is "\Folder\Name|State". Lines without exactly one '|' are dropped, and
        // case-insensitive duplicates keep the first.
        var map = r.StandardOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(l => l.Split('|')).Where(p => p.Length == 2)
            .GroupBy(p => p[0], StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First()[1], StringComparer.OrdinalIgnoreCase);
        lock (CacheGate) return _tasks = map;
    }

    private static HashSet<string> AppxPackages()
    {
        lock (CacheGate) if (_appx is not null) return _appx;
        var r = SystemProcess.PowerShellAsync("Get-AppxPackage | ForEach-Object { $_.PackageFamilyName }").GetAwaiter().GetResult();
        if (r.Code != 0) throw new IOException("应用包读取失败：" + r.StandardError.Trim());
        var set = r.StandardOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
        lock (CacheGate) return _appx = set;
    }

    public Task InvalidateAppxCacheAsync() { lock (CacheGate) _appx = null; return Task.CompletedTask; }
    public Task InvalidateTaskCacheAsync() { lock (CacheGate) _tasks = null; return Task.CompletedTask; }

    /// <summary>任务状态：Disabled 记为 "Disabled"，其余（Ready/Running）记为 "Enabled"；任务不存在为 null。</summary>
    private static string? ReadTask(string path)
        => Tasks().TryGetValue(path, out var state) ? state.Equals("Disabled", StringComparison.OrdinalIgnoreCase) ? "Disabled" : "Enabled" : null;

    private static async Task WriteTaskAsync(string path, string state)
    {
        // The folder keeps its trailing backslash, e.g. "\A\B\Task" gives "\A\B\" and "Task".
        // Single quotes are doubled for PowerShell literals.
        var folder = path[..(path.LastIndexOf('\\') + 1)];
        var name = path[(path.LastIndexOf('\\') + 1)..];
        var r = await SystemProcess.PowerShellAsync($"{(state == "Disabled" ? "Disable" : "Enable")}-ScheduledTask -TaskPath '{folder.Replace("'", "''")}' -TaskName '{name.Replace("'", "''")}' -ErrorAction Stop | Out-Null");
        // Cleared before the exit code is checked, so a failed write also forces a fresh read.
        lock (CacheGate) _tasks = null;
        if (r.Code != 0) throw new IOException("计划任务设置失败：" + r.StandardError.Trim());
    }

    // ---- 条目 ----

    private static string? Current(BxTweak t)
    {
        if (t.Type == "TASK") return ReadTask(t.Path);
        var (root, sub) = Split(t.Path);
        return ReadString(root, sub, t.Key);
    }

    internal static BxState Evaluate(IReadOnlyList<BxTweak> tweaks, IReadOnlyList<string?> current)
    {
        // On is tested first, so a tweak whose On and Off values match reports On. An empty list
        // also reports On.
        bool on = tweaks.Select((t, i) => t.On == current[i]).All(x => x);
        bool off = tweaks.Select((t, i) => t.Off == current[i]).All(x => x);
        return on ? BxState.On : off ? BxState.Off : BxState.Unknown;
    }

    public Task<BxState> GetItemStateAsync(BxItem item) => Task.Run(() =>
    {
        if (item.Appx is not null && !AppxPackages().Contains(item.Appx)) return BxState.NotApplicable;
        // A missing app package or any missing task makes the item not applicable.
        if (item.Tweaks.Any(t => t.Type == "TASK" && ReadTask(t.Path) is null)) return BxState.NotApplicable;
        return Evaluate(item.Tweaks, item.Tweaks.Select(Current).ToList());
    });

    public async Task<Dictionary<BxItem, BxState>> GetItemStatesAsync(IReadOnlyList<BxItem> items)
    {
        var result = new Dictionary<BxItem, BxState>();
        foreach (var item in items)
        {
            try { result[item] = await GetItemStateAsync(item); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { result[item] = BxState.Uncertain; }
        }
        return result;
    }

    public Task<BxGearInfo?> GetGearInfoAsync(BxItem item) => Task.Run(() =>
    {
        if (item.Gears.Count == 0) return null;
        var current = item.Tweaks.Select(Current).ToList();
        // Picks the first gear whose values all match the current ones, or -1 when none does.
        int index = Enumerable.Range(0, item.Gears.Count).FirstOrDefault(g => item.Tweaks.Select((t, i) => t.Gears[g] == current[i]).All(x => x), -1);
        return new BxGearInfo { Gears = item.Gears, CurrentIndex = index };
    });

    /// <summary>按条目写入一组值；每个值写入前把原值存入备份（已有记录时保留最初的原值）。</summary>
    private static async Task<OperationResult> WriteAsync(BxItem item, Func<BxTweak, string?> pick, string done)
    {
        bool attempted = false;
        try
        {
            foreach (var t in item.Tweaks)
            {
                var value = pick(t);
                if (t.Type == "TASK")
                {
                    var state = ReadTask(t.Path) ?? throw new IOException("计划任务不存在：" + t.Path);
                    BxBackupStore.SaveOnce(new BxBackupEntry { Kind = "Task", Id = "Task|" + t.Path, KeyPath = t.Path, Data = state });
                    attempted = true;
                    // Task entries need a non-null target state.
                    await WriteTaskAsync(t.Path, value!);
                    continue;
                }
                var (root, sub) = Split(t.Path);
                BxBackupStore.SaveOnce(CaptureRegEntry(root, sub, t.Key));
                attempted = true;
                using var key = root.CreateSubKey(sub, writable: true) ?? throw new IOException("无法打开 " + t.Path);
                // A null target deletes the value. REG_DWORD is parsed unsigned, and any other
                // type is written as REG_SZ.
                if (value is null) key.DeleteValue(t.Key, throwOnMissingValue: false);
                else if (t.Type == "REG_DWORD") key.SetValue(t.Key, unchecked((int)uint.Parse(value)), RegistryValueKind.DWord);
                else key.SetValue(t.Key, value, RegistryValueKind.String);
            }
            // Every value is read back and compared with its target. A mismatch keeps the backups
            // and reports OutcomeUnknown.
            if (item.Tweaks.Any(t => Current(t) != pick(t))) return new OperationResult { OutcomeUnknown = true, Message = item.Name + "：写入后复核不一致，备份保留。" };
            return OperationResult.Ok(item.Name + done);
        }
        catch (Exception ex)
        {
            return attempted ? new OperationResult { OutcomeUnknown = true, Message = item.Name + "：写入未完成，备份保留：" + ex.Message }
                : OperationResult.Fail(item.Name + "：未执行：" + ex.Message);
        }
    }

    public Task<OperationResult> ApplyItemAsync(BxItem item, bool turnOn)
        => WriteAsync(item, t => turnOn ? t.On : t.Off, turnOn ? "已开启，原值已备份。" : "已关闭。");

    public Task<OperationResult> ApplyGearAsync(BxItem item, int gearIndex)
        => gearIndex < 0 || gearIndex >= item.Gears.Count
            ? Task.FromResult(OperationResult.Fail("档位下标超出范围，已拒绝执行。"))
            : WriteAsync(item, t => t.Gears[gearIndex], "已切换到“" + item.Gears[gearIndex] + "”。");

    // ---- 服务组 ----

    private static IEnumerable<string> InstalledServices()
    {
        using var services = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services") ?? throw new IOException("无法读取服务列表。");
        return services.GetSubKeyNames();
    }

    internal static List<string> Match(BxServiceGroup group, IEnumerable<string> installed)
        => installed.Where(name => group.Services.Any(p => p.EndsWith('*')
                ? name.StartsWith(p[..^1], StringComparison.OrdinalIgnoreCase) && name.Length > p.Length - 1
                : name.Equals(p, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

    public Task<List<string>> ResolveServiceGroupAsync(BxServiceGroup group)
        => Task.Run(() => Match(group, InstalledServices()).Where(n => ServiceControl.Read(n).Exists).ToList());

    public async Task<BxState> GetServiceGroupStateAsync(BxServiceGroup group)
    {
        var present = await ResolveServiceGroupAsync(group);
        if (present.Count == 0) return BxState.NotApplicable;
        int disabled = present.Count(n => ServiceControl.Read(n).Start == 4);
        // On means every present service has start type 4, Off means none does, and anything
        // between is Mixed.
        return disabled == present.Count ? BxState.On : disabled == 0 ? BxState.Off : BxState.Mixed;
    }

    public async Task<OperationResult> ApplyServiceGroupAsync(BxServiceGroup group, bool turnOn)
    {
        var detailed = await ApplyServiceGroupDetailedAsync(group, turnOn);
        return detailed.Result ?? (detailed.Success ? OperationResult.Ok(detailed.Message) : OperationResult.Fail(detailed.Message));
    }

    /// <summary>
    /// 开启：逐个服务先备份原状态再禁用并停止；关闭：按备份恢复。逐项报告，部分完成时 HasPartial 为真。
    /// </summary>
    public async Task<BxServiceGroupApplyResult> ApplyServiceGroupDetailedAsync(BxServiceGroup group, bool turnOn)
    {
        var present = await ResolveServiceGroupAsync(group);
        if (present.Count == 0) return new BxServiceGroupApplyResult { Success = false, Message = "本机没有该服务组的服务。" };
        var items = new List<BackendResultItem>();
        // Read once before the loop. Each restored id is removed right after its own restore.
        var backups = BxBackupStore.ReadAll();
        foreach (var name in present)
        {
            try
            {
                var id = "Service|" + name;
                if (turnOn)
                {
                    var state = ServiceControl.Read(name);
                    // Stored as "start|delayed|running", e.g. "2|1|1".
                    BxBackupStore.SaveOnce(new BxBackupEntry { Kind = "Service", Id = id, ValueName = name, Data = $"{state.Start}|{(state.Delayed ? 1 : 0)}|{(state.Running ? 1 : 0)}" });
                    ServiceControl.SetStart(name, 4, false);
                    ServiceControl.Stop(name);
                }
                else
                {
                    var backup = backups.FirstOrDefault(e => e.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
                    // Skipped services count as neither succeeded nor failed.
                    if (backup is null) { items.Add(new(name, BackendItemStatuses.Skipped, "没有备份，未修改。")); continue; }
                    RestoreService(backup);
                    BxBackupStore.RemoveIds([id]);
                }
                items.Add(new(name, BackendItemStatuses.Ok, turnOn ? "已禁用并停止。" : "已按备份恢复。"));
            }
            catch (Exception ex) { items.Add(new(name, BackendItemStatuses.Failed, ex.Message)); }
        }
        int ok = items.Count(i => i.Status == BackendItemStatuses.Ok), failed = items.Count(i => i.Status == BackendItemStatuses.Failed);
        var message = $"服务组 {group.Name}：成功 {ok} 项" + (failed > 0 ? $"，失败 {failed} 项。" : "。");
        // HasPartial is true only when some services succeeded and some failed.
        return new BxServiceGroupApplyResult { Success = failed == 0, HasPartial = failed > 0 && ok > 0, Message = message, Items = items };
    }

    private static void RestoreService(BxBackupEntry backup)
    {
        var parts = (backup.Data ?? "").Split('|');
        // The start type must be 2 to 4; records holding 0 or 1 are rejected as damaged.
        if (parts.Length != 3 || !int.TryParse(parts[0], out var start) || start is < 2 or > 4) throw new InvalidDataException("服务备份损坏：" + backup.ValueName);
        ServiceControl.SetStart(backup.ValueName, start, parts[1] == "1");
        if (parts[2] == "1") ServiceControl.Start(backup.ValueName);
    }

    // ---- 备份 ----

    public Task<BxBackupStatus> GetBackupStatusAsync() => Task.Run(() => BxBackupStore.TryReadAll(out var entries, out var error)
        ? new BxBackupStatus { Readable = true, Count = entries.Count, Entries = entries }
        : new BxBackupStatus { Readable = false, Error = error });

    /// <summary>逐条恢复全部备份；鼠标记录整体交给鼠标维护恢复。恢复成功的记录才删除。</summary>
    public Task<BxRestoreSummary> RestoreAllAsync() => Task.Run(async () =>
    {
        if (!BxBackupStore.TryReadAll(out var entries, out var error)) return new BxRestoreSummary { Failed = 1, Errors = ["备份无法读取：" + error] };
        int restored = 0;
        var errors = new List<string>();
        // Mouse records are restored as one group and removed only if the whole group succeeds.
        var mouse = entries.Where(MouseSettingsMaintenance.IsMouseBackup).ToList();
        if (mouse.Count > 0)
        {
            var r = MouseSettingsMaintenance.RestoreBx(mouse);
            if (r.Success) { BxBackupStore.RemoveIds(mouse.Select(e => e.Id)); restored += mouse.Count; }
            else errors.Add("鼠标：" + r.Message);
        }
        foreach (var entry in entries.Except(mouse))
        {
            try
            {
                switch (entry.Kind)
                {
                    case "Reg": RestoreRegEntry(entry); break;
                    // A task record with no data restores to Enabled.
                    case "Task": await WriteTaskAsync(entry.KeyPath, entry.Data ?? "Enabled"); break;
                    case "Service": RestoreService(entry); break;
                    default: throw new InvalidDataException("未知的备份类型：" + entry.Kind);
                }
                // A record is removed only after its own restore succeeds; failed ones stay for
                // another run.
                BxBackupStore.RemoveIds([entry.Id]);
                restored++;
            }
            catch (Exception ex) { errors.Add(entry.Id + "：" + ex.Message); }
        }
        return new BxRestoreSummary { Restored = restored, Failed = errors.Count, Errors = errors };
    });
}
