/*
 * Maps "cpuframe.*" command names to calls on one shared CpuFrameEngine and publishes them as the
 * BackendHostOptions the host runs. The static constructor rewraps each handler that
 * BackendModules marks as mutating, so that handler runs through Engine.SerializeAutomationAsync
 * and sets a session-modified flag. A later successful restore clears that flag. On stop, the host
 * either serializes a full restore, if the session was modified, or only stops the monitor. Most
 * handlers read typed arguments, call one engine method and convert its OperationResult through
 * Wrap.
 */
using System.Text.Json;
using RaldeTix.Backends;
using RaldeTix.Execution.CpuFrame;
using RaldeTix.Services;

namespace RaldeTix.Backend.CpuFrame;

internal static class CpuFrameCommands
{
    /// <summary>
    /// Lazy delays building the engine until the first command, status poll or stop needs it; the
    /// default Lazy mode creates a single instance even under concurrent first access.
    /// </summary>
    private static readonly Lazy<CpuFrameEngine> EngineLazy = new(() => new CpuFrameEngine());
    private static CpuFrameEngine Engine => EngineLazy.Value;
    /// <summary>
    /// Decides which branch OnStopping takes. Wrapped mutating commands other than recover set it,
    /// and only a fully successful, non-pending restore clears it.
    /// </summary>
    private static bool _sessionModified;

    /// <summary>
    /// Static field initializers run before the static constructor body, so Handlers already holds
    /// these entries when the constructor rewraps them.
    /// </summary>
    public static readonly BackendHostOptions Options = new()
    {
        Module = BackendModules.Require("cpuframe"),
        OnStopping = () => _sessionModified
            ? Engine.SerializeAutomationAsync(() => Engine.RestoreAllAsync(), true)
            : Engine.StopMonitorAsync(),
        StatusSource = BuildStatus,
        StatusWhileBusy = true,
        Handlers = new Dictionary<string, Func<BackendCommandContext, Task<BackendResult>>>(StringComparer.Ordinal)
        {
            ["cpuframe.status"] = StatusAsync,
            ["cpuframe.monitor.start"] = MonitorStartAsync,
            ["cpuframe.monitor.stop"] = MonitorStopAsync,
            ["cpuframe.priority.apply"] = PriorityApplyAsync,
            ["cpuframe.affinity.apply"] = AffinityApplyAsync,
            ["cpuframe.restore"] = RestoreAsync,
            ["cpuframe.dwm.restart"] = DwmRestartAsync,
            ["cpuframe.power.lock"] = PowerLockAsync,
            ["cpuframe.power.unlock"] = PowerUnlockAsync,
            ["cpuframe.tweaks.apply"] = TweaksApplyAsync,
            ["cpuframe.tweaks.revert"] = TweaksRevertAsync,
            ["cpuframe.gamepower.apply"] = GamePowerApplyAsync,
            ["cpuframe.memory.clean"] = MemoryCleanAsync,
            ["cpuframe.topology"] = TopologyAsync,
            ["cpuframe.affinity.check"] = AffinityCheckAsync,
            ["cpuframe.affinity.pending"] = AffinityPendingAsync,
            ["cpuframe.memorylimit.detect"] = MemoryLimitDetectAsync,
            ["cpuframe.memorylimit.remove"] = MemoryLimitRemoveAsync,
            ["cpuframe.power.incomplete"] = PowerIncompleteAsync,
            ["cpuframe.power.preserve"] = PowerPreserveAsync,
            ["cpuframe.reconcile"] = ReconcileAsync,
            ["cpuframe.recover"] = RecoverAsync,
            ["cpuframe.offline.restore"] = async c =>
            {
                // This handler calls OfflineCpuSetRecovery directly rather than the engine, and
                // attaches the offline result as data only on success.
                var offline = await OfflineCpuSetRecovery.RestoreAsync(c.CancellationToken);
                return offline.Success
                    ? BackendResult.Ok(c.Command, offline.Message, offline)
                    : BackendResult.Failed(c.Command, offline.Message);
            }
        }
    };

