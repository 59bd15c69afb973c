// Stand-in: with no plugin host in this build, the handover only has to stop what the runtime
// holds and to report plugin restores that are still pending.
namespace RaldeTix.Services;

/// <summary>更新/卸载前的插件交接；返回空串表示可以继续。</summary>
internal static class PluginLifecycleGuard
{
    internal static async Task<string> PrepareHandoverAsync(PluginManager plugins, PluginRuntime runtime, string reason,
        bool restorePersistentSettings, bool restorePluginStateChanges)
    {
        var failures = (await runtime.DrainOfflinePluginsAsync(CancellationToken.None)).ToList();
        if (restorePersistentSettings || restorePluginStateChanges)
            failures.AddRange(plugins.PendingRestore.Select(id => id + "：插件修改尚未恢复。"));
        if (failures.Count > 0) Log.Warn(reason + "：插件交接未完成：" + string.Join("；", failures));
        return string.Join("；", failures);
    }
}
