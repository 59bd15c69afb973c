/*
 * While enabled, polls a boolean reader on a background task every 2 s. It passes the result (or
 * null if the reader throws) and the UTC time the read began to the accept callback. Enabling
 * again keeps the single running loop. Disabling or disposing cancels the loop and bumps a
 * generation, so a read already in flight is not delivered.
 */
namespace RaldeTix.Services;

/// <summary>每 2 秒读取一次 Delta 运行状态的兜底观察，可随时启停。</summary>
internal sealed class DeltaObservationFallback : IDisposable
{
    private readonly Func<bool> _read;
    private readonly Action<bool?, DateTimeOffset> _accept;
    private readonly object _gate = new();
    private CancellationTokenSource? _run;
    private int _generation;
    private bool _disposed;

    public DeltaObservationFallback(Func<bool> read, Action<bool?, DateTimeOffset> accept)
    {
        _read = read;
        _accept = accept;
    }

    internal void SetEnabled(bool enabled)
    {
        lock (_gate)
        {
            if (_disposed) return;
            if (!enabled)
            {
                _generation++;
                _run?.Cancel();
                _run = null;
                return;
            }
            // A loop is already running, so no second one is started.
            if (_run is not null) return;
            var cts = _run = new CancellationTokenSource();
            int generation = ++_generation;
            _ = Task.Run(async () =>
            {
                try
                {
                    while (!cts.IsCancellationRequested)
                    {
                        var requestedAt = DateTimeOffset.UtcNow;
                        bool? running;
                        try { running = _read(); }
                        catch { running = null; }
                        // The check comes after the read, which may take time during which the
                        // poller was disabled, re-enabled or disposed. A stale loop exits instead
                        // of calling accept.
                        lock (_gate) { if (_disposed || generation != _generation || cts.IsCancellationRequested) return; }
                        _accept(running, requestedAt);
                        // Cancellation ends the delay early by throwing; the filter below swallows
                        // it only when this loop's own token was cancelled.
                        await Task.Delay(TimeSpan.FromSeconds(2), cts.Token).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
                finally { cts.Dispose(); }
            });
        }
    }

    /// <summary>
    /// Does not wait for the task. An accept call that already passed the generation check can
    /// still complete afterwards.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _generation++;
            _run?.Cancel();
            _run = null;
        }
    }
}
