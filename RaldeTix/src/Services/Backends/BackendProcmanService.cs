/*
 * Wraps the procman backend behind one shared instance that issues commands through a single
 * caller and keeps the latest status snapshot. Commands sent through InvokeAsync first re-check
 * which shared client is live. They then move the StatusReceived subscription to that client. A
 * "procman.status" reply replaces the snapshot and clears or sets the failure text, so
 * StatusError, HasCurrentStatus and the tray idle check all read from this shared state. CCD and
 * clock commands follow their own call with a status read, so the cached flags and clock state
 * match what the backend just did.
 */
using RaldeTix.Backends;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;

namespace RaldeTix.Services.Backends;

/// <summary>
/// The procman calls of the lab page: the topology and the CCD scheduling commands.
/// </summary>
internal interface IProcmanCcdService {
    Task<ProcmanTopologyResult?> GetTopologyAsync(CancellationToken ct = default);
    Task<OperationResult> ApplyDualCcdAsync(int gameCcdIndex, CancellationToken ct = default);
    Task<OperationResult> RevertDualCcdAsync(CancellationToken ct = default);
    Task<OperationResult> ApplySingleCcdAsync(CancellationToken ct = default);
    Task<OperationResult> RevertSingleCcdAsync(CancellationToken ct = default);
    Task RefreshCcdStateAsync(CancellationToken ct = default);
}

