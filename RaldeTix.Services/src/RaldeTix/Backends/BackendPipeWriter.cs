using System;
using System.IO;
using System.Threading.Tasks;
using RaldeTix.Services;

namespace RaldeTix.Backends;

/// <summary>
/// 管道写出端：所有帧按提交顺序逐个写出，进度、状态与结果不会交错；
/// Safe* 变体吞掉管道已断开等写出错误，只记日志。
/// </summary>
public sealed class BackendPipeWriter(Stream stream)
{
    private readonly object _sync = new();
    private Task _tail = Task.CompletedTask;

    /// <summary>排在先前提交的帧之后写出并刷新；失败抛给调用方，不影响后续帧。</summary>
    public Task WriteAsync(byte[] frame)
    {
        lock (_sync)
        {
            // Each write chains onto the current tail under the lock, so frames leave in call
            // order. ContinueWith runs whatever the previous write's outcome, so one failed frame
            // does not stop later ones.
            return _tail = _tail.ContinueWith(async _ =>
            {
                await stream.WriteAsync(frame);
                await stream.FlushAsync();
            }, TaskScheduler.Default).Unwrap();
        }
    }

    public async Task SafeWriteAsync(byte[] frame)
    {
        try { await WriteAsync(frame); }
        catch (Exception ex)
        {
            Log.Warn("后端管道写出失败：" + ex.Message);
        }
    }

    /// <summary>供命令处理器同步调用：编码后排队写出，不等待完成。</summary>
    public void SafeWriteProgress(string module, Guid sessionId, Guid requestId, BackendProgress progress)
    {
        try { _ = SafeWriteAsync(BackendMessages.EncodeProgress(module, sessionId, requestId, progress)); }
        catch (Exception ex)
        {
            Log.Warn("后端进度帧编码失败：" + ex.Message);
        }
    }

    /// <summary>等待已排队的帧写完后刷新管道。</summary>
    public async Task FlushAsync()
    {
        Task pending;
        lock (_sync) pending = _tail;
        // Failures were already raised to their own callers; they are swallowed here so the final
        // flush still runs.
        try { await pending; } catch { }
        await stream.FlushAsync();
    }
}
