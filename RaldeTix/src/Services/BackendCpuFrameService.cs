/*
 * Turns backend status snapshots into short status texts and keeps a read-only view of whether the
 * game is running. BackendCpuFrameService is one shared session that warms the backend connection,
 * decodes each pushed status into a CpuFrameStatusSnapshot and raises StatusUpdated; when the
 * connection closes it raises ConnectionEnded. GameProcessMonitor forwards those events into
 * GameObservationState, which keeps the newest accepted snapshot or a short-lived fallback
 * reading. GameObservationState then raises Changed, and the monitor replays that on the UI thread
 * as Tick, DeltaStateChanged and StatusChanged. The presentation methods that read snapshots
 * accept a timestamp only if it is at most 2 seconds ahead of now and at most 10 seconds old.
 */
using System.Collections.Concurrent;
using System.Management;
using System.Runtime;
using RaldeTix.Inspection;
using RaldeTix.Services.Backends;
using Microsoft.UI.Dispatching;

namespace RaldeTix.Services;

/// <summary>
/// Pure text builders: each result depends only on the arguments, so callers can re-render at any
/// time with a new clock value.
/// </summary>
internal static class FrameStatusPresentation {
    // Require a fresh procman snapshot whose optimal-clock state reports it is prepared.
    internal static bool PendulumPrepared(ProcmanStatusSnapshot? snapshot,
                                          DateTimeOffset now,
                                          string error) =>
        error.Length == 0 &&
        snapshot?.Module == "procman" &&
        snapshot.UpdatedUtc != default &&
        snapshot.UpdatedUtc <= now.AddSeconds(2) &&
        now - snapshot.UpdatedUtc <= TimeSpan.FromSeconds(10) &&
        (snapshot.OptimalClock?.Prepared ?? false);

    /// <summary>
    /// The default target name is swapped with an ordinal replace, so every occurrence in the
    /// chosen sentence is renamed. The win10 variant adds the DPC clause.
    /// </summary>
    internal static string PendulumDescription(bool win10, string targetName = "三角洲") =>
        (win10 ? "开启后随帧格保持 DPC 在后台运行，持有已保存的精度，并在核验通过后忽略三角洲的精度请求。"
               : "开启后随帧格持有已保存的精度，并在核验通过后忽略三角洲的精度请求。")
            .Replace("三角洲", targetName, StringComparison.Ordinal);

    internal static string Pendulum(bool active, ProcmanStatusSnapshot? snapshot,
                                    DateTimeOffset now, string error,
                                    string targetName = "三角洲",
                                    bool enabled = true) {
        // When the feature is disabled, pending restores are reported first, then leftover backups
        // or a still-held clock, and only then the plain off text.
        if (!enabled) {
            // Reaching the return means the snapshot is non-null. The message comes from the
            // timer-ignore state when it has a restore pending, otherwise from the optimal clock.
            if (snapshot?.FrameTimerIgnore.RestorePending == true ||
                (snapshot?.OptimalClock is { HasError: true, Holding: true }))
                return "钟摆联动已停用，恢复仍待核对：" +
                       (snapshot.FrameTimerIgnore.RestorePending
                           ? snapshot.FrameTimerIgnore.Message
                           : snapshot.OptimalClock!.Message);
            if (snapshot?.FrameTimerIgnore.BackupCount > 0 ||
                snapshot?.OptimalClock?.Holding == true)
                return "正在等待恢复游戏精度请求并释放钟摆，尚未确认完成";
            return active && !PendulumPrepared(snapshot, now, error)
                ? "钟摆联动已停用，后台状态待核对"
                : "钟摆联动未启用";
        }
        // Enabled but not prepared returns an empty string, so nothing is shown rather than a
        // guess.
        if (!PendulumPrepared(snapshot, now, error)) return "";
        var opt = snapshot!.OptimalClock!;
        // The resolution is in 100 ns units, so dividing by 10000 gives milliseconds: 5000 becomes
        // "0.5000 ms" and 156250 becomes "15.6250 ms".
        var requested = $"{opt.SavedResolution100ns / 10000d:0.0000} ms";
        if (!active) return $"已准备 · 对应精度 {requested} · 等待开启帧格";
        // Checks run in order of severity: plan errors, then stale hold state, then unverified
        // readings. Each step can assume the earlier ones passed.
        if (opt.HasError || !opt.Holding)
            return $"钟摆计划尚未生效：{opt.Message}";
        // The clock state has its own timestamp, checked with the same window as the outer
        // snapshot. The rules engine must also be running for the hold to count.
        if (!snapshot.RulesEngineRunning ||
            opt.UpdatedUtc == default || opt.UpdatedUtc > now.AddSeconds(2) ||
            now - opt.UpdatedUtc > TimeSpan.FromSeconds(10))
            return "等待后端核对钟摆持有状态，尚未确认生效";
        // The verification flag depends on the mode: the DPC process check in the win10
        // experiment, otherwise the global check. A current reading of zero counts as no reading.
        if (!(opt.ExperimentalWindows10 ? opt.DpcProcessVerified : opt.VerifiedGlobal) ||
            opt.Current100ns == 0)
            return "等待核对对应精度，尚未确认生效";
        string dpc = opt.ExperimentalWindows10 ? "DPC 后台运行；" : "";
        // Durability picks one of three endings: durable, pending, or a fallback that embeds the
        // timer-ignore text.
        var durability = FrameTimerIgnoreDurability.Evaluate(
            snapshot.FrameTimerIgnore, now, snapshot.RulesEngineRunning,
            opt.SavedResolution100ns);
        // Passing true for both selected and active keeps TimerIgnore out of its off and waiting
        // branches.
        string ignore = TimerIgnore(true, true, snapshot, now, error, targetName);
        return durability.Durable
            ? $"{dpc}目标 {requested}，{durability.Status}；后台每 5 秒复核。"
            : durability.Pending
                ? $"{dpc}目标 {requested}，{durability.Status}；钟摆持有状态同步保留。"
                : $"{dpc}钟摆目标 {requested}，持有监测读数 {opt.Current100ns / 10000d:0.0000} ms；{ignore}";
    }

