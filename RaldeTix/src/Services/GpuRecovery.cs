using RaldeTix.Inspection;

namespace RaldeTix.Services;

/// <summary>
/// gpu 模块的只读核对与按备份恢复。可恢复的范围只有 spoof（显卡型号备份）；driver-settings
/// （N 卡设置原值备份）、nv-display-container（显示容器原设置备份）和 dlss-indicator 只核对，
/// 由各自页面的命令恢复（BackendRecovery 不给这些记录恢复范围）。
/// </summary>
public static class GpuRecovery
{
    public static readonly string[] Scopes = ["spoof", "driver-settings", "nv-display-container", "dlss-indicator"];

    /// <summary>
    /// scope 为空时核对全部；nv-display-container 给出与 system 后端相同的单项服务快照。
    /// </summary>
    public static ReconcileSnapshot Reconcile(string scope)
    {
        if (scope == "nv-display-container") return NvDisplayContainerService.Reconcile();
        var items = new List<ReconcileItem>();
        var problems = new List<string>();
        IReadOnlyList<RegistryValueBackup> backups = [];
        try { backups = TweakBackupStore.Default.GetAllStrict(); }
        catch (Exception ex) { problems.Add("读取原值备份失败：" + ex.Message); }
        var spoof = backups.Where(GpuSpoofService.IsBackup).ToList();
        int driver = backups.Count(NvDriverSettingsService.IsBackup);
        foreach (var backup in spoof)
        {
            var status = GpuSpoofService.Evaluate(GpuSpoofService.ReadName(backup.KeyPath) is { } name ? (backup.KeyPath, name) : null, TweakBackupStore.Default);
            items.Add(new ReconcileItem { Id = "spoof", Kind = "model", State = status.Spoofed ? "spoofed" : "default", HasBackup = true, Detail = $"原型号「{backup.Data}」：{backup.KeyPath}" });
        }
        items.Add(new ReconcileItem
        {
            Id = "driver-settings", Kind = "profile", State = driver > 0 ? "modified" : "default", HasBackup = driver > 0,
            Detail = $"N 卡设置原值备份 {driver} 项。",
        });
        NvContainerBackup? container = null;
        try { container = new NvContainerRegistryBackup().Read(); }
        catch (Exception ex) { problems.Add("显示容器原设置备份无法核验：" + ex.Message); }
        if (container is not null)
            items.Add(new ReconcileItem { Id = "nv-display-container", Kind = "service", State = "modified", HasBackup = true, Detail = "显示容器原设置备份存在。" });
        var dlss = NvDlssIndicatorInspection.Read();
        items.Add(new ReconcileItem { Id = "dlss-indicator", Kind = "setting", State = dlss.Enabled switch { true => "enabled", false => "disabled", _ => "unknown" }, Detail = dlss.Detail });
        RecoveryScope[] scopes =
        [
            new() { Id = "spoof", Description = "按型号备份恢复原显卡型号并重新加载驱动", Available = spoof.Count > 0, AffectedCount = spoof.Count,
                Reason = spoof.Count > 0 ? "" : "没有显卡型号备份。" },
        ];
        return new ReconcileSnapshot
        {
            Module = "gpu",
            Summary = (problems.Count > 0 ? string.Join("；", problems) + "；" : "")
                + $"显卡型号备份 {spoof.Count} 项；N 卡设置原值备份 {driver} 项；显示容器原设置备份{(container is null ? "无" : "有")}。",
            Complete = problems.Count == 0,
            Items = scope.Length == 0 ? items : [.. items.Where(i => i.Id == scope)],
            RecoveryScopes = scope.Length == 0 ? scopes : [.. scopes.Where(s => s.Id == scope)],
        };
    }

    /// <summary>恢复型号后重新核对：恢复成功且已无型号备份才算复核通过。</summary>
    public static async Task<RecoverOutcome> RecoverSpoofAsync()
    {
        var result = await GpuSpoofService.RestoreAsync();
        var verified = Reconcile("");
        bool reverified = result.Success && verified.Complete && verified.RecoveryScopes.All(s => !s.Available);
        var message = result.Message + (reverified ? "复核通过：恢复范围已无可恢复项。" : "复核未通过，保留阻塞与原始证据。");
        return new RecoverOutcome { Scope = "spoof", Success = result.Success, Verified = reverified, Message = message, VerifiedSnapshot = verified };
    }
}
