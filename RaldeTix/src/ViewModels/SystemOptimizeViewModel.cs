using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using RaldeTix.Backends;
using RaldeTix.Inspection;
using RaldeTix.Services;
using RaldeTix.Services.Backends;
using RaldeTix.Services.TweakDb;

namespace RaldeTix.ViewModels;

/// <summary>
/// 系统优化页：深度优化项、高级优化分组、扩展库条目与服务组、虚拟内存、休眠、一键优化、待备内存、
/// 电脑清理与后台进程。状态按本地检测读取（优化预读的缓存），修改一律经 system 后端。
/// </summary>
internal sealed class SystemOptimizeViewModel : ObservableObject
{
    internal delegate Task<BackendResult> InvokeBackend(string command, object args, IProgress<string>? progress);

    private readonly ISystemTweakService _tweaks;
    private readonly IAdvancedTweakService _advanced;
    private readonly IPowerService _power;
    private readonly ICleanupService _cleanup;
    private readonly InvokeBackend _invoke;
    private readonly Func<Task<SystemOptimizeState>> _read;
    private readonly Func<string?> _writeBlocker;

    public ObservableCollection<SystemTweakRowVm> Tweaks { get; } = [];
    public ObservableCollection<AdvancedGroupRowVm> AdvancedGroups { get; } = [];
    public ObservableCollection<BxItemRowVm> Items { get; } = [];
    public ObservableCollection<BxGroupRowVm> ServiceGroups { get; } = [];
    public ObservableCollection<string> Drives { get; } = [];
    public ObservableCollection<BackgroundProcessRowVm> Processes { get; } = [];

