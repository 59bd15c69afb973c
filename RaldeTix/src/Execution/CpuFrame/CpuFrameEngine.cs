/*
 * Runs the CPU and frame-pacing automation for the current game target. A background loop ticks
 * every two seconds while holding an automation semaphore. Each tick re-reads settings, syncs the
 * target, and collects the target's live process identities. It then drives priority, affinity,
 * game power throttling, the DWM watchdog, the power-plan lock guard and the temporary tweaks
 * toward what settings and the UI switches ask for. UI operations share that state through
 * SerializeAutomationAsync, a separate power semaphore and a lock that guards monitor start and
 * stop. Reconcile, RecoverAsync and RestoreAllAsync report and undo whatever is still pending.
 * Snapshot builds the status view from the fields the tick updates, plus a separately cached
 * DeltaForce observation.
 */
using System.Diagnostics;
using System.IO;
using RaldeTix.Execution.Procman;
using RaldeTix.Services;

namespace RaldeTix.Execution.CpuFrame;

/// <summary>
/// CPU+帧格 执行引擎。
/// 由 UI 命令进入执行线程后才触发变更；监控线程只对已存在 DeltaForce 进程做保活（绝不自动启动）。
/// 设计：监控保活与一次性操作串行化，工作集/亲和性记忆为纯内存；后台监控必须有
/// 显式开关（StartMonitorAsync/StopMonitorAsync）并在关闭与工具退出时恢复所改项。
/// </summary>
public sealed class CpuFrameEngine : IDisposable
{
    /// <summary>
    /// Pause between monitor ticks, also the lifetime of a cached DeltaForce observation. The power
    /// guard runs on every 15th tick, so about every 30 seconds at this pace.
    /// </summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan PowerGuardInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Guards _cts, _loop and _monitorRunning during start and stop, and the priority-backup check
    /// made when automatic priority is switched off.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Lets one tick or one serialized operation run at a time. The monitor loop and
    /// SerializeAutomationAsync callers share it.
    /// </summary>
    private readonly SemaphoreSlim _automationGate = new(1, 1);
    /// <summary>
    /// Keeps the check-and-start of a DeltaForce read atomic, so concurrent status reads share one
    /// in-flight read.
    /// </summary>
    private readonly object _observationGate = new();
    /// <summary>
    /// Keeps power-lock apply, revert, guard and preserve-current-values one at a time, including
    /// the power section of a tick.
    /// </summary>
    private readonly SemaphoreSlim _powerGate = new(1, 1);
    private readonly CpuTopologyService _cpu;
    private readonly FrameTweaksService _tweaks;
    private readonly IPowerService _power;
    /// <summary>
    /// Owned by the current monitor run. StopMonitorAsync swaps it out under _gate before
    /// cancelling it.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private bool _monitorRunning;
    private string _lastAction = "";
    private string _lastError = "";
    private long _targetGeneration;
    private bool _targetCustom;
    private string _targetDisplay = "";
    private string _targetExe = "";
    private bool _gameRunning;
    /// <summary>
    /// Running is null when the query threw, and Error then carries the message. ObservedUtc is the
    /// clock value taken before the read started, not after it finished.
    /// </summary>
    private sealed record DeltaObservation(bool? Running, DateTimeOffset ObservedUtc, string Error);
    private DeltaObservation? _deltaObservation;
    private Task? _deltaRead;
    /// <summary>
    /// Stays 0 until Dispose sets it to 1 with Interlocked. Readers use Volatile so a finishing
    /// background read sees the change.
    /// </summary>
    private int _observationDisposed;
    /// <summary>
    /// Pid, start ticks and path of the first identity found in the last tick; they are null, 0 or
    /// empty when no instance is running.
    /// </summary>
    private int? _gamePid;
    private long _gameStartTicks;
    private string _gameExe = "";
    private int _gameInstances;

    private bool _priorityEnabled;
    private int _priorityAppliedCount;
    /// <summary>
    /// Keyed by PID. The stored identity carries the start time, so an entry whose PID was reused
    /// by another process is recognised and dropped instead of restored.
    /// </summary>
    private readonly Dictionary<int, (GameProcessIdentity Identity, ProcessPriorityClass Original)> _priorityOriginals = new();

    /// <summary>
    /// Zero means the affinity rule is off. The monitor tick overwrites it from settings each time.
    /// </summary>
    private ulong _affinityMask;
    private readonly DwmWatchdog _dwm;
    /// <summary>
    /// Re-derived from FrameTweaksService after every apply or revert, so it reflects the real
    /// state rather than the last request.
    /// </summary>
    private bool _tempOptimizationApplied;

    /// <summary>
    /// _powerLockReady and _powerLockActive are both set only after a successful switch. The guard
    /// runs only while both are true.
    /// </summary>
    private bool _powerLockActive;
    private bool _powerLockReady;
    private string _powerLockedGuid = "";
    /// <summary>
    /// Ticks counted since the last power guard run; reset at 15 and after a new lock.
    /// </summary>
    private int _powerGuardCount;
    /// <summary>
    /// UI switch for game power throttling. UpdateGamePower combines it with three settings and the
    /// offline guard.
    /// </summary>
    private bool _boostGamePower;
    private readonly GamePowerThrottling _gamePower;
    private string _gamePowerIdentityError = "";
    /// <summary>
    /// Desired tweak state and arguments. Each tick applies or reverts the tweaks when the applied
    /// flag disagrees with this.
    /// </summary>
    private bool _tweaksDesired;
    private CpuFrameTempArgs _tweaksArgs = new();
    /// <summary>
    /// Test hooks: a replacement for the DeltaForce query, the clock used by the observation cache,
    /// and a replacement for TickAsync in the loop.
    /// </summary>
    internal Func<bool?>? DeltaReaderForTests { get; set; }
    internal Func<DateTimeOffset>? ClockForTests { get; set; }
    internal Func<CancellationToken, Task>? TickForTests { get; set; }

    public CpuFrameEngine() : this(new PowerService(), new FrameTweaksService()) { }

    /// <summary>
    /// Dependencies can be injected here; the public constructor passes the real power and tweak
    /// services.
    /// </summary>
    internal CpuFrameEngine(IPowerService power, FrameTweaksService tweaks,
        IDwmWatchEnvironment? dwmEnvironment = null)
    {
        _power = power;
        _tweaks = tweaks;
        // Uses the native DWM environment unless one is injected.
        _dwm = new DwmWatchdog(dwmEnvironment ?? new NativeDwmWatchEnvironment());
        // Game power requests are persisted in frame-game-power.json under the app data root, so
        // pending ones survive a restart of the tool.
        _gamePower = new GamePowerThrottling(
            Path.Combine(AppDataPaths.Root, "frame-game-power.json"),
            ProcessPropertyGate.Default);
        // The topology service shares the same power service instance as the engine.
        _cpu = new CpuTopologyService(TweakBackupStore.Default, _power);
    }

    // ---------------- 监控生命周期 ----------------

    /// <summary>启动游戏监控 Task。保留 StartMonitorAsync 命名，避免 UI 回归。</summary>
    public async Task<OperationResult> StartMonitorAsync()
    {
        // The check and the start happen under one lock, so two concurrent calls create only one
        // loop; the second one returns Ok.
        lock (_gate)
        {
            if (_monitorRunning)
            {
                return OperationResult.Ok("游戏监控已在运行。");
            }

            _cts = new CancellationTokenSource();
            _monitorRunning = true;
            // The token is captured inside the lock, so the loop never reads _cts, which a later
            // stop sets to null.
            var token = _cts.Token;
            _loop = Task.Run(() => RunLoopAsync(token));
        }

        SetAction("游戏监控已启动。");
        await Task.CompletedTask;
        return OperationResult.Ok("游戏监控已启动。");
    }

