namespace RaldeTix.Services.Backends;

internal static partial class FrameBackendReadiness
{
    /// <summary>
    /// Empty when frame work may start. Otherwise names the first reason: legacy offline recovery,
    /// a pending record, or a session whose result or exit is unconfirmed for a required module.
    /// </summary>
    internal static string DescribeBlocker(bool includesGpu)
    {
        if (OfflineModeGuard.BlocksNormalAutomation)
            return "旧版脱机恢复尚未完成，帧格操作暂不执行。";
        var modules = RequiredModules(includesGpu);
        var pending = BackendUnconfirmedStore.PendingModules().Where(modules.Contains).ToArray();
        if (pending.Length > 0)
            return string.Join("、", pending.Select(BackendLifecycle.ModuleDisplayName)) + "有待核对记录，请先在设置中核对与恢复。";
        var unconfirmed = BackendSessions.Snapshot()
            .Where(c => modules.Contains(c.ModuleId) && (c.RequiresAttention || !c.IsUsable && !c.ExitConfirmed))
            .Select(c => BackendLifecycle.ModuleDisplayName(c.ModuleId)).Distinct().ToArray();
        return unconfirmed.Length > 0
            ? string.Join("、", unconfirmed) + "上次操作结果或退出尚未确认，请先核对未确认操作。"
            : "";
    }
}