    private bool _isBusy;
    public bool IsBusy { get => _isBusy; set { if (SetProperty(ref _isBusy, value)) OnPropertyChanged(nameof(CanWrite)); } }
    private string _writeBlockerText = "";
    public string WriteBlockerText { get => _writeBlockerText; set { if (SetProperty(ref _writeBlockerText, value)) OnPropertyChanged(nameof(CanWrite)); } }
    private string _statusText = "";
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }
    private string _readErrorText = "";
    public string ReadErrorText { get => _readErrorText; set => SetProperty(ref _readErrorText, value); }
    private string _vbsText = "";
    public string VbsText { get => _vbsText; set => SetProperty(ref _vbsText, value); }
    private string _backupText = "";
    public string BackupText { get => _backupText; set => SetProperty(ref _backupText, value); }
    private bool _hasBackups;
    public bool HasBackups { get => _hasBackups; set => SetProperty(ref _hasBackups, value); }
    private string _pagefileText = "";
    public string PagefileText { get => _pagefileText; set => SetProperty(ref _pagefileText, value); }
    private int _driveIndex = -1;
    public int DriveIndex { get => _driveIndex; set => SetProperty(ref _driveIndex, value); }
    private double _pagefileMinMb = 4096;
    public double PagefileMinMb { get => _pagefileMinMb; set => SetProperty(ref _pagefileMinMb, value); }
    private double _pagefileMaxMb = 8192;
    public double PagefileMaxMb { get => _pagefileMaxMb; set => SetProperty(ref _pagefileMaxMb, value); }
    private string _hibernateText = "";
    public string HibernateText { get => _hibernateText; set => SetProperty(ref _hibernateText, value); }
    private bool? _hibernateEnabled;
    public bool? HibernateEnabled { get => _hibernateEnabled; set { if (SetProperty(ref _hibernateEnabled, value)) { OnPropertyChanged(nameof(CanEnableHibernate)); OnPropertyChanged(nameof(CanDisableHibernate)); } } }
    private string _memoryText = "";
    public string MemoryText { get => _memoryText; set => SetProperty(ref _memoryText, value); }
    private string _cleanupText = "";
    public string CleanupText { get => _cleanupText; set => SetProperty(ref _cleanupText, value); }
    private string _processText = "";
    public string ProcessText { get => _processText; set => SetProperty(ref _processText, value); }
    private bool _optimizeUltimatePower = true;
    public bool OptimizeUltimatePower { get => _optimizeUltimatePower; set => SetProperty(ref _optimizeUltimatePower, value); }
    private bool _optimizeMouse = true;
    public bool OptimizeMouse { get => _optimizeMouse; set => SetProperty(ref _optimizeMouse, value); }
    private bool _optimizePurge = true;
    public bool OptimizePurge { get => _optimizePurge; set => SetProperty(ref _optimizePurge, value); }

    /// <summary>Writes wait for an idle page and a game confirmed closed.</summary>
    public bool CanWrite => !IsBusy && WriteBlockerText.Length == 0;
    /// <summary>Hibernation is switched only from a state that was read.</summary>
    public bool CanEnableHibernate => HibernateEnabled == false;
    public bool CanDisableHibernate => HibernateEnabled == true;

    public SystemOptimizeViewModel()
    {
        _tweaks = ServiceLocator.SystemTweaks;
        _writeBlocker = () => PageBackendSessions.SystemWriteBlocker;
        // Built inside the page's lease, so the backend they start stops with the page.
        var owner = PageBackendSessions.Manager.Current;
        using (PageBackendSessions.ConstructFor(owner))
        {
            _advanced = new BackendAdvancedTweakService();
            _power = new BackendPowerService();
            _cleanup = new BackendCleanupService();
        }
        var caller = new BackendCaller("system", owner);
        _invoke = (command, args, progress) => caller.InvokeAsync(command, args, progress, CancellationToken.None);
        _read = ReadAsync;
    }

    internal SystemOptimizeViewModel(ISystemTweakService tweaks, IAdvancedTweakService advanced, IPowerService power,
        ICleanupService cleanup, InvokeBackend invoke, Func<Task<SystemOptimizeState>> read, Func<string?> writeBlocker)
    {
        _tweaks = tweaks; _advanced = advanced; _power = power; _cleanup = cleanup;
        _invoke = invoke; _read = read; _writeBlocker = writeBlocker;
    }

    /// <summary>Called when the game state changes; the page dispatches it onto its thread.</summary>
    public void UpdateGate() => WriteBlockerText = _writeBlocker() ?? "";

    /// <summary>Reads every section; the backend reads (hibernation, memory) report their own failures.</summary>
    public Task LoadAsync() => RunAsync(async () =>
    {
        await ReloadAsync();
        await ReadHibernateAsync();
        await ReadMemoryAsync();
    }, write: false);

    private async Task ReloadAsync() => Apply(await _read());

    /// <summary>The page's local reads: each section that fails is left empty and named in ReadErrors.</summary>
    private async Task<SystemOptimizeState> ReadAsync()
    {
        var errors = new List<string>();
        async Task<T> Read<T>(string what, Func<Task<T>> read, T fallback)
        {
            try { return await read(); }
            catch (Exception ex) { errors.Add(what + "：" + ex.Message); return fallback; }
        }
        var tweaks = await Read("深度优化", _tweaks.GetStatusesAsync, []);
        var backedUp = await Read("深度优化备份", _tweaks.GetBackedUpTweaksAsync, []);
        var vbs = await Read("VBS", _tweaks.GetVbsRuntimeSummaryAsync, "");
        var groups = await Read("高级优化", _advanced.GetGroupsAsync, []);
        var drives = await Read("磁盘", SystemInspectionCache.Drives, []);
        var disk = drives.FirstOrDefault(d => d.IsSystemDrive);
        bool? hdd = disk is { IsMechanical: true } or { IsSolidState: true } ? disk.IsMechanical : null;
        var items = new List<BxItemState>();
        var serviceGroups = new List<BxGroupState>();
        await Read("扩展库", async () =>
        {
            foreach (var section in BxCatalog.Sections.Where(s => s.JsonFile != null))
            {
                var entries = BxCatalog.Database.GetValueOrDefault(section.Id) ?? [];
                var states = await OptimizationScan.ReadItemsAsync(entries);
                foreach (var item in entries)
                {
                    var gear = item.Gears.Count > 0 ? await Read<BxGearInfo?>(item.Name + "档位", async () => await SystemInspectionCache.Gear(item), null) : null;
                    items.Add(new(item, section.Title, states.GetValueOrDefault(item, BxState.Uncertain),
                        BxCatalog.GetUnavailableReason(item, Environment.OSVersion.Version.Build, hdd), gear));
                }
            }
            foreach (var group in BxCatalog.ServiceGroups)
                serviceGroups.Add(new(group, await Read(group.Name, () => OptimizationScan.ReadGroupAsync(group), BxState.Uncertain),
                    await Read(group.Name + "服务明细", () => SystemInspectionCache.ResolvedServices(group), [])));
            return true;
        }, false);
        var backups = await Read("扩展库备份", SystemInspectionCache.Backups, new BxBackupStatus { Readable = false });
        var pagefile = await Read("虚拟内存", SystemInspectionCache.Pagefile, new PagefileInfo());
        return new(tweaks, backedUp, PhysicalMemoryInspection.InstalledBytes(), vbs, groups, items, serviceGroups, backups,
            pagefile, drives.Select(d => d.Letter).ToList(), string.Join("；", errors));
    }

    internal void Apply(SystemOptimizeState state)
    {
        UpdateGate();
        Tweaks.Clear();
        foreach (var status in state.Tweaks)
        {
            bool backedUp = state.BackedUp.Contains(status.Tweak);
            // The low-memory originals are restore-only and shown only while they are kept.
            if (LowMemoryPolicy.ShowUpTweak(status.Tweak, state.InstalledBytes)
                && (status.Tweak != SystemTweak.LowMemoryLegacyBackup || backedUp))
                Tweaks.Add(new SystemTweakRowVm(status, backedUp));
        }
        VbsText = state.VbsSummary;
        AdvancedGroups.Clear();
        foreach (var group in state.Groups) AdvancedGroups.Add(new AdvancedGroupRowVm(group));
        Items.Clear();
        foreach (var item in state.Items) Items.Add(new BxItemRowVm(item));
        ServiceGroups.Clear();
        foreach (var group in state.ServiceGroups) ServiceGroups.Add(new BxGroupRowVm(group));
        HasBackups = state.Backups is { Readable: true, Count: > 0 };
        BackupText = state.Backups.Readable ? $"扩展库备份：{state.Backups.Count} 条原值。" : "扩展库备份读取失败：" + state.Backups.Error;
        PagefileText = state.Pagefile.Summary;
        // The drive choice survives a reload while that drive is still listed.
        var selected = DriveIndex >= 0 && DriveIndex < Drives.Count ? Drives[DriveIndex] : null;
        Drives.Clear();
        foreach (var letter in state.Drives) Drives.Add(letter + ":");
        DriveIndex = selected is not null && Drives.Contains(selected) ? Drives.IndexOf(selected) : Drives.Count > 0 ? 0 : -1;
        ReadErrorText = state.ReadErrors;
    }

    private async Task ReadHibernateAsync()
    {
        try
        {
            HibernateEnabled = await _power.IsHibernateEnabledAsync();
            HibernateText = HibernateEnabled == true ? "休眠已启用。" : "休眠已关闭。";
        }
        catch (Exception ex) { HibernateEnabled = null; HibernateText = "休眠状态读取失败：" + ex.Message; }
    }

    private async Task ReadMemoryAsync()
    {
        try
        {
            var result = await _invoke("system.memory.status", new { }, null);
            MemoryText = result.Status == "ok" ? result.Message : "内存状态读取失败：" + result.Message;
        }
        catch (Exception ex) { MemoryText = "内存状态读取失败：" + ex.Message; }
    }

    public Task ApplyTweakAsync(SystemTweakRowVm row, bool restore) => WriteAsync(async () =>
        Report(restore ? await _tweaks.RestoreAsync(row.Tweak) : await _tweaks.DisableAsync(row.Tweak)));

    public Task ApplyAdvancedAsync(AdvancedGroupRowVm row, bool restore) => WriteAsync(async () =>
        Report(restore ? await _advanced.RevertAsync(row.Id) : await _advanced.ApplyAsync(row.Id)));

    /// <summary>
    /// One item is one batch for the Defender guard: a preflight names the security items in it; when
    /// there are any, the user confirms the guidance (if the preflight asks for it), the backend adds
    /// its session exclusions before the write and cleans them up after it.
    /// </summary>
    public Task ApplyItemAsync(BxItemRowVm row, bool turnOn, Func<string, Task<bool>> confirmGuidance) => WriteAsync(async () =>
    {
        var preflight = await _invoke("system.defender.preflight",
            new DefenderPreflightArgs { Items = [new DefenderBatchItem { Name = row.Item.Name, TurnOn = turnOn }] }, null);
        if (preflight.Status != "ok") { StatusText = "安全预检未完成：" + preflight.Message; return; }
        var report = preflight.Data is { } data ? BackendJson.Deserialize<DefenderPreflightReport?>(data) : null;
        if (report is not null)
        {
            if (report.NeedsGuidance && !await confirmGuidance(DefenderGuidance(report)))
            {
                await PostApplyAsync(batchNotStarted: true, "已取消，未修改。");
                return;
            }
            var exclusions = await _invoke("system.defender.exclusions.add", new { }, null);
            if (exclusions.Status != "ok")
            {
                await PostApplyAsync(batchNotStarted: true, "Defender 临时排除项未能添加，未修改：" + exclusions.Message);
                return;
            }
        }
        var result = await _invoke("system.bx.apply", new BxApplyArgs { SectionId = row.Item.SectionId, Name = row.Item.Name, TurnOn = turnOn }, null);
        Report(result, BackendResults.Map(result, "扩展库").Message);
        if (report is not null) await PostApplyAsync(batchNotStarted: false, StatusText);
    });

    private async Task PostApplyAsync(bool batchNotStarted, string before)
    {
        var post = await _invoke("system.defender.post-apply", new { BatchNotStarted = batchNotStarted }, null);
        Report(post, before + " " + post.Message);
    }

    internal static string DefenderGuidance(DefenderPreflightReport report)
    {
        var lines = new List<string> { "本次修改包含安全类条目：" + string.Join("、", report.SecurityItemNames) + "。" };
        if (report.TamperProtectionOn) lines.Add("篡改防护已开启，Defender 可能拦截或撤销策略写入；请先在 Windows 安全中心关闭篡改防护。");
        if (report.DefenderOffTweakInBatch && report.InitialRealTimeProtectionOn) lines.Add("实时保护当前开启；关闭后请在不需要时重新开启安全防护。");
        if (report.ThirdPartyAvNames.Count > 0) lines.Add("检测到其他安全软件：" + string.Join("、", report.ThirdPartyAvNames) + "，可能拦截本次修改。");
        if (report.ExclusionPaths.Count > 0) lines.Add("执行期间将临时排除以下目录，完成后移除：\n" + string.Join("\n", report.ExclusionPaths));
        return string.Join("\n\n", lines);
    }

    public Task ApplyGearAsync(BxItemRowVm row, int gearIndex) => WriteAsync(async () =>
    {
        if (gearIndex < 0 || gearIndex == row.GearIndex) return;
        var result = await _invoke("system.bx.gear.apply", new BxGearApplyArgs { SectionId = row.Item.SectionId, Name = row.Item.Name, GearIndex = gearIndex }, null);
        Report(result, BackendResults.Map(result, "档位切换").Message);
    });

    public Task ApplyServiceGroupAsync(BxGroupRowVm row, bool turnOn) => WriteAsync(async () =>
    {
        var result = await _invoke("system.bx.service-group.apply", new BxServiceGroupApplyArgs { GroupId = row.Group.Id, TurnOn = turnOn }, null);
        Report(result, BackendResults.Map(result, "服务组").Message);
    });

    public Task RestoreAllAsync() => WriteAsync(async () =>
    {
        var result = await _invoke("system.bx.restore-all", new { }, null);
        Report(result, Outcome(result, "一键恢复"));
    });

    public Task SetPagefileAsync() => WriteAsync(async () =>
    {
        if (DriveIndex < 0 || DriveIndex >= Drives.Count) { StatusText = "请选择虚拟内存所在的磁盘。"; return; }
        int min = (int)PagefileMinMb, max = (int)PagefileMaxMb;
        if (min < 16 || max < min) { StatusText = "虚拟内存大小无效：最小不少于 16 MB，最大不小于最小。"; return; }
        var result = await _invoke("system.pagefile.set", new PagefileSetArgs { DriveLetter = Drives[DriveIndex][..1], MinMb = min, MaxMb = max }, null);
        Report(result, BackendResults.Map(result, "虚拟内存设置").Message);
    });

    public Task RestorePagefileAsync(bool original) => WriteAsync(async () =>
    {
        var result = await _invoke(original ? "system.pagefile.restore-original" : "system.pagefile.restore-auto", new { }, null);
        Report(result, BackendResults.Map(result, "虚拟内存恢复").Message);
    });

    public Task SetHibernateAsync(bool enable) => WriteAsync(async () =>
    {
        Report(await _power.SetHibernateAsync(enable));
        await ReadHibernateAsync();
    });

    public Task PurgeMemoryAsync() => WriteAsync(async () =>
    {
        var result = await _invoke("system.memory.purge", new { }, null);
        Report(result, Outcome(result, "清空待备内存"));
        await ReadMemoryAsync();
    }, reload: false);

    public Task RunOptimizeAsync() => WriteAsync(async () =>
    {
        if (!OptimizeUltimatePower && !OptimizeMouse && !OptimizePurge) { StatusText = "请至少选择一项优化步骤。"; return; }
        var result = await _invoke("system.optimize.run", new OptimizeRunArgs
        {
            UltimatePower = OptimizeUltimatePower, DisableMouseAcceleration = OptimizeMouse, PurgeStandbyList = OptimizePurge,
        }, new Progress<string>(text => StatusText = text));
        Report(result, Outcome(result, "一键优化"));
        await ReadMemoryAsync();
    });

    public Task ScanCleanupAsync() => RunAsync(async () =>
    {
        var targets = await _cleanup.ScanAsync();
        CleanupText = targets.Count == 0 ? "没有可清理的项目。"
            : $"可清理 {targets.Sum(t => t.SizeMb):0.0} MB：\n" + string.Join("\n", targets.Select(t => $"{t.Name}  {t.SizeMb:0.0} MB" + (t.Note.Length > 0 ? "（" + t.Note + "）" : "")));
    }, write: false);

    public Task RunCleanupAsync() => WriteAsync(async () =>
    {
        var (freed, skipped) = await _cleanup.CleanAsync(new Progress<string>(text => CleanupText = text));
        CleanupText = $"清理完成：释放 {freed:0.0} MB" + (skipped.Count > 0 ? $"，跳过 {skipped.Count} 项：\n" + string.Join("\n", skipped) : "。");
    }, reload: false);

    public Task ScanProcessesAsync() => RunAsync(async () =>
    {
        var list = BackendResults.RequireData<List<BackgroundProcessDto>>(await _invoke("system.processes.scan", new { }, null), "扫描后台进程");
        Processes.Clear();
        foreach (var process in list) Processes.Add(new BackgroundProcessRowVm(process));
        ProcessText = $"共 {list.Count} 个可处理的进程，占用 {list.Sum(p => p.MemoryMb):0} MB。";
    }, write: false);

    /// <summary>Ends the selected processes, or with <paramref name="trim"/> only empties their working sets.</summary>
    public Task ProcessSelectedAsync(bool trim) => WriteAsync(async () =>
    {
        var selected = Processes.Where(p => p.IsSelected).Select(p => p.Process).ToList();
        if (selected.Count == 0) { ProcessText = "请先选择进程。"; return; }
        var result = await _invoke(trim ? "system.processes.trim" : "system.processes.kill",
            new ProcessMaintenanceArgs { Processes = selected }, new Progress<string>(text => ProcessText = text));
        ProcessText = Outcome(result, trim ? "整理内存" : "结束进程");
        if (trim) return;
        // Ended processes leave the list: all of them on "ok", otherwise those the backend answers "ok" by pid.
        var ended = result.Status == "ok" ? selected.Select(p => p.Pid.ToString()).ToHashSet()
            : result.Items.Where(i => i.Status == "ok").Select(i => i.Id).ToHashSet();
        foreach (var row in Processes.Where(p => ended.Contains(p.Process.Pid.ToString())).ToList()) Processes.Remove(row);
    }, reload: false);

    /// <summary>Results whose data is not an OperationResult: failure and cancellation name the step.</summary>
    internal static string Outcome(BackendResult result, string what) =>
        result.Status is "failed" or "cancelled" ? $"{what}未完成：{result.Message}" : result.Message;

    private void Report(OperationResult result) => StatusText = result.Message;

    /// <summary>An outcome that the backend left for review keeps its backup and is pointed at the review.</summary>
    private void Report(BackendResult result, string message) =>
        StatusText = message + (result.PendingRestore || result.RequiresReview ? " 结果待核对，请到设置中的未确认操作入口核对，原始备份保留。" : "");

    /// <summary>A write checks the game state first and reads the page again afterwards.</summary>
    private Task WriteAsync(Func<Task> work, bool reload = true) => RunAsync(async () =>
    {
        await work();
        if (reload) await ReloadAsync();
    }, write: true);

    private async Task RunAsync(Func<Task> work, bool write)
    {
        if (IsBusy) return;
        UpdateGate();
        if (write && WriteBlockerText.Length > 0) { StatusText = WriteBlockerText; return; }
        IsBusy = true;
        try { await work(); }
        catch (Exception ex) { StatusText = ex.Message; }
        finally { IsBusy = false; }
    }
}

