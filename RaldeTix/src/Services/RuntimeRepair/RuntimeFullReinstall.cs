using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace RaldeTix.Services.RuntimeRepair;

internal sealed record RuntimeUninstallPreview(List<VcRedistEntry> Entries, string Fingerprint,
    bool AllowNonstandard = false);

internal sealed record RuntimeRepairEnvironmentItem(
    string Name, string Status, string Detail, string Suggestion = "");

internal sealed record RuntimeRepairEnvironmentReport(
    IReadOnlyList<RuntimeRepairEnvironmentItem> Items)
{
    /// <summary>
    /// An empty item list never allows proceeding; any status other than passed or warning blocks.
    /// </summary>
    public bool CanProceed => Items.Count > 0 && Items.All(i =>
        i.Status is "passed" or "warning");

    public bool HasWarnings => Items.Any(i => i.Status == "warning");

    public string Summary => CanProceed
        ? (HasWarnings
            ? "基础环境检查通过，但有提醒；请阅读后再确认修复。"
            : "基础环境检查通过，可以继续确认修复。")
        : "当前环境不适合开始修复，请先处理未通过或无法确认的项目。";

    public string Details =>
        string.Join("\n\n", Items.Select(i =>
            i.Name + "："
            + (i.Status switch
                {
                    "passed" => "通过",
                    "warning" => "提醒",
                    "blocked" => "未通过",
                    _ => "无法确认"
                })
            + "\n" + i.Detail
            + (i.Suggestion.Length > 0
                ? "\n处理建议：" + i.Suggestion
                : ""))) +
        "\n\n预检不能保证安装一定成功，不会为了通过检查自动修改服务、系统权限或关闭安全软件。";
}

internal sealed class VcRedistEntry
{
    public required string DisplayName { get; init; }
    public required string Architecture { get; init; }
    public required string KeyName { get; init; }
    public required string UninstallKind { get; init; }
    public string DisplayVersion { get; init; } = "";
    public string UninstallString { get; init; } = "";
    public string QuietUninstallString { get; init; } = "";
}