    internal static string Priority(bool selected, bool active,
                                    ProcmanStatusSnapshot? snapshot,
                                    DateTimeOffset now, string error,
                                    string targetName = "三角洲") =>
        PriorityCore(selected, active, snapshot, now, error, targetName);

    private static string PriorityCore(bool selected, bool active,
                                       ProcmanStatusSnapshot? snapshot,
                                       DateTimeOffset now, string error,
                                       string targetName) {
        var state = snapshot?.FramePriority;
        // GPU backups are excluded from the count. Example: BackupCount 3 with GpuBackupCount 1
        // leaves two other backups, so restore is true once the feature is off. With 1 and 1 under
        // protocol 2, a pending restore does not count.
        bool restore = (state is { RestorePending: true } &&
                        (state.GpuProtocolVersion == 0 ||
                         state.BackupCount > state.GpuBackupCount)) ||
            (state is { } legacyGpu &&
             legacyGpu.BackupCount > legacyGpu.GpuBackupCount &&
             (!selected || !active));
        // A backend error takes precedence over every other state.
        if (error.Length > 0)
            return restore
                ? targetName + "优先级恢复仍待核对；后端连接状态未知"
                : "优先级后端状态待确认，未确认锁定生效";
        // Nothing to restore and the feature off: this answer needs no fresh snapshot.
        if (!restore && (!selected || !active))
            return selected ? "已选择 · 等待开启一键帧格模式" : "未启用";
        // Both the outer snapshot and the priority sub-state must pass the 2-second ahead and
        // 10-second age window.
        if (snapshot is null || snapshot.Module != "procman" ||
            snapshot.UpdatedUtc == default ||
            snapshot.UpdatedUtc > now.AddSeconds(2) ||
            now - snapshot.UpdatedUtc > TimeSpan.FromSeconds(10) ||
            state is null || state.UpdatedUtc == default ||
            state.UpdatedUtc > now.AddSeconds(2) ||
            now - state.UpdatedUtc > TimeSpan.FromSeconds(10))
            return restore
                ? targetName + "优先级恢复仍待核对；等待后端更新"
                : "等待后端核对 CPU、IO 和内存优先级，未确认生效";
        // Leftover backups show a restore is needed, but the backend has not flagged it yet.
        if (restore && !state.RestorePending)
            return "正在等待后端还原" + targetName + "优先级，尚未确认完成";
        // The backend still reports maintaining the priority while the monitor has stopped.
        if (!snapshot.RulesEngineRunning && state.Maintaining)
            return "监控已停止，" + targetName + "优先级恢复仍待核对";
        // Only when every check passes is the backend's own message shown.
        return state.Message;
    }