internal sealed record BxItemState(BxItem Item, string SectionTitle, BxState State, string? Unavailable, BxGearInfo? Gear);
internal sealed record BxGroupState(BxServiceGroup Group, BxState State, IReadOnlyList<string> Services);

/// <summary>What the page shows, read in one pass; ReadErrors names the sections that could not be read.</summary>
internal sealed record SystemOptimizeState(
    IReadOnlyList<TweakStatus> Tweaks, IReadOnlyList<SystemTweak> BackedUp, ulong? InstalledBytes, string VbsSummary,
    IReadOnlyList<AdvancedTweakGroup> Groups, IReadOnlyList<BxItemState> Items, IReadOnlyList<BxGroupState> ServiceGroups,
    BxBackupStatus Backups, PagefileInfo Pagefile, IReadOnlyList<char> Drives, string ReadErrors);

internal static class BxStateText
{
    internal static string Of(BxState state) => state switch
    {
        BxState.On => "已开启",
        BxState.Off => "未开启",
        BxState.Mixed => "部分开启",
        BxState.NotApplicable => "本机不适用",
        BxState.Unknown => "状态未知",
        _ => "状态待核对",
    };
}

public sealed class SystemTweakRowVm
{
    internal SystemTweakRowVm(TweakStatus status, bool backedUp)
    {
        Tweak = status.Tweak;
        Title = status.DisplayName;
        Description = status.Description;
        StateText = (!status.StateKnown ? "状态待确认" : status.IsOptimized ? "已优化" : "未优化") + (status.Detail.Length > 0 ? " · " + status.Detail : "");
        // Only a state known to be unoptimized is offered; the low-memory originals are never applied.
        CanApply = status.Tweak != SystemTweak.LowMemoryLegacyBackup && status.StateKnown && !status.IsOptimized;
        CanRestore = backedUp;
    }
    public SystemTweak Tweak { get; }
    public string Title { get; }
    public string Description { get; }
    public string StateText { get; }
    public bool CanApply { get; }
    public bool CanRestore { get; }
}

