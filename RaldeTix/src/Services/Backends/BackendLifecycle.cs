using RaldeTix.Backends;

namespace RaldeTix.Services.Backends;

/// <summary>后端会话的交接、核对准备与恢复后释放。</summary>
internal static class BackendLifecycle
{
    /// <summary>
    /// Retired modules are still looked up so old records keep their display name; an unknown id is
    /// shown as given.
    /// </summary>
    internal static string ModuleDisplayName(string module) =>
        BackendModules.All.TryGetValue(module, out var spec) || BackendModules.Retired.TryGetValue(module, out spec)
            ? spec.DisplayName : module;

    /// <summary>停止全部已启动后端；返回仍需核对的模块。</summary>
    internal static async Task<IReadOnlyList<string>> PrepareHandoverAsync(string reason)
    {
        Log.Info(reason + "：停止全部官方后端。");
        return await BackendSessions.DrainAllAsync(null);
    }

    /// <summary>先安全停止待核对模块的原后端并刷新子进程证据，再读取待核对记录。</summary>
    internal static async Task<IReadOnlyList<BackendUnconfirmedStore.Review>> PrepareReviewAsync(IReadOnlyCollection<string>? modules)
    {
        // A null module set selects every module.
        bool Selected(string module) => modules is null || modules.Contains(module);
        var pending = BackendUnconfirmedStore.PendingModules().Where(Selected).ToArray();
        // Sessions already confirmed exited are skipped; the rest stop in parallel, each under its
        // own module's timeout.
        await Task.WhenAll(BackendSessions.Snapshot()
            .Where(c => Selected(c.ModuleId) && (c.RequiresAttention || pending.Contains(c.ModuleId)) && !c.ExitConfirmed)
            .Select(c => c.QuiesceAsync(BackendSessions.StopTimeoutFor(c.ModuleId))));
        foreach (var module in pending)
        {
            // One module's refresh failure is only logged, so the other modules and the review
            // read still run.
            try { BackendUnconfirmedStore.RefreshChildren(module); }
            catch (Exception ex) { Log.Warn("核对前刷新子进程证据失败：" + module + "；" + ex.Message); }
        }
        return BackendUnconfirmedStore.ReviewAll().Where(r => Selected(r.Module)).ToArray();
    }

    /// <summary>记录归档后释放该模块已确认退出的会话，使下次操作可以启动新后端。</summary>
    internal static async Task ReleaseRecoveredSessionsAsync(string module)
    {
        foreach (var client in BackendSessions.Snapshot().Where(c => c.ModuleId == module))
            await client.ReleaseExitedSessionAsync();
        PageBackendSessions.Manager.Current?.RefreshReviewedExit();
    }

    internal static async Task<string> AcknowledgeCurrentStateAsync(BackendUnconfirmedStore.Review review, ReconcileSnapshot? snapshot)
    {
        // Checked before archiving; sessions are released only after the record is archived.
        if (!BackendRecovery.CanKeepCurrentState(review, snapshot))
            throw new InvalidOperationException("当前状态尚未完成核对，不能保留并归档。");
        var evidence = BackendUnconfirmedStore.AcknowledgeCurrentState(review);
        await ReleaseRecoveredSessionsAsync(review.Module);
        return evidence;
    }
}
