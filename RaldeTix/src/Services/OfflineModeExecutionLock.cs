using System.IO;

namespace RaldeTix.Services;

/// <summary>脱机记录的操作锁：同一时刻只有一个进程读改脱机记录或执行恢复。</summary>
public sealed class OfflineModeExecutionLock : IDisposable
{
    private readonly FileStream _file;
    private OfflineModeExecutionLock(FileStream file) => _file = file;

    /// <summary>在超时内等待取得锁；超时返回 null，取消时抛出。</summary>
    public static async Task<OfflineModeExecutionLock?> WaitAcquireAsync(OfflineModeStateStore store, TimeSpan timeout, CancellationToken token)
    {
        // The deadline is checked after each failed attempt, so even a zero timeout makes one
        // attempt.
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            if (store.TryLock("operation.lock") is { } file) return new OfflineModeExecutionLock(file);
            if (DateTime.UtcNow >= deadline) return null;
            // Polls every 50 ms. The delay throws on cancellation as well.
            await Task.Delay(50, token);
        }
    }

    public void Dispose() => _file.Dispose();
}
