/*
 * Runs a background loop that serves a current-user named pipe, whose name is derived from the
 * program directory, and reads one request line per connection to pick an install, uninstall or
 * removal preparation. The preparation runs on the UI dispatcher, and its result goes back to the
 * client as one "code|Base64" line. A ready handover queues the exit action and ends the loop.
 * Every other outcome disposes the handover and waits for the next client on a fresh pipe.
 */
using RaldeTix.Services;
using System.IO.Pipes;
using Microsoft.UI.Dispatching;
using System.Security.Cryptography;
using System.Text;

namespace RaldeTix.Native;

/// <summary>安装与卸载共用的非提升交接通道。仅限当前用户连接；管道名由程序目录路径派生。</summary>
internal static class DeploymentPipe
{
    internal delegate Task<DeploymentHandover> PrepareDeployment(bool uninstall);
    /// <summary>
    /// The path is made absolute, stripped of a trailing backslash and upper-cased, so "C:\App\"
    /// and "c:\app" give the same name; the 24 hex characters are the first 12 bytes of the
    /// SHA-256.
    /// </summary>
    internal static string NameFor(string root) => "RaldeTix.Deployment." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(root).TrimEnd('\\').ToUpperInvariant()))).Substring(0, 24);
    /// <summary>
    /// Matching is exact and case-sensitive, and the version suffix is part of the token; anything
    /// else, including the empty string used for end of stream, yields null and the connection is
    /// dropped.
    /// </summary>
    internal static Func<Task<DeploymentHandover>>? SelectPreparation(string request, PrepareDeployment prepare, Func<Task<DeploymentHandover>> prepareRemoval) => request switch
    {
        "INSTALL/1" => () => prepare(false),
        "UNINSTALL/1" => () => prepare(true),
        "UNINSTALL/2" => prepareRemoval,
        _ => null
    };
    public static void Start(DispatcherQueue dispatcher, PrepareDeployment prepare, Func<Task<DeploymentHandover>> prepareRemoval, Action exit)
    {
        // SuppressFlow keeps the caller's ExecutionContext, including any async-local values, out
        // of the long-running loop.
        using (ExecutionContext.SuppressFlow())
            Task.Run(async () =>
            {
                while (true)
                {
                    DeploymentHandover? permit = null;
                    try
                    {
                        // Only one server instance is allowed, so one client is served at a time;
                        // the using closes the connection at the end of each iteration.
                        using var pipe = new NamedPipeServerStream(NameFor(AppContext.BaseDirectory), PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                        await pipe.WaitForConnectionAsync();
                        // The ten-minute token bounds only the request read; the preparation and
                        // the replies are not cancelled by it.
                        using var deadline = new CancellationTokenSource(TimeSpan.FromMinutes(10));
                        // leaveOpen is true on reader and writer so that only the pipe's own using
                        // closes the stream.
                        using var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, true);
                        using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, true) { AutoFlush = true };
                        string? request = await reader.ReadLineAsync(deadline.Token);
                        Func<Task<DeploymentHandover>>? preparation = SelectPreparation(request ?? "", prepare, prepareRemoval);
                        if (preparation is null) continue;
                        try
                        {
                            // RunContinuationsAsynchronously keeps the code after the await below
                            // from running on the dispatcher thread that sets the result.
                            var completion = new TaskCompletionSource<DeploymentHandover>(TaskCreationOptions.RunContinuationsAsynchronously);
                            // Preparation must run on the dispatcher, and its exception is
                            // forwarded into the completion so that the await below rethrows it.
                            if (!dispatcher.TryEnqueue(async () => { try { completion.SetResult(await preparation()); } catch (Exception ex) { completion.SetException(ex); } }))
                                throw new InvalidOperationException("主窗口已停止响应。");
                            permit = await completion.Task;
                        }
                        catch (Exception ex)
                        {
                            Log.Error("安装/卸载准备失败", ex);
                            // A failure reply uses the same "code|Base64" shape as success, and
                            // Base64 keeps a message with line breaks on a single line.
                            await writer.WriteLineAsync("2|" + Convert.ToBase64String(Encoding.UTF8.GetBytes(ex.Message)));
                            continue;
                        }
                        // A failed write is only logged, so a ready handover still leads to exit.
                        try { await writer.WriteLineAsync($"{permit.ExitCode}|{Convert.ToBase64String(Encoding.UTF8.GetBytes(permit.Detail))}"); }
                        catch (Exception ex) { Log.Warn("交接结果发送失败：" + ex.Message); }
                        // The else binds to the inner if: the loop breaks only once exit is
                        // queued, and a failed enqueue throws to the outer catch, which logs it
                        // and keeps serving.
                        if (permit.Ready)
                            if (!dispatcher.TryEnqueue(() => exit())) throw new InvalidOperationException("无法提交安全退出。");
                            else break;
                    }
                    catch (Exception ex) { Log.Error("安装/卸载交接通道失败", ex); }
                    // The break path skips this, so a handover that led to exit is not disposed
                    // here.
                    permit?.Dispose();
                    permit = null;
                }
            });
    }
}
