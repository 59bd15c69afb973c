// Stand-in: the plugin host (plugin processes, their IPC sessions and the plugin pages) is not
// part of this build, so no plugin can be started. This runtime keeps the operation block that the
// update/uninstall handover takes, and drains the (always empty) set of running plugins.
namespace RaldeTix.Services;

/// <summary>插件运行时：交接期间阻挡新的插件操作；本版本没有可启动的插件进程。</summary>
internal sealed class PluginRuntime
{
    private int _blocks;

    internal bool IsBlocked => Volatile.Read(ref _blocks) > 0;

    internal IDisposable BlockNewOperations()
    {
        Interlocked.Increment(ref _blocks);
        return new Block(this);
    }

    /// <summary>停止脱机模式下仍在运行的旧版插件；返回未能停止者的说明。</summary>
    internal Task<IReadOnlyList<string>> DrainOfflinePluginsAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        return Task.FromResult<IReadOnlyList<string>>([]);
    }

    private sealed class Block(PluginRuntime owner) : IDisposable
    {
        private PluginRuntime? _owner = owner;
        public void Dispose() { if (Interlocked.Exchange(ref _owner, null) is { } o) Interlocked.Decrement(ref o._blocks); }
    }
}