    internal static string TimerIgnore(bool selected, bool active,
                                       ProcmanStatusSnapshot? snapshot,
                                       DateTimeOffset now, string error,
                                       string targetName = "三角洲") =>
        TimerIgnoreCore(selected, active, snapshot, now, error, targetName);

    private static string TimerIgnoreCore(bool selected, bool active,
                                          ProcmanStatusSnapshot? snapshot,
                                          DateTimeOffset now, string error,
                                          string targetName) {
        var state = snapshot?.FrameTimerIgnore;
        // A null state makes the nullable comparison false, so no backups means no restore.
        bool restore = state?.RestorePending == true ||
            (state?.BackupCount > 0 && (!selected || !active));
        // Freshness needs the outer snapshot from the process-management module and a fresh timer
        // sub-state.
        bool fresh = snapshot is not null && snapshot.Module == "procman" &&
                     snapshot.UpdatedUtc != default &&
                     snapshot.UpdatedUtc <= now.AddSeconds(2) &&
                     now - snapshot.UpdatedUtc <= TimeSpan.FromSeconds(10) &&
                     state is not null &&
                     TimerSnapshotFresh(state, now);
        // The timer reading is shown only when fresh with no error. Every return below goes
        // through WithReading, so each message ends with the reading or the unavailable text.
        double? current = fresh && error.Length == 0 ? state!.SystemCurrentMilliseconds : null;
        string reading = Reading(current);
        string WithReading(string message) =>
            message + reading;
        if (error.Length > 0)
            return WithReading(restore
                ? targetName + "定时器请求忽略状态恢复仍待核对；后端连接状态未知"
                : "进程管理后端状态待确认，未确认该功能生效");
        // Unsupported systems get a separate text. In the win10 experiment, an explicit policy
        // rejection shows the backend message; an unknown result shows a waiting text.
        if (!restore && fresh && !state!.Supported)
            return WithReading(!state.ExperimentalWindows10
                ? selected ? "本系统未通过进程策略支持检查"
                    : "未启用（本系统不支持该功能）"
                : selected ? state.PolicyAccepted == false
                    ? state.Message
                    : "Win10 实验：等待策略能力核验，未确认生效"
                : "未启用（Win10 实验）");
        if (!restore && (!selected || !active))
            return WithReading(selected ? "已选择 · 等待开启一键帧格模式" : "未启用");
        if (!fresh)
            return WithReading(restore
                ? targetName + "定时器请求忽略状态恢复仍待核对；等待后端更新"
                : "等待后端核对" + targetName + "定时器请求忽略状态，未确认生效");
        if (restore && !state!.RestorePending)
            return WithReading("正在等待后端恢复" + targetName + "定时器请求忽略状态，尚未确认完成");
        if (!snapshot!.RulesEngineRunning && state!.Maintaining)
            return WithReading("监控已停止，" + targetName + "定时器请求忽略状态恢复仍待核对");
        // Running instances with no pending restore are described by what was applied. If
        // reachability is true but nothing was applied, the code falls through to the backend
        // message.
        if (state!.InstanceCount > 0 && !state.RestorePending) {
            if (state.IgnoreApplied && !state.HasError)
                return WithReading(state.PostApplyReachabilityConfirmed
                    ? $"已忽略{targetName}的精度请求（已复测时钟可达性）"
                    : $"已回读{targetName}的忽略策略，仍需复核忽略后的时钟读数");
            if (state.LegacyGlobalReachable == false)
                return WithReading(
                    $"已跳过忽略位：本系统按进程计时，忽略会让{targetName}回落到 15.625ms；{targetName}保留自身精度");
            if (state.LegacyGlobalReachable is null)
                return WithReading("系统时钟可达性未确认，未施加忽略位");
        }
        return WithReading(state.Message);
    }

    private static bool TimerSnapshotFresh(FrameTimerIgnoreSnapshot state,
                                           DateTimeOffset now) =>
        state.UpdatedUtc != default &&
        state.UpdatedUtc <= now.AddSeconds(2) &&
        now - state.UpdatedUtc <= TimeSpan.FromSeconds(10);

    /// <summary>
    /// Null, NaN, infinity, zero or negative values give the unavailable text. The format trims
    /// zeros: 0.5 shows as "0.5" and 15.625 as "15.625".
    /// </summary>
    private static string Reading(double? milliseconds) =>
        milliseconds is { } value && double.IsFinite(value) && value > 0
            ? $"（当前系统定时器读数 {value:0.###} ms）"
            : "（当前系统定时器读数不可用）";

