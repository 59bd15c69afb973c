// Stand-in: the plugin host (plugin processes, their IPC sessions and the plugin pages) is not
// part of this build, so no plugin can be started. This runtime hands the update/uninstall
// handover its operation block and drains the (always empty) set of running plugins.
namespace RaldeTix.Services;

/// <summary>插件运行时：交接期间阻挡新的插件操作；本版本没有可启动的插件进程，阻挡只需释放。</summary>
internal sealed class PluginRuntime
{
    internal IDisposable BlockNewOperations() => new Block();

    /// <summary>停止脱机模式下仍在运行的旧版插件；返回未能停止者的说明。</summary>
    internal Task<IReadOnlyList<string>> DrainOfflinePluginsAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        return Task.FromResult<IReadOnlyList<string>>([]);
    }

    private sealed class Block : IDisposable
    {
        public void Dispose() { }
    }
}