internal sealed class VcRedistSuboptimal
{
    public required string Branch { get; init; }
    public required string RecommendedVersion { get; init; }
    public bool IsRecommendationOnly { get; init; }
    public string InstalledVersion { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Reason { get; init; } = "";
}

internal sealed class VcRedistScanReport
{
    public required List<VcRedistEntry> Abnormal { get; init; }
    public required List<VcRedistSuboptimal> Suboptimal { get; init; }
    public required List<VcRedistEntry> All { get; init; }
    public bool HasAbnormal => Abnormal.Count > 0;
    public bool HasSuboptimal => Suboptimal.Count > 0;
    public required string Advice { get; init; }
}

internal interface IRuntimeFullReinstallEnvironment
{
    void VerifyInstalled();
    Task<OperationResult> VerifyAsync(IProgress<string>? progress, CancellationToken token);
    Task<VcRedistScanReport> ScanAsync(CancellationToken token);
    Task<OperationResult> PrepareV14Async(IProgress<string>? progress, CancellationToken token);
    Task<RuntimeStepResult> InstallAioAsync(TimeSpan timeout, IProgress<string>? progress, CancellationToken token);
    Task<RuntimeStepResult> InstallBaselineAsync(string arch, TimeSpan timeout, IProgress<string>? progress, CancellationToken token);
    Task<RuntimeStepResult> OverwriteCppAsync(RuntimeRepairStep step, TimeSpan timeout, IProgress<string>? progress, CancellationToken token);
    List<RuntimePackageResult> ReadAioResults();
    Vc14Baseline Baseline => Vc14Baseline.Baseline2022;
    Task<RuntimeStepResult> RecoverBaselineFilesAsync(TimeSpan timeout, IProgress<string>? progress, CancellationToken token)
        => Task.FromResult(new RuntimeStepResult(0, "继续实际DLL复检。", false, false, true, false, false));
    void CompletePendingInstall() { }
}

internal sealed class RuntimeFullReinstall(IRuntimeFullReinstallEnvironment environment,
    RuntimeRepairDiagnostics diagnostics, TimeSpan? totalBudget = null)
{
    internal async Task<OperationResult> RunAsync(IProgress<string>? progress, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Falls back to the coordinator's shared budget when none was given to the constructor.
        var budget = totalBudget ?? RuntimeRepairCoordinator.TotalBudget;
        deadline.CancelAfter(budget);
        var clock = Stopwatch.StartNew();
        var info = Vc14BaselineInfo.For(environment.Baseline);
        var issues = new List<string>(); bool reboot = false, executionStarted = false;
        diagnostics.Save("engine.json", new { engine = "official-cpp-full",
            upstreamCommit = "e9bca41", budget, baseline = environment.Baseline });

        try
        {
            var verified = await environment.VerifyAsync(progress, deadline.Token);
            if (!verified.Success) return verified;
            var scan = await environment.ScanAsync(deadline.Token);
            diagnostics.Save("before-full-scan.json", scan);
            var originalResults = new List<object>();
            foreach (var step in RuntimeCppPlan.CppPlan())
            {
                // The plan is built twice here and again by the loop; the displayed total assumes
                // each call returns the same list.
                progress?.Report($"微软 C++ 原包 [{originalResults.Count + 1}/{RuntimeCppPlan.CppPlan().Count}]：{step.Label}");
                // Set before the first overwrite call, so any later stop, cancellation or
                // exception reports the run as partial; failures before this point tell the user
                // nothing was uninstalled or installed.
                executionStarted = true;
                var result = await environment.OverwriteCppAsync(step, BoundedTimeout(TimeSpan.FromMinutes(8), deadline, clock, budget), progress, deadline.Token);
                originalResults.Add(new { step, result });
                // Rewritten after every step so the diagnostics file reflects completed steps even
                // if the run stops or throws midway.
                diagnostics.Save("official-cpp-results.json", originalResults);
                reboot |= result.RequiresReboot;
                // A pending reboot stops the plan like a failure, because later packages should
                // not be installed on top of an unfinished installer state.
                if (!result.Success || result.RequiresReboot)
                    return Stop(result, "微软 C++ 受控重装");
            }

            var packages = new List<RuntimePackageResult>();
            var v14 = await environment.PrepareV14Async(progress, deadline.Token);
            reboot |= v14.RequiresReboot;
            if (!v14.Success || v14.RequiresReboot)
                return new OperationResult { Success = false, IsPartial = executionStarted || v14.IsPartial,
                    RequiresReboot = reboot, OutcomeUnknown = v14.OutcomeUnknown,
                    DiagnosticsDirectory = v14.DiagnosticsDirectory, Message = "旧版 C++ 重装步骤已完成；V14 阶段未完成，已停止后续安装。\n" + v14.Message };
            // Both architectures must succeed; x64 is installed first and a failure there skips
            // x86.
            foreach (var arch in new[] { "x64", "x86" })
            {
                progress?.Report("正在安装官方 2015–2022 基线：" + arch);
                var result = await environment.InstallBaselineAsync(arch, BoundedTimeout(TimeSpan.FromMinutes(5), deadline, clock, budget), progress, deadline.Token);
                reboot |= result.RequiresReboot;
                diagnostics.Save("baseline-" + arch + ".json", result);
                if (!result.Success || result.RequiresReboot) return Stop(result, "官方基线安装");
            }
            var recovered = await environment.RecoverBaselineFilesAsync(BoundedTimeout(TimeSpan.FromMinutes(20), deadline, clock, budget), progress, deadline.Token);
            reboot |= recovered.RequiresReboot;
            diagnostics.Save("baseline-file-recovery.json", recovered);
            if (!recovered.Success || recovered.RequiresReboot)
                return Stop(recovered, info.Label + " 实际文件恢复");
            // Runs only after file recovery succeeded; the rescan that follows feeds the final
            // result.
            environment.VerifyInstalled();

            var after = await environment.ScanAsync(deadline.Token);
            diagnostics.Save("after-scan.json", after);
            var overall = RuntimeRepairDiagnostics.BuildResult(0, packages, issues, after,
                reboot, diagnostics.DirectoryPath, diagnostics.CollectInstallerEvents());
            // Completing the pending install happens only on overall success, so a failed or
            // reboot-pending run leaves it open.
            if (overall.Success) environment.CompletePendingInstall();
            diagnostics.Save("summary.json", new { result = overall, packages, issues });
            return overall;
        }
        catch (OperationCanceledException)
        {
            // The outcome is unknown only when operations ran and the active-repair marker file
            // still exists under the app data root.
            return new OperationResult { Success = false, IsPartial = executionStarted,
                RequiresReboot = reboot, OutcomeUnknown = executionStarted && File.Exists(Path.Combine(AppDataPaths.Root, "runtime-repair-active.json")),
                Message = (executionStarted ? "已取消后续步骤或达到总预算；已调用运行库操作，请核对已执行步骤。" : "检查已取消或达到总预算；未执行 C++ 卸载和后续安装。") + "\n诊断目录：" + diagnostics.DirectoryPath };
        }
        catch (Exception ex)
        {
            diagnostics.Save("fatal-error.json", new { error = ex.ToString() });
            return new OperationResult { Success = false, IsPartial = executionStarted,
                RequiresReboot = reboot,
                Message = (executionStarted ? "运行库修复未完成，已调用运行库操作：" : "修复前检查失败，未执行 C++ 卸载和后续安装：") + ex.Message + "\n诊断目录：" + diagnostics.DirectoryPath };
        }

        // Local helper reporting a stopped stage; the message differs depending on whether any
        // runtime operation had already been invoked.
        OperationResult Stop(RuntimeStepResult result, string stage) =>
            new()
            {
                Success = false,
                IsPartial = executionStarted,
                OutcomeUnknown = result.OutcomeUnknown,
                RequiresReboot = reboot,
                Message = stage + (executionStarted
                    ? "未完成，已停止后续步骤；已调用运行库操作，请核对结果。\n"
                    : "前检查未完成；未执行 C++ 卸载和后续安装。\n") +
                    result.Details + "\n诊断目录：" + diagnostics.DirectoryPath
            };
    }

    /// <summary>
    /// Caps each step's timeout at what is left of the total budget, so a step never runs past the
    /// overall deadline. Throws as a cancellation once the budget is spent, which RunAsync reports
    /// through its cancellation path. Example: 30 minutes budget, 25 elapsed, maximum 8 gives 5.
    /// </summary>
    private TimeSpan BoundedTimeout(TimeSpan maximum, CancellationTokenSource deadline,
        Stopwatch clock, TimeSpan budget)
    {
        deadline.Token.ThrowIfCancellationRequested();
        var remaining = budget - clock.Elapsed;
        // The token may not have fired yet when the stopwatch already shows the budget gone, so
        // this check closes that gap.
        if (remaining <= TimeSpan.Zero) throw new OperationCanceledException(deadline.Token);
        return remaining < maximum ? remaining : maximum;
    }
}