    /// <summary>
    /// Checks go in order: selection, activation, overall freshness and a running monitor, then the
    /// DWM sub-state's own timestamp.
    /// </summary>
    internal static string Dwm(bool selected, bool active, CpuFrameStatusSnapshot? snapshot,
                               DateTimeOffset now, string error) {
        if (!selected) return "未启用";
        if (!active) return "已选择 · 开启一键帧格模式后持续监测";
        if (!GameObservationState.Fresh(snapshot, now) ||
            snapshot?.MonitorRunning != true || error.Length > 0)
            return "DWM 后端状态待确认，未确认守护生效";
        var d = snapshot.Dwm;
        if (d.UpdatedUtc == default ||
            d.UpdatedUtc > now.AddSeconds(2) ||
            now - d.UpdatedUtc > TimeSpan.FromSeconds(10))
            return "DWM 采样状态待确认，等待后端更新";
        // CPU and working-set parts are appended only when the backend supplied them.
        string cpu = d.CpuCorePercent is { } c
            ? $" · CPU {c:F1}%（单核口径）" : "";
        string ws = d.WorkingSetMiB is { } m ? $" · 工作集 {m:F0} MiB" : "";
        return $"{d.Message}{cpu}{ws}";
    }

    /// <summary>
    /// Errors longer than 160 characters are cut and end with an ellipsis so the line stays short.
    /// </summary>
    internal static string Execution(CpuFrameStatusSnapshot? snapshot,
                                     DateTimeOffset now, string error) =>
        !GameObservationState.Fresh(snapshot, now) || snapshot?.MonitorRunning != true
            ? error.Length <= 0
                ? "帧格已配置 · 自动执行尚未确认"
                : "帧格已配置 · 自动执行未启动：" +
                  (error.Length > 160 ? error[..160] + "…" : error)
            : "帧格监控运行中";

    /// <summary>
    /// A leading separator lets callers concatenate the result directly; null shows the unknown
    /// text.
    /// </summary>
    internal static string Game(bool? running, string target) =>
        running is { } isRunning
            ? isRunning ? $" · {target}运行中" : $" · 等待 {target} 启动"
            : " · 游戏运行状态待确认";

    /// <summary>
    /// Returns an empty string when disabled. When enabled, it claims the lock took effect only
    /// with a fresh snapshot reporting the lock active.
    /// </summary>
    internal static string Power(bool enabled, string target,
                                 CpuFrameStatusSnapshot? snapshot, DateTimeOffset now) =>
        enabled
            ? !GameObservationState.Fresh(snapshot, now) || snapshot?.PowerLockActive != true
                ? " · 电源锁定已配置，尚未确认生效"
                : string.IsNullOrWhiteSpace(target) ? " · 电源计划锁定已生效"
                    : " · 电源计划锁定已生效（指定计划）"
            : "";
}

/// <summary>
/// Holds the read-only game observation state. It reuses the existing backend
/// connection, accepts only fresh cpuframe snapshots, and clears the state after
/// a reason-bearing disconnect so status can never linger forever.
/// </summary>
internal sealed partial class GameObservationState : IDisposable
{
    /// <summary>
    /// Cancelled once by Dispose and linked into each connection's lifetime token.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Guards Latest, the fallback, Failure and the pause count against concurrent updates.
    /// </summary>
    private readonly object _stateGate = new();
    private readonly Func<CancellationToken, Task> _observe;
    private readonly Func<CancellationToken, Task> _automate;
    private readonly Func<bool> _blocked;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// _connecting is an interlocked 0/1 flag that lets only one ConnectAsync run at a time;
    /// _disposed is a 0/1 flag set once.
    /// </summary>
    private int _connectionPauses, _connectionGeneration, _connecting, _disposed;
    /// <summary>
    /// Fallback reading with its timestamp. It is cleared whenever a snapshot is accepted, the
    /// state goes unavailable or connections are paused.
    /// </summary>
    private (bool? Running, DateTimeOffset At)? _fallback;

