/*
 * Coalesces refresh requests. Pulse queues at most one Refresh through the supplied dispatcher,
 * and force requests accumulate until that Refresh runs. Refresh samples through the sampler and
 * raises Updated. Start and Stop bump a generation counter, so a callback queued earlier is
 * dropped both before sampling and before notifying. Pulses before Start or after Stop are
 * ignored.
 */
namespace RaldeTix.Services;

/// <summary>合并控制面板内存刷新请求，经调度器派发后刷新并通知；停止或重新启动后丢弃过期请求。</summary>
internal sealed class DashboardMemoryObserver
{
    private DashboardMemorySampler _sampler;
    private Func<bool?> _game;
    private Func<Action, bool> _dispatch;
    private readonly object _gate = new();
    private bool _active;
    private bool _queued;
    private bool _force;
    private int _generation;

    public DashboardMemoryObserver(DashboardMemorySampler sampler, Func<bool?> game, Func<Action, bool> dispatch)
    { _sampler = sampler; _game = game; _dispatch = dispatch; }

    internal event Action<DashboardMemoryReading>? Updated;

    internal void Start()
    {
        // The forced pulse makes the first reading bypass the sampler's 2-second cache.
        lock (_gate) { _active = true; _generation++; _queued = false; _force = false; }
        Pulse(true);
    }

    internal void Stop() { lock (_gate) { _active = false; _generation++; _queued = false; _force = false; } }

    internal void Pulse(bool force = false)
    {
        int generation;
        lock (_gate)
        {
            if (!_active) return;
            // Force is recorded even when a refresh is already queued, so the pending refresh
            // picks it up.
            _force |= force;
            if (_queued) return;
            _queued = true;
            generation = _generation;
        }
        // 派发失败时撤销排队标记，允许下一次请求重新派发。
        if (!_dispatch(() => Refresh(generation)))
        {
            // The flag is reset only when the generation is unchanged, because Start or Stop has
            // already cleared it.
            lock (_gate) { if (_active && generation == _generation) _queued = false; }
        }
    }

    private void Refresh(int generation)
    {
        bool force;
        lock (_gate)
        {
            if (!_active || generation != _generation) return;
            force = _force;
            _force = false;
            // Clearing the flag before sampling lets a Pulse that arrives during the sample queue
            // another refresh.
            _queued = false;
        }
        var reading = _sampler.Refresh(_game(), force);
        lock (_gate)
        {
            // Sampling ran outside the lock, so a Stop or Start during it discards this result.
            if (!_active || generation != _generation) return;
        }
        Updated?.Invoke(reading);
    }
}
