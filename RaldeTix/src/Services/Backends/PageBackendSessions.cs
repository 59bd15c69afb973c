/*
 * Links page backends to the page currently shown. The manager creates a lease for selected routes
 * on navigation, and it suspends that lease when the page is left or when the game is not known to
 * be stopped. A lease counts admitted operations. Suspending it cancels queued waits and starts a
 * background stop, which waits for the count to reach zero and then stops each attached process
 * under its module's semaphore. A process whose exit is not confirmed is kept in the lease and in
 * a static set, and it blocks later starts of the same module until it is reviewed.
 */
using System.Collections.Concurrent;

namespace RaldeTix.Services.Backends;

internal sealed class PageBackendUnavailableException : InvalidOperationException
{
    public PageBackendUnavailableException(string message) : base(message)
    { }
}

internal sealed class PageBackendLease
{
    private readonly object _gate = new();
    private readonly HashSet<IPageBackendProcess> _processes = [];
    private readonly Dictionary<Type, object> _services = [];
    /// <summary>
    /// Completes when the admission count falls to zero. It starts completed, so a stop with no
    /// admitted work proceeds at once.
    /// </summary>
    private TaskCompletionSource _idle = Completed();
    /// <summary>
    /// A completed task means no stop is running.
    /// </summary>
    private Task _stopping = Task.CompletedTask;
    /// <summary>
    /// Suspend cancels this source to abort queued waits. The next admission replaces it with a
    /// fresh one.
    /// </summary>
    private CancellationTokenSource _queued = new();
    private int _active;
    private bool _left;
    private bool _stopFailed;
    /// <summary>
    /// A non-empty reason blocks new work; Resume clears it unless the page was left.
    /// </summary>
    private string _suspension = "";
    public PageBackendLease(string route)
    { Route = route; Id = Guid.NewGuid(); Status = ""; }
    public string Route { get; }
    public Guid Id { get; }
    public string Status { get; private set; }
    public event Action? Changed;
    internal CancellationToken QueueToken { get { lock (_gate) return _queued.Token; } }
    internal Task Stopping { get { lock (_gate) return _stopping; } }
    internal bool IsAvailable { get { lock (_gate) return !_left && !_stopFailed && _suspension.Length == 0; } }
    private static TaskCompletionSource Completed() { var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously); done.SetResult(); return done; }
    /// <summary>
    /// Builds at most one instance per type per lease, under the lock. The factory runs while
    /// ConstructionOwner reports this lease, and later calls return the cached instance.
    /// </summary>
    internal T Service<T>(Func<T> factory) where T : class
    {
        lock (_gate)
        {
            if (_services.TryGetValue(typeof(T), out var cached)) return (T)cached;
            using var _ = PageBackendSessions.ConstructFor(this);
            var value = factory();
            _services.Add(typeof(T), value);
            return value;
        }
    }
    /// <summary>
    /// While a stop is running, this waits for it, cancellable by the token, and then checks again,
    /// because the lease may have been suspended or may have failed meanwhile. A lease that was not
    /// left first tries to clear a failed stop that has since been reviewed.
    /// </summary>
    internal async Task<IDisposable> BeginStartAsync(CancellationToken token)
    {
        while (true)
        {
            Task draining;
            lock (_gate)
            {
                if (!_left) RefreshReviewedExitLocked();
                Check();
                draining = _stopping;
                if (draining.IsCompleted)
                {
                    if (_queued.IsCancellationRequested) _queued = new CancellationTokenSource();
                    return AdmitLocked();
                }
            }
            await draining.WaitAsync(token);
        }
    }
    /// <summary>
    /// Admits work only for a process that is already attached, and never while a stop is in
    /// progress.
    /// </summary>
    internal IDisposable BeginCommand(IPageBackendProcess process)
    {
        lock (_gate)
        {
            Check();
            if (!_stopping.IsCompleted || !_processes.Contains(process))
            { throw new PageBackendUnavailableException("栏目后端正在收尾，请等待退出确认后重试。"); }
            return AdmitLocked();
        }
    }
    private IDisposable AdmitLocked()
    {
        // The count goes 0 to 1 on the first admission, which creates a new pending idle task.
        // Later admissions reuse it, and the last Admission to be disposed completes it.
        if (_active++ == 0) _idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        return new Admission(this);
    }
    private void Check()
    {
        if (_left) throw new PageBackendUnavailableException("已离开栏目，未执行新的后台操作。");
        if (_suspension.Length > 0) throw new PageBackendUnavailableException(_suspension);
        if (_stopFailed) throw new PageBackendUnavailableException("上次栏目后端未能确认退出，请先核对未确认操作。");
    }
    internal void Attach(IPageBackendProcess process) { lock (_gate) _processes.Add(process); }
    internal void RefreshReviewedExit()
    {
        lock (_gate) { if (!RefreshReviewedExitLocked()) return; }
        // The page is released outside the lock, and only for a lease that was left.
        if (_left) BackendCaller.ReleasePage(Id);
    }
    private bool RefreshReviewedExitLocked()
    {
        // A failure is cleared only after the stop has finished and every attached process has
        // confirmed its exit without needing attention. An empty process set also clears it.
        if (!_stopFailed || !_stopping.IsCompleted || _processes.Any(p =>
            !p.ExitConfirmed || p.RequiresAttention)) return false;
        _stopFailed = false; _processes.Clear(); Status = "栏目后端已关闭"; return true;
    }
    internal void Suspend(string reason, bool leaving = false)
    {
        lock (_gate)
        {
            // Leaving cannot be undone, because the flag is only ever ORed in.
            _left |= leaving; _suspension = reason; _queued.Cancel();
            Status = _active > 0 ? "当前任务结束后关闭后端" : "正在关闭栏目后端";
            // A new stop starts only when none is running. Otherwise the running stop is
            // registered again as the drain.
            if (_stopping.IsCompleted) _stopping = Task.Run(StopAsync);
            PageBackendSessions.NoteDrain(this, _stopping);
        }
        NotifyChanged();
    }
    internal void Resume() { lock (_gate) { if (_left) return; _suspension = ""; } NotifyChanged(); }
    /// <summary>
    /// The process snapshot is taken after admitted work has drained, and the processes are stopped
    /// one at a time, each under its module's semaphore. An exception, an unconfirmed exit or a
    /// need for attention records the module and keeps the process in the static failed set.
    /// </summary>
    private async Task StopAsync()
    {
        Task drain;
        lock (_gate) drain = _idle.Task;
        await drain;
        IPageBackendProcess[] processes;
        lock (_gate) processes = [.. _processes];
        List<string> failures = [];
        foreach (var process in processes) try
        {
            var gate = PageBackendSessions.ModuleGate(process.ModuleId);
            await gate.WaitAsync();
            try { await process.StopForPageAsync(); }
            finally { gate.Release(); }
            if (!process.ExitConfirmed || process.RequiresAttention)
            { failures.Add(process.ModuleId); PageBackendSessions.RetainFailedStop(process); }
        }
        catch (Exception ex) { failures.Add(process.ModuleId); PageBackendSessions.RetainFailedStop(process); Log.Warn("栏目后端退出未确认：" + process.ModuleId + "；" + ex.Message); }
        // Only cleanly stopped processes are removed. The others stay so that
        // RefreshReviewedExitLocked can examine them later.
        lock (_gate) { _processes.RemoveWhere(p => p.ExitConfirmed && !p.RequiresAttention);
            _stopFailed = failures.Count > 0;
            Status = failures.Count == 0 ? "栏目后端已关闭" : "后端退出或结果待核对：" + string.Join("、", failures.Distinct()); }
        NotifyChanged();
        // A left page is released only after a stop with no failures.
        if (_left && failures.Count == 0) BackendCaller.ReleasePage(Id);
    }
    private void NotifyChanged() => PageBackendSessions.Notify(Changed);
    private sealed class Admission(PageBackendLease owner) : IDisposable
    {
        private PageBackendLease? _owner = owner;
        public void Dispose()
        {
            // The exchange makes a repeated Dispose do nothing, so each admission lowers the count
            // exactly once.
            var owner = Interlocked.Exchange(ref _owner, null);
            if (owner is null) return;
            lock (owner._gate) if (--owner._active == 0) owner._idle.TrySetResult();
        }
    }
}

