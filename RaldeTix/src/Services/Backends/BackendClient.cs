using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using RaldeTix.Backends;

namespace RaldeTix.Services.Backends;

/// <summary>
/// 一个官方后端进程的会话：宿主创建管道服务端，启动 Backends\RaldeTix.Backend.&lt;Module&gt;.exe，
/// 完成 hello/ready 握手后经同一管道收发 invoke/progress/result/cancel/status/stop 帧。
/// 结果未知（超时、断开、取消未确认、退出未确认）时写入待核对证据并保持 RequiresAttention。
/// </summary>
internal sealed class BackendClient : IPageBackendProcess
{
    /// <summary>
    /// Limits for the child to connect to the pipe and to answer hello with ready.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(15);
    /// <summary>后端在命令上限外另有 30 秒宽限才自行取消；宿主再多等 15 秒接收取消结果。</summary>
    private static readonly TimeSpan ResultGrace = TimeSpan.FromSeconds(45);
    /// <summary>
    /// How long to wait for a result after sending cancel before declaring the result unknown.
    /// </summary>
    private static readonly TimeSpan CancelGrace = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Returns false on failure. The pid is used to match the pipe's peer with the launched
    /// process.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint pid);

    /// <summary>
    /// Intent records whether a write intent was persisted before sending, which decides how an
    /// unknown result is recorded.
    /// </summary>
    private sealed record Pending(string Command, bool Intent, IProgress<string>? Progress,
        TaskCompletionSource<BackendResult> Completion);

    private readonly BackendModuleSpec _spec;
    private readonly Stream _pipe;
    private readonly BackendPipeWriter _writer;
    private readonly Process _process;
    private readonly BackendReady _ready;
    private readonly PageBackendLease? _owner;
    /// <summary>
    /// Requests awaiting a result. Requests that were given up move to _late, so a result arriving
    /// afterwards can still be logged and matched.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Pending> _pending = new();
    private readonly ConcurrentDictionary<Guid, string> _late = new();
    /// <summary>
    /// Continuations run asynchronously, so waiters never run on the read loop's thread.
    /// </summary>
    private readonly TaskCompletionSource _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Serializes StopAsync and ReleaseExitedSessionAsync.
    /// </summary>
    private readonly SemaphoreSlim _stopGate = new(1, 1);
    /// <summary>
    /// _attention blocks reuse and any restart. _broken only blocks reuse after a read-only command
    /// ended unknown.
    /// </summary>
    private volatile bool _attention, _stopping, _broken, _stopped;
    private volatile OperationResult? _cleanup;
    /// <summary>
    /// _lastMutating is set before sending; _lastCompleted only when a result arrives. Together
    /// they decide whether a disconnect leaves changes unconfirmed.
    /// </summary>
    private string? _lastMutating, _lastCompleted;

    private BackendClient(BackendModuleSpec spec, Guid session, Stream pipe, BackendPipeWriter writer,
        Process process, BackendReady ready, PageBackendLease? owner)
    {
        _spec = spec; ModuleId = spec.Id; SessionId = session;
        _pipe = pipe; _writer = writer; _process = process; _ready = ready; _owner = owner;
    }

    public string ModuleId { get; }
    public Guid SessionId { get; }
    public bool RequiresAttention => _attention;
    /// <summary>
    /// HasExited throws when no process is associated; that counts as not confirmed.
    /// </summary>
    public bool ExitConfirmed { get { try { return _process.HasExited; } catch (InvalidOperationException) { return false; } } }
    public bool IsUsable => !_stopping && !_attention && !_broken && !_closed.Task.IsCompleted && !ExitConfirmed;
    /// <summary>cpuframe 收尾（停止时的完整恢复）已由后端在 stopped 状态中确认成功。</summary>
    public bool CpuRestoreConfirmed => ModuleId == BackendModules.CpuFrame && _cleanup is { Success: true };
    public event Action<BackendStatus>? StatusReceived;
    /// <summary>Completes when the pipe to the backend closes.</summary>
    internal Task Closed => _closed.Task;

