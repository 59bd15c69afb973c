/*
 * Runs the handover before an update or uninstall. Creating an instance blocks new backend and
 * plugin operations. PrepareCoreAsync then hands plugins over, stops backends, can restore
 * CPU/frame and runtime guard state, rescans, and sets ExitCode and Detail. Every step goes
 * through RunAsync, which turns exceptions into entries in a shared failure list, so later steps
 * check that list to decide whether to run. A final drain and recheck always runs, and its results
 * plus leftover marker files decide the outcome. The caller owns the returned instance and must
 * dispose it to lift the blocks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RaldeTix.Backends;
using RaldeTix.Services.Backends;

namespace RaldeTix.Services;

/// <summary>更新/卸载前把仍需实际动作收尾的临时功能停住。
/// 阻挡新操作的所有权保留到 Dispose。</summary>
internal sealed class DeploymentHandover : IDisposable
{
    private readonly IDisposable _backends;
    private readonly IDisposable _plugins;
    /// <summary>
    /// Starts at 2, the failure code, so an instance whose preparation never finished is not Ready.
    /// </summary>
    public int ExitCode { get; private set; } = 2;
    public string Detail { get; private set; } = "交接尚未完成。";

    /// <summary>
    /// The backend block is taken first; if taking the plugin block throws, the backend block is
    /// released before rethrowing, so no block is left held.
    /// </summary>
    private DeploymentHandover()
    {
        _backends = BackendOperationGate.BlockNewOperations();
        try { _plugins = ServiceLocator.PluginRuntime.BlockNewOperations(); }
        catch { _backends.Dispose(); throw; }
    }
    /// <summary>
    /// 0 means a clean handover. 10 means the handover may go on, but history is left to review or,
    /// on the uninstall path, applied settings were kept.
    /// </summary>
    public bool Ready => ExitCode is 0 or 10;
    internal static bool CanPreserveHistory(BackendUnconfirmedStore.Review review) => review.CanAcknowledge;
    internal static Func<bool>? TargetRunningForTests { get; set; }

    /// <summary>判断 CPU 临时规则的内存原值是否可能已丢失：
    /// 记录属于 CPU/帧格命令、同一会话的执行者未确认恢复并退出，且游戏仍在运行时返回 true。</summary>
    private static bool VolatileCpuStateMayRemain(BackendUnconfirmedStore.Review review)
    {
        // Only these CPU/frame commands can leave in-memory rule state; any other command returns
        // false at once.
        if (review.Command is not ("cpuframe.monitor.start" or "cpuframe.monitor.stop" or "cpuframe.priority.apply" or "cpuframe.affinity.apply" or
            "cpuframe.ccd.apply" or "cpuframe.ccd.revert" or "cpuframe.single-ccd.apply" or "cpuframe.single-ccd.revert" or
            "cpuframe.gamepower.apply" or "cpuframe.boost.apply" or "cpuframe.restore" or "cpuframe.recover")) return false;
        // A SessionId that does not parse as a GUID cannot match a session, so that record falls
        // through to the running-process check.
        if (Guid.TryParse(review.SessionId, out var session) &&
            BackendSessions.Snapshot().Any(c => c.ModuleId == "cpuframe" && c.SessionId == session && c.ExitConfirmed && c.CpuRestoreConfirmed))
            return false; // 同一代 cpuframe 执行者已确认规则已经撤销并退出。
        // When set, the test hook replaces the live process lookup entirely.
        var test = TargetRunningForTests;
        if (test != null) return test();
        // The Process objects returned here are disposed in the finally block, whether or not the
        // HasExited check throws.
        var processes = System.Diagnostics.Process.GetProcessesByName("DeltaForceClient-Win64-Shipping");
        try { return processes.Any(p => !p.HasExited); }
        finally { foreach (var process in processes) process.Dispose(); }
    }
    /// <summary>uninstall 为 true 时执行完整恢复；否则按安装更新交接，不恢复持久系统设置。</summary>
    public static Task<DeploymentHandover> PrepareAsync(bool uninstall) => PrepareAsync(uninstall, null);

    /// <summary>卸载时使用：保留已应用设置，
    /// 不运行 CPU/帧格完整恢复、脱机 CPU 集恢复或运行库防护关闭。</summary>
    public static Task<DeploymentHandover> PrepareForUninstallAsync()
        => PrepareCoreAsync(false, "卸载（保留已应用设置）", true);

    /// <summary>
    /// A null purpose gets a default label chosen from uninstall. Neither public PrepareAsync
    /// overload preserves applied settings.
    /// </summary>
    public static Task<DeploymentHandover> PrepareAsync(bool uninstall, string? purpose) => PrepareCoreAsync(uninstall, purpose ?? (uninstall ? "完整恢复" : "安装更新"), false);

    private static async Task<DeploymentHandover> PrepareCoreAsync(bool restorePersistentSettings, string reason, bool preserveAppliedSettings)
    {
        // Created before any step so the catch below can release its blocks if an exception
        // escapes outside RunAsync.
        DeploymentHandover permit = new();
        try
        {
        // Lets control operations through the gate that this permit is itself blocking, for the
        // whole preparation.
        using var _ = BackendOperationGate.AllowControlOperations();
        var failures = new List<string>();
        Task Step(string name, Func<Task> action) => RunAsync(name, action, reason, failures);
        await Step("插件交接", async () =>
        {
            var pluginFailure = await PluginLifecycleGuard.PrepareHandoverAsync(
                ServiceLocator.Plugins, ServiceLocator.PluginRuntime, reason,
                restorePersistentSettings, restorePluginStateChanges: false);
            if (pluginFailure.Length > 0) throw new InvalidOperationException(pluginFailure);
        });
        IReadOnlyList<string> failedStops = [];
        await Step("停止官方后端", async () => failedStops = await BackendLifecycle.PrepareHandoverAsync(reason));
        // 崩溃后的 Control 子进程本身也是退出前必须排空的本地写者。
        foreach (var module in BackendUnconfirmedStore.PendingModules()) await Step("核对 " + module, () => { BackendUnconfirmedStore.RefreshChildren(module); return Task.CompletedTask; });
        var reviews = BackendUnconfirmedStore.ReviewAll();
        // A failed stop is tolerated only when some review of the same module can be acknowledged.
        foreach (var module in failedStops.Where(m => !reviews.Any(r => r.Module == m && CanPreserveHistory(r))))
            failures.Add(module + "：启动、停止或交接未完成，且没有可安全保留的历史证据。");
        foreach (var review in reviews.Where(r => !CanPreserveHistory(r)))
            failures.Add(BackendLifecycle.ModuleDisplayName(review.Module) + "：原进程、子进程或记录身份尚未确认，请在设置中核对。" + review.Description);
        // && binds tighter than ||. An unconfirmed exit therefore always fails, while
        // RequiresAttention fails only when no acknowledgeable review of that module exists.
        foreach (var client in BackendSessions.Snapshot().Where(c => !c.ExitConfirmed || c.RequiresAttention && !reviews.Any(r => r.Module == c.ModuleId && CanPreserveHistory(r))))
            failures.Add(client.ModuleId + "：活动执行者尚未停止，或恢复证据未能持久化。");
        if (failures.Count == 0)
        {
            // Persistent-setting restores are attempted only when the first pass found no
            // failures.
            if (restorePersistentSettings)
            {
                // This lookup runs outside Step, so a second cpuframe review makes SingleOrDefault
                // throw; the catch then disposes the permit and the exception propagates.
                var volatileCpu = reviews.SingleOrDefault(r => r.Module == "cpuframe");
                if (volatileCpu != null) await Step("CPU/帧格旧记录恢复", async () =>
                {
                    if (VolatileCpuStateMayRemain(volatileCpu))
                        throw new InvalidOperationException("原 CPU 执行者已退出，但游戏仍在运行，内存中的优先级/EcoQoS 原值可能已丢失。请先退出游戏再卸载，记录保留。");
                    var outcome = await BackendRecovery.RestoreAsync(volatileCpu, "all");
                    if (!outcome.Verified) throw new InvalidOperationException(outcome.Message);
                });
            }
            // A failed CPU record restore adds a failure, which skips this step and the persistent
            // CPU recovery below.
            if (failures.Count == 0) await Step("脱机助手交接", async () =>
            {
                var result = await new OfflineModeCoordinator().PrepareForRemovalAsync(restorePersistentSettings);
                if (!result.Success) throw new InvalidOperationException(result.Message);
            });
            if (restorePersistentSettings)
            {
            if (failures.Count == 0) await Step("CPU/帧格持久状态恢复", async () => await RecoverAsync("cpuframe", "all"));
            // This step has no failure check, so it still runs after earlier restore steps in this
            // branch have failed.
            await Step("运行库防护关闭", async () => await RecoverAsync("runtime", "guard"));
            }
        }
        // Reset so the first pass's stop list cannot carry into the final verdict.
        failedStops = [];
        // 只有停止后的重扫结果才能决定是否允许继续更新。
        await Step("恢复后排空", async () => failedStops = await BackendLifecycle.PrepareHandoverAsync(reason));
        foreach (var module in BackendUnconfirmedStore.PendingModules()) await Step("最终核对 " + module, () => { BackendUnconfirmedStore.RefreshChildren(module); return Task.CompletedTask; });
        reviews = BackendUnconfirmedStore.ReviewAll();
        foreach (var module in failedStops.Where(m => !reviews.Any(r => r.Module == m && CanPreserveHistory(r)))) failures.Add(module + "：最终交接未完成。");
        foreach (var review in reviews.Where(r => !CanPreserveHistory(r))) failures.Add(review.Module + "：最终进程/记录核对未通过。");
        foreach (var client in BackendSessions.Snapshot().Where(c => !c.ExitConfirmed || c.RequiresAttention && !reviews.Any(r => r.Module == c.ModuleId && CanPreserveHistory(r)))) failures.Add(client.ModuleId + "：最终退出尚未确认。");
        // A leftover marker means temporary changes are still in effect. The installer marker
        // counts whether it is a file or a directory.
        if (File.Exists(Path.Combine(AppDataPaths.Root, "defender-session.json"))) failures.Add("Defender 临时排除项尚未恢复。");
        if (File.Exists(Path.Combine(AppDataPaths.Root, "safe-installer-active.json")) || Directory.Exists(Path.Combine(AppDataPaths.Root, "safe-installer-active.json")))
            failures.Add("临时 Installer 设置仍待恢复，请在运行库页点击“恢复临时 Installer 设置”；未允许替换或移除程序及恢复记录。");
        // Example: with no failures, the uninstall path gives 10 even with no reviews, and the
        // update path with no reviews gives 0. Any failure gives 2.
        permit.ExitCode = failures.Count > 0 ? 2 : (preserveAppliedSettings || reviews.Count > 0 ? 10 : 0);
        // Repeated failure messages are collapsed before joining.
        permit.Detail = failures.Count > 0 ? string.Join(Environment.NewLine, failures.Distinct()) :
            (preserveAppliedSettings ? "执行者已停止，可以卸载程序。临时功能已按正常退出流程收尾，不额外执行 CPU／帧格完整恢复、脱机 CPU 集恢复或关闭运行库防护。\n设置、插件、日志和恢复备份保留在原数据目录；卸载不代表系统设置已还原。" + (reviews.Count > 0 ? "\n以下历史操作仍待核对：\n" + string.Join(Environment.NewLine, reviews.Select(r => r.Description)) : "") :
            reviews.Count > 0 ? "执行者已停止，仍有历史操作待人工核对。保留全部数据和原始证据；这不代表历史操作已还原。\n" + string.Join(Environment.NewLine, reviews.Select(r => r.Description)) : "安全交接完成。");
        Log.Info(reason + "交接结果=" + permit.ExitCode.ToString(CultureInfo.InvariantCulture) + "；" + permit.Detail);
        return permit;
        }
        catch
        {
            permit.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Exceptions from action never propagate. Each one is logged and appended as name plus
    /// message, so the returned task always completes.
    /// </summary>
    private static Task RunAsync(string name, Func<Task> action, string reason, List<string> failures)
    {
        async Task Invoke()
        {
            try { await action(); }
            catch (Exception ex) { Log.Error(reason + "：" + name, ex); failures.Add(name + "：" + ex.Message); }
        }
        return Invoke();
    }

    /// <summary>
    /// Calls the module's recover command for the scope. It accepts only a successful, verified
    /// outcome for that same scope, with a complete snapshot of the same module; for cpuframe, no
    /// recovery scope may still be available.
    /// </summary>
    private static async Task RecoverAsync(string module, string scope)
    {
        var caller = new BackendCaller(module);
        try
        {
            var outcome = BackendResults.RequireData<RecoverOutcome>(await caller.InvokeReconcileAsync(BackendModules.RecoverCommand(module)!, new RecoverArgs { Scope = scope }), "卸载恢复");
            if (outcome.Success && outcome.Verified && outcome.Scope == scope && outcome.VerifiedSnapshot is { Complete: true } snapshot && snapshot.Module == module &&
                (module != "cpuframe" || !snapshot.RecoveryScopes.Any(s => s.Available))) return;
            throw new InvalidOperationException(outcome.Message);
        }
        finally { if (!await caller.ResetAsync()) throw new InvalidOperationException("恢复执行者尚未安全退出，证据保留。"); }
    }

    public void Dispose()
    {
        // Released in the reverse order of acquisition.
        _plugins.Dispose();
        _backends.Dispose(); // 启动阶段定义的阻挡寿命在这里结束。
    }
}
