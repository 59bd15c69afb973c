/*
 * Runs backend module commands through a backend client that is cached in a static dictionary
 * under the module id plus the owner id, or "shared" when there is no owner. Callers built for the
 * same module and owner therefore reuse one client. Each operation waits on a gate looked up by
 * module id, starts or replaces the client lazily through EnsureClientAsync, and releases the gate
 * in a finally block. Reconcile calls accept only listed commands and swap out a client that needs
 * attention. BackendResults turns raw results into data or OperationResult values, and
 * BackendCleanupService runs cleanup commands on the "system" module.
 */
using System.Collections.Concurrent;
using RaldeTix.Backends;
using RaldeTix.Services;

namespace RaldeTix.Services.Backends;

/// <summary>
/// 官方后端模块调用封装。构造时的 pageOwner（或当前构造所有者）决定会话归属，
/// 同一页面同一模块共享一个后端客户端；同一模块的操作经模块门串行执行。
/// </summary>
internal sealed class BackendCaller : IAsyncDisposable
{
    /// <summary>
    /// Keys look like "system:shared" or "system:" followed by the owner id, and ReleasePage
    /// matches them by that suffix.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ModuleSession> Sessions =
        new(StringComparer.Ordinal);
    /// <summary>
    /// A mutable holder, so a client replaced by one caller is seen by every caller that shares the
    /// same key.
    /// </summary>
    private sealed class ModuleSession { public BackendClient? Client; }

    private readonly PageBackendLease? _owner;
    private readonly ModuleSession _session;
    public BackendCaller(string moduleId, PageBackendLease? pageOwner = null)
    {
        // An explicit pageOwner wins over ConstructionOwner, and if both are null the session key
        // ends in "shared".
        _owner = pageOwner ?? PageBackendSessions.ConstructionOwner;
        _session = Sessions.GetOrAdd(
            moduleId + ":" + (_owner?.Id.ToString() ?? "shared"),
            _ => new ModuleSession());
        ModuleId = moduleId;
    }

    /// <summary>
    /// The gate is found by module id alone, not by the session key.
    /// </summary>
    private SemaphoreSlim _gate =>
        PageBackendSessions.ModuleGate(ModuleId);
    private BackendClient? _client
    {
        get => _session.Client;
        set => _session.Client = value;
    }

    internal BackendClient? SharedClient
    {
        get => _client;
        set => _client = value;
    }

    /// <summary>Forget the sessions of a completed page.</summary>
    internal static void ReleasePage(Guid page)
    {
        // ConcurrentDictionary.Keys returns a snapshot, so removing entries while looping is
        // allowed; "shared" entries are never removed here.
        foreach (var key in Sessions.Keys.Where(k =>
            k.EndsWith(":" + page)))
            Sessions.TryRemove(key, out _);
    }

    /// <summary>Backend module id served by this caller.</summary>
    public string ModuleId { get; }

    /// <summary>Start and initialize only.</summary>
    internal async Task WarmAsync(CancellationToken token = default)
    {
        // Starts or reuses the client under the gate without sending any command.
        await PageBackendSessions.WaitGateAsync(_gate, _owner, token, ModuleId);
        try { await EnsureClientAsync(token); }
        finally { _gate.Release(); }
    }

    /// <summary>The client may be replaced only while no command can be outstanding.</summary>
    private async Task<BackendClient> EnsureClientAsync(CancellationToken cancellationToken)
    {
        BackendOperationGate.Check();
        // The caller must already hold the gate, because this reads and replaces the shared
        // session client.
        if (_client is { IsUsable: true }) return _client;
        if (_client is not null)
        {
            // If an earlier request's outcome is unknown, this throws instead of starting a second
            // backend.
            if (_client.RequiresAttention)
                throw new BackendContractException("上次官方后端请求结果未知，禁止自动启动第二份后端。");
            // Observe the previous incarnation's exit before launching a successor.
            await _client.QuiesceAsync(ModuleId == "system"
                ? TimeSpan.FromMinutes(5)
                : TimeSpan.FromSeconds(30));
            // Quiescing can leave the client still needing attention, so it is checked again
            // before the client is dropped.
            if (_client.RequiresAttention)
                throw new BackendContractException("后端收尾仍有恢复义务，请核对操作记录。");
            _client = null;
        }
        // The new client goes into the shared session, so other callers with the same key pick it
        // up.
        _client = await BackendClient.StartAsync(ModuleId, cancellationToken, _owner);
        return _client;
    }

    /// <summary>
    /// Per-module serialized operation.
    /// </summary>
    public async Task<BackendResult> InvokeAsync(
        string command, object? args = null, IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        BackendOperationGate.Check();
        await PageBackendSessions.WaitGateAsync(_gate, _owner, cancellationToken, ModuleId);
        // Any exception except PageBackendUnavailableException is reported through
        // BackendAttention for this module and then rethrown.
        try
        {
            var result = await (await EnsureClientAsync(cancellationToken))
                .InvokeAsync(command, args, progress, cancellationToken);
            // Runs only after a successful invoke, so a failed command does not trigger
            // invalidation.
            InspectionInvalidation.AfterCommand(command, args);
            return result;
        }
        catch (Exception ex) when (ex is not PageBackendUnavailableException)
        { BackendAttention.Report(ModuleId); throw; }
        finally
        {
            // Runs after every call, and the inner finally releases the gate even if
            // FinishUnownedAsync throws.
            try { await PageBackendSessions.FinishUnownedAsync(_client, _owner); }
            finally { _gate.Release(); }
        }
    }

    public Task<BackendResult> InvokeAsync(string command, object? args, CancellationToken ct) =>
        InvokeAsync(command, args, null, ct);