    internal GameObservationState(Func<CancellationToken, Task> observe,
                                  Func<CancellationToken, Task> automate,
                                  Func<bool> blocked,
                                  Func<DateTimeOffset>? clock = null) {
        _observe = observe; _automate = automate; _blocked = blocked;
        // Every freshness check in this class uses this clock, which defaults to UTC now.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    internal event Action? Changed;
    internal CpuFrameStatusSnapshot? Latest { get; private set; }
    internal string Failure { get; private set; } = "正在连接只读游戏状态观测。";
    internal string AutomationFailure { get; private set; } = "";
    internal bool IsConnecting => Volatile.Read(ref _connecting) != 0;
    /// <summary>
    /// The fallback is allowed only when nothing better can exist: not disposed, not paused, not
    /// connecting, not blocked, and no fresh backend observation.
    /// </summary>
    internal bool CanUseReadOnlyFallback =>
        _disposed == 0 && _connectionPauses == 0 && !IsConnecting &&
        !_blocked() && !HasBackendObservation;
    /// <summary>
    /// The backend reading wins. The fallback is used only inside the same 2-second ahead and
    /// 10-second age window, and a block hides both.
    /// </summary>
    internal bool? DeltaRunning {
        get {
            if (_blocked()) return null;
            var value = ReadDelta(Latest, _clock());
            if (value is not null) return value;
            return _fallback is { } held &&
                   held.At <= _clock().AddSeconds(2) &&
                   _clock() - held.At <= TimeSpan.FromSeconds(10)
                ? held.Running : null;
        }
    }
    /// <summary>
    /// The gate is re-checked under the lock, so a reading that arrives after a backend observation
    /// or a pause is dropped.
    /// </summary>
    internal void AcceptFallback(bool? running, DateTimeOffset at) {
        lock (_stateGate) {
            if (!CanUseReadOnlyFallback) return;
            _fallback = (running, at);
            Notify();
        }
    }
    /// <summary>
    /// For a custom target the game flag counts only while the monitor runs. Otherwise it is the
    /// default target's observation.
    /// </summary>
    internal bool? TargetRunning {
        get {
            var s = Latest; var now = _clock();
            return Fresh(s, now) && !_blocked()
                ? s!.IsCustomTarget
                    ? s.MonitorRunning ? s.GameRunning : null
                    : ReadDelta(s, now)
                : null;
        }
    }
    /// <summary>
    /// Empty when a running state is known. Otherwise it shows the first non-empty of Failure, the
    /// snapshot's observation error, then a generic waiting text.
    /// </summary>
    internal string Detail => DeltaRunning is null
        ? Failure.Length > 0 ? Failure
            : Latest?.DeltaForceObservationError is { Length: > 0 } reason
                ? reason
                : "尚未收到新鲜、可靠的三角洲运行状态。"
        : "";

    /// <summary>
    /// A default timestamp (year 1) always fails the 10-second age check, so no separate default
    /// test is needed.
    /// </summary>
    internal static bool Fresh(CpuFrameStatusSnapshot? snapshot, DateTimeOffset now) =>
        snapshot?.Module == "cpuframe" && snapshot.UpdatedUtc <= now.AddSeconds(2) &&
        now - snapshot.UpdatedUtc <= TimeSpan.FromSeconds(10);

    /// <summary>
    /// The snapshot and its observation time must both be in the window. Example: a snapshot from 3
    /// s ago with an observation from 12 s ago gives null.
    /// </summary>
    internal static bool? ReadDelta(CpuFrameStatusSnapshot? snapshot,
                                    DateTimeOffset now) {
        var observed = snapshot?.DeltaForceObservedUtc;
        return Fresh(snapshot, now) && observed is { } value &&
               value <= now.AddSeconds(2) && now - value <= TimeSpan.FromSeconds(10)
            ? snapshot!.DeltaForceRunning : null;
    }

    /// <summary>
    /// Cheap checks run before the lock, and any rejection clears the state instead of keeping an
    /// old value. Under the lock, an older timestamp is ignored, but an equal one replaces the
    /// current snapshot.
    /// </summary>
    internal void Accept(CpuFrameStatusSnapshot snapshot) {
        if (Volatile.Read(ref _disposed) != 0) return;
        if (_blocked()) { Unavailable("脱机或恢复流程中，普通游戏观测未启动。"); return; }
        if (snapshot.Module != "cpuframe") {
            Unavailable("收到的游戏状态来源不匹配。"); return;
        }
        // A timestamp more than 2 seconds in the future is treated as unreliable and wipes the
        // state.
        if (snapshot.UpdatedUtc > _clock().AddSeconds(2)) {
            Unavailable("游戏状态时间异常，请重新确认。"); return;
        }
        lock (_stateGate) {
            if (Volatile.Read(ref _disposed) != 0 ||
                Latest is { } current && snapshot.UpdatedUtc < current.UpdatedUtc) return;
            Latest = snapshot; _fallback = null; Failure = "";
            // The automation failure is cleared only by a snapshot showing the monitor running.
            if (snapshot.MonitorRunning) AutomationFailure = "";
            Notify();
        }
    }
    /// <summary>
    /// Clearing both the snapshot and the fallback makes Detail fall back to this reason.
    /// </summary>
    internal void Unavailable(string reason) {
        if (Volatile.Read(ref _disposed) != 0) return;
        lock (_stateGate) {
            Latest = null; _fallback = null; Failure = reason;
            Notify();
        }
    }
    /// <summary>
    /// Both tasks start together. With bootstrap, automation is awaited first, so its failure
    /// reaches the catches before observation is awaited. Normal completion of observe means the
    /// connection closed.
    /// </summary>
    internal async Task ConnectAsync(bool bootstrapAutomation = false) {
        if (Volatile.Read(ref _disposed) != 0 || Interlocked.Exchange(ref _connecting, 1) != 0) return;
        Unavailable("正在连接只读游戏状态观测。");
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        var observe = _observe(lifetime.Token);
        var automation = _automate(lifetime.Token);
        try {
            if (bootstrapAutomation) await automation.ConfigureAwait(true);
            await observe.ConfigureAwait(true);
            Unavailable("游戏状态连接已关闭，请点击“重新确认”。");
        } catch (TimeoutException) when (
            lifetime.IsCancellationRequested &&
            !_cts.IsCancellationRequested) {
            // A timeout is shown as this text only when the filter holds; other timeouts fall to
            // the general handler and show their own message.
            Unavailable("游戏状态读取超时，请重新确认。");
        } catch (OperationCanceledException) {
            // Disposal cancels _cts and gives the stopped text; any other cancellation is reported
            // as a timeout.
            Unavailable(_cts.IsCancellationRequested
                ? "游戏状态观测已停止。"
                : "游戏状态读取超时，请重新确认。");
        } catch (Exception ex) {
            Unavailable(ex.Message);
        } finally {
            // Both tasks are cancelled and awaited before _connecting is reset, so a new connect
            // never overlaps tasks still running from the old one. Their failures were reported
            // above, so awaiting them here must not throw past the reset.
            lifetime.Cancel();
            try { await Task.WhenAll(observe, automation).ConfigureAwait(false); } catch { }
            Interlocked.Exchange(ref _connecting, 0);
        }
    }

    /// <summary>
    /// A pause only blocks the fallback through CanUseReadOnlyFallback. Connections already running
    /// continue.
    /// </summary>
    internal IDisposable PauseConnections() {
        lock (_stateGate) {
            _connectionPauses++;
            _connectionGeneration++;
            _fallback = null;
        }
        return new ConnectionPause(this);
    }

    private sealed class ConnectionPause(GameObservationState owner) : IDisposable {
        public void Dispose() {
            // The owner is swapped to null, so disposing a pause handle twice decrements only
            // once.
            if (Interlocked.Exchange(ref owner, null) is not { } value) return;
            lock (value._stateGate) value._connectionPauses--;
        }
    }

    /// <summary>
    /// Each handler runs in its own try so one failing subscriber cannot stop the rest. Callers
    /// invoke this while holding _stateGate.
    /// </summary>
    private void Notify() {
        foreach (Action handler in Changed?.GetInvocationList()
                 ?? Array.Empty<Delegate>()) {
            try { handler(); }
            catch (Exception ex) { Log.Error("游戏观测状态订阅失败", ex); }
        }
    }
    /// <summary>
    /// Only the first call cancels; later calls and later Accept or Unavailable calls do nothing.
    /// </summary>
    public void Dispose() {
        if (Interlocked.Exchange(ref _disposed, 1) == 0) _cts.Cancel();
    }
}

/// <summary>
/// One read-only game-state subscription that forwards fresh cpuframe
/// observations to its subscribers on the UI thread.
/// </summary>
internal sealed class GameProcessMonitor : IDisposable {
    /// <summary>
    /// Captured on the constructing thread. If it is null, Dispatch runs work inline on the calling
    /// thread.
    /// </summary>
    private readonly DispatcherQueue? _dispatcher = DispatcherQueue.GetForCurrentThread();
    private readonly BackendCpuFrameService _service = BackendCpuFrameService.Instance;
    private readonly GameObservationState _state;
    private readonly DeltaObservationFallback _fallback;
    private int _disposed;
    /// <summary>
    /// Starts observing immediately unless startup recovery is pending or cpuframe is recorded as
    /// unconfirmed; in those cases StartAfterRecoveryAsync must be called. The task is discarded
    /// because ConnectAsync reports failures itself.
    /// </summary>
    internal GameProcessMonitor() {
        _state = new GameObservationState(_service.EnsureObservationAsync,
            _service.EnsureMonitorAsync,
            () => OfflineModeGuard.BlocksNormalAutomation);
        // The fallback pushes its own process probe results into AcceptFallback, which applies the
        // gate.
        _fallback = new DeltaObservationFallback(
            DeltaForceLocator.IsGameRunning, _state.AcceptFallback);
        _state.Changed += OnStateChanged;
        _service.StatusUpdated += OnStatusUpdated;
        _service.ConnectionEnded += OnConnectionEnded;
        GameTargetService.Default.Changed += OnTargetChanged;
        if (!AppSettingsStore.Read().FrameStartupRecoveryPending &&
            !BackendUnconfirmedStore.PendingModules().Contains("cpuframe"))
            _ = _state.ConnectAsync(bootstrapAutomation: true);
    }

