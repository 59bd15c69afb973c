/*
 * Holds disposable leases and disposes them together, newest first, unless the scope was committed
 * first. Hold accepts leases only while the scope is open; Commit makes Dispose do nothing, but
 * Release still disposes.
 */
namespace RaldeTix.Services.Backends;

internal sealed class ExitOperationScope : IDisposable
{
    private readonly object _gate = new();
    private readonly List<IDisposable> _leases = [];
    private bool _committed;
    private bool _released;
    internal void Hold(IDisposable? lease)
    { if (lease is null) return; lock (_gate) if (!_released && !_committed) { _leases.Add(lease); return; } lease.Dispose(); throw new InvalidOperationException("退出准入范围已结束。"); }
    internal void Commit() { lock (_gate) { if (_released) throw new InvalidOperationException("退出准入范围已释放。"); _committed = true; } }
    internal void Release() => ReleaseCore(true);
    /// <summary>
    /// Leases are copied and cleared under the lock and then disposed outside it, so a second call
    /// returns early. One failing lease does not stop the rest, and all failures are thrown
    /// together afterwards.
    /// </summary>
    private void ReleaseCore(bool force) { IDisposable[] all; lock (_gate) { if (_released || (_committed && !force)) return; _released = true; all = [.. _leases]; _leases.Clear(); } List<Exception>? failures = null; for (var i = all.Length - 1; i >= 0; i--) try { all[i].Dispose(); } catch (Exception e) { (failures ??= []).Add(e); } if (failures is not null) throw new AggregateException("退出准入释放失败。", failures); }
    public void Dispose() => ReleaseCore(false);
}