    internal static async Task<BackendClient> StartAsync(string module, CancellationToken cancellationToken,
        PageBackendLease? owner)
    {
        var spec = BackendModules.Require(module);
        // Both checks run before anything is launched, so a refusal never leaves a process behind.
        PageBackendSessions.CheckBeforeStart(module, owner);
        BackendUnconfirmedStore.Check(module);
        var exe = Path.Combine(AppContext.BaseDirectory, "Backends", spec.ExecutableName);
        // A random suffix gives each launch its own pipe name.
        var name = "RaldeTix.Backend." + module + "." + Guid.NewGuid().ToString("N");
        // One instance only and current user only, so at most one connection, and only from this
        // user.
        var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        Process? process = null;
        try
        {
            var start = new ProcessStartInfo(exe)
            {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(exe)!
            };
            // ArgumentList quotes each argument separately, so module and pipe names need no
            // escaping.
            foreach (var arg in new[] { "--backend", module, "--pipe", name, "--host-pid",
                         Environment.ProcessId.ToString(CultureInfo.InvariantCulture) })
                start.ArgumentList.Add(arg);
            process = Process.Start(start) ?? throw new InvalidOperationException("官方后端未能启动：" + exe);
            using (var connect = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // Only the timer turns into TimeoutException. A cancellation by the caller stays
                // an OperationCanceledException.
                connect.CancelAfter(ConnectTimeout);
                try { await pipe.WaitForConnectionAsync(connect.Token); }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                { throw new TimeoutException("官方后端未在限定时间内连接宿主管道：" + module); }
            }
            // 管道名不足以证明对端身份：连接方必须是刚启动的那个进程。
            if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var clientPid) || clientPid != process.Id)
                throw new BackendContractException("官方后端管道对端身份不符，已拒绝连接。");
            return await ConnectAsync(spec, pipe, process, exe, owner, cancellationToken);
        }
        catch
        {
            // ConnectAsync does not dispose the pipe on failure; this catch covers failures from
            // there as well.
            await pipe.DisposeAsync();
            // 握手完成前后端尚未执行任何命令，结束它不会中断写入。
            try { if (process is { HasExited: false }) process.Kill(true); } catch (Exception ex) { Log.Warn("结束未完成握手的后端失败：" + ex.Message); }
            throw;
        }
    }

    /// <summary>在已连接的管道上完成 hello/ready 握手，并核对 ready 声明的身份与启动的进程一致。</summary>
    internal static async Task<BackendClient> ConnectAsync(BackendModuleSpec spec, Stream pipe, Process process,
        string imagePath, PageBackendLease? owner, CancellationToken cancellationToken)
    {
        var session = Guid.NewGuid();
        var writer = new BackendPipeWriter(pipe);
        // 32 random bytes; ready must echo this nonce, tying the reply to this hello.
        var hello = new BackendHello(Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), HostVersion(),
            AppDataPaths.Root);
        await writer.WriteAsync(BackendMessages.EncodeHello(spec.Id, session, Guid.NewGuid(), hello));
        BackendFrame? frame;
        using (var handshake = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            handshake.CancelAfter(HandshakeTimeout);
            try { frame = await BackendFrameStream.ReadFrameAsync(pipe, handshake.Token); }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            { throw new TimeoutException("官方后端握手超时：" + spec.Id); }
        }
        // Any first frame other than ready for this module and session is rejected.
        if (frame is not { Type: BackendFrameType.Ready } || frame.Module != spec.Id || frame.SessionId != session)
            throw new BackendContractException("官方后端握手失败：未收到本会话的 ready。");
        var ready = BackendMessages.ParseReady(frame.Payload);
        // Start times are compared at microsecond granularity: ticks 123456789 and 123456781 both
        // become 12345678.
        if (ready.Nonce != hello.Nonce || ready.Module != spec.Id || ready.Pid != process.Id ||
            ready.StartTimeUtcTicks / 10 != process.StartTime.ToUniversalTime().Ticks / 10 ||
            !string.Equals(Path.GetFullPath(ready.ImagePath), Path.GetFullPath(imagePath), StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(ready.ImageSha256, Sha256(imagePath), StringComparison.OrdinalIgnoreCase))
            throw new BackendContractException("官方后端身份校验失败，已拒绝该进程。");
        // Registered and attached before the read loop starts, so frames arriving early already
        // find a registered client.
        var client = new BackendClient(spec, session, pipe, writer, process, ready, owner);
        BackendSessions.Register(client);
        owner?.Attach(client);
        // Not awaited; the loop catches everything and signals its end through Closed.
        _ = client.ReadLoopAsync();
        Log.Info($"官方后端已连接：module={spec.Id}；pid={ready.Pid}；version={ready.ModuleVersion}；session={session:D}");
        return client;
    }

    public async Task<BackendResult> InvokeAsync(string command, object? args, IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        BackendOperationGate.Check();
        // Order: allow-list, page admission, page recheck for mutating commands, then usability. A
        // refusal at any step sends nothing.
        if (!BackendModules.IsAllowed(ModuleId, command))
            throw new BackendContractException($"命令“{command}”不在模块 {ModuleId} 白名单内。");
        // Held until this method returns, including the wait for the result.
        using var admission = _owner?.BeginCommand(this);
        var mutating = BackendModules.IsMutating(ModuleId, command);
        if (mutating) PageBackendSessions.RecheckPage(_owner);
        if (!IsUsable) throw new BackendContractException("官方后端会话已结束或结果待核对，未发送新的请求。");
        var requestId = Guid.NewGuid();
        // Null args are sent as an empty JSON object.
        var element = JsonSerializer.SerializeToElement(args ?? new { }, BackendJson.SerializerOptions);
        var invoke = BackendMessages.EncodeInvoke(ModuleId, SessionId, requestId, new BackendInvoke(command, element));
        var intent = BackendModules.RequiresWriteIntent(ModuleId, command);
        // 执行意图先落盘再发送：之后任何未知结果都能归因到这次请求。
        if (intent)
            BackendUnconfirmedStore.BeginIntent(new BackendUnconfirmedStore.OperationIntent(ModuleId, command, requestId,
                SessionId, Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(element))),
                _ready.Pid, _ready.StartTimeUtcTicks, _ready.ImagePath));
        // Set before sending, so a disconnect after the write still counts this command as a
        // possible change.
        if (mutating) _lastMutating = command;
        var pending = new Pending(command, intent, progress,
            new TaskCompletionSource<BackendResult>(TaskCreationOptions.RunContinuationsAsynchronously));
        // Registered before the write, so a fast result cannot arrive before its entry exists.
        _pending[requestId] = pending;
        var completion = pending.Completion.Task;
        BackendResult result;
        try
        {
            await _writer.WriteAsync(invoke);
            try
            {
                // For example, a module timeout of 60 seconds gives a 105-second wait.
                result = await completion.WaitAsync(BackendModules.TimeoutFor(ModuleId, command) + ResultGrace,
                    cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // The cancel frame carries its own id and names the original request.
                await _writer.SafeWriteAsync(BackendMessages.EncodeCancel(ModuleId, SessionId, Guid.NewGuid(), requestId));
                // Not tied to the token, which is already cancelled.
                try { result = await completion.WaitAsync(CancelGrace); }
                catch (TimeoutException)
                {
                    Unknown(requestId, pending, "cancel-unconfirmed");
                    throw new OperationCanceledException("取消未获后端确认，结果未知；已保留核对记录。", cancellationToken);
                }
            }
        }
        catch (TimeoutException)
        {
            Unknown(requestId, pending, "timeout");
            throw new TimeoutException($"官方后端执行超时，结果未知；已保留核对记录：{command}");
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            Unknown(requestId, pending, "disconnected");
            throw new IOException($"官方后端连接中断，结果未知；已保留核对记录：{command}", ex);
        }
        // Any delivered result settles the intent, including failed or cancelled statuses.
        if (intent)
            BackendUnconfirmedStore.ResolveIntent(ModuleId, requestId, result.Status, result.PendingRestore,
                result.Items.Select(i => i.Id + ":" + i.Status).ToArray(), result.RequiresReview, result.Message);
        return result;
    }

    /// <summary>发送 stop 并等待后端退出；超时未退出则保留核对记录。</summary>
    public Task QuiesceAsync(TimeSpan? timeout = null) => StopAsync(timeout ?? TimeSpan.FromSeconds(5), false);

    public Task StopForPageAsync() => StopAsync(BackendSessions.StopTimeoutFor(ModuleId), true);

    /// <summary>恢复或归档后释放已确认退出的会话；进程仍在时保持原状。</summary>
    public async Task ReleaseExitedSessionAsync()
    {
        await _stopGate.WaitAsync();
        try
        {
            // Nothing changes while the process may still be running.
            if (!ExitConfirmed) return;
            _stopping = true; _attention = false;
            BackendSessions.Unregister(this);
        }
        finally { _stopGate.Release(); }
    }

    private async Task StopAsync(TimeSpan limit, bool page)
    {
        await _stopGate.WaitAsync();
        try
        {
            // Stopping only finishes once; a stop that did not confirm the exit leaves _stopped
            // false, so a later stop tries again.
            if (_stopped) return;
            _stopping = true;
            // A stop frame is only sent while the pipe is still open.
            if (!_closed.Task.IsCompleted)
                await _writer.SafeWriteAsync(BackendMessages.EncodeStop(ModuleId, SessionId, Guid.NewGuid()));
            // Waits for both the pipe to close and the process to exit. The timeout is swallowed,
            // and the exit check below decides the outcome.
            try { await Task.WhenAll(_closed.Task, _process.WaitForExitAsync()).WaitAsync(limit); }
            catch (TimeoutException) { }
            if (!ExitConfirmed)
            {
                _attention = true;
                Log.Warn($"官方后端退出未确认：module={ModuleId}；pid={_ready.Pid}；session={SessionId:D}");
                TryRecord(() =>
                {
                    if (page)
                        BackendUnconfirmedStore.SavePageStopFailure(ModuleId, _ready.Pid, _ready.StartTimeUtcTicks,
                            _ready.ImagePath, SessionId);
                    else BackendUnconfirmedStore.Save(ModuleId, _process, _lastMutating);
                });
                // Returns with the pipe still open and the session still registered.
                return;
            }
            // 后端在 stopped 状态里报告收尾恢复失败：退出已确认，但修改仍待核对。
            if (_cleanup is { Success: false } failed)
            {
                _attention = true;
                Log.Warn($"官方后端收尾未完成：module={ModuleId}；{failed.Message}");
                TryRecord(() => BackendUnconfirmedStore.Save(ModuleId, _process, _lastMutating));
            }
            else if (ModuleId == BackendModules.System && _cleanup is { Success: true })
                TryRecord(() => BackendUnconfirmedStore.ArchiveDefenderCleanup(SessionId));
            _stopped = true;
            await _pipe.DisposeAsync();
            // Sessions left needing attention stay registered.
            if (!_attention) BackendSessions.Unregister(this);
        }
        finally { _stopGate.Release(); }
    }

    private async Task ReadLoopAsync()
    {
        try
        {
            // A null frame means the pipe reached end of stream.
            while (await BackendFrameStream.ReadFrameAsync(_pipe, CancellationToken.None) is { } frame)
            {
                // Throwing ends the loop; the finally block then treats the session as
                // disconnected.
                if (frame.SessionId != SessionId || frame.Module != ModuleId)
                    throw new BackendContractException("收到会话不一致的帧。");
                switch (frame.Type)
                {
                    case BackendFrameType.Progress:
                        // Progress for an unknown or abandoned request is dropped.
                        if (_pending.TryGetValue(frame.RequestId, out var running))
                            running.Progress?.Report(BackendMessages.ParseProgress(frame.Payload).Message);
                        break;
                    case BackendFrameType.Result:
                        var result = BackendMessages.ParseResult(frame.Payload);
                        if (_pending.TryRemove(frame.RequestId, out var done))
                        {
                            _lastCompleted = done.Command;
                            done.Completion.TrySetResult(result);
                        }
                        else if (_late.TryRemove(frame.RequestId, out var command)) LateResult(frame.RequestId, command, result);
                        break;
                    case BackendFrameType.Status:
                        OnStatus(BackendMessages.ParseStatus(frame.Payload));
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"官方后端连接结束：module={ModuleId}；{ex.Message}");
        }
        finally
        {
            // Completed first, so StopAsync's wait can finish and IsUsable turns false.
            _closed.TrySetResult();
            // Waiting invokes see this IOException and record the result as "disconnected".
            foreach (var key in _pending.Keys)
                if (_pending.TryRemove(key, out var lost))
                    lost.Completion.TrySetException(new IOException("官方后端连接已中断。"));
            // 未请求停止就断开：本会话做过修改且不是按需退出的命令时，修改是否已收尾无法确认。
            if (!_stopping && _lastMutating is not null && !_spec.ExitAfterCommands.Contains(_lastCompleted ?? ""))
            {
                _attention = true;
                TryRecord(() => BackendUnconfirmedStore.Save(ModuleId, _process, _lastMutating));
            }
        }
    }

    private void OnStatus(BackendStatus status)
    {
        // Only a stopped status with data carries the cleanup result; an unreadable one leaves
        // _cleanup as it was.
        if (status.State == BackendMessages.StateStopped && status.Data is { } data)
        {
            try { _cleanup = BackendJson.Deserialize<OperationResult>(data); }
            catch (Exception ex) { Log.Warn("官方后端收尾结果无法解析：" + ex.Message); }
        }
        // Each handler runs on its own, so a failing subscriber neither skips the others nor ends
        // the read loop.
        foreach (var handler in StatusReceived?.GetInvocationList() ?? [])
        {
            try { ((Action<BackendStatus>)handler)(status); }
            catch (Exception ex) { Log.Warn("官方后端状态订阅失败：" + ex.Message); }
        }
    }

    /// <summary>超时后迟到的 cpuframe.restore 成功结果可以关闭本请求的记录。</summary>
    private void LateResult(Guid requestId, string command, BackendResult result)
    {
        Log.Warn($"官方后端迟到结果：module={ModuleId}；command={command}；status={result.Status}");
        // Attention is cleared only when a late cpuframe.restore result is archived as confirmed.
        if (command == "cpuframe.restore" && BackendUnconfirmedStore.ArchiveConfirmedRestore(ModuleId, requestId, SessionId, result))
            _attention = false;
    }

    private void Unknown(Guid requestId, Pending pending, string reason)
    {
        // Moved to _late so a result arriving later goes to LateResult instead of being dropped.
        _pending.TryRemove(requestId, out _);
        _late[requestId] = pending.Command;
        // 只读命令的未知结果不改变系统：会话不再复用，停止时再确认退出。
        if (!BackendModules.IsMutating(ModuleId, pending.Command))
        {
            // No record is written; the session is simply not reused.
            _broken = true;
            Log.Warn($"官方后端只读请求未完成：module={ModuleId}；command={pending.Command}；reason={reason}");
            return;
        }
        _attention = true;
        Log.Warn($"官方后端结果未知：module={ModuleId}；command={pending.Command}；reason={reason}；session={SessionId:D}");
        TryRecord(() =>
        {
            // Without a persisted intent, only the command is recorded. With one, the intent is
            // promoted, along with the child processes found, or marked as unknown when the tree
            // could not be read.
            if (!pending.Intent)
            {
                BackendUnconfirmedStore.Save(ModuleId, _process, pending.Command);
                return;
            }
            var tree = BackendUnconfirmedStore.CaptureDescendants(_ready.Pid, _ready.StartTimeUtcTicks);
            BackendUnconfirmedStore.PromoteIntent(ModuleId, requestId, reason, _ready.Pid, _ready.StartTimeUtcTicks,
                _ready.ImagePath, pending.Command, tree.Children, !tree.Known, SessionId);
        });
    }

    /// <summary>
    /// Record failures are logged, never thrown, so the caller's own exception reaches the user
    /// unchanged.
    /// </summary>
    private void TryRecord(Action record)
    {
        try { record(); }
        catch (Exception ex) { Log.Error("官方后端核对记录写入失败：" + ModuleId, ex); }
    }

    private static string HostVersion()
    {
        // A missing version becomes 0.0.0, and an unset build number (-1) becomes 0, so "1.2" is
        // sent as "1.2.0".
        var version = typeof(BackendClient).Assembly.GetName().Version ?? new Version(0, 0, 0);
        return $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";
    }

    private static string Sha256(string path)
    {
        // Reads the whole executable on every connect.
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