    internal bool? DeltaRunning { get; private set; }
    internal bool IsRunning { get; private set; }
    internal int? ProcessId { get; private set; }
    internal bool? TargetRunning => _state.TargetRunning;
    internal CpuFrameStatusSnapshot? Latest => _state.Latest;
    internal string StatusDetail => _state.Detail;
    /// <summary>
    /// Order: the service's automation error, then this state's automation failure, then the
    /// connection failure, shown only while no backend observation exists.
    /// </summary>
    internal string AutomationError =>
        _service.AutomationError.Length > 0 ? _service.AutomationError :
        _state.AutomationFailure.Length > 0 ? _state.AutomationFailure :
        _state.HasBackendObservation ? "" : _state.Failure;
    internal bool IsConnecting => _state.IsConnecting;
    internal event Action<bool, int?>? Tick;
    internal event Action<bool?>? DeltaStateChanged;
    internal event Action? StatusChanged;

    /// <summary>Starts observation together with startup automation.</summary>
    internal Task StartAfterRecoveryAsync() =>
        _state.ConnectAsync(bootstrapAutomation: true);

    internal Task ReconnectAsync() => _state.ConnectAsync();
    internal IDisposable PauseConnections() => _state.PauseConnections();

    /// <summary>
    /// A target change resets the process view and sends a not-running Tick until the next snapshot
    /// arrives.
    /// </summary>
    private void OnTargetChanged(GameTarget target) =>
        Dispatch(() => { IsRunning = false; ProcessId = null; Notify(Tick, false, null); });
    private void OnStatusUpdated(CpuFrameStatusSnapshot snapshot) => _state.Accept(snapshot);
    private void OnConnectionEnded() => _state.Unavailable(
        "CPU/帧格状态连接已中断或超时，请点击“重新确认”；如有未确认执行者，请先核对恢复记录。");