internal sealed class BackendProcmanService : IProcmanCcdService {
    private readonly BackendCaller _caller = new BackendCaller("procman", null);
    /// <summary>
    /// Guards the swap of the observed client and its handler, and serializes pushed status updates
    /// against that swap.
    /// </summary>
    private readonly object _statusGate = new object();
    /// <summary>
    /// Empty means no known failure. Any non-empty text is what StatusError reports while the
    /// client is usable.
    /// </summary>
    private string _statusFailure = "";
    private static readonly Lazy<BackendProcmanService> Lazy = new(() => new BackendProcmanService());
    private BackendClient? _observedClient;
    private Action<BackendStatus>? _statusHandler;
    private ProcmanStatusSnapshot? _latestStatus;
    internal static BackendProcmanService Instance => Lazy.Value;
    internal event Action<ProcmanStatusSnapshot>? StatusUpdated;
    internal ProcmanStatusSnapshot? LatestStatus => Volatile.Read(ref _latestStatus);
    /// <summary>
    /// Reports a connection message instead of the stored failure whenever no client has been
    /// observed yet or the observed client is not usable.
    /// </summary>
    internal string StatusError { get { var client = _observedClient; return client?.IsUsable == true ? Volatile.Read(ref _statusFailure) : "进程管理后端连接已中断"; } }
    internal bool HasCurrentStatus => StatusError.Length == 0 && LatestStatus is { } status && IsFresh(status.UpdatedUtc);
    /// <summary>
    /// True only when status is current and every activity flag is off. OptimalClock must be
    /// non-null, because the property pattern fails on null, so a snapshot without clock data never
    /// counts as idle.
    /// </summary>
    internal bool IsConfirmedIdleForTray => HasCurrentStatus && LatestStatus is { } status
        && !status.RulesEngineRunning && status.HeldChangeCount == 0 && status.UnreconciledCount == 0
        && !status.DualCcdSchedulingActive && !status.SingleCcdExcludeActive
        && status.OptimalClock is { Holding: false, Enabled: false, CustomResolutionActive: false };
    /// <summary>
    /// Accepts up to 2 seconds of clock skew into the future and 10 seconds of age. For example, a
    /// snapshot from 12 seconds ago gives age 12s and is stale, and one stamped 1 second ahead
    /// gives -1s and is fresh.
    /// </summary>
    internal static bool IsFresh(DateTimeOffset utc) { var age = DateTimeOffset.UtcNow - utc; return age >= TimeSpan.FromSeconds(-2) && age <= TimeSpan.FromSeconds(10); }
    internal async Task<BackendResult> InvokeAsync(string command, object args, CancellationToken ct = default) {
        // ObserveClient runs after every call, so a reconnect is noticed on the next command. Only
        // "procman.status" touches the snapshot, and a deserialize or module failure there reaches
        // the catch below.
        try { var result = await _caller.InvokeAsync(command, args, ct: ct); ObserveClient(); if (command == "procman.status") { if (result.Status == "ok" && result.Data is { } data) AcceptStatus(BackendJson.Deserialize<ProcmanStatusSnapshot>(data)); else Volatile.Write(ref _statusFailure, "进程管理状态读取未完成：" + result.Message); } return result; }
        catch (Exception exception) { Volatile.Write(ref _statusFailure, exception.Message); throw; }
    }
    /// <summary>
    /// The handler captures the client it was made for, so OnStatus can drop late events from a
    /// replaced client. The failure text is set to a waiting message until the new session delivers
    /// a status, which keeps HasCurrentStatus false meanwhile.
    /// </summary>
    private void ObserveClient() { BackendClient? client; lock (_statusGate) { client = _caller.SharedClient; if (ReferenceEquals(client, _observedClient)) return; if (_observedClient is not null && _statusHandler is not null) _observedClient.StatusReceived -= _statusHandler; _observedClient = client; Volatile.Write(ref _statusFailure, "等待进程管理新会话状态确认"); _statusHandler = status => OnStatus(client, status); if (client is not null) client.StatusReceived += _statusHandler; } }
    /// <summary>
    /// Pushes are ignored unless they come from the current, usable client. Parse errors are
    /// recorded as the failure instead of escaping into the client's event raise.
    /// </summary>
    private void OnStatus(BackendClient? source, BackendStatus status) { lock (_statusGate) { if (!ReferenceEquals(source, _observedClient) || source?.IsUsable != true) return; try { if (status.Data is { } data) AcceptStatus(BackendJson.Deserialize<ProcmanStatusSnapshot>(data)); } catch (Exception error) { Volatile.Write(ref _statusFailure, "进程管理状态无法解析：" + error.Message); } } }
    private void AcceptStatus(ProcmanStatusSnapshot status) {
        // A snapshot from another module is rejected without replacing the previous one.
        if (status.Module != "procman") { Volatile.Write(ref _statusFailure, "进程管理状态模块不匹配"); return; }
        Volatile.Write(ref _latestStatus, status); Volatile.Write(ref _statusFailure, "");
        // The snapshot is stored and the failure cleared before subscribers run, so a throwing
        // subscriber is only logged and cannot undo the update.
        try { StatusUpdated?.Invoke(status); }
        catch (Exception error) { Log.Warn("进程管理状态订阅失败：" + error.Message); }
    }
    internal async Task<OperationResult> SyncFrameBackgroundAsync() {
        try {
            var result = await InvokeAsync("procman.background.frame.sync", new { }); var mapped = BackendResults.Map(result, "帧格后台功能同步");
            // The follow-up status read is skipped when no usable client exists. The mapped sync
            // result is returned either way, but an exception from either call becomes a failed
            // result.
            if (_caller.SharedClient is { IsUsable: true }) await InvokeAsync("procman.status", new { }); return mapped;
        } catch (Exception error) { Log.Error("帧格后台功能同步未完成", error); return OperationResult.Fail(error.Message); }
    }
    /// <summary>
    /// Returns true without contacting the backend when none of the saved rule or frame files
    /// exist, frame mode is off and no non-blank extra timer-ignore name is set. A non-ok reply is
    /// logged and yields false.
    /// </summary>
    internal async Task<bool> ActivateSavedRulesAsync() { if (OfflineModeGuard.BlocksNormalAutomation) return false; var appSettingsForCleanup = AppSettingsStore.Read(); if (!File.Exists(Path.Combine(AppDataPaths.Root, "procman-rules.json")) && !File.Exists(Path.Combine(AppDataPaths.Root, "procman-changes.json")) && !File.Exists(Path.Combine(AppDataPaths.Root, "procman-background.json")) && !File.Exists(Path.Combine(AppDataPaths.Root, "frame-game-priority.json")) && !File.Exists(Path.Combine(AppDataPaths.Root, "frame-nvidia-gpu-share.json")) && !File.Exists(Path.Combine(AppDataPaths.Root, "frame-game-timer-ignore.json")) && !File.Exists(Path.Combine(AppDataPaths.Root, "timer-ignore-list.json")) && !appSettingsForCleanup.FrameModeActive && appSettingsForCleanup.TimerIgnoreExtraProcesses?.Any(n => !string.IsNullOrWhiteSpace(n)) != true) return true; try { var result = await InvokeAsync("procman.activate", new { }); if (result.Status != "ok") Log.Warn("进程规则未恢复启动：" + result.Message); return result.Status == "ok"; } catch (Exception error) { Log.Error("进程规则启动未完成，证据保留", error); return false; } }
    /// <summary>
    /// Calls the caller directly, so it neither re-observes the client nor updates status. Sort
    /// order is fixed to name, and RequireData decides what happens on missing data.
    /// </summary>
    internal async Task<ProcmanListResult> ListAsync(int offset, int limit, string nameFilter, CancellationToken ct = default, string scope = "all") => BackendResults.RequireData<ProcmanListResult>(await _caller.InvokeAsync("procman.process.list", new ProcmanListArgs { Offset = offset, Limit = limit, NameFilter = nameFilter, Scope = scope, SortOrder = "name" }, ct: ct), "进程列表");
    /// <summary>
    /// Returns null on a non-ok reply, on missing data, or on the three listed exception types. Any
    /// other exception propagates.
    /// </summary>
    internal async Task<ProcmanDetailResult?> DetailAsync(ProcessIdentityArgs identity, CancellationToken ct = default) { try { var result = await _caller.InvokeAsync("procman.process.detail", new ProcmanDetailArgs { Identity = identity }, ct: ct); return result.Status != "ok" || result.Data is null ? null : BackendJson.Deserialize<ProcmanDetailResult>(result.Data.Value); } catch (BackendContractException) { return null; } catch (IOException) { return null; } catch (InvalidOperationException) { return null; } }
    /// <summary>
    /// The detail read as the process page's property view; null when the module gave no detail.
    /// </summary>
    internal async Task<ProcmanPropertyView?> PropertiesAsync(ProcessIdentityArgs identity, CancellationToken ct = default) => await DetailAsync(identity, ct) is { } detail ? ProcmanPropertyView.From(detail) : null;
    /// <summary>
    /// Without data, builds a failed result carrying the backend message. Otherwise the parsed
    /// result is returned as the backend sent it.
    /// </summary>
    internal async Task<ProcmanSetResult> SetAsync(ProcmanSetArgs args, CancellationToken ct = default) { var result = await _caller.InvokeAsync("procman.process.set", args, ct: ct); if (result.Data is not { } data) return new ProcmanSetResult { IdentityOk = false, IdentityError = "修改未完成：" + result.Message }; var parsed = BackendJson.Deserialize<ProcmanSetResult>(data); if (result.Status != "ok" && string.IsNullOrEmpty(parsed.IdentityError)) _ = parsed.IdentityOk; return parsed; }
    /// <summary>
    /// Null whenever the reply has no data, whatever its status.
    /// </summary>
    internal async Task<ProcmanSetResult?> ResetAsync(ProcmanResetArgs args, CancellationToken ct = default) { var result = await _caller.InvokeAsync("procman.process.reset", args, ct: ct); return result.Data is { } data ? BackendJson.Deserialize<ProcmanSetResult>(data) : null; }
    /// <summary>
    /// Deserializes any data present, even on a non-ok status, and returns null on the same
    /// exceptions as DetailAsync.
    /// </summary>
    public async Task<ProcmanTopologyResult?> GetTopologyAsync(CancellationToken ct = default) { try { var result = await _caller.InvokeAsync("procman.cpu.topology", new { }, ct: ct); return result.Data is { } data ? BackendJson.Deserialize<ProcmanTopologyResult>(data) : null; } catch (BackendContractException) { return null; } catch (IOException) { return null; } catch (InvalidOperationException) { return null; } }
    internal async Task<BackendResult> RestoreAllAsync(CancellationToken ct = default) {
        // Exceptions here propagate. The restore result itself is not checked before the CCD flags
        // are refreshed.
        var result = await _caller.InvokeAsync("procman.restore-all", new { }, ct: ct);
        await RefreshCcdStateAsync(ct);
        return result;
    }
    internal Task<BackendResult> ReconcileAsync(CancellationToken ct = default) => _caller.InvokeAsync("procman.reconcile", new { }, ct: ct);