public sealed class AdvancedGroupRowVm
{
    internal AdvancedGroupRowVm(AdvancedTweakGroup group)
    {
        Id = group.Id;
        Title = group.DisplayName;
        Description = group.Description;
        RiskText = group.RiskNote;
        StateText = (group.IsApplied ? "已应用" : "未应用") + (group.Detail.Length > 0 ? " · " + group.Detail : "");
        CanApply = !group.IsApplied;
        CanRestore = group.IsApplied;
    }
    public string Id { get; }
    public string Title { get; }
    public string Description { get; }
    public string RiskText { get; }
    public string StateText { get; }
    public bool CanApply { get; }
    public bool CanRestore { get; }
}

public sealed class BxItemRowVm
{
    internal BxItemRowVm(BxItemState state)
    {
        Item = state.Item;
        Title = state.Item.Name;
        SectionTitle = state.SectionTitle;
        StateText = state.Unavailable is { } reason ? "不适用：" + reason : BxStateText.Of(state.State);
        IsGear = state.Item.Gears.Count > 0;
        IsToggle = !IsGear;
        Gears = state.Gear?.Gears ?? state.Item.Gears;
        GearIndex = state.Gear?.CurrentIndex ?? -1;
        bool available = state.Unavailable is null && state.State is not (BxState.NotApplicable or BxState.Unknown or BxState.Uncertain);
        // A mixed item can go either way; a gear item changes through its gear list only.
        CanTurnOn = available && !IsGear && state.State is BxState.Off or BxState.Mixed;
        CanTurnOff = available && !IsGear && state.State is BxState.On or BxState.Mixed;
        CanChangeGear = available && IsGear;
    }
    public BxItem Item { get; }
    public string Title { get; }
    public string SectionTitle { get; }
    public string StateText { get; }
    public bool IsGear { get; }
    public bool IsToggle { get; }
    public IReadOnlyList<string> Gears { get; }
    public int GearIndex { get; }
    public bool CanTurnOn { get; }
    public bool CanTurnOff { get; }
    public bool CanChangeGear { get; }
}

public sealed class BxGroupRowVm
{
    internal BxGroupRowVm(BxGroupState state)
    {
        Group = state.Group;
        Title = state.Group.Name;
        ServicesText = string.Join("、", state.Services.Count > 0 ? state.Services : state.Group.Services);
        StateText = BxStateText.Of(state.State);
        CanTurnOn = state.State is BxState.Off or BxState.Mixed;
        CanTurnOff = state.State is BxState.On or BxState.Mixed;
    }
    public BxServiceGroup Group { get; }
    public string Title { get; }
    public string ServicesText { get; }
    public string StateText { get; }
    public bool CanTurnOn { get; }
    public bool CanTurnOff { get; }
}

public sealed class BackgroundProcessRowVm : ObservableObject
{
    private bool _isSelected;
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }

    internal BackgroundProcessRowVm(BackgroundProcessDto process) => Process = process;
    public BackgroundProcessDto Process { get; }
    public string Text => $"{Process.Name}（{Process.Category}，{Process.MemoryMb:0.#} MB）";
    public string Path => Process.ExecutablePath;
}