    /// <summary>
    /// The fallback gate is updated first, so later readings respect the current state. The page
    /// session receives every reading, but DeltaStateChanged fires only on a change.
    /// </summary>
    private void OnStateChanged() => Dispatch(() => {
        _fallback.SetEnabled(_state.CanUseReadOnlyFallback);
        var delta = _state.DeltaRunning;
        // Pass every reading to the active page backend session.
        RaldeTix.Services.Backends.PageBackendSessions.Manager.ObserveDelta(delta);
        if (DeltaRunning != delta) {
            DeltaRunning = delta;
            foreach (Action<bool?> handler in DeltaStateChanged?.GetInvocationList()
                     ?? Array.Empty<Delegate>()) {
                try { handler(delta); }
                catch (Exception ex) { Log.Error("栏目游戏状态订阅失败", ex); }
            }
        }
        // An unknown target state leaves IsRunning and ProcessId as they were and sends no Tick.
        if (_state.TargetRunning is { } running) {
            IsRunning = running;
            // The process id is reported only while the monitor runs and the game is running.
            ProcessId = running && _state.Latest?.MonitorRunning == true
                ? _state.Latest.GamePid : null;
            Notify(Tick, running, ProcessId);
        }
        foreach (Action handler in StatusChanged?.GetInvocationList()
                 ?? Array.Empty<Delegate>()) {
            try { handler(); }
            catch (Exception ex) { Log.Error("游戏状态说明订阅失败", ex); }
        }
    });