    /// <summary>
    /// 此方法只接受模块声明的核对/恢复命令。
    /// </summary>
    public async Task<BackendResult> InvokeReconcileAsync(
        string command, object? args, IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        BackendOperationGate.Check();
        // Allows the module's declared reconcile and recover commands plus two fixed ones:
        // cpuframe.power.incomplete for "cpuframe" and the nv-display-container reconcile for
        // "system".
        if (command != BackendModules.ReconcileCommand(ModuleId)
            && command != BackendModules.RecoverCommand(ModuleId)
            && !(ModuleId == "cpuframe"
                 && command == "cpuframe.power.incomplete")
            && !(ModuleId == "system"
                 && command == "system.nv-display-container.reconcile"))
            throw new BackendContractException("仅允许核对或恢复命令。");
        await PageBackendSessions.WaitGateAsync(_gate, _owner, cancellationToken, ModuleId);
        try
        {
            // Clearing the client here gets around EnsureClientAsync's refusal to restart a client
            // that needs attention, so reconciliation goes to a newly started process.
            if (_client is { RequiresAttention: true })
            {
                // A timed-out/faulted worker cannot receive reconciliation immediately.
                await _client.QuiesceAsync(
                    BackendModules.TimeoutFor(ModuleId, command));
                // Recover through a fresh process afterwards.
                await _client.ReleaseExitedSessionAsync();
                _client = null;
            }
            // Unlike InvokeAsync, a failure here is not reported to BackendAttention and does not
            // run invalidation.
            return await (await EnsureClientAsync(cancellationToken))
                .InvokeAsync(command, args, progress, cancellationToken);
        }
        finally
        {
            try { await PageBackendSessions.FinishUnownedAsync(_client, _owner); }
            finally { _gate.Release(); }
        }
    }

    /// <summary>Quiesce the current backend and release it once its exit is confirmed.</summary>
    public async Task<bool> ResetAsync()
    {
        // Waits on the gate without owner handling or cancellation, unlike WaitGateAsync.
        await _gate.WaitAsync();
        try
        {
            var client = _client;
            if (client is not null)
            {
                // Contract exceptions from quiescing are swallowed, and the outcome is judged by
                // ExitConfirmed.
                try { await client.QuiesceAsync(TimeSpan.FromSeconds(30)); }
                catch (BackendContractException) { }
                // The client is dropped only when its exit is confirmed. The method returns true
                // only if the client exited and needs no attention, or if there was no client.
                if (client.ExitConfirmed) _client = null;
                return client.ExitConfirmed && !client.RequiresAttention;
            }
            return true;
        }
        finally { _gate.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (_client is not null)
            {
                // This clears the shared session client, so other callers with the same session
                // key lose it too.
                await _client.QuiesceAsync(TimeSpan.FromSeconds(30));
                _client = null;
            }
        }
        finally { _gate.Release(); }
    }
}

internal static class BackendResults
{
    public static T RequireData<T>(BackendResult result, string what)
    {
        // Needs status "ok" and data present; a "partial" result throws here.
        if (result.Status != "ok" || !result.Data.HasValue)
            throw new InvalidOperationException($"{what}失败：{result.Message}");
        return BackendJson.Deserialize<T>(result.Data.Value);
    }

    /// <summary>Map a generic backend result (cleanup/reclaim/uninstall) to an
    /// OperationResult.</summary>
    public static OperationResult Map(this BackendResult result, string what)
    {
        // Checks run in order: failed or cancelled wins even when data is present, then any data
        // is deserialized whatever the status. For example, "partial" without data becomes
        // Ok(message).
        if (result.Status is "failed" or "cancelled")
            return OperationResult.Fail($"{what}未完成：{result.Message}");
        if (result.Data is { } data)
            return BackendJson.Deserialize<OperationResult>(data);
        if (result.Status is "ok" or "partial")
            return OperationResult.Ok(result.Message);
        return OperationResult.Fail($"{what}失败：{result.Message}");
    }
}

internal sealed class BackendCleanupService : ICleanupService
{
    /// <summary>
    /// One "system" caller per service, whose owner is set from ConstructionOwner when the service
    /// is constructed.
    /// </summary>
    private readonly BackendCaller _caller = new("system");

    /// <summary>
    /// Runs with no cancellation token.
    /// </summary>
    public async Task<List<CleanupTarget>> ScanAsync() =>
        BackendResults.RequireData<List<CleanupTarget>>(
            await _caller.InvokeAsync("system.cleanup.scan",
                new DiskScanArgs(), null, CancellationToken.None),
            "扫描可清理项");

    public async Task<(double FreedMb, List<string> Skipped)> CleanAsync(
        IProgress<string>? progress = null)
    {
        var result = BackendResults.RequireData<CleanupResultDto>(
            await _caller.InvokeAsync("system.cleanup.run",
                new DiskScanArgs(), progress, CancellationToken.None),
            "清理系统垃圾");
        return (result.FreedMb, result.Skipped);
    }

    /// <summary>Clean the runtime shader caches of the currently selected
    /// game installations.</summary>
    public async Task<ShaderCacheCleanupResult> CleanShaderCachesAsync(
        IProgress<string>? progress = null, CancellationToken token = default)
    {
        var result = await _caller.InvokeAsync(
            "system.cleanup.shader-cache",
            new GameInstallationArgs
            { Selection = GameInstallationScope.CurrentSelection },
            progress, token);
        // Unlike RequireData, this also accepts "partial" results as long as they carry data.
        if (result.Status is not ("ok" or "partial") || result.Data is null)
            throw new InvalidOperationException($"清理着色器缓存失败：{result.Message}");
        return BackendJson.Deserialize<ShaderCacheCleanupResult>(result.Data.Value);
    }
}
