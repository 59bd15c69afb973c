/*
 * Runs a strong repair: the caller's verify callback, a readiness check, and a restart-state
 * snapshot, refusing if component servicing already awaits a reboot. It then probes API Sets/UCRT,
 * runs each RuntimeSystemRepairStep in enum order under a per-step cap, and stops when a new
 * restart obligation appears. Afterwards it probes again, requires every probe to pass with the
 * same name set as before, and only then calls the repair callback. The system phase has its own
 * 60-minute token linked to the overall token, and diagnostics are saved at each stage.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace RaldeTix.Services.RuntimeRepair;

// 强力模式：先修复 Windows 组件（DISM→SFC）并独立
// 核验 API Sets／UCRT，然后再执行所选运行库修复。
internal sealed record RuntimeSystemProbe(string Name, bool Passed, string Detail);

internal sealed record RuntimeSystemRestartState(
    bool ComponentPending, bool UpdatePending, IReadOnlyList<string> PendingRenames)
{
    /// <summary>
    /// Only obligations that appeared since the earlier state count. UpdatePending true both before
    /// and after is not new, but a rename path present only now (case-insensitive) is.
    /// </summary>
    internal bool HasNewObligation(RuntimeSystemRestartState before) =>
        (ComponentPending && !before.ComponentPending)
        || (UpdatePending && !before.UpdatePending)
        || PendingRenames.Except(before.PendingRenames, StringComparer.OrdinalIgnoreCase).Any();
}

internal sealed class RuntimeStrongRepair(IRuntimeStrongRepairEnvironment environment, RuntimeRepairDiagnostics diagnostics, TimeSpan? repairBudget = null)
{
    internal static readonly TimeSpan SystemBudget = TimeSpan.FromMinutes(60);
    /// <summary>
    /// 60 system minutes, plus the coordinator's budget, plus one minute of margin.
    /// </summary>
    internal static readonly TimeSpan TotalBudget = SystemBudget + RuntimeRepairCoordinator.TotalBudget + TimeSpan.FromMinutes(1);

    internal async Task<OperationResult> RunAsync(Func<IProgress<string>?, CancellationToken, Task<OperationResult>> verify, Func<IProgress<string>?, CancellationToken, Task<OperationResult>> repair, IProgress<string>? progress, CancellationToken token)
    {
        using var total = CancellationTokenSource.CreateLinkedTokenSource(token);
        // When a repair budget is given, it replaces the coordinator's: a 30-minute budget gives
        // 60 + 30 + 1 = 91 minutes overall.
        total.CancelAfter(repairBudget is { } selected ? SystemBudget + selected + TimeSpan.FromMinutes(1) : TotalBudget);
        var reboot = false; var originalStarted = false;
        try
        {
            total.Token.ThrowIfCancellationRequested();
            OperationResult verified = await verify(progress, total.Token); if (!verified.Success) return verified;
            OperationResult ready = await environment.CheckReadyAsync(total.Token); if (!ready.Success) return ready;
            RuntimeSystemRestartState restartBefore = await environment.ReadRestartStateAsync(total.Token);
            diagnostics.Save("strong-restart-before.json", restartBefore);
            // Only a pending component reboot blocks at the start. Existing update or rename
            // obligations are tolerated, and only new ones found later stop the run.
            if (restartBefore.ComponentPending) { reboot = true; return Fail("Windows 组件维护已有待重启操作，请重启后再进行强力修复。", false); }
            using var system = CancellationTokenSource.CreateLinkedTokenSource(total.Token); system.CancelAfter(SystemBudget);
            Stopwatch watch = Stopwatch.StartNew();
            var beforeUnavailable = false; IReadOnlyList<RuntimeSystemProbe> before;
            // A failed pre-probe does not stop the repair, but it turns off the before/after name
            // comparison. The filter lets cancellation from the budget tokens propagate.
            try { before = await environment.ProbeAsync(system.Token); }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                before = []; beforeUnavailable = true; diagnostics.Save("strong-before-warning.json", new { error = exception.Message });
                progress?.Report("修复前独立抽查未完成，将继续系统修复，并在修复后重新启动探测进程。");
            }
            diagnostics.Save("strong-before.json", before);
            foreach (RuntimeSystemRepairStep step in Enum.GetValues<RuntimeSystemRepairStep>())
            {
                system.Token.ThrowIfCancellationRequested(); TimeSpan remaining = SystemBudget - watch.Elapsed;
                if (remaining <= TimeSpan.Zero) return Fail("系统修复达到时间上限。", false);
                // DISM is capped at 35 minutes and any other step at 25, never more than what
                // remains of the system budget: at 50 minutes elapsed, SFC gets 10.
                TimeSpan maximum = step == RuntimeSystemRepairStep.Dism ? TimeSpan.FromMinutes(35) : TimeSpan.FromMinutes(25);
                progress?.Report(step == RuntimeSystemRepairStep.Dism
                    ? "强力修复 1/3：DISM 修复 Windows 组件存储，可能需要联网及等待数十分钟；下一步为 SFC，之后才覆盖安装 C++。"
                    : "强力修复 2/3：SFC 检查并修复受保护的系统文件，完成后才覆盖安装 C++。百分比停留不代表卡死。");
                RuntimeStepResult result = await environment.ExecuteAsync(step, remaining < maximum ? remaining : maximum, progress, system.Token);
                diagnostics.Save("strong-" + step + ".json", result); reboot |= result.RequiresReboot;
                // This is the only refusal that can carry OutcomeUnknown true, taken from the
                // failing step.
                if (!result.Success) return Fail(result.Details + "；退出码=" + result.ExitCode, result.OutcomeUnknown);
                RuntimeSystemRestartState restartAfter = await environment.ReadRestartStateAsync(system.Token);
                diagnostics.Save("strong-restart-" + step + ".json", restartAfter);
                reboot |= restartAfter.HasNewObligation(restartBefore);
                // A reboot flag from the step itself or a new restart obligation stops the run
                // before the repair callback.
                if (reboot) return Fail("系统组件要求重启。请重启电脑后重新执行修复；本次尚未执行原运行库修复。", false);
            }
            IReadOnlyList<RuntimeSystemProbe> after = await environment.ProbeAsync(system.Token);
            diagnostics.Save("strong-after.json", after);
            // Fails if a successful pre-probe returned nothing, the post-probe is empty, any probe
            // failed, names repeat, or the sorted name sets differ. The message lists only failed
            // probes, so a structural mismatch can show no lines.
            if ((!beforeUnavailable && before.Count == 0) || after.Count == 0 || after.Any(p => !p.Passed) || after.Select(p => p.Name).Distinct().Count() != after.Count || (!beforeUnavailable && !before.Select(p => p.Name).Order().SequenceEqual(after.Select(p => p.Name).Order())))
                return Fail("API Sets／UCRT 抽查未通过或项目不完整：\n" + string.Join("\n", after.Where(p => !p.Passed).Select(p => p.Name + "：" + p.Detail)), false);
            total.Token.ThrowIfCancellationRequested();
            progress?.Report("强力修复 3/3：系统组件阶段通过，开始所选运行库修复…"); originalStarted = true;
            // The repair gets the overall token, not the system token, so the 60-minute system
            // budget does not limit it.
            OperationResult repaired = await repair(progress, total.Token);
            var combined = new OperationResult { Success = repaired.Success, IsPartial = repaired.IsPartial, OutcomeUnknown = repaired.OutcomeUnknown, RequiresReboot = reboot || repaired.RequiresReboot, RequiresLogoff = repaired.RequiresLogoff, RequiresDisplayConfirm = repaired.RequiresDisplayConfirm, IsSkipped = repaired.IsSkipped, Message = "强力模式：Windows 组件修复及 API Sets／UCRT 抽查通过。\n" + repaired.Message };
            diagnostics.Save("strong-summary.json", combined);
            return combined;
        }
        catch (OperationCanceledException) { return Fail("已停止后续步骤或达到总时间上限；已执行的系统修复不会撤销。", false); }
        catch (Exception exception) { return Fail("修复流程异常：" + exception.Message, false); }

        // The message prefix depends on whether the repair callback had started. The reboot flag
        // is the value at the moment of failure.
        OperationResult Fail(string message, bool unknown = false) => new() { Success = false, OutcomeUnknown = unknown, RequiresReboot = reboot, Message = (originalStarted ? "强力修复未完成，已有运行库操作不会撤销。\n" : "强力修复未完成，未继续运行库覆盖安装。\n") + message + "\n诊断目录：" + diagnostics.DirectoryPath };
    }
}