    static CpuFrameCommands()
    {
        // The cast works because Handlers was assigned the Dictionary built in the initializer
        // above.
        var handlers = (Dictionary<string, Func<BackendCommandContext, Task<BackendResult>>>)Options.Handlers;
        // Loops over a copy of the keys because entries are replaced inside the loop.
        foreach (var command in handlers.Keys.ToArray())
        {
            // Commands not listed as mutating keep their raw handler, so they skip serialization
            // and leave the flag untouched.
            if (!BackendModules.IsMutating("cpuframe", command))
                continue;

            // Captures the original delegate before the entry is overwritten, so the wrapper calls
            // the real handler and not itself.
            var handler = handlers[command];
            handlers[command] = async context =>
            {
                // A recover does not mark the session as modified, so it never changes how
                // OnStopping behaves.
                if (context.Command != "cpuframe.recover")
                    _sessionModified = true;
                // Automation is true for restore, monitor.stop and a recover whose scope trims to
                // "all" in any case. For example, " ALL " matches, while a null scope becomes ""
                // and does not. Recover arguments are parsed only for the recover command.
                var automation = context.Command is "cpuframe.restore" or "cpuframe.monitor.stop"
                    || (context.Command == "cpuframe.recover" && (context.ArgsAs<RecoverArgs>().Scope ?? "").Trim().Equals("all", StringComparison.OrdinalIgnoreCase));
                // The context's cancellation token is passed along with the wrapped call.
                var result = await Engine.SerializeAutomationAsync(() => handler(context), automation, context.CancellationToken);
                // Wrap attaches the engine's OperationResult as data on success, so this reads it
                // back. The flag is cleared only when status is "ok", no restore is pending and
                // that result reports Success.
                if (context.Command == "cpuframe.restore"
                    && result.Status == "ok"
                    && !result.PendingRestore
                    && result.Data is { } restoreData
                    && BackendJson.Deserialize<OperationResult>(restoreData).Success)
                {
                    _sessionModified = false;
                }
                return result;
            };
        }
    }

    /// <summary>
    /// Reports an "idle" state carrying the engine snapshot serialized with the shared backend
    /// options. Any exception yields null instead of reaching the host.
    /// </summary>
    private static BackendStatus? BuildStatus()
    {
        try
        {
            var status = Engine.Snapshot();
            return new BackendStatus(
                "idle",
                null,
                JsonSerializer.SerializeToElement(status, BackendJson.SerializerOptions));
        }
        catch
        {
            return null;
        }
    }

    private static async Task<BackendResult> StatusAsync(BackendCommandContext context)
    {
        var status = await Engine.ReadStatusAsync(context.CancellationToken);
        // The message states whether the monitor and the game are running; the full status object
        // goes along as data.
        return BackendResult.Ok(context.Command, $"监控{(status.MonitorRunning ? "运行中" : "已停止")}；游戏{(status.GameRunning ? "运行中" : "未运行")}。", status);
    }

    private static async Task<BackendResult> MonitorStartAsync(BackendCommandContext context)
    {
        var result = await Engine.StartMonitorAsync();
        return Wrap(context.Command, result);
    }

    private static async Task<BackendResult> MonitorStopAsync(BackendCommandContext context)
    {
        var result = await Engine.StopMonitorAsync();
        return Wrap(context.Command, result);
    }

    private static Task<BackendResult> PriorityApplyAsync(BackendCommandContext context)
    {
        var args = context.ArgsAs<CpuFrameToggleArgs>();
        // ApplyPriorityAsync's result is passed straight to Wrap and returned as an already
        // completed task.
        var result = Engine.ApplyPriorityAsync(args.Enabled);
        return Task.FromResult(Wrap(context.Command, result));
    }

    private static async Task<BackendResult> AffinityApplyAsync(BackendCommandContext context)
    {
        var args = context.ArgsAs<CpuFrameAffinityArgs>();
        var result = await Engine.ApplyAffinityAsync(args.Mask);
        return Wrap(context.Command, result);
    }

