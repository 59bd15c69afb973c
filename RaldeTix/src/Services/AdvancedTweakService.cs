using Microsoft.Win32;

namespace RaldeTix.Services;

/// <summary>
/// 高级（高危）优化分组：每组是一组注册表值与服务，应用前逐项记入 TweakBackupStore，还原只按记录写回。
/// </summary>
public sealed class AdvancedTweakService : IAdvancedTweakService
{
    /// <summary>
    /// A group is applied only when every value and every service is applied. An empty Values or
    /// Services array does not block the result.
    /// </summary>
    internal sealed record Group(string Id, string DisplayName, string Description, AdvancedCategory Category, AdvancedRisk Risk, string RiskNote,
        RegistryTweak[] Values, string[] Services);

    /// <summary>
    /// Ids are matched with ordinal ==, and FirstOrDefault takes the first match, so ids must stay
    /// unique.
    /// </summary>
    internal static readonly Group[] Groups =
    [
        new("memory-integrity-off", "关闭内存完整性", "关闭基于虚拟化的代码完整性（HVCI）。", AdvancedCategory.MemoryVbs, AdvancedRisk.Security,
            "降低内核防护，重启后生效。", [new("HKLM", @"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity", "Enabled", 0, RegistryValueKind.DWord)], []),
        new("telemetry-services-off", "关闭遥测服务", "禁用并停止 DiagTrack 与 dmwappushservice。", AdvancedCategory.Services, AdvancedRisk.Safe,
            "诊断数据上传停止。", [], ["DiagTrack", "dmwappushservice"]),
        new("power-throttling-off", "关闭电源限流", "关闭后台进程的电源节流（PowerThrottlingOff = 1）。", AdvancedCategory.Power, AdvancedRisk.Performance,
            "笔记本续航会下降。", [new("HKLM", @"SYSTEM\CurrentControlSet\Control\Power\PowerThrottling", "PowerThrottlingOff", 1, RegistryValueKind.DWord)], []),
        new("foreground-quantum", "前台短时间片", "Win32PrioritySeparation = 0x26，偏向前台程序。", AdvancedCategory.Scheduler, AdvancedRisk.NeedsRestart,
            "后台任务响应变慢。", [new("HKLM", @"SYSTEM\CurrentControlSet\Control\PriorityControl", "Win32PrioritySeparation", 0x26, RegistryValueKind.DWord)], []),
    ];

    /// <summary>高级分组在共用原值记录上的所有者名（前台短时间片与帧格前台优先级共用 Win32PrioritySeparation）。</summary>
    internal const string Owner = "Advanced";

    private readonly TweakBackupStore _store;
    public AdvancedTweakService() : this(TweakBackupStore.Default) { }
    internal AdvancedTweakService(TweakBackupStore store) => _store = store;

    /// <summary>
    /// A missing service counts as applied, and so does start type 4 (disabled). Any other start
    /// value counts as not applied.
    /// </summary>
    private static bool ServiceApplied(string name) => ServiceControl.Read(name) is { Exists: false } or { Start: 4 };

    public Task<List<AdvancedTweakGroup>> GetGroupsAsync() => Task.Run(() => Groups.Select(g =>
    {
        bool applied; string detail;
        try
        {
            // A read failure marks only this group as not applied and puts the reason in Detail.
            // The other groups are still read.
            applied = g.Values.All(v => v.IsApplied()) && g.Services.All(ServiceApplied);
            detail = applied ? "已应用" : "未应用";
        }
        catch (Exception ex) { applied = false; detail = "状态读取失败：" + ex.Message; }
        return new AdvancedTweakGroup
        {
            Id = g.Id, DisplayName = g.DisplayName, Description = g.Description, Category = g.Category, Risk = g.Risk,
            RiskNote = g.RiskNote, IsApplied = applied, Detail = detail,
        };
    }).ToList());

    public Task<OperationResult> ApplyAsync(string groupId) => Task.Run(() =>
    {
        var group = Groups.FirstOrDefault(g => g.Id == groupId);
        if (group is null) return OperationResult.Fail("未知的高级优化分组：" + groupId);
        // attempted is set before each step, so a failure after any write may have begun is
        // reported as an unknown outcome rather than a plain failure.
        bool attempted = false;
        try
        {
            foreach (var v in group.Values) { attempted = true; v.Apply(_store, Owner); }
            foreach (var s in group.Services) { attempted = true; ServiceControl.Disable(s, _store); }
            // Only NeedsRestart and Security groups ask for a reboot.
            return OperationResult.Ok(group.DisplayName + "已应用，原值已备份。", requiresReboot: group.Risk is AdvancedRisk.NeedsRestart or AdvancedRisk.Security);
        }
        catch (Exception ex)
        {
            // The backups written before the failure are kept, so a later revert can still restore
            // them.
            return attempted ? new OperationResult { OutcomeUnknown = true, Message = group.DisplayName + "未完成，已有备份保留：" + ex.Message }
                : OperationResult.Fail(group.DisplayName + "未执行：" + ex.Message);
        }
    });

    public Task<OperationResult> RevertAsync(string groupId) => Task.Run(() =>
    {
        var group = Groups.FirstOrDefault(g => g.Id == groupId);
        if (group is null) return OperationResult.Fail("未知的高级优化分组：" + groupId);
        try
        {
            // Count calls Restore on every item, values first, then services. A throw stops the
            // remaining items. The total counts only the items that had a backup.
            int restored = group.Values.Count(v => v.Restore(_store, Owner)) + group.Services.Count(s => ServiceControl.Restore(s, _store));
            // Zero restored items means no backup from this tool existed, so the group is skipped
            // and nothing is changed.
            return restored == 0 ? OperationResult.Skip(group.DisplayName + "没有本工具的备份，未修改。")
                : OperationResult.Ok(group.DisplayName + "已按备份还原。", requiresReboot: group.Risk is AdvancedRisk.NeedsRestart or AdvancedRisk.Security);
        }
        catch (Exception ex) { return new OperationResult { OutcomeUnknown = true, Message = group.DisplayName + "还原未完成，备份保留：" + ex.Message }; }
    });
}