internal sealed class PageBackendSessionManager : IPageBackendSessionManager
{
    /// <summary>
    /// Leases for these routes follow the game's running state. "nvsettings" still gets a lease,
    /// but ApplyState leaves it alone.
    /// </summary>
    internal static readonly HashSet<string> Restricted = ["system", "spoof", "shader", "ace", "runtime", "gamemods"];
    public PageBackendLease? Current { get; private set; }
    public bool? DeltaRunning { get; private set; }
    public event Action? Changed;
    public void Navigate(string route)
    {
        // The old lease is suspended as left before it is replaced. Navigating to the same route
        // again also creates a fresh lease.
        Current?.Suspend("已离开栏目。", true);
        Current = Restricted.Contains(route) || route == "nvsettings" ? new PageBackendLease(route) : null;
        if (Current is not null) { Current.Changed += NotifyChanged; ApplyState(); }
        NotifyChanged();
    }
    public void ObserveDelta(bool? running)
    {
        if (DeltaRunning == running) return;
        DeltaRunning = running; ApplyState(); NotifyChanged();
    }
    private void NotifyChanged() => PageBackendSessions.Notify(Changed);
    private void ApplyState()
    {
        var lease = Current;
        if (lease is null || !Restricted.Contains(lease.Route)) return;
        // Only a known false resumes the lease. Both true and null (unknown) suspend it, with
        // different reasons.
        if (DeltaRunning == false) { lease.Resume(); return; }
        lease.Suspend(DeltaRunning == true ? "三角洲正在运行，请完全退出游戏后执行此操作。" :
            "无法确认三角洲运行状态，请等待监控恢复后重试。");
    }
}