    private static async Task<BackendResult> RestoreAsync(BackendCommandContext context)
    {
        context.ReportProgress("正在还原帧格执行状态…", null, "restore");
        var result = await Engine.RestoreAllAsync(msg => context.ReportProgress(msg, null, "restore"));
        return Wrap(context.Command, result);
    }

    private static async Task<BackendResult> DwmRestartAsync(BackendCommandContext context)
    {
        context.ReportProgress("正在重启当前桌面的 DWM 并复查 CPU；屏幕可能短暂闪烁…", null, "dwm");
        var result = await Engine.RestartDwmAsync(context.CancellationToken);
        return Wrap(context.Command, result);
    }

    private static async Task<BackendResult> PowerLockAsync(BackendCommandContext context)
    {
        var args = context.ArgsAs<CpuFramePowerLockArgs>();
        // A missing TargetGuid becomes an empty string. PowerUnlockAsync calls the same method
        // with false and "".
        var result = await Engine.SetPowerLockAsync(args.Enabled, args.TargetGuid ?? "");
        return Wrap(context.Command, result);
    }

    private static async Task<BackendResult> PowerUnlockAsync(BackendCommandContext context)
    {
        var result = await Engine.SetPowerLockAsync(false, "");
        return Wrap(context.Command, result);
    }

    private static async Task<BackendResult> TweaksApplyAsync(BackendCommandContext context)
    {
        var args = context.ArgsAs<CpuFrameTempArgs>();
        context.ReportProgress("正在应用帧格临时优化…", null, "tweaks.apply");
        var result = await Engine.ApplyTweaksAsync(args);
        return Wrap(context.Command, result);
    }

    private static async Task<BackendResult> TweaksRevertAsync(BackendCommandContext context)
    {
        context.ReportProgress("正在还原帧格临时优化…", null, "tweaks.revert");
        var result = await Engine.RevertTweaksAsync();
        return Wrap(context.Command, result);
    }

    private static async Task<BackendResult> GamePowerApplyAsync(BackendCommandContext context)
    {
        var args = context.ArgsAs<CpuFrameGamePowerArgs>();
        // A CoreParking request fails at once without reaching the engine; otherwise only EcoQos
        // is forwarded.
        if (args.CoreParking)
            return Wrap(context.Command, OperationResult.Fail("核心常驻已移除，请使用新版帧格设置。"));
        var result = await Engine.ApplyGamePowerAsync(args.EcoQos);
        return Wrap(context.Command, result);
    }

    private static Task<BackendResult> MemoryCleanAsync(BackendCommandContext context)
    {
        // The tuple is turned into an OperationResult so Wrap applies the same default messages.
        var (ok, msg) = Engine.CleanMemoryNow();
        var result = ok ? OperationResult.Ok(msg) : OperationResult.Fail(msg);
        return Task.FromResult(Wrap(context.Command, result));
    }

    private static async Task<BackendResult> TopologyAsync(BackendCommandContext context)
    {
        var topology = await Engine.GetTopologyAsync();
        return BackendResult.Ok(
            context.Command,
            $"CPU：{topology.CpuName}（{topology.PhysicalCores} 核 / {topology.LogicalProcessors} 线程）。",
            topology);
    }

    private static Task<BackendResult> AffinityCheckAsync(BackendCommandContext context)
    {
        var args = context.ArgsAs<CpuFrameAffinityCheckArgs>();
        // The command is answered Ok even when the rule cannot be restored. The verdict travels in
        // the message and the Ok and Reason fields.
        var (ok, reason) = Engine.CanRestoreAffinityRule(args.Mask);
        return Task.FromResult(BackendResult.Ok(
            context.Command,
            ok ? "可以安全还原 CPU 亲和性原值。" : "CPU 亲和性归属无法确认：" + reason,
            new CpuFrameAffinityCheckResult { Ok = ok, Reason = reason }));
    }

    private static Task<BackendResult> AffinityPendingAsync(BackendCommandContext context)
    {
        // Asks the engine twice, once for the message and once for the Pending field.
        return Task.FromResult(BackendResult.Ok(
            context.Command,
            Engine.HasAffinityRuleRestorePending() ? "仍有待还原的 CPU 亲和性记录。" : "没有待还原的 CPU 亲和性记录。",
            new CpuFramePendingResult { Pending = Engine.HasAffinityRuleRestorePending() }));
    }