    /// <summary>
    /// The CCD command name doubles as the label passed to BackendResults.Map.
    /// </summary>
    public Task<OperationResult> ApplyDualCcdAsync(int gameCcdIndex, CancellationToken ct = default) => CcdCommandAsync("procman.ccd.apply", new ProcmanCcdArgs { GameCcdIndex = gameCcdIndex }, ct);
    public Task<OperationResult> RevertDualCcdAsync(CancellationToken ct = default) => CcdCommandAsync("procman.ccd.revert", new { }, ct);
    public Task<OperationResult> ApplySingleCcdAsync(CancellationToken ct = default) => CcdCommandAsync("procman.single-ccd.apply", new { }, ct);
    public Task<OperationResult> RevertSingleCcdAsync(CancellationToken ct = default) => CcdCommandAsync("procman.single-ccd.revert", new { }, ct);
    public async Task RefreshCcdStateAsync(CancellationToken ct = default) {
        // Because this goes through InvokeAsync, it also refreshes LatestStatus. The two CCD flags
        // are copied into CpuFrameStatusState only on an ok reply with data, and otherwise the
        // previous flags stay.
        try { var result = await InvokeAsync("procman.status", new { }, ct); if (result.Status != "ok" || result.Data is not { } data) return; var status = BackendJson.Deserialize<ProcmanStatusSnapshot>(data); CpuFrameStatusState.DualCcdSchedulingActive = status.DualCcdSchedulingActive; CpuFrameStatusState.SingleCcdExcludeActive = status.SingleCcdExcludeActive; }
        catch (Exception exception) when (exception is BackendContractException or InvalidOperationException or IOException) { Log.Warn("CCD 调度状态读取未完成，保留原状态：" + exception.Message); }
    }