    /// <summary>停止游戏监控并还原所有由保活改过的项。保留 StopMonitorAsync 命名。</summary>
    public async Task<OperationResult> StopMonitorAsync()
    {
        CancellationTokenSource? cts;
        Task? loop;

        // Fields are cleared under the lock, so a start right after this begins a fresh loop
        // instead of seeing the old one.
        lock (_gate)
        {
            cts = _cts;
            loop = _loop;
            _cts = null;
            _loop = null;
            _monitorRunning = false;
        }

        if (cts is not null)
        {
            // The source may already be disposed by a racing stop; that is ignored.
            try { cts.Cancel(); } catch (ObjectDisposedException) { }
            if (loop is not null)
            {
                // Waits for the loop to leave, so no tick can reapply changes after the cleanup
                // below. The loop normally exits by break, and a cancellation exception is also
                // accepted.
                try { await loop; } catch (OperationCanceledException) { }
            }
            cts.Dispose();
        }

        // These two steps run even when no monitor was running, so the method also works as a
        // cleanup call. Sync with an empty list withdraws every game power request.
        _dwm.Pause("游戏监控已停止，DWM 自动守护已停止");
        var gamePowerRestored = _gamePower.Sync([]);
        _gamePowerIdentityError = "";

        SetAction("游戏监控已停止。");
        // A failed withdrawal is reported as partial, with the game power status as the reason.
        return gamePowerRestored
            ? OperationResult.Ok("游戏监控已停止，游戏节能请求已收尾。")
            : new OperationResult { Success = false, IsPartial = true, Message = "监控已停止，但收尾未完成：" + _gamePower.Status };
    }

    /// <summary>
    /// Each pass runs one tick inside the automation gate, then waits TickInterval. Cancellation
    /// during the gate wait, the tick or the delay ends the loop. Any other exception is recorded
    /// and the loop carries on with the next tick.
    /// </summary>
    private async Task RunLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await SerializeAutomationAsync(async () =>
                {
                    // Checked again after the gate is acquired, since a stop may have arrived
                    // while waiting.
                    token.ThrowIfCancellationRequested();
                    // The test hook replaces the real tick entirely.
                    var clockForTests = TickForTests;
                    if (clockForTests is not null)
                    {
                        await clockForTests(token).ConfigureAwait(false);
                    }
                    else
                    {
                        await TickAsync(token).ConfigureAwait(false);
                    }
                    // The value is only there to fit the generic signature.
                    return true;
                }, cancellationToken: token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // A failing tick does not stop monitoring; the next pass retries after the delay.
                SetError("监控 tick 异常：" + ex.Message);
                Log.Error("CPU/帧格后台监控 tick 异常", ex);
            }