internal static class PageBackendSessions
{
    internal static void Notify(Action? changed)
    {
        // Each handler runs separately, so a subscriber that throws is logged and the others still
        // run.
        foreach (var handler in changed?.GetInvocationList() ?? [])
        { try { ((Action)handler)(); } catch (Exception ex) { Log.Warn("栏目会话状态订阅失败：" + ex.Message); } }
    }
    internal static readonly PageBackendSessionManager Manager = new();
    /// <summary>
    /// Used as a concurrent set; the value is always 0.
    /// </summary>
    private static readonly ConcurrentDictionary<IPageBackendProcess, byte> FailedStops = new();
    internal static void RetainFailedStop(IPageBackendProcess process) => FailedStops.TryAdd(process, 0);
    /// <summary>
    /// Entries that are confirmed and clean are pruned as they are met. For the same module, an
    /// unconfirmed exit blocks every start. An entry that has confirmed its exit but still needs
    /// attention, and any pending unconfirmed record, block only starts that belong to a page.
    /// </summary>
    internal static void CheckBeforeStart(string module, PageBackendLease? owner)
    {
        foreach (var failed in FailedStops.Keys)
        {
            if (failed.ExitConfirmed && !failed.RequiresAttention) { FailedStops.TryRemove(failed, out _); continue; }
            if (failed.ModuleId == module && (!failed.ExitConfirmed || owner is not null))
            { throw new PageBackendUnavailableException("上次栏目后端退出或结果尚未确认，请在设置中核对未确认操作；未启动第二份后端。"); }
        }
        if (owner is not null && BackendUnconfirmedStore.PendingModules().Contains(module))
        { throw new PageBackendUnavailableException("该模块有待核对记录，请先在设置中核对与恢复；未自动启动栏目后端。"); }
    }
    /// <summary>
    /// AsyncLocal carries the owner through awaits inside a factory, without leaking it to
    /// unrelated flows.
    /// </summary>
    private static readonly AsyncLocal<PageBackendLease?> Constructing = new();
    internal static PageBackendLease? ConstructionOwner => Constructing.Value;
    internal static void RecheckPage(PageBackendLease? owner, Func<bool>? read = null)
    {
        // Only available leases on restricted routes are rechecked. The reader defaults to the
        // game locator, and a read that throws counts as unknown.
        if (owner is null || !owner.IsAvailable || !PageBackendSessionManager.Restricted.Contains(owner.Route)) return;
        bool? running;
        try { running = (read ?? DeltaForceLocator.IsGameRunning)(); }
        catch (Exception ex) { running = null; Log.Warn("三角洲运行状态复核失败：" + ex.Message); }
        if (running == false) return;
        // Anything but false suspends the lease, updates the manager's state and refuses the
        // operation.
        owner.Suspend(running == true ? "三角洲正在运行，栏目操作未执行。" : "无法确认三角洲运行状态，栏目操作未执行。");
        Manager.ObserveDelta(running);
        throw new PageBackendUnavailableException(running == true
            ? "请完全退出三角洲后再执行此操作。" : "游戏运行状态无法确认，未执行操作。");
    }
    internal static bool? ReadDeltaObservation(CpuFrameStatusSnapshot snapshot, DateTimeOffset now) =>
        GameObservationState.ReadDelta(snapshot, now);
    internal static SemaphoreSlim ModuleGate(string module) =>
        ModuleGates.GetOrAdd(module, _ => new SemaphoreSlim(1, 1));
    internal static void NoteDrain(PageBackendLease owner, Task drain)
    {
        // Maps the route to the modules whose operations must wait for this stop. For example,
        // "ace" records the drain under both ("ace", id) and ("system", id). Unlisted routes,
        // "nvsettings" among them, map to "gpu".
        var modules = owner.Route switch
        {
            "shader" => new[] { "system", "gpu" },
            "system" or "gamemods" => ["system"],
            "runtime" => ["runtime"],
            "ace" => new[] { "ace", "system" },
            _ => ["gpu"]
        };
        foreach (var module in modules) Drains[(module, owner.Id)] = drain;
    }
    private static Task[] PendingDrains(string module, PageBackendLease? owner)
    {
        // Completed drains are pruned first. The owner's own drain is excluded so that a lease
        // never waits on itself.
        foreach (var item in Drains.Where(p => p.Value.IsCompleted).ToArray()) Drains.TryRemove(item.Key, out _);
        return Drains.Where(p => p.Key.Module == module && p.Key.Lease != owner?.Id)
            .Select(p => p.Value).ToArray();
    }
    internal static async Task WaitGateAsync(SemaphoreSlim gate, PageBackendLease? owner,
        CancellationToken token, string? module = null)
    {
        // The admission covers only the wait itself; it is disposed when this method returns.
        using var waiting = owner is null ? null : await owner.BeginStartAsync(token);
        using var queued = CancellationTokenSource.CreateLinkedTokenSource(token, owner?.QueueToken ?? CancellationToken.None);
        try
        {
            while (true)
            {
                if (module is not null) await Task.WhenAll(PendingDrains(module, owner)).WaitAsync(queued.Token);
                await gate.WaitAsync(queued.Token);
                // The drains are checked again after taking the semaphore, because a new drain may
                // have been registered during the wait. If one was, the semaphore is given back
                // and the loop retries.
                if (module is null || PendingDrains(module, owner).Length == 0) return;
                gate.Release();
            }
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        { throw new PageBackendUnavailableException("栏目已离开或游戏状态变化，排队操作未执行。"); }
    }
    internal static IDisposable ConstructFor(PageBackendLease? owner)
    {
        var old = Constructing.Value;
        Constructing.Value = owner;
        // Restores the previous owner rather than null, so nested constructions unwind correctly.
        return new Restore(() => Constructing.Value = old);
    }
    internal static T Service<T>(Lazy<T> fallback, Func<T> factory, params string[] routes) where T : class
    {
        var owner = Manager.Current;
        // The lease's instance is used only when the current route is one of the given routes.
        // Otherwise the shared fallback is built with no construction owner.
        if (owner is not null && routes.Contains(owner.Route)) return owner.Service(factory);
        using var _ = ConstructFor(null);
        return fallback.Value;
    }
    /// <summary>
    /// Returns null only when the game is known not to be running.
    /// </summary>
    internal static string? SystemWriteBlocker => Manager.DeltaRunning is null or true
        ? Manager.DeltaRunning is null ? "无法确认三角洲运行状态，系统优化暂时仅供查看。" :
            "三角洲正在运行，系统优化仅供查看；请退出游戏后执行修改、还原或清理。" : null;
    internal static async Task FinishUnownedAsync(BackendClient? client, PageBackendLease? owner)
    {
        // Only clients that no page owns and that need no attention are quiesced, and only for the
        // four modules listed below, each with its module's stop timeout.
        if (owner is not null || client is null || client.RequiresAttention) return;
        if (client.ModuleId is not ("system" or "gpu" or "runtime" or "ace")) return;
        await client.QuiesceAsync(BackendSessions.StopTimeoutFor(client.ModuleId));
    }
    private sealed class Restore(Action restore) : IDisposable { public void Dispose() => restore(); }
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> ModuleGates = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<(string Module, Guid Lease), Task> Drains = new();
}