    /// <summary>
    /// Null until a snapshot has been accepted. It can also be stale, because it does not consult
    /// IsFresh.
    /// </summary>
    internal OptimalClockSnapshot? ClockState => LatestStatus?.OptimalClock;
    internal async Task<OperationResult> ApplyClockAsync(uint? resolution100ns, CancellationToken ct = default) => await ClockCommandAsync("procman.clock.apply", new OptimalClockArgs { Resolution100ns = resolution100ns }, "钟摆计划", ct);
    internal async Task<OperationResult> ReleaseClockAsync(CancellationToken ct = default) => await ClockCommandAsync("procman.clock.release", new { }, "钟摆计划", ct);
    internal async Task<OperationResult> ScanClockAsync(bool quick, OptimalClockScanMode scanMode, CancellationToken ct = default, bool dpcAlgorithmScan = false) => await ClockCommandAsync("procman.clock.scan", new OptimalClockArgs { Quick = quick, ScanMode = scanMode, DpcAlgorithmScan = dpcAlgorithmScan }, "钟摆计划扫描", ct);
    internal Task<OperationResult> CompareWakeAsync(bool quick, CancellationToken ct) => ClockCommandAsync("procman.clock.compare.v1", new OptimalClockArgs { Quick = quick }, "钟摆对照测量", ct);
    internal Task<OperationResult> ProbeClockCompatibilityAsync(CancellationToken ct = default) => ClockCommandAsync("procman.clock.scan", new OptimalClockArgs { CompatibilityOnly = true }, "钟摆计划兼容检测", ct);
    internal Task<OperationResult> ClockValueAsync(ClockValueAction action, uint? resolution, CancellationToken ct = default) => ClockCommandAsync("procman.clock.value", new ClockValueArgs { Action = action, Resolution100ns = resolution }, "钟摆分辨率与 Sleep", ct);
    /// <summary>
    /// Only the three listed exception types turn into a failed result, and others propagate. The
    /// trailing status read is best-effort and never changes the returned result, but on success it
    /// updates ClockState.
    /// </summary>
    private async Task<OperationResult> ClockCommandAsync(string command, object args, string what, CancellationToken ct) { OperationResult mapped; try { mapped = BackendResults.Map(await InvokeAsync(command, args, ct), what); } catch (Exception exception) when (exception is BackendContractException or InvalidOperationException or IOException) { Log.Error(what + "未完成：" + command, exception); return OperationResult.Fail(what + "未完成：" + exception.Message); } try { await InvokeAsync("procman.status", new { }, ct); } catch { } return mapped; }
    private async Task<OperationResult> CcdCommandAsync(string command, object args, CancellationToken ct) {
        OperationResult mapped;
        try { mapped = BackendResults.Map(await InvokeAsync(command, args, ct), command); }
        catch (Exception exception) when (exception is BackendContractException or InvalidOperationException or IOException) {
            Log.Error("CCD 调度操作未完成：" + command, exception);
            // Appends a fixed second line of guidance after the exception message for the user.
            return OperationResult.Fail("CCD 调度操作未完成：" + exception.Message + "\n若有旧操作记录，请先在「核对未确认操作」中处理后重试。");
        }
        // Runs only when the command itself did not throw, so the cached CCD flags follow the
        // backend's view after apply or revert.
        await RefreshCcdStateAsync(ct);
        return mapped;
    }
}
