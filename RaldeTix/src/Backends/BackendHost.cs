/*
 * Runs an official backend process. RunAsync validates environment variables and arguments, checks
 * the handler map against the module whitelist, then passes the pipe name and host PID to
 * ServeAsync. ServeAsync connects as a pipe client, confirms the pipe server is the given host
 * PID, and answers a hello frame with a ready frame. It then loops over incoming frames, running
 * at most one invoke at a time through RunHandlerAsync on the thread pool, and sends results,
 * progress, pongs and periodic status snapshots through one BackendPipeWriter. Every exit from
 * that loop passes through a finally that cancels and awaits the running command, runs OnStopping
 * and writes a final stopped status.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using RaldeTix.Services;
using Microsoft.Win32.SafeHandles;

namespace RaldeTix.Backends;

/// <summary>
/// 官方后端宿主主循环。每个内置后端可执行文件的 Main 委托给此类。
/// 命令串行执行；单请求超时自取消；取消只设置 CTS；
/// 收到 stop 或宿主管道 EOF 时关闭，排空在途命令并执行收尾后退出。
/// </summary>
public static class BackendHost
{
    /// <summary>
    /// Process exit codes: 2 for bad arguments or a rejected isolated data root, 3 for a failed
    /// handshake or server PID mismatch, 4 for a connect timeout or an unhandled exception, 5 for a
    /// frame from another session; normal shutdown and cancellation return 0.
    /// </summary>
    private const int ExitUsage = 2;
    private const int ExitHandshake = 3;
    private const int ExitPipe = 4;
    private const int ExitProtocol = 5;

    /// <summary>取得命名管道服务端进程 PID，用于确认连接的是宿主进程。</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint pid);

    /// <summary>入口：解析监听器参数，连接宿主管道后进入帧循环。</summary>
    public static async Task<int> RunAsync(
        BackendHostOptions options, string[] args,
        CancellationToken hostToken = default)
    {
        // 隔离 dev 后端进程以隔离根开工；异常根 fail-closed，绝不落回真实数据目录。
        var isolatedRoot = Environment.GetEnvironmentVariable("RALDETIX_BACKEND_ISOLATED_ROOT");
        var isolatedId = Environment.GetEnvironmentVariable("RALDETIX_BACKEND_ISOLATED_ID");
        // Isolation is all-or-nothing: setting either variable requires both, and the id must be a
        // valid GUID. For example, a root with no id returns ExitUsage rather than running against
        // the default data root.
        if (!string.IsNullOrWhiteSpace(isolatedRoot) || !string.IsNullOrWhiteSpace(isolatedId))
        {
            if (string.IsNullOrWhiteSpace(isolatedRoot) || string.IsNullOrWhiteSpace(isolatedId)
                || !Guid.TryParse(isolatedId, out var isolatedGuid))
            {
                return ExitUsage;
            }
            // Any exception while configuring the isolated root also ends with ExitUsage, so
            // serving never starts with an unconfigured root.
            try { AppDataPaths.ConfigureIsolatedDataRoot(isolatedRoot!, isolatedGuid); }
            catch (Exception ex)
            {
                Console.Error.WriteLine("隔离测试数据根拒绝：" + ex.Message);
                return ExitUsage;
            }
        }
        // 启动期自检：处理器映射必须与白名单完全一致，不一致立即拒绝启动。
        foreach (var key in options.Handlers.Keys)
        {
            // Together the two loops require the handler keys and the whitelist to be the same
            // set. The exception is thrown outside the try below, so it escapes RunAsync instead
            // of becoming an exit code.
            if (!options.Module.Commands.Contains(key))
                throw new BackendContractException(
                    $"处理器命令“{key}”不在模块 {options.Module.Id} 白名单内，拒绝启动。");
        }
        foreach (var allowed in options.Module.Commands)
        {
            if (!options.Handlers.ContainsKey(allowed))
                throw new BackendContractException(
                    $"模块 {options.Module.Id} 的白名单命令“{allowed}”未注册处理器，拒绝启动。");
        }

        // --describe is answered before any pipe argument is checked, and it prints commands in
        // ordinal order so the output is stable.
        if (args.Contains("--describe", StringComparer.Ordinal))
        {
            var m = options.Module;
            Console.WriteLine(
                $"RaldeTix official backend: {m.Id} ({m.DisplayName}) exe={m.ExecutableName}");
            Console.WriteLine(
                "commands=" + string.Join(",", m.Commands.OrderBy(c => c, StringComparer.Ordinal)));
            return 0;
        }

        // --self-check short-circuits only when a SelfCheck delegate is supplied; without one the
        // flag is ignored and normal argument validation follows.
        if (args.Contains("--self-check", StringComparer.Ordinal) && options.SelfCheck is not null)
            return await options.SelfCheck();

        var backend = GetArgument(args, "--backend");
        var pipe = GetArgument(args, "--pipe");
        // GetArgument yields null for a missing flag or a flag with no value, so TryParse fails.
        // --host-pid must be a positive integer, --backend must equal the module id exactly, and
        // --pipe must be non-blank.
        if (!int.TryParse(GetArgument(args, "--host-pid"), out var hostPid) || hostPid <= 0
            || !string.Equals(backend, options.Module.Id, StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(pipe))
        {
            return ExitUsage;
        }

        ProcessShutdownOrder.Configure(false);
        Log.Info($"官方后端启动：module={options.Module.Id}, pipe={pipe}");

        // Raising the priority is best-effort: a failure is logged and startup continues. Refresh
        // drops cached process data so the logged read-back is queried again.
        if (options.InitialPriorityClass is { } requestedPriority)
        {
            try
            {
                using var current = Process.GetCurrentProcess();
                current.PriorityClass = requestedPriority;
                current.Refresh();
                Log.Info($"官方后端自身优先级：module={options.Module.Id}；请求={requestedPriority}；回读={current.PriorityClass}");
            }
            catch (Exception ex)
            {
                Log.Warn($"后端自身优先级设置未完成：module={options.Module.Id}；{ex.Message}");
            }
        }

        // Host cancellation surfacing as OperationCanceledException counts as a clean exit (0).
        // Any other exception from serving, such as a failed ready write or self-hash, maps to
        // ExitPipe.
        try
        {
            return await ServeAsync(options, pipe, hostPid, hostToken);
        }
        catch (OperationCanceledException)
        {
            return 0;
        }
        catch (Exception ex)
        {
            Log.Error("官方后端异常退出", ex);
            return ExitPipe;
        }
    }

    private static async Task<int> ServeAsync(BackendHostOptions options, string pipeName,
        int hostPid, CancellationToken hostToken)
    {
        // CurrentUserOnly restricts the connection to a pipe owned by the same user; Asynchronous
        // enables the awaited reads and writes below.
        await using var pipe = new NamedPipeClientStream(
            ".", pipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);

        using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(hostToken))
        {
            // Connecting gets 15 s. A host cancellation during the connect is reported the same
            // way as the timeout, with ExitPipe.
            connectCts.CancelAfter(TimeSpan.FromSeconds(15));
            try { await pipe.ConnectAsync(connectCts.Token); }
            catch (OperationCanceledException) { Log.Warn("官方后端：连接宿主管道超时。"); return ExitPipe; }
        }

        // Asks Windows for the PID of the pipe server process. A failed call, or a PID other than
        // --host-pid, ends with ExitHandshake before any frame is read.
        if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var serverPid)
            || serverPid != hostPid)
        {
            return ExitHandshake;
        }

        var writer = new BackendPipeWriter(pipe);
        using var serveCts = CancellationTokenSource.CreateLinkedTokenSource(hostToken);

        BackendFrame? hello;
        using (var handshakeCts = CancellationTokenSource.CreateLinkedTokenSource(serveCts.Token))
        {
            handshakeCts.CancelAfter(options.HandshakeTimeout);
            // A timed-out read and a pipe closed before hello both end up as null here and yield
            // ExitHandshake.
            try { hello = await BackendFrameStream.ReadFrameAsync(pipe, handshakeCts.Token); }
            catch (OperationCanceledException) { hello = null; }
        }

        if (hello is null)
        {
            Log.Warn("官方后端：未在超时内收到 hello。");
            return ExitHandshake;
        }

        // The hello must be a Hello frame naming this module. Its payload is parsed next, and a
        // contract failure there is also a handshake failure.
        if (hello.Type != BackendFrameType.Hello
            || !string.Equals(hello.Module, options.Module.Id, StringComparison.Ordinal))
        {
            Log.Warn($"官方后端：hello 非法（type={hello.Type}, module={hello.Module}）。");
            return ExitHandshake;
        }

        BackendHello parsed;
        try { parsed = BackendMessages.ParseHello(hello.Payload); }
        catch (BackendContractException ex)
        {
            Log.Warn("官方后端：hello 校验失败：" + ex.Message);
            return ExitHandshake;
        }

        // The session id from hello is fixed for the connection; every later frame is checked
        // against it.
        var sessionId = hello.SessionId;
        // The ready frame echoes the hello nonce and reports version, PID, UTC start ticks,
        // executable path and its SHA-256, plus the version values from options. It answers under
        // the hello's request id.
        var ready = new BackendReady(
            parsed.Nonce, options.Module.Id, AssemblyVersionText(),
            0, Environment.ProcessId, ProcessStartTicks(),
            Environment.ProcessPath ?? "", SelfSha256(),
            options.GameInstallationScopeVersion, options.ClockValueVersion, options.ManualAsdVersion,
            options.ClockEnvironmentVersion, options.NvSettingsSaveVersion, options.NvDisplayContainerVersion);
        // This write sits before the loop's try, so an exception here leaves ServeAsync without
        // sending any stopped status.
        await writer.WriteAsync(BackendMessages.EncodeReady(options.Module.Id, sessionId, hello.RequestId, ready));
        Log.Info($"官方后端就绪：pid={ready.Pid}, version={ready.ModuleVersion}, session={sessionId:D}");

        // Request ids accepted in this session. An id is recorded only after it passes the busy
        // and whitelist checks, so an id rejected as busy can be retried.
        var seen = new HashSet<Guid>();
        CancellationTokenSource? activeRequestCts = null;
        // At most one command runs at a time. inFlight, inFlightRequest, inFlightCommand and
        // activeRequestCts describe it together and are cleared together.
        Task<BackendResult>? inFlight = null;
        // The pending read is kept across iterations so only one read is outstanding on the pipe;
        // it is cleared only after its frame is consumed.
        Task<BackendFrame?>? readTask = null;
        Guid inFlightRequest = Guid.Empty;
        string inFlightCommand = "";
        var exitAfterCurrent = false;
        var stopping = false;
        // The busy-status timer is reused across iterations so arriving frames don't restart the
        // interval; it resets when it fires or when the command completes.
        Task? statusDelay = null;

        void RequestInFlightCancellation()
        {
            // RunHandlerAsync disposes the request source when the command ends, but this field is
            // cleared only once the result is written. A cancel in that window is therefore
            // swallowed as ObjectDisposedException.
            try { activeRequestCts?.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        async Task<bool> CompleteInFlightIfDoneAsync()
        {
            // Acts only on a completed task, so the await below does not wait. RunHandlerAsync has
            // already turned handler exceptions into results.
            if (inFlight is null || !inFlight.IsCompleted) return false;
            var finishedWriter = writer;
            var module = options.Module.Id;
            var session = sessionId;
            var request = inFlightRequest;
            var outcome = await inFlight;
            await finishedWriter.SafeWriteAsync(BackendMessages.EncodeResult(module, session, request, outcome));
            // The exit decision reads the command name before it is reset. Returning true makes
            // the caller break out of the loop after the result is sent.
            exitAfterCurrent = options.Module.ExitAfterCommands.Contains(inFlightCommand);
            inFlight = null;
            activeRequestCts = null;
            inFlightRequest = Guid.Empty;
            inFlightCommand = "";
            return exitAfterCurrent;
        }

        try
        {
            // The loop ends when the host token is cancelled or through the breaks below; each
            // iteration handles at most one frame or one status push.
            while (!hostToken.IsCancellationRequested)
            {
                readTask ??= BackendFrameStream.ReadFrameAsync(pipe, serveCts.Token);
                BackendFrame? frame = null;

                if (inFlight is not null)
                {
                    // 有在途请求：等待读帧、请求完成或定时状态推送（busy 时仍推）。
                    Task? statusTask = null;
                    // Busy pushes need both StatusWhileBusy and a StatusSource; without them the
                    // loop waits only on the read and the command.
                    if (options.StatusWhileBusy && options.StatusSource is not null)
                        statusTask = statusDelay ??= Task.Delay(options.StatusInterval, serveCts.Token);

                    Task winner;
                    if (statusTask is null)
                    {
                        winner = await Task.WhenAny(readTask, inFlight);
                    }
                    else
                    {
                        winner = await Task.WhenAny(readTask, inFlight, statusTask);
                    }

                    // A status push uses up the iteration without touching the pending read. Once
                    // serveCts is cancelled, the delay completes cancelled and is not treated as a
                    // push.
                    if (ReferenceEquals(winner, statusTask) && !serveCts.IsCancellationRequested)
                    {
                        statusDelay = null;
                        try
                        {
                            // A busy push keeps only the snapshot's data, labelled busy with the
                            // running request id. Snapshot errors are logged and never end the
                            // loop.
                            var snapshot = options.StatusSource?.Invoke();
                            if (snapshot is not null)
                                await writer.SafeWriteAsync(BackendMessages.EncodeStatus(
                                    options.Module.Id, sessionId, Guid.NewGuid(),
                                    new BackendStatus("busy", inFlightRequest, snapshot.Data)));
                        }
                        catch (Exception ex) { Log.Warn("后端忙碌状态快照推送失败：" + ex.Message); }
                        continue;
                    }
                    // A finished command is reported at once instead of waiting for the next
                    // frame.
                    if (ReferenceEquals(winner, inFlight))
                    {
                        statusDelay = null;
                        if (await CompleteInFlightIfDoneAsync())
                        {
                            Log.Info("官方后端：按需任务已完成，进程退出。");
                            break;
                        }
                        continue;
                    }
                }

                // When idle with a status source, a fresh delay races the read, so each arriving
                // frame restarts the idle interval; without a status source the loop just awaits
                // the read.
                if (inFlight is null && options.StatusSource is not null)
                {
                    // 无在途请求：读帧或定时状态推送。
                    var idleDelay = Task.Delay(options.StatusInterval, serveCts.Token);
                    if (ReferenceEquals(await Task.WhenAny(readTask, idleDelay), idleDelay))
                    {
                        try
                        {
                            // Idle pushes send the snapshot as returned.
                            var snapshot = options.StatusSource();
                            if (snapshot is not null)
                                await writer.SafeWriteAsync(BackendMessages.EncodeStatus(
                                    options.Module.Id, sessionId, Guid.NewGuid(), snapshot));
                        }
                        catch (Exception ex) { Log.Warn("官方后端：状态快照推送失败：" + ex.Message); }
                        continue;
                    }
                }

                // A pipe IOException or a cancelled read is treated as the host disconnecting: the
                // command is cancelled and the loop leaves through the finally.
                try { frame = await readTask; }
                catch (Exception ex) when (ex is IOException or OperationCanceledException)
                {
                    Log.Info($"官方后端：宿主连接结束（{ex.GetType().Name}）。");
                    RequestInFlightCancellation();
                    break;
                }
                readTask = null;

                // A null frame means end of stream from the host and is handled like a disconnect.
                if (frame is null)
                {
                    RequestInFlightCancellation();
                    break;
                }
                // A session mismatch returns ExitProtocol, but the finally still cancels and
                // awaits the command, runs OnStopping and writes the stopped status.
                if (frame.SessionId != sessionId)
                {
                    Log.Warn("官方后端：收到会话不一致的帧，断开连接。");
                    return ExitProtocol;
                }

                switch (frame.Type)
                {
                    case BackendFrameType.Invoke:
                    {
                        BackendInvoke invoke;
                        // Checks run in a fixed order: malformed payload, busy, whitelist,
                        // duplicate id, missing handler, emergency policy. Each rejection sends a
                        // Failed result under the frame's request id and keeps looping. The
                        // duplicate check marks the id as seen, so an id later blocked by policy
                        // or missing a handler is still used up.
                        try { invoke = BackendMessages.ParseInvoke(frame.Payload); }
                        catch (BackendContractException ex)
                        {
                            await writer.SafeWriteAsync(BackendMessages.EncodeResult(
                                options.Module.Id, sessionId, frame.RequestId,
                                BackendResult.Failed("invoke.malformed", ex.Message)));
                            continue;
                        }

                        // A concurrent invoke is rejected, not queued; the running command is
                        // unaffected.
                        if (inFlight is not null)
                        {
                            await writer.SafeWriteAsync(BackendMessages.EncodeResult(
                                options.Module.Id, sessionId, frame.RequestId,
                                BackendResult.Failed("backend.busy", "后端正在执行上一请求，已拒绝并发调用。")));
                            continue;
                        }
                        if (!options.Module.Commands.Contains(invoke.Command))
                        {
                            Log.Warn($"官方后端：拒绝白名单外命令“{invoke.Command}”。");
                            await writer.SafeWriteAsync(BackendMessages.EncodeResult(
                                options.Module.Id, sessionId, frame.RequestId,
                                BackendResult.Failed("command.not-allowed",
                                    $"命令“{invoke.Command}”不在模块 {options.Module.Id} 白名单内。")));
                            continue;
                        }
                        if (!seen.Add(frame.RequestId))
                        {
                            await writer.SafeWriteAsync(BackendMessages.EncodeResult(
                                options.Module.Id, sessionId, frame.RequestId,
                                BackendResult.Failed("request.duplicate", "重复的 requestId，已拒绝。")));
                            continue;
                        }
                        if (!options.Handlers.TryGetValue(invoke.Command, out var handler))
                        {
                            await writer.SafeWriteAsync(BackendMessages.EncodeResult(
                                options.Module.Id, sessionId, frame.RequestId,
                                BackendResult.Failed("command.not-implemented", $"命令“{invoke.Command}”尚未实现。")));
                            continue;
                        }
                        if (EmergencyPolicies.BlockReason(invoke.Command) is { } blocked)
                        {
                            await writer.SafeWriteAsync(BackendMessages.EncodeResult(
                                options.Module.Id, sessionId, frame.RequestId,
                                BackendResult.Failed("emergency-policy.blocked", blocked)));
                            continue;
                        }

                        // 独立请求取消源：handler 的 CommandCancellationToken 观察它。
                        var requestId = frame.RequestId;
                        // These fields are set before the task starts so a cancel frame that
                        // follows can match this request id.
                        inFlightRequest = requestId;
                        inFlightCommand = invoke.Command;
                        // Linked to serveCts, so host cancellation also cancels the command.
                        // Ownership passes to RunHandlerAsync, which disposes it.
                        var requestCts = CancellationTokenSource.CreateLinkedTokenSource(serveCts.Token);
                        activeRequestCts = requestCts;
                        // The deadline is the module's per-command timeout plus CommandGrace. For
                        // example, a 30 s timeout with 5 s grace cancels the token 35 s after
                        // start.
                        var timeout = BackendModules.TimeoutFor(options.Module.Id, invoke.Command)
                                      + options.CommandGrace;
                        requestCts.CancelAfter(timeout);

                        // Captures the local requestId, so progress stays tagged with this request
                        // even after the in-flight fields are reset.
                        void emitProgress(BackendProgress p)
                            => writer.SafeWriteProgress(options.Module.Id, sessionId, requestId, p);
                        var context = new BackendCommandContext(
                            invoke.Command, invoke.Args, sessionId, requestId,
                            requestCts.Token, emitProgress);

                        // Task.Run keeps a handler's synchronous work off the frame loop, so
                        // reads, cancels and pings are still processed while it runs.
                        inFlight = Task.Run(() => RunHandlerAsync(handler, context, requestCts));
                        break;
                    }
                    case BackendFrameType.Cancel:
                    {
                        Guid target;
                        try { target = BackendMessages.ParseCancel(frame.Payload); }
                        catch (BackendContractException ex)
                        {
                            await writer.SafeWriteAsync(BackendMessages.EncodeResult(
                                options.Module.Id, sessionId, frame.RequestId,
                                BackendResult.Failed("cancel.malformed", ex.Message)));
                            continue;
                        }
                        // A cancel acts only when it names the running request; otherwise it is
                        // ignored without a reply. A valid cancel gets no direct reply either,
                        // since the outcome arrives as the command's result frame.
                        if (inFlight is not null && target == inFlightRequest)
                        {
                            Log.Info($"官方后端：收到取消请求 {target:D}。");
                            RequestInFlightCancellation();
                        }
                        break;
                    }
                    case BackendFrameType.Stop:
                        // Stop does not end the loop directly: it cancels the command and sets
                        // stopping, and the drain step below waits for the result.
                        stopping = true;
                        Log.Info("官方后端：收到停止请求，开始排空。");
                        RequestInFlightCancellation();
                        break;
                    case BackendFrameType.Ping:
                        // The pong echoes the ping's request id.
                        await writer.SafeWriteAsync(BackendMessages.EncodePong(
                            options.Module.Id, sessionId, frame.RequestId));
                        break;
                    default:
                        Log.Warn($"官方后端：忽略不适用帧 {frame.Type}。");
                        break;
                }

                // Checked after each frame so a command that finished meanwhile is reported, and
                // an exit-after command ends the process.
                if (await CompleteInFlightIfDoneAsync())
                {
                    Log.Info("官方后端：按需任务已完成，进程退出。");
                    break;
                }
                // Without a stop, keep looping; with a stop and nothing running, leave at once;
                // otherwise drain.
                if (!stopping)
                    continue;
                if (inFlight is null)
                    break;

                // 排空在途请求，最多等待 15 s；超出则继续等待其结束并回报结果。
                try
                {
                    // The drain waits up to 15 s, or less if the host token fires. WaitAsync only
                    // stops the waiting, not the command itself.
                    using var drainCts = CancellationTokenSource.CreateLinkedTokenSource(hostToken);
                    drainCts.CancelAfter(TimeSpan.FromSeconds(15));
                    var w = writer;
                    var module = options.Module.Id;
                    var session = sessionId;
                    var req = inFlightRequest;
                    var result = await inFlight.WaitAsync(drainCts.Token);
                    await w.SafeWriteAsync(BackendMessages.EncodeResult(module, session, req, result));
                }
                catch (OperationCanceledException)
                {
                    Log.Warn("官方后端：在途请求未能在排空窗口内收尾。");
                    var w = writer;
                    var module = options.Module.Id;
                    var session = sessionId;
                    var req = inFlightRequest;
                    // After the window the command is awaited without limit and its result sent,
                    // so the stopped request still gets a result frame before the stopped status.
                    var result = await inFlight;
                    await w.SafeWriteAsync(BackendMessages.EncodeResult(module, session, req, result));
                }
                // Cleared so the finally doesn't await it a second time.
                inFlight = null;
                break;
            }
        }
        finally
        {
            // Runs on every path out of the loop, including the ExitProtocol return. The command
            // is cancelled and awaited first, so OnStopping never runs alongside it.
            RequestInFlightCancellation();
            if (inFlight is not null)
                await inFlight;

            OperationResult? cleanupResult = null;
            if (options.OnStopping is not null)
            {
                // An OnStopping exception becomes a failed OperationResult, so the stopped status
                // still carries a cleanup outcome.
                try { cleanupResult = await options.OnStopping(); }
                catch (Exception ex) { cleanupResult = OperationResult.Fail("后端收尾恢复未确认：" + ex.Message); }
            }
            // The final stopped status has no request id. Its data is the serialized cleanup
            // result, or null when OnStopping is not set.
            await writer.SafeWriteAsync(BackendMessages.EncodeStatus(
                options.Module.Id, sessionId, Guid.NewGuid(), new BackendStatus(
                    "stopped", null, cleanupResult is null ? default(JsonElement?) :
                    System.Text.Json.JsonSerializer.SerializeToElement(cleanupResult, BackendJson.SerializerOptions))));

            // Flush errors are ignored because the host may already have closed the pipe.
            try { await writer.FlushAsync(); } catch { }
        }

        Log.Info("官方后端退出。");
        return 0;
    }

    /// <summary>单个请求的生命周期：受控错误永不逃逸，超时/取消转成结果。</summary>
    private static async Task<BackendResult> RunHandlerAsync(
        Func<BackendCommandContext, Task<BackendResult>> handler,
        BackendCommandContext context,
        CancellationTokenSource requestCts)
    {
        // OperationCanceledException from any source (deadline, cancel frame, stop, host
        // cancellation) becomes Cancelled. BackendContractException becomes command.contract, and
        // any other exception is logged and becomes command.failed.
        try
        {
            return await handler(context);
        }
        catch (OperationCanceledException)
        {
            return BackendResult.Cancelled("command.cancelled", "命令已取消。");
        }
        catch (BackendContractException ex)
        {
            return BackendResult.Failed("command.contract", "参数校验失败：" + ex.Message);
        }
        catch (Exception ex)
        {
            Log.Error($"官方后端：命令 {context.Command} 执行异常", ex);
            return BackendResult.Failed("command.failed", "执行异常：" + ex.Message);
        }
        finally
        {
            // Disposing here also ends the pending CancelAfter timer; the loop's cancel helper
            // tolerates the disposed source.
            requestCts.Dispose();
        }
    }

    private static string AssemblyVersionText()
    {
        // An unset Build is -1 and is clamped to 0. For example, version 1.4 gives "1.4.0", and a
        // missing version gives "0.0.0".
        var version = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
        return $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";
    }

    private static long ProcessStartTicks()
    {
        using var p = Process.GetCurrentProcess();
        // The start time is converted to UTC ticks so the value doesn't depend on the local time
        // zone.
        return p.StartTime.ToUniversalTime().Ticks;
    }

    private static string SelfSha256()
    {
        // Hashes the running executable into 64 lowercase hex characters. A missing ProcessPath
        // throws, which surfaces from ServeAsync as ExitPipe.
        using var stream = File.OpenRead(Environment.ProcessPath
            ?? throw new InvalidOperationException("无法确定后端自身路径。"));
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
    }

    private static string? GetArgument(string[] args, string name)
    {
        // Takes the first exact, case-sensitive match. For example, ["--pipe", "p1"] gives "p1",
        // while a trailing "--pipe" with no value gives null.
        var index = Array.FindIndex(args, a => a.Equals(name, StringComparison.Ordinal));
        return index < 0 || index + 1 >= args.Length ? null : args[index + 1];
    }
}