    private static void Notify(Action<bool, int?>? handlers, bool running, int? pid) {
        foreach (var handler in handlers?.GetInvocationList() ?? Array.Empty<Delegate>()) {
            try { ((Action<bool, int?>)handler)(running, pid); }
            catch (Exception ex) { Log.Error("游戏状态订阅失败", ex); }
        }
    }
    /// <summary>
    /// The disposed flag is checked again when queued work runs, so work queued before Dispose is
    /// skipped. A failed enqueue is ignored.
    /// </summary>
    private void Dispatch(Action apply) {
        if (_dispatcher is null || _dispatcher.HasThreadAccess) {
            if (Volatile.Read(ref _disposed) == 0) apply();
        }
        else _dispatcher.TryEnqueue(() => {
            if (Volatile.Read(ref _disposed) == 0) apply();
        });
    }
    /// <summary>
    /// The state and the fallback are stopped before the handlers are unsubscribed; the flag makes
    /// repeat calls do nothing.
    /// </summary>
    public void Dispose() {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _state.Dispose();
        _fallback.Dispose();
        _state.Changed -= OnStateChanged;
        _service.StatusUpdated -= OnStatusUpdated;
        _service.ConnectionEnded -= OnConnectionEnded;
        GameTargetService.Default.Changed -= OnTargetChanged;
    }
}

internal sealed partial class GameObservationState
{
    /// <summary>True while a fresh cpuframe snapshot carries a current Delta Force observation.</summary>
    internal bool HasBackendObservation => ReadDelta(Latest, _clock()) is not null;
}

/// <summary>
/// The shared cpuframe backend session: forwards its pushed status snapshots, reports when the
/// connection ends, and starts frame automation when frame mode is on.
/// </summary>
internal sealed class BackendCpuFrameService {
    /// <summary>
    /// Created lazily on first use and shared by every monitor, which all subscribe to the same
    /// events.
    /// </summary>
    private static readonly Lazy<BackendCpuFrameService> Lazy = new(() => new BackendCpuFrameService());
    private readonly BackendCaller _caller = new("cpuframe");
    internal static BackendCpuFrameService Instance => Lazy.Value;
    internal event Action<CpuFrameStatusSnapshot>? StatusUpdated;
    internal event Action? ConnectionEnded;
    internal string AutomationError { get; private set; } = "";

    /// <summary>Returns when the backend connection closes; cancellation only detaches.</summary>
    internal async Task EnsureObservationAsync(CancellationToken token) {
        // The shared client exists only after warming. If it is still missing, the method throws
        // and ConnectAsync reports the message.
        await _caller.WarmAsync(token);
        var client = _caller.SharedClient ?? throw new InvalidOperationException("CPU/帧格后端未连接。");
        // Stopped statuses and statuses without data are skipped. A payload that fails to parse is
        // logged and does not end the observation.
        void OnStatus(RaldeTix.Backends.BackendStatus status) {
            if (status.State == RaldeTix.Backends.BackendMessages.StateStopped || status.Data is not { } data) return;
            try { StatusUpdated?.Invoke(RaldeTix.Backends.BackendJson.Deserialize<CpuFrameStatusSnapshot>(data)); }
            catch (Exception ex) { Log.Warn("CPU/帧格状态无法解析：" + ex.Message); }
        }
        client.StatusReceived += OnStatus;
        // Cancellation makes WaitAsync throw, which skips ConnectionEnded. It is raised only when
        // the client actually closes, and the handler is always removed first.
        try { await client.Closed.WaitAsync(token); }
        finally { client.StatusReceived -= OnStatus; }
        ConnectionEnded?.Invoke();
    }

    /// <summary>Starts the backend monitor when frame mode is active; the failure stays readable.</summary>
    internal async Task EnsureMonitorAsync(CancellationToken token) {
        // When frame mode is off, this returns at once and leaves AutomationError as it was.
        if (!AppSettingsStore.Read().FrameModeActive) return;
        try {
            var result = await _caller.InvokeAsync("cpuframe.monitor.start", null, null, token);
            // A non-ok reply only records the message. An exception records it and rethrows unless
            // the token was cancelled, in which case it propagates without updating the error.
            AutomationError = result.Status == "ok" ? "" : "帧格自动执行未启动：" + result.Message;
        } catch (Exception ex) when (!token.IsCancellationRequested) {
            AutomationError = "帧格自动执行未启动：" + ex.Message;
            throw;
        }
    }
}