    private static async Task<BackendResult> MemoryLimitDetectAsync(BackendCommandContext context)
    {
        // Answered Ok whether or not a limit is found; Detected, RemovedMb and the raw output
        // carry the outcome.
        var (limited, removedMb, raw) = await Engine.DetectMemoryLimitAsync();
        return BackendResult.Ok(
            context.Command,
            limited ? $"检测到 bcdedit removememory 限制 {removedMb} MB。" : "未检测到 bcdedit removememory 限制。",
            new CpuFrameMemoryLimitResult
            {
                Detected = limited,
                RemovedMb = removedMb,
                RawOutput = raw
            });
    }

    private static async Task<BackendResult> MemoryLimitRemoveAsync(BackendCommandContext context)
    {
        var result = await Engine.RemoveMemoryLimitAsync();
        return Wrap(context.Command, result);
    }

    private static async Task<BackendResult> PowerIncompleteAsync(BackendCommandContext context)
    {
        var rows = await Engine.GetIncompletePowerBackupsAsync();
        return BackendResult.Ok(context.Command, $"读取到 {rows.Count} 条不完整帧格电源备份。", rows);
    }

    private static async Task<BackendResult> PowerPreserveAsync(BackendCommandContext context)
    {
        var args = context.ArgsAs<CpuFramePreservePowerArgs>();
        // A null or empty confirmation list is refused before the engine is called.
        if (args.Confirmed is null || args.Confirmed.Count == 0)
            return BackendResult.Failed(context.Command, "缺少确认清单，已拒绝。");
        context.ReportProgress("正在按用户确认归档旧帧格电源记录…", null, "power.preserve");
        var result = await Engine.PreserveCurrentPowerValuesAsync(args.Confirmed);
        return Wrap(context.Command, result);
    }

    private static Task<BackendResult> ReconcileAsync(BackendCommandContext context)
    {
        var snapshot = Engine.Reconcile();
        return Task.FromResult(BackendResult.Ok(context.Command, snapshot.Summary, snapshot));
    }

    private static async Task<BackendResult> RecoverAsync(BackendCommandContext context)
    {
        var args = context.ArgsAs<RecoverArgs>();
        // Unlike the "all" check in the wrapper, this scope match is exact and case-sensitive.
        if (args.Scope == "power-preserve")
        {
            // The same arguments are read again as CpuFramePreservePowerArgs to get the
            // confirmation list.
            var confirmed = context.ArgsAs<CpuFramePreservePowerArgs>().Confirmed;
            // Between one and three confirmations are accepted; for example, 0 or 4 entries fail
            // here.
            if (confirmed is null || confirmed.Count is < 1 or > 3)
                return BackendResult.Failed(context.Command, "缺少有效的电源备份确认清单。");
            var power = await Engine.RecoverPowerReviewAsync(confirmed);
            return power.Success
                ? BackendResult.Ok(context.Command, power.Message, power)
                : BackendResult.Failed(context.Command, power.Message);
        }
        // Every other scope, including a null one passed as "", goes to RecoverAsync.
        context.ReportProgress("正在按记录还原帧格执行状态…", null, "recover");
        var result = await Engine.RecoverAsync(args.Scope ?? "");
        return result.Success
            ? BackendResult.Ok(context.Command, result.Message, result)
            : BackendResult.Failed(context.Command, result.Message);
    }

    /// <summary>
    /// Turns an OperationResult into a BackendResult. On failure it carries only a message; on
    /// success it attaches the result as data, which the restore wrapper relies on. An empty
    /// message is replaced by a default text.
    /// </summary>
    private static BackendResult Wrap(string command, OperationResult result)
    {
        if (!result.Success)
            return BackendResult.Failed(command, result.Message.Length > 0 ? result.Message : "操作失败。");
        return BackendResult.Ok(command, result.Message.Length > 0 ? result.Message : "操作已完成。", result);
    }
}
