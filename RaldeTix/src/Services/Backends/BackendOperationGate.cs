namespace RaldeTix.Services.Backends;

/// <summary>
/// 更新、卸载与核对期间阻挡新的后台操作；持有 AllowControlOperations 的异步流程
/// （停止、核对与恢复）仍可通过。Handover 串行化交接与启动恢复。
/// </summary>
internal static class BackendOperationGate
{
    /// <summary>
    /// A count, not a flag: overlapping blocks keep the gate shut until each one is disposed.
    /// </summary>
    private static int _blocks;
    /// <summary>
    /// Flows into calls awaited by the holder, not into other flows.
    /// </summary>
    private static readonly AsyncLocal<int> Control = new();
    internal static readonly SemaphoreSlim Handover = new(1, 1);

    internal static void Check()
    {
        if (Volatile.Read(ref _blocks) > 0 && Control.Value == 0)
            throw new InvalidOperationException("程序正在交接或核对官方后端，未执行新的后台操作。");
    }

    /// <summary>交接、核对或恢复正阻挡新操作（不计当前流程的控制许可）。</summary>
    internal static bool Blocked => Volatile.Read(ref _blocks) > 0;

    internal static IDisposable BlockNewOperations()
    {
        Interlocked.Increment(ref _blocks);
        return new Release(() => Interlocked.Decrement(ref _blocks));
    }

    /// <summary>只对当前异步流程生效；Dispose 须在同一流程内调用。</summary>
    internal static IDisposable AllowControlOperations()
    {
        Control.Value++;
        return new Release(() => Control.Value--);
    }

    private sealed class Release(Action release) : IDisposable
    {
        private Action? _release = release;
        /// <summary>
        /// Exchange makes Dispose run the release once, so a repeated Dispose never decrements
        /// twice.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
    }
}