            try
            {
                await Task.Delay(TickInterval, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// With stopMonitor set, the monitor is stopped and its loop awaited before the gate is taken,
    /// and it stays stopped afterwards. The token cancels only the wait for the gate, not the
    /// operation itself.
    /// </summary>
    public async Task<T> SerializeAutomationAsync<T>(Func<Task<T>> operation, bool stopMonitor = false,
        CancellationToken cancellationToken = default)
    {
        if (stopMonitor)
        {
            await StopMonitorAsync().ConfigureAwait(false);
        }
        await _automationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await operation().ConfigureAwait(false);
        }
        finally
        {
            // Released in finally, so a throwing operation cannot leave later ticks blocked.
            _automationGate.Release();
        }
    }

    /// <summary>
    /// The order matters: target sync, then identity refresh and status fields, then the offline
    /// check, then priority, affinity, game power, DWM, the power lock under its own gate, and
    /// finally tweaks.
    /// </summary>
    private async Task TickAsync(CancellationToken token)
    {
        // 每个 tick 读取一次配置与 CPU/帧格开关。
        var settings = AppSettingsStore.Read();

        // 以监控为准（全局自定义目标模式）：目标变化只改设置，监控 tick 按配置跟随。
        await SyncTargetIfChangedAsync(settings).ConfigureAwait(false);

        // Keeps the target service's operation scope open for the rest of the tick; the using
        // releases it at every return.
        using var operation = GameTargetService.Default.BeginOperation();

        // The generation is read once. Identities from any other generation are filtered out, so a
        // target switch mid-tick is not acted on.
        var generation = GameTargetService.Default.Current.Generation;
        var identities = RefreshIdentities(generation);

        _targetGeneration = generation;
        _targetDisplay = GameTargetService.Default.Current.DisplayName;
        _targetCustom = GameTargetService.Default.Current.IsCustom;
        _targetExe = GameTargetService.Default.Current.ExecutablePath;
        _gameInstances = identities.Count;
        // Only the first identity feeds the status fields and the DWM launch key.
        var anchor = identities.FirstOrDefault();
        _gameRunning = anchor is not null;
        _gamePid = anchor?.Id;
        _gameStartTicks = anchor?.StartTimeUtc.Ticks ?? 0;
        _gameExe = anchor?.ExecutablePath ?? "";

        // In offline or recovery mode, DWM is paused and game power withdrawn. The tick then
        // returns before priority, affinity, power and tweaks, which stay as they were.
        if (OfflineModeGuard.BlocksNormalAutomation)
        {
            _dwm.Pause("恢复流程中，DWM 自动守护已暂停");
            _gamePower.Sync([]);
            if (_monitorRunning) SetAction("脱机模式或恢复流程中：普通帧格自动化已暂停。");
            return;
        }

        // 自动优先级：启用且有目标实例时将命中目标进程提升为 High；
        // 关闭或无实例则恢复记忆的原优先级。仅作用于命中目标，不影响其他进程。
        var frameOn = settings.FrameModeActive;
        var anyInstance = identities.Count > 0;

        _priorityEnabled = settings.GamePriorityEnabled;
        // Raising happens only while enabled and at least one instance runs. Otherwise the
        // remembered originals are put back.
        if (_priorityEnabled && anyInstance)
        {
            ApplyPriorityCore(identities);
        }
        else
        {
            RestorePriorities();
        }

        // A disabled rule yields mask 0, which restores the rule on every tick.
        _affinityMask = settings.GameAffinityRuleEnabled ? settings.GameAffinityRuleMask : 0UL;
        if (_affinityMask != 0)
        {
            CpuTopologyService.ApplyAffinityRuleTick(_affinityMask);
        }
        else
        {
            CpuTopologyService.RestoreAffinityRule();
        }
        UpdateGamePower(settings, identities);

        // DWM 自动重启守护，由独立状态机负责验证和备份/回退，不再绕过服务层。
        var restartDwm = EmergencyPolicies.BlockReason("cpuframe.dwm.restart");
        // Uptime is measured from the first instance's start. For example, with a delay of 30
        // seconds, a game started 12 seconds ago keeps this false.
        var canRestartAutomatically = frameOn && settings.DwmRestartOnGameStart && anyInstance &&
                                        restartDwm is null &&
                                        GetGameUptime(identities) >= TimeSpan.FromSeconds(EmergencyPolicies.DwmDelaySeconds);
        // The key generation:pid:startTicks identifies one game launch. The reason is picked in
        // order: policy block, frame off, option off, no instance, otherwise still initialising.
        // The callback re-checks everything at the moment of restart.
        _dwm.Tick(canRestartAutomatically,
            $"{generation}:{_gamePid}:{_gameStartTicks}",
            restartDwm ?? (!frameOn ? "帧格未开启，DWM 自动守护已停止"
                           : !settings.DwmRestartOnGameStart ? "未启用 DWM 自动守护"
                           : !anyInstance ? "等待目标游戏启动，DWM 自动守护已暂停"
                           : "等待游戏初始化后开始 DWM 监测"),
            () => DwmAutomaticAllowed(generation, identities));

        // Settings are read again after the gate is taken, because a UI power call may have
        // changed them while this tick waited.
        await _powerGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            settings = AppSettingsStore.Read();
            frameOn = settings.FrameModeActive && !OfflineModeGuard.BlocksNormalAutomation;
            if (frameOn && settings.FramePowerLockEnabled)
            {
                if (_powerLockReady && _powerLockActive)
                {
                    // Counting ticks means the guard checks the plan only every 15 passes.
                    _powerGuardCount++;
                    if (_powerGuardCount >= 15)
                    {
                        _powerGuardCount = 0;
                        await GuardPowerLockCoreAsync(settings, token).ConfigureAwait(false);
                    }
                }
            }
            else if (_powerLockActive)
            {
                await RevertPowerLockCoreAsync(settings).ConfigureAwait(false);
            }
        }
        finally { _powerGate.Release(); }

        // Acts only when desire and applied state differ. An apply that leaves both parts inactive
        // is therefore retried on the next tick.
        if (_tweaksDesired && !_tempOptimizationApplied)
            await ApplyTweaksCoreAsync(_tweaksArgs).ConfigureAwait(false);
        else if (!_tweaksDesired && _tempOptimizationApplied)
            await RevertTweaksCoreAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Brings the target service in line with the custom-target settings. Failures and rejections
    /// are stored in _lastError and logged, but the tick carries on with the current target.
    /// </summary>
    private async Task SyncTargetIfChangedAsync(AppSettings settings)
    {
        try
        {
            var current = GameTargetService.Default.Current;
            var wantCustom = settings.CustomGameModeEnabled;
            // A non-custom target compares against an empty path, and ChangeAsync then receives
            // null instead.
            var wantPath = wantCustom ? settings.CustomGameExecutablePath ?? "" : "";
            if (current.IsCustom == wantCustom && SamePath(current.ExecutablePath, wantPath))
            {
                return;
            }

            // 状态变化时异步换目标（不阻塞保活）。
            var result = await GameTargetService.Default.ChangeAsync(wantCustom, wantCustom ? wantPath : null)
                .ConfigureAwait(false);
            if (result.Success)
            {
                Log.Info($"CPU/帧格后端：目标已同步为 {(wantCustom ? wantPath : "三角洲")}（代次 {GameTargetService.Default.Current.Generation}）");
            }
            else
            {
                _lastError = "目标同步被拒绝：" + result.Message;
                Log.Warn("CPU/帧格后端：目标同步被拒绝：" + result.Message);
            }
        }
        catch (Exception ex)
        {
            _lastError = "目标同步失败：" + ex.Message;
            Log.Warn("CPU/帧格后端：目标同步失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Both empty counts as equal. Otherwise full paths, with a trailing separator trimmed, are
    /// compared case-insensitively, so C:\Games\a.exe equals c:\games\A.EXE. Any exception, such as
    /// GetFullPath rejecting an empty or invalid path, gives false.
    /// </summary>
    private static bool SamePath(string left, string right)
    {
        if (string.IsNullOrEmpty(left) && string.IsNullOrEmpty(right))
            return true;
        try
        {
            var leftFull = System.IO.Path.GetFullPath(left).TrimEnd(System.IO.Path.DirectorySeparatorChar);
            var rightFull = System.IO.Path.GetFullPath(right).TrimEnd(System.IO.Path.DirectorySeparatorChar);
            return leftFull.Equals(rightFull, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Each Process is disposed after identification. Only processes identified for the given
    /// generation are kept, children included.
    /// </summary>
    private List<GameProcessIdentity> RefreshIdentities(long generation)
    {
        var identities = new List<GameProcessIdentity>();
        foreach (var process in GameTargetService.Default.GetProcesses(includeChildren: true))
        {
            using (process)
            {
                var identity = GameTargetService.Default.Identify(process);
                if (identity is not null && identity.Generation == generation)
                    identities.Add(identity);
            }
        }
        return identities;
    }

    // ---------------- 自动优先级 ----------------

    private void ApplyPriorityCore(IReadOnlyList<GameProcessIdentity> identities)
    {
        // Counts instances that end up High, whether already High or raised now.
        var applied = 0;
        foreach (var identity in identities)
        {
            try
            {
                using var process = Process.GetProcessById(identity.Id);
                // Confirms the PID still belongs to the identified process before touching it.
                if (!GameTargetService.Default.Matches(process, identity)) continue;
                // A process whose property is owned by process management (or whose gate cannot be
                // entered) is skipped this tick and retried on the next one.
                using var protectedProperties = ProcessPropertyGate.TryEnterGame(identity.Id, "priority", restoring: false);
                if (protectedProperties is null) continue;
                // An entry with another start time belongs to an earlier process that held this
                // PID, so it is discarded before a new original is recorded.
                if (_priorityOriginals.TryGetValue(identity.Id, out var prior) &&
                    prior.Identity.StartTimeUtc != identity.StartTimeUtc)
                {
                    _priorityOriginals.Remove(identity.Id);
                }

                // The original is recorded only when raising. TryAdd keeps the first value, so if
                // Normal was raised and something later lowers it to AboveNormal, the backup still
                // says Normal.
                if (process.PriorityClass != ProcessPriorityClass.High)
                {
                    _priorityOriginals.TryAdd(identity.Id, (identity, process.PriorityClass));
                    // REALTIME 不作为标准项，统一提升为 High
                    process.PriorityClass = ProcessPriorityClass.High;
                }
                applied++;
            }
            catch (ArgumentException)
            {
                // 进程已退出或无访问权限 -> 清记忆，等待下次 tick
                _priorityOriginals.Remove(identity.Id);
            }
            catch (Exception ex)
            {
                SetError("优先级提升失败：" + ex.Message);
            }
        }

        _priorityAppliedCount = applied;
        // A restore failure is flagged only when backups remain while the feature is off.
        GameTargetService.Default.SetRestoreFailure("自动优先级", _priorityOriginals.Count != 0 && !_priorityEnabled);
    }

    /// <summary>
    /// Despite its name, runs synchronously. Switching off first checks every live instance that is
    /// High. If any has no backup from this tool for the same start time, it refuses, since its
    /// original priority is unknown. Switching on applies right away when instances run, instead of
    /// waiting for the next tick.
    /// </summary>
    public OperationResult ApplyPriorityAsync(bool enabled)
    {
        _priorityEnabled = enabled;
        if (!enabled)
        {
            var identities = RefreshIdentities(GameTargetService.Default.Current.Generation);
            foreach (var identity in identities)
            {
                try
                {
                    using var process = Process.GetProcessById(identity.Id);
                    if (process.PriorityClass != ProcessPriorityClass.High) continue;
                    // The backup lookup is made under _gate.
                    lock (_gate)
                    {
                        if (!_priorityOriginals.TryGetValue(identity.Id, out var remembered) ||
                            remembered.Identity.StartTimeUtc != identity.StartTimeUtc)
                        {
                            return OperationResult.Fail($"目标 PID {identity.Id} 已是 High，但没有本工具原优先级备份；未关闭自动优先级。");
                        }
                    }
                }
                catch (Exception ex)
                {
                    return OperationResult.Fail($"无法核对目标 PID {identity.Id} 的优先级：{ex.Message}");
                }
            }
            RestorePriorities();
            return OperationResult.Ok("自动优先级已关闭，已还原原优先级。");
        }

        var current = RefreshIdentities(GameTargetService.Default.Current.Generation);
        if (current.Count == 0)
        {
            return OperationResult.Ok("自动优先级已就绪：目标游戏启动后由监控自动提升。");
        }

        ApplyPriorityCore(current);
        SetAction($"已提升 {_priorityAppliedCount} 个目标实例的优先级为 High。");
        return OperationResult.Ok($"已提升 {_priorityAppliedCount} 个目标实例的优先级为 High。");
    }

    /// <summary>按监控记忆的原优先级还原命中目标（停止/总还原/关闭开关时调用）。</summary>
    private void RestorePriorities()
    {
        // Iterates a copy, because entries are removed inside the loop.
        foreach (var (pid, prior) in _priorityOriginals.ToArray())
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                // An exited process, or a PID now used by a process with another start time, loses
                // its entry without being touched.
                if (process.HasExited ||
                    process.StartTime.ToUniversalTime() != prior.Identity.StartTimeUtc)
                {
                    _priorityOriginals.Remove(pid);
                    continue;
                }
                // A mismatching process keeps its entry for a later attempt.
                if (!GameTargetService.Default.Matches(process, prior.Identity)) continue;
                // Restore enters the gate with restoring: true, unlike apply, so the game claim on
                // the property is handed back along with the class.
                using var protectedProperties = ProcessPropertyGate.TryEnterGame(pid, "priority", restoring: true);
                // When the gate cannot be entered, the entry is kept and retried later.
                if (protectedProperties is null) continue;
                // The original is put back only if the priority is still High. A value changed by
                // something else is left alone, but the entry is dropped either way.
                if (process.PriorityClass == ProcessPriorityClass.High)
                {
                    process.PriorityClass = prior.Original;
                }
                _priorityOriginals.Remove(pid);
            }
            catch (ArgumentException)
            {
                // A vanished PID drops its entry. Any other error keeps it for another attempt.
                _priorityOriginals.Remove(pid);
            }
            catch { }
        }

        _priorityAppliedCount = 0;
        // Flags a restore failure for as long as any entry remains.
        GameTargetService.Default.SetRestoreFailure("自动优先级", _priorityOriginals.Count != 0);
    }

    // ---------------- CPU 亲和性 ----------------

    public async Task<OperationResult> ApplyAffinityAsync(ulong mask)
    {
        // While the monitor runs, the next tick overwrites this mask with the value from settings.
        _affinityMask = mask;
        if (mask == 0)
        {
            CpuTopologyService.RestoreAffinityRule();
            SetAction("CPU 亲和性规则已解除，目标游戏恢复默认亲和性。");
            return OperationResult.Ok("CPU 亲和性规则已解除。");
        }

        CpuTopologyService.ApplyAffinityRuleTick(mask);
        SetAction($"CPU 亲和性规则已应用（掩码 0x{mask:X}）。");
        await Task.CompletedTask;
        return OperationResult.Ok($"CPU 亲和性规则已应用（掩码 0x{mask:X}）。");
    }

    // ---------------- CPU 信息 ----------------

    public (bool CanRestore, string Reason) CanRestoreAffinityRule(ulong expectedRuleMask)
    {
        // An empty reason accompanies a positive answer.
        return CpuTopologyService.CanSafelyRestoreAffinityRuleForOffline(
            expectedRuleMask,
            out var reason)
            ? (true, "")
            : (false, reason);
    }

    public bool HasAffinityRuleRestorePending() => CpuTopologyService.HasAffinityRuleRestorePending;

    public Task<CpuTopology> GetTopologyAsync() => _cpu.GetTopologyAsync();

    public Task<(bool Detected, int State, string Name)> DetectMemoryLimitAsync() => _cpu.DetectMemoryLimitAsync();

    public async Task<OperationResult> RemoveMemoryLimitAsync()
    {
        var result = await _cpu.RemoveMemoryLimitAsync().ConfigureAwait(false);
        // Records the outcome in the last action or last error field.
        SetResult("移除内存限制", result);
        return result;
    }

    /// <summary>
    /// Switching off passes an empty list, which withdraws all requests. The message prefers the
    /// identity error over the throttling status. If anything throws, every request is withdrawn,
    /// and the result is partial when even that fails.
    /// </summary>
    public Task<OperationResult> ApplyGamePowerAsync(bool enabled)
    {
        _boostGamePower = enabled;
        try
        {
            var settings = AppSettingsStore.Read();
            var games = enabled ? RefreshIdentities(GameTargetService.Default.Current.Generation) : [];
            var synced = UpdateGamePower(settings, games);
            var message = _gamePowerIdentityError.Length > 0 ? _gamePowerIdentityError : _gamePower.Status;
            if (synced)
            {
                SetAction("游戏进程电源限制：" + message);
            }
            else
            {
                SetError("游戏进程电源限制未完成：" + message);
            }

            return Task.FromResult(synced
                ? OperationResult.Ok(message)
                : new OperationResult { Success = false, Message = message });
        }
        catch (Exception ex)
        {
            var cleared = _gamePower.Sync([]);
            var message = "游戏进程电源限制状态无法核对：" + ex.Message +
                (cleared ? "" : "；" + _gamePower.Status);
            SetError(message);
            return Task.FromResult(new OperationResult
            {
                Success = false,
                IsPartial = !cleared,
                Message = message
            });
        }
    }

    /// <summary>
    /// Requests are made only when the UI switch, both frame settings and the offline guard all
    /// allow it. Each game must match a process-management identity with the same start time, the
    /// current generation and the same path, or have no known path. For example, if 3 games are
    /// found and 1 cannot be confirmed, 2 are synced and the result is false.
    /// </summary>
    private bool UpdateGamePower(AppSettings settings, IReadOnlyList<GameProcessIdentity> games)
    {
        var desired = _boostGamePower &&
                      settings.FrameModeActive &&
                      settings.FrameGamePowerThrottlingDisabled &&
                      !OfflineModeGuard.BlocksNormalAutomation;
        var identities = new List<ProcmanProcessIdentity>();
        // When not desired, an empty list is passed, so Sync withdraws every request.
        foreach (var game in desired ? games : (IReadOnlyList<GameProcessIdentity>)[])
        {
            var procman = ProcmanIdentity.TryIdentify(game.Id);
            if (procman is not null &&
                procman.StartTimeUtc == game.StartTimeUtc &&
                game.Generation == GameTargetService.Default.Current.Generation &&
                (string.IsNullOrEmpty(game.ExecutablePath) ||
                 SamePath(procman.ExecutablePath, game.ExecutablePath)))
            {
                identities.Add(procman);
            }
        }

        // A count mismatch matters only when requests are wanted; otherwise the identity error is
        // cleared.
        _gamePowerIdentityError = desired && identities.Count != games.Count
            ? "部分目标身份无法确认，未对这些进程写入。"
            : "";
        var synced = _gamePower.Sync(identities) && _gamePowerIdentityError.Length == 0;
        if (!synced)
        {
            SetError(_gamePowerIdentityError.Length > 0
                ? _gamePowerIdentityError
                : _gamePower.Status);
        }
        return synced;
    }

    /// <summary>
    /// A manual restart checks only disposal, offline mode and the emergency policy. Monitor state,
    /// game uptime and settings are not checked.
    /// </summary>
    public Task<OperationResult> RestartDwmAsync(CancellationToken token = default) =>
        _dwm.RestartNowAsync(() => Volatile.Read(ref _observationDisposed) == 0 &&
                                      !OfflineModeGuard.BlocksNormalAutomation &&
                                      EmergencyPolicies.BlockReason("cpuframe.dwm.restart") is null, token);

    /// <summary>
    /// The watchdog calls this right before an automatic restart. Settings are re-read, and the
    /// monitor state, generation, policy and uptime are all checked again. At least one instance
    /// must still match and run in this tool's session. Any exception gives false, including one
    /// from a process that has exited.
    /// </summary>
    private bool DwmAutomaticAllowed(long generation, IReadOnlyList<GameProcessIdentity> identities)
    {
        try
        {
            var latest = AppSettingsStore.Read();
            if (!_monitorRunning || Volatile.Read(ref _observationDisposed) != 0 || OfflineModeGuard.BlocksNormalAutomation ||
                !latest.FrameModeActive || !latest.DwmRestartOnGameStart ||
                GameTargetService.Default.Current.Generation != generation ||
                EmergencyPolicies.BlockReason("cpuframe.dwm.restart") is not null ||
                GetGameUptime(identities) < TimeSpan.FromSeconds(EmergencyPolicies.DwmDelaySeconds))
            {
                return false;
            }
            using var current = Process.GetCurrentProcess();
            foreach (var identity in identities)
            {
                using var process = Process.GetProcessById(identity.Id);
                if (process.SessionId == current.SessionId &&
                    GameTargetService.Default.Matches(process, identity))
                {
                    return true;
                }
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    private static TimeSpan GetGameUptime(IReadOnlyList<GameProcessIdentity> identities)
    {
        // No instances, or a failing read, counts as one minute.
        if (identities.Count == 0) return TimeSpan.FromMinutes(1);
        try { return DateTime.UtcNow - identities[0].StartTimeUtc; }
        catch { return TimeSpan.FromMinutes(1); }
    }

    // ---------------- 临时优化（开） ----------------

    public async Task<OperationResult> ApplyTweaksAsync(CpuFrameTempArgs args)
    {
        // The desire is stored first, so the monitor tick reapplies the tweaks if their applied
        // state is lost later.
        _tweaksDesired = true;
        _tweaksArgs = args;
        return await ApplyTweaksCoreAsync(args).ConfigureAwait(false);
    }

    private async Task<OperationResult> ApplyTweaksCoreAsync(CpuFrameTempArgs args)
    {
        var result = await _tweaks.ApplyAsync(
            args.ForegroundResponsiveness,
            args.ForegroundPriority,
            args.NicPowerOff,
            args.UsbSuspendOff,
            args.PcieAspmOff,
            args.LaptopExcluded).ConfigureAwait(false);

        // The applied flag comes from the actual tweak state, not from the result of the call.
        _tempOptimizationApplied = FrameTweaksService.IsForegroundBoostApplied() || FrameTweaksService.IsPowerSaveLatencyApplied();
        SetResult("帧格临时优化", result);
        return result;
    }

    public async Task<OperationResult> RevertTweaksAsync()
    {
        // Clearing the desire first keeps the next tick from reapplying what this reverts.
        _tweaksDesired = false;
        return await RevertTweaksCoreAsync().ConfigureAwait(false);
    }

    private async Task<OperationResult> RevertTweaksCoreAsync()
    {
        var result = await _tweaks.RevertAsync().ConfigureAwait(false);
        _tempOptimizationApplied = FrameTweaksService.IsForegroundBoostApplied() || FrameTweaksService.IsPowerSaveLatencyApplied();
        SetResult("帧格临时优化还原", result);
        return result;
    }

    public Task<IReadOnlyList<FrameIncompletePowerBackup>> GetIncompletePowerBackupsAsync()
    {
        // Passes the plan-existence check used to judge which backups are incomplete.
        return _tweaks.GetIncompletePowerBackupsAsync(OriginalPowerPlanExistsAsync);
    }

    private async Task<bool> OriginalPowerPlanExistsAsync(string guid)
    {
        // GUIDs are compared case-insensitively against the current plan list.
        var plans = await _power.GetSchemesAsync().ConfigureAwait(false);
        return plans.Any(p => string.Equals(p.Guid, guid, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Refuses while frame mode or the lock is active, and runs under the power gate. On success,
    /// the tweak desire and its arguments are reset. If the confirmed list includes the scheme
    /// snapshot or the missing-plan marker, the lock records in settings and in memory are cleared
    /// too.
    /// </summary>
    public async Task<OperationResult> PreserveCurrentPowerValuesAsync(
        IReadOnlyList<FrameIncompletePowerBackup> confirmed)
    {
        await _powerGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (AppSettingsStore.Read().FrameModeActive || _powerLockActive)
                return OperationResult.Fail("请先停用帧格及电源守护，再核对保留当前值。");
            var result = await _tweaks.PreserveCurrentPowerValuesAsync(
                confirmed,
                OriginalPowerPlanExistsAsync).ConfigureAwait(false);
            if (result.Success)
            {
                _tweaksDesired = false;
                _tweaksArgs = new CpuFrameTempArgs();
                var snapshotArchived = confirmed.Any(c =>
                    c.FileName is "frame_power_scheme_snapshot.json" or "frame-power-original-plan-missing");
                AppSettingsStore.UpdateRequired(s =>
                {
                    s.FramePowerSaveLatencyEnabled = false;
                    if (snapshotArchived)
                    {
                        s.FramePowerRestorePending = false;
                        s.FramePowerPreviousSchemeGuid = "";
                        s.FramePowerLockedSchemeGuid = "";
                        s.FramePowerLockEnabled = false;
                    }
                });
                if (snapshotArchived)
                {
                    _powerLockedGuid = "";
                    _powerLockReady = false;
                    GameTargetService.Default.SetRestoreFailure("帧格电源计划", false);
                }
                result = OperationResult.Ok(result.Message + " 降低省电延迟已关闭；未恢复或重建丢失的原值。");
            }
            SetResult("帧格旧电源记录处理", result);
            return result;
        }
        finally { _powerGate.Release(); }
    }

    public async Task<OperationResult> SetPowerLockAsync(bool enabled, string targetGuid)
    {
        await _powerGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!enabled)
            {
                return await RevertPowerLockCoreAsync(AppSettingsStore.ReadRequired()).ConfigureAwait(false);
            }

            AppSettingsStore.UpdateRequired(s =>
            {
                s.FramePowerLockTargetGuid = targetGuid ?? "";
            });
            return await ApplyPowerLockCoreAsync(AppSettingsStore.Read()).ConfigureAwait(false);
        }
        finally
        {
            _powerGate.Release();
        }
    }

    /// <summary>
    /// Steps in order: revert any leftover restore record, read the active plan, optionally import
    /// the fixed-GUID plan, check the requested plan exists, save the previous plan with the
    /// pending flag and read it back, snapshot the locked plan's content, and only then switch.
    /// </summary>
    private async Task<OperationResult> ApplyPowerLockCoreAsync(AppSettings settings)
    {
        // If already locked and the target is empty or unchanged, nothing is redone.
        if (_powerLockReady && _powerLockActive)
        {
            if (string.IsNullOrWhiteSpace(settings.FramePowerLockTargetGuid) ||
                settings.FramePowerLockTargetGuid.Equals(_powerLockedGuid, StringComparison.OrdinalIgnoreCase))
            {
                return OperationResult.Ok("电源锁定已生效。");
            }
        }

        try
        {
            // An old record is reverted first, so saving the currently locked plan as "previous"
            // cannot overwrite the real original.
            if (settings.FramePowerRestorePending || _tweaks.HasPowerSchemeContentSnapshot)
            {
                var restoreFirst = await RevertPowerLockCoreAsync(settings).ConfigureAwait(false);
                if (!restoreFirst.Success)
                    return OperationResult.Fail("旧电源锁定尚未恢复，未覆盖原记录：" + restoreFirst.Message);
                settings = AppSettingsStore.Read();
            }
            var plans = await _power.GetSchemesAsync().ConfigureAwait(false);
            var active = plans.FirstOrDefault(s => s.IsActive);
            if (active is null || string.IsNullOrEmpty(active.Guid))
            {
                SetError("无法读取当前电源计划，电源锁定未应用。");
                return OperationResult.Fail("无法读取当前电源计划。");
            }

            var requested = settings.FramePowerLockTargetGuid;
            // For the fixed GUID, the previous plan and the pending flag are saved before the
            // call. If the import fails, the old plan is restored, or the record is kept when that
            // fails too.
            if (!string.IsNullOrWhiteSpace(requested) &&
                requested.Equals("e9a42b02-d5df-448d-aa00-03f14749eb61",
                    StringComparison.OrdinalIgnoreCase))
            {
                AppSettingsStore.UpdateRequired(s =>
                {
                    s.FramePowerPreviousSchemeGuid = active.Guid;
                    s.FramePowerLockedSchemeGuid = "";
                    s.FramePowerRestorePending = true;
                });
                var imported = await _power.SetSchemeAsync(
                    "e9a42b02-d5df-448d-aa00-03f14749eb61").ConfigureAwait(false);
                if (!imported.Success)
                {
                    var rollback = await _power.SetSchemeAsync(active.Guid).ConfigureAwait(false);
                    GameTargetService.Default.SetRestoreFailure("帧格电源计划", true);
                    SetError("卓越性能计划导入失败：" + imported.Message);
                    return OperationResult.Fail(
                        "卓越性能计划导入失败：" + imported.Message +
                        (rollback.Success ? " 已切回原计划。" : " 切回原计划也失败，已保留恢复记录。"));
                }
                // The real plan GUID created by the import is read back from settings and must
                // appear in the fresh plan list before locking goes on.
                var actual = AppSettingsStore.Read().UltimatePowerSchemeGuid;
                if (string.IsNullOrWhiteSpace(actual))
                {
                    SetError("卓越性能计划导入后没有取得真实计划 GUID。");
                    return OperationResult.Fail("卓越性能计划导入后没有取得真实计划 GUID，未继续锁定。");
                }
                plans = await _power.GetSchemesAsync().ConfigureAwait(false);
                if (plans.All(s => !s.Guid.Equals(actual, StringComparison.OrdinalIgnoreCase)))
                {
                    SetError("卓越性能计划导入后未出现在计划列表中：" + actual);
                    return OperationResult.Fail("卓越性能计划导入后未出现在计划列表中，未继续锁定。");
                }
                requested = actual;
                AppSettingsStore.Update(s =>
                {
                    s.FramePowerLockTargetGuid = actual;
                    s.FramePowerLockedSchemeGuid = actual;
                });
                settings = AppSettingsStore.Read();
            }

            if (!string.IsNullOrWhiteSpace(requested) &&
                plans.All(s => !s.Guid.Equals(requested, StringComparison.OrdinalIgnoreCase)))
            {
                SetError("选择的电源计划已不存在：" + requested);
                return OperationResult.Fail("选择的电源计划已不存在，请刷新电源计划列表后重新选择。");
            }

            // An empty request locks the plan that is active now.
            var lockGuid = string.IsNullOrWhiteSpace(requested) ? active.Guid : requested;

            // The previous plan and the pending flag must reach disk before any switch. The read-back
            // below aborts without touching the plan if the save did not stick.
            AppSettingsStore.UpdateRequired(s =>
            {
                s.FramePowerPreviousSchemeGuid = active.Guid;
                s.FramePowerLockedSchemeGuid = lockGuid;
                s.FramePowerRestorePending = true;
            });
            // If the read-back shows the pending flag did not persist, the method stops before
            // switching.
            var latest = AppSettingsStore.Read();
            if (!latest.FramePowerRestorePending)
                return OperationResult.Fail("原计划恢复记录保存失败，未切换计划。");

            // USB and PCIe content is included in the snapshot only when power-save latency and
            // the matching option are both enabled.
            var snapshot = await _tweaks.SnapshotPowerSchemeContentAsync(
                lockGuid,
                settings.FramePowerSaveLatencyEnabled && settings.FrameUsbSuspendOffEnabled,
                settings.FramePowerSaveLatencyEnabled && settings.FramePcieAspmOffEnabled,
                latest.FramePowerPreviousSchemeGuid).ConfigureAwait(false);
            if (!snapshot.Success)
            {
                GameTargetService.Default.SetRestoreFailure("帧格电源计划", true);
                SetError("电源计划内容快照失败：" + snapshot.Message);
                return OperationResult.Fail("电源计划内容快照失败，守护未启动：" + snapshot.Message);
            }

            var result = await _power.SetSchemeAsync(lockGuid).ConfigureAwait(false);
            if (result.Success)
            {
                // In-memory lock state is set only after a successful switch, and the guard
                // counter restarts from zero.
                _powerLockedGuid = lockGuid;
                _powerLockReady = true;
                _powerLockActive = true;
                _powerGuardCount = 0;
                SetAction("电源计划已锁定为 " + lockGuid + "，内容已快照。");
                return OperationResult.Ok("电源计划已锁定为 " + lockGuid + "。");
            }

            SetError("电源计划锁定失败：" + result.Message);
            return result;
        }
        catch (Exception ex)
        {
            SetError("电源锁定异常：" + ex.Message);
            return OperationResult.Fail("电源锁定失败：" + ex.Message);
        }
    }

    /// <summary>
    /// In-memory lock flags are cleared first, so the guard stops even when the revert fails. With
    /// no snapshot and no pending record there is nothing to undo, and the result is Ok with an
    /// empty message.
    /// </summary>
    private async Task<OperationResult> RevertPowerLockCoreAsync(AppSettings settings)
    {
        _powerLockActive = false;
        _powerLockReady = false;
        if (!_tweaks.HasPowerSchemeContentSnapshot && !settings.FramePowerRestorePending)
        {
            _powerLockActive = false;
            _powerLockReady = false;
            return OperationResult.Ok("");
        }

        try
        {
            var previous = await _tweaks.ReadPreviousSchemeAsync(settings).ConfigureAwait(false);
            // A missing, unparsable or all-zero previous GUID, or one equal to the fixed import
            // GUID, keeps the record and fails.
            if (!Guid.TryParse(previous, out var previousGuid) || previousGuid == Guid.Empty ||
                string.Equals(previous, "e9a42b02-d5df-448d-aa00-03f14749eb61",
                    StringComparison.OrdinalIgnoreCase))
            {
                GameTargetService.Default.SetRestoreFailure("帧格电源计划", true);
                return OperationResult.Fail("电源计划还原未完成：原计划记录缺失或冲突，已保留记录。请人工核对。");
            }
            var plans = await _power.GetSchemesAsync().ConfigureAwait(false);
            // Needs exactly one active plan, and the previous plan must still exist.
            if (plans.Count(p => p.IsActive) != 1 || !plans.Any(p =>
                    string.Equals(p.Guid, previous, StringComparison.OrdinalIgnoreCase)))
            {
                GameTargetService.Default.SetRestoreFailure("帧格电源计划", true);
                return OperationResult.Fail("无法核实原活动电源计划，已保留记录。请人工核对。");
            }
            // The content is restored for the snapshot's own GUID first. Otherwise it uses the
            // in-memory locked GUID, then the locked GUID from settings, then the previous plan.
            var snapshotGuid = _tweaks.PowerSchemeSnapshotGuid
                ?? (string.IsNullOrWhiteSpace(_powerLockedGuid)
                    ? (string.IsNullOrWhiteSpace(settings.FramePowerLockedSchemeGuid)
                        ? previous
                        : settings.FramePowerLockedSchemeGuid)
                    : _powerLockedGuid);
            var content = _tweaks.HasPowerSchemeContentSnapshot
                ? await _tweaks.VerifyAndRestorePowerSchemeContentAsync(snapshotGuid).ConfigureAwait(false)
                : OperationResult.Ok("");
            // Switches only when the content step succeeded and the previous plan is not active
            // yet. For example, with locked plan X active and previous Y, it calls
            // SetSchemeAsync(Y). A failed content step skips the switch but still fails overall.
            var result = !content.Success || plans.Any(p =>
                    p.IsActive && string.Equals(p.Guid, previous, StringComparison.OrdinalIgnoreCase))
                ? OperationResult.Ok("")
                : await _power.SetSchemeAsync(previous).ConfigureAwait(false);

            if (result.Success && content.Success)
                AppSettingsStore.UpdateRequired(s => s.FramePowerPreviousSchemeGuid = previous);
            var discarded = result.Success && content.Success
                ? _tweaks.DiscardPowerSchemeContentSnapshot()
                : OperationResult.Ok("");
            var success = result.Success && content.Success && discarded.Success;
            if (success)
            {
                _powerLockedGuid = "";
                _powerLockActive = false;
                _powerLockReady = false;
                AppSettingsStore.UpdateRequired(s =>
                {
                    s.FramePowerPreviousSchemeGuid = "";
                    s.FramePowerLockedSchemeGuid = "";
                    s.FramePowerRestorePending = false;
                });
                // Fails if the read-back still shows the pending flag.
                if (AppSettingsStore.Read().FramePowerRestorePending)
                    success = false;
            }
            GameTargetService.Default.SetRestoreFailure("帧格电源计划", !success);
            if (success) SetAction("电源计划已还原，锁定解除。");
            return success
                ? OperationResult.Ok("电源计划已还原为原计划，锁定解除。" + content.Message)
                : OperationResult.Fail($"电源计划还原未完成，已保留恢复记录：{result.Message} {content.Message} {discarded.Message}");
        }
        catch (Exception ex)
        {
            GameTargetService.Default.SetRestoreFailure("帧格电源计划", true);
            SetError("电源还原异常：" + ex.Message);
            return OperationResult.Fail("电源计划还原失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Does nothing without a locked GUID, and stops with an error when the plan no longer exists.
    /// Otherwise it switches back when another plan became active, then re-verifies the content
    /// snapshot. Cancellation is rethrown so the loop exits; other errors are only recorded.
    /// </summary>
    private async Task GuardPowerLockCoreAsync(AppSettings settings, CancellationToken token)
    {
        try
        {
            var expected = _powerLockedGuid;
            if (string.IsNullOrWhiteSpace(expected)) return;
            var plans = await _power.GetSchemesAsync().ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            if (plans.All(s => !s.Guid.Equals(expected, StringComparison.OrdinalIgnoreCase)))
            {
                SetError("锁定的电源计划已不存在，电源守护已停止：" + expected);
                return;
            }

            var active = plans.FirstOrDefault(s => s.IsActive);
            if (active is not null && !active.Guid.Equals(expected, StringComparison.OrdinalIgnoreCase))
            {
                await _power.SetSchemeAsync(expected).ConfigureAwait(false);
            }
            if (_tweaks.HasPowerSchemeContentSnapshot)
                await _tweaks.VerifyAndRestorePowerSchemeContentAsync(expected, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            SetError("电源锁定守护失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Always returns false with a pointer to process management.
    /// </summary>
    public (bool Success, string Message) CleanMemoryNow() =>
        (false, "旧帧格内存清理已下线；请使用进程管理中的后台内存回收。");

    /// <summary>
    /// The monitor is stopped first, so no tick reapplies anything. Then priority, affinity, game
    /// power, tweaks and the power lock are restored in that order. Each step runs even after
    /// earlier failures, and any failure makes the result partial.
    /// </summary>
    public async Task<OperationResult> RestoreAllAsync(Action<string>? progress = null)
    {
        var elapsed = Stopwatch.StartNew();
        // Logs the step with elapsed seconds. Exceptions from the progress callback are logged and
        // never abort the restore.
        void Report(string message)
        {
            Log.Info($"帧格退出还原：{message}；累计 {elapsed.Elapsed.TotalSeconds:F1} 秒");
            try { progress?.Invoke(message); }
            catch (Exception ex) { Log.Warn("帧格还原进度显示失败：" + ex.Message); }
        }

        Report("正在停止帧格监控…");
        await StopMonitorAsync().ConfigureAwait(false);

        var messages = new List<string>();
        var failures = new List<string>();

        Report("正在还原进程优先级与亲和性…");
        RestorePriorities();
        // Entries that could not be restored count as a failure.
        if (_priorityOriginals.Count != 0)
            failures.Add("自动优先级仍有待还原实例");
        else
            messages.Add("自动优先级已还原");

        _affinityMask = 0;
        CpuTopologyService.RestoreAffinityRule();
        if (CpuTopologyService.HasAffinityRuleRestorePending)
            failures.Add("CPU 亲和性规则仍待还原");
        else
            messages.Add("CPU 亲和性规则已还原");

        Report("正在还原游戏节能状态…");
        _boostGamePower = false;
        var gamePowerRestored = _gamePower.Sync([]);
        if (!gamePowerRestored)
            failures.Add(_gamePower.Status);
        else
            messages.Add("游戏节能已还原");

        _tweaksDesired = false;
        Report("正在还原帧格临时优化…");
        var tweaksResult = await RevertTweaksCoreAsync().ConfigureAwait(false);
        messages.Add($"临时优化：{tweaksResult.Message}");
        if (!tweaksResult.Success) failures.Add($"临时优化：{tweaksResult.Message}");

        Report("正在还原电源计划…");
        // Goes through SetPowerLockAsync, so the revert takes the power gate.
        var powerResult = await SetPowerLockAsync(false, "").ConfigureAwait(false);
        messages.Add($"电源锁定：{powerResult.Message}");
        if (!powerResult.Success) failures.Add($"电源锁定：{powerResult.Message}");

        Report(failures.Count > 0 ? "帧格还原未完成，保留恢复记录。" : "帧格执行状态已还原。");
        if (failures.Count > 0)
            return new OperationResult { Success = false, IsPartial = true, Message = "帧格还原未完成：" + string.Join("；", failures) };
        return OperationResult.Ok("帧格执行状态已还原：" + string.Join("；", messages));
    }

    /// <summary>
    /// Builds status items and per-scope recovery availability from live pending state. Settings
    /// are read fresh for each power field.
    /// </summary>
    public ReconcileSnapshot Reconcile()
    {
        var items = new List<ReconcileItem>
        {
            new() { Id = "monitor", Kind = "cpuframe", State = _monitorRunning ? "运行中" : "已停止", Detail = _lastAction },
            new() { Id = "priority", Kind = "cpuframe", State = _priorityEnabled ? $"已生效（High，{_priorityAppliedCount} 个实例）" : "未生效", HasBackup = _priorityOriginals.Count > 0 },
            new() { Id = "affinity", Kind = "cpuframe", State = _affinityMask != 0 ? $"已生效（0x{_affinityMask:X}）" : "未生效",
                HasBackup = CpuTopologyService.HasAffinityRuleRestorePending },
            new() { Id = "game-power", Kind = "cpuframe", State = _gamePower.Status, HasBackup = _gamePower.PendingCount > 0 },
            new() { Id = "tweaks", Kind = "cpuframe", State = _tempOptimizationApplied ? "临时优化已应用" : "未应用", HasBackup = FrameTweaksService.IsForegroundBoostApplied() || FrameTweaksService.IsPowerSaveLatencyApplied() },
            new() { Id = "power", Kind = "cpuframe", State = _powerLockActive ? $"电源锁定中（{_powerLockedGuid}）" : "未锁定",
                HasBackup = _tweaks.HasPowerSchemeContentSnapshot || AppSettingsStore.Read().FramePowerRestorePending },
        };

        var snapshot = new ReconcileSnapshot
        {
            Module = "cpuframe",
            Summary = $"监控{(_monitorRunning ? "运行中" : "已停止")}；目标代次 {_targetGeneration}；游戏{(_gameRunning ? "运行中" : "未运行")}；" +
                      $"优先级{(_priorityEnabled ? "开" : "关")}；亲和性{(_affinityMask != 0 ? "开" : "关")}。",
            Complete = true,
            Items = items,
            RecoveryScopes =
            [
                new RecoveryScope { Id = "priority", Description = "还原自动优先级",
                    Available = _priorityOriginals.Count > 0,
                    Reason = _priorityOriginals.Count > 0 ? "" : "没有待还原的优先级记录。",
                    AffectedCount = _priorityOriginals.Count },
                new RecoveryScope { Id = "affinity", Description = "解除并还原 CPU 亲和性规则",
                    Available = _affinityMask != 0 || CpuTopologyService.HasAffinityRuleRestorePending,
                    Reason = _affinityMask != 0 ? "" : "没有待还原的亲和性规则。",
                    AffectedCount = _affinityMask != 0 ? 1 : 0 },
                new RecoveryScope { Id = "game-power", Description = "还原游戏执行速度节能",
                    Available = _gamePower.PendingCount > 0, AffectedCount = _gamePower.PendingCount },
                new RecoveryScope { Id = "tweaks", Description = "还原帧格临时优化",
                    Available = FrameTweaksService.IsForegroundBoostApplied() || FrameTweaksService.IsPowerSaveLatencyApplied(),
                    Reason = _tempOptimizationApplied ? "" : "没有可还原的临时优化备份。",
                    AffectedCount = _tempOptimizationApplied ? 1 : 0 },
                new RecoveryScope { Id = "power", Description = "按备份还原帧格电源锁定",
                    Available = _tweaks.HasPowerSchemeContentSnapshot ||
                        AppSettingsStore.Read().FramePowerRestorePending,
                    Reason = _tweaks.HasPowerSchemeContentSnapshot ||
                        AppSettingsStore.Read().FramePowerRestorePending
                            ? "" : "没有待还原的电源锁定记录。",
                    AffectedCount = 1 },
            ],
        };
        return IncludeCompleteRecovery(snapshot);
    }

    /// <summary>
    /// Puts an "all" scope first. It is available when any other scope is, and its count sums the
    /// available ones; for example, priority with 2 instances plus power with 1 gives 3.
    /// </summary>
    private static ReconcileSnapshot IncludeCompleteRecovery(ReconcileSnapshot snapshot) => new ReconcileSnapshot
    {
        Module = snapshot.Module,
        Summary = snapshot.Summary,
        Complete = snapshot.Complete,
        Items = snapshot.Items,
        RecoveryScopes =
        [
            new RecoveryScope
            {
                Id = "all",
                Description = "完整恢复 CPU/帧格状态",
                Available = snapshot.RecoveryScopes.Any(s => s.Available),
                Reason = snapshot.RecoveryScopes.Any(s => s.Available)
                    ? "" : "没有可按备份恢复的 CPU/帧格状态。",
                AffectedCount = snapshot.RecoveryScopes.Where(s => s.Available).Sum(s => s.AffectedCount)
            },
            .. snapshot.RecoveryScopes
        ]
    };

    public async Task<RecoverOutcome> RecoverPowerReviewAsync(
        IReadOnlyList<FrameIncompletePowerBackup> confirmed)
    {
        // Stops when preserving the confirmed values fails. Otherwise it runs a full recovery and
        // joins both messages with a newline.
        var preserved = await PreserveCurrentPowerValuesAsync(confirmed).ConfigureAwait(false);
        if (!preserved.Success)
            return new RecoverOutcome { Scope = "all", Success = false, Verified = false, Message = preserved.Message };
        var restore = await RecoverAsync("all").ConfigureAwait(false);
        return new RecoverOutcome
        {
            Scope = "all", Success = restore.Success, Verified = restore.Verified,
            Message = preserved.Message + "\n" + restore.Message,
            VerifiedSnapshot = restore.VerifiedSnapshot,
        };
    }

    public async Task<RecoverOutcome> RecoverAsync(string scope)
    {
        // The scope is trimmed and lower-cased. An unknown scope is rejected before any change or
        // verification.
        var normalized = (scope ?? "").Trim().ToLowerInvariant();
        string message;
        bool success;

        switch (normalized)
        {
            case "all":
            {
                var all = await RestoreAllAsync().ConfigureAwait(false);
                success = all.Success;
                message = all.Message;
                break;
            }

            // Reports success unconditionally; the Reconcile check below shows whether entries
            // remain.
            case "priority":
                RestorePriorities();
                success = true;
                message = "自动优先级已还原。";
                break;

            case "affinity":
                _affinityMask = 0;
                CpuTopologyService.RestoreAffinityRule();
                success = true;
                message = "CPU 亲和性规则已解除并还原。";
                break;

            case "game-power":
                _boostGamePower = false;
                success = _gamePower.Sync([]);
                message = _gamePower.Status;
                break;

            case "tweaks":
            {
                var tweaks = await RevertTweaksAsync().ConfigureAwait(false);
                success = tweaks.Success;
                message = "临时优化：" + tweaks.Message;
                break;
            }

            case "power":
            {
                var power = await SetPowerLockAsync(false, "").ConfigureAwait(false);
                success = power.Success;
                message = "电源锁定：" + power.Message;
                break;
            }

            default:
                return new RecoverOutcome
                {
                    Scope = normalized,
                    Success = false,
                    Verified = false,
                    Message = "未知恢复范围“" + scope + "”，已拒绝执行。"
                };
        }

        // Verification rebuilds the snapshot. For "all" no scope may remain available, and for a
        // named scope that scope must no longer be available.
        var snapshot = Reconcile();
        var rescope = snapshot.RecoveryScopes.FirstOrDefault(s => s.Id == normalized);
        var verified = success && snapshot.Complete &&
            (normalized == "all"
                ? !snapshot.RecoveryScopes.Any(s => s.Available)
                : rescope is not null && !rescope.Available);

        var verifyMessage = message + (
            verified ? " 复核通过：该范围已无可恢复项。" : " 复核未通过，保留原始证据与阻塞。");
        return new RecoverOutcome
        {
            Scope = normalized,
            Success = success,
            Verified = verified,
            Message = verifyMessage,
            VerifiedSnapshot = snapshot
        };
    }

    /// <summary>
    /// Returns the in-flight read when there is one, and reuses a cached result younger than
    /// TickInterval. For example, an observation made at 10:00:00 is reused at 10:00:01.5, while a
    /// new read starts at 10:00:02. A cached time later than now forces a new read.
    /// </summary>
    private Task RefreshDeltaObservationAsync()
    {
        DateTimeOffset now;
        DeltaObservation? cached;
        lock (_observationGate)
        {
            if (Volatile.Read(ref _observationDisposed) != 0) return Task.CompletedTask;
            var pending = _deltaRead;
            if (pending is not null && !pending.IsCompleted) return _deltaRead!;
            now = ClockForTests?.Invoke() ?? DateTimeOffset.UtcNow;
            cached = Volatile.Read(ref _deltaObservation);
            if (cached is not null && cached.ObservedUtc <= now && now - cached.ObservedUtc < TickInterval)
                return Task.CompletedTask;
            _deltaRead = pending = Task.Run(() =>
            {
                bool? running = null;
                string error = "";
                try
                {
                    var reader = DeltaReaderForTests;
                    running = reader is not null
                        ? reader()
                        : DeltaForceLocator.IsGameRunning();
                }
                catch (Exception ex)
                {
                    running = null;
                    error = "三角洲进程查询失败：" + ex.Message;
                }

                // A read finishing after Dispose does not publish its result.
                if (Volatile.Read(ref _observationDisposed) == 0)
                {
                    Volatile.Write(ref _deltaObservation, new DeltaObservation(running, now, error));
                }
            });
            return pending;
        }
    }

    public async Task<CpuFrameStatusSnapshot> ReadStatusAsync(CancellationToken token = default)
    {
        try
        {
            // Waits at most 3 seconds for the read. A timeout still returns a snapshot, which is
            // then marked stale; cancellation through the token propagates.
            await RefreshDeltaObservationAsync().WaitAsync(TimeSpan.FromSeconds(3), token).ConfigureAwait(false);
        }
        catch (TimeoutException) { }
        return Snapshot();
    }

    public CpuFrameStatusSnapshot Snapshot()
    {
        // Starts a refresh without waiting, so this call shows the previous observation.
        _ = RefreshDeltaObservationAsync();
        // Falls back to 0.0.0 when no version is set. Math.Max turns an unset build number of -1
        // into 0.
        var asm = typeof(CpuFrameEngine).Assembly.GetName().Version ?? new Version(0, 0, 0);
        var observation = Volatile.Read(ref _deltaObservation);
        var dwmStatus = _dwm.Status;
        var pendingRead = Volatile.Read(ref _deltaRead);
        // Stale means a read is still running and there is no observation, or the last one is more
        // than 10 seconds old.
        var stale = pendingRead is not null && !pendingRead.IsCompleted &&
            (observation is null || (ClockForTests?.Invoke() ?? DateTimeOffset.UtcNow) - observation.ObservedUtc > TimeSpan.FromSeconds(10));

        return new CpuFrameStatusSnapshot
        {
            ModuleVersion = $"{asm.Major}.{asm.Minor}.{Math.Max(asm.Build, 0)}",
            MonitorRunning = _monitorRunning,
            TargetGeneration = _targetGeneration,
            TargetDisplayName = _targetDisplay,
            IsCustomTarget = _targetCustom,
            TargetExecutablePath = _targetExe,
            GameRunning = _gameRunning,
            DeltaForceRunning = observation?.Running,
            DeltaForceObservedUtc = observation?.ObservedUtc,
            DeltaForceObservationError = stale ? "三角洲进程查询尚未完成，运行状态待确认；后端连接仍在。" : observation?.Error ?? "",
            GamePid = _gamePid,
            GameStartTimeUtcTicks = _gameStartTicks,
            GameExecutablePath = _gameExe,
            GameInstanceCount = _gameInstances,
            PriorityEnabled = _priorityEnabled,
            PriorityApplied = _priorityAppliedCount > 0 ? "High" : "",
            PriorityAppliedCount = _priorityAppliedCount,
            AffinityRuleEnabled = _affinityMask != 0,
            AffinityRuleMask = _affinityMask,
            GamePowerAppliedCount = _gamePower.AppliedCount,
            GamePowerRestorePending = _gamePower.PendingCount,
            GamePowerHasError = _gamePower.HasError || _gamePowerIdentityError.Length > 0,
            GamePowerStatus = _gamePowerIdentityError.Length > 0 ? _gamePowerIdentityError :
                _monitorRunning && _boostGamePower && _gamePower.PendingCount == 0 && !_gameRunning ? "已配置 · 等待游戏启动" : _gamePower.Status,
            DwmRestartedThisSession = dwmStatus.RestartedThisGame,
            Dwm = _monitorRunning ? dwmStatus : dwmStatus with { Monitoring = false },
            TempOptimizationApplied = _tempOptimizationApplied,
            PowerLockActive = _powerLockActive,
            PowerLockedSchemeGuid = _powerLockedGuid,
            MemoryCleanStatus = "旧帧格内存清理已下线。",
            LastAction = _lastAction,
            LastError = _lastError,
            UpdatedUtc = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Only the latest action is kept.
    /// </summary>
    private void SetAction(string text)
    {
        _lastAction = text;
    }

    /// <summary>
    /// Only the latest error is kept.
    /// </summary>
    private void SetError(string text)
    {
        _lastError = text;
    }

    /// <summary>
    /// Success goes to the last action, failure to the last error, each prefixed with the operation
    /// name.
    /// </summary>
    private void SetResult(string what, OperationResult result)
    {
        if (result.Success)
        {
            SetAction($"{what}：{result.Message}");
        }
        else
        {
            SetError($"{what}失败:{result.Message}");
        }
    }

    /// <summary>
    /// Marks the engine disposed first, so pending DeltaForce reads do not publish and manual DWM
    /// restarts are refused. Then it stops the monitor synchronously and withdraws game power
    /// requests again. Priority, power lock and tweaks are not restored here. Exceptions are
    /// logged, not thrown.
    /// </summary>
    public void Dispose()
    {
        Interlocked.Exchange(ref _observationDisposed, 1);
        try
        {
            var result = StopMonitorAsync().GetAwaiter().GetResult();
            if (!result.Success) Log.Warn("CPU/帧格退出收尾未完成：" + result.Message);
            _gamePower.Sync([]);
        }
        catch (Exception ex) { Log.Warn("CPU/帧格退出收尾失败：" + ex.Message); }
    }
}
