using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RaldeTix.Services.RuntimeRepair;

internal sealed class RuntimeFullReinstallEnvironment(RuntimeGuardService service, RuntimeRepairDiagnostics diagnostics, Vc14Baseline baseline = Vc14Baseline.Ideal, string expectedV14Fingerprint = "", string expectedCppFingerprint = "") : IRuntimeFullReinstallEnvironment
{
    private RuntimeGuardService _service = service;
    private RuntimeRepairDiagnostics _diagnostics = diagnostics;
    private string _expectedV14Fingerprint = expectedV14Fingerprint;
    private string _expectedCppFingerprint = expectedCppFingerprint;
    public Vc14Baseline Baseline { get; } = baseline;
    public void VerifyInstalled() => new Vc14ReinstallEnvironment(false, Baseline).VerifyInstalled();
    public async Task<RuntimeStepResult> RecoverBaselineFilesAsync(TimeSpan timeout, IProgress<string>? progress, CancellationToken token)
    {
        Vc14ReinstallEnvironment environment = new(false, Baseline);
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The timeout is linked to the caller's token, so either one cancels the recovery.
        deadline.CancelAfter(timeout);
        // The result and diagnostics directory are saved before returning, so the outcome is
        // recorded even when recovery fails.
        Vc14StepResult result = await Vc14FileRecovery.RunAsync(environment, progress, deadline.Token); _diagnostics.Save("v14-file-recovery.json", new { result, environment.DiagnosticsDirectory });
        return new(result.ExitCode, result.Detail, result.Unknown, false, result.Success, false, false);
    }
    public void CompletePendingInstall()
    {
        Vc14BaselineInfo info = Vc14BaselineInfo.For(Baseline);
        Vc14ReinstallEnvironment environment = new(false, Baseline);
        Vc14Scan scan = environment.Scan();
        // The pending-install record is only cleared when the scan has no issues and exactly four
        // products, all at the baseline version; otherwise it is kept for a later retry.
        if (scan.Issues.Count != 0 || scan.Products.Count != 4 || scan.Products.Any(p => !Vc14Catalog.SameVersion(p.Version, info.Version))) throw new IOException(info.Label + " 最终组件状态未确认，保留待安装记录。");
        environment.VerifyInstalled(); environment.CompletePendingInstall();
    }
    private string Assets => BackendEnvironment.AssetsRoot;
    private string Payload => Path.Combine(Assets, "RuntimeHighFps"); private string OfficialPayload => Path.Combine(Assets, "RuntimeCppOfficial");
    private readonly Dictionary<string, string> _cppPlans = new(StringComparer.Ordinal); private readonly RuntimeRepairProcessRunner _runner = new(AppDataPaths.Root);
    public async Task<OperationResult> VerifyAsync(IProgress<string>? progress, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        string? blocker = new Vc14ReinstallEnvironment(false, Baseline).Blocker(); if (blocker != null) return OperationResult.Fail(blocker);
        // The environment report is saved before any uninstall so the pre-repair state can be
        // inspected; a report that cannot proceed stops here.
        RuntimeRepairEnvironmentReport report = await _service.CheckRepairEnvironmentAsync(token); _diagnostics.Save("environment-before-uninstall.json", report); progress?.Report(report.Summary); if (!report.CanProceed) return OperationResult.Fail(report.Summary + "\n\n" + report.Details);
        string? busy = _runner.CheckPending(RuntimeRepairPreflight.InstallerBusy()); if (busy is not null) return OperationResult.Fail(busy);
        RuntimeCppOverwriteEnvironment.VerifyCppPayload(OfficialPayload, token, true);
        CppReinstaller cpp = new(new CppReinstallEnvironment(OfficialPayload, _diagnostics), _diagnostics);
        (string Id, IReadOnlyList<RuntimeUnifiedUninstallPlan> Plan)[] plans = [.. OfficialCppCatalog.Packages.Select(package => (package.Id, cpp.Preview(package)))];
        // The batch fingerprint must match the one taken at preview time; any change in uninstall
        // identity or dependencies aborts before anything is removed.
        if (CppReinstaller.BatchFingerprint(plans) != _expectedCppFingerprint) return OperationResult.Fail("CPP 卸载身份或依赖已变化，请重新预览；未执行卸载。");
        // Per-package plan fingerprints are kept so OverwriteCppAsync only runs packages verified
        // here; a second VerifyAsync on the same instance throws on duplicate ids.
        foreach ((string id, IReadOnlyList<RuntimeUnifiedUninstallPlan> plan) in plans) _cppPlans.Add(id, CppReinstaller.PlanFingerprint(plan));
        return OperationResult.Ok("CPP 原包与全部受控卸载计划核验通过。", false, false, false, false);
    }
    public Task<VcRedistScanReport> ScanAsync(CancellationToken token) => _service.ScanVcRedistsAsync().WaitAsync(token);
    public List<RuntimePackageResult> ReadAioResults() => _diagnostics.ReadPackageResults();
    /// <summary>
    /// Throws unless VerifyAsync has recorded a plan for this step id, so overwriting cannot start
    /// without a confirmed uninstall plan.
    /// </summary>
    public Task<RuntimeStepResult> OverwriteCppAsync(RuntimeRepairStep step, TimeSpan timeout, IProgress<string>? progress, CancellationToken token) { RuntimeCppOverwriteEnvironment cpp = new(_diagnostics); RuntimeRepairStep capturedStep = step; TimeSpan capturedTimeout = timeout; IProgress<string>? capturedProgress = progress; CancellationToken capturedToken = token; return !_cppPlans.TryGetValue(step.Id, out string? plan) ? throw new IOException("缺少已确认的 CPP 卸载计划。") : cpp.RepairCppAsync(capturedStep, capturedTimeout, capturedProgress, capturedToken, plan); }
    /// <summary>
    /// The /s switch with the outer quotes keeps the quoted installer path intact when it contains
    /// spaces; the environment variables tell the script where to log, to skip uninstalling, and
    /// which file signals a stop.
    /// </summary>
    internal static ProcessStartInfo BuildAioCommand(string payload, string diagnosticDirectory) => new(Path.Combine(Environment.SystemDirectory, "cmd.exe"), "/d /s /c \"\"" + Path.Combine(payload, "Installer.cmd") + "\" /quiet\"")
    {
        WorkingDirectory = payload, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = System.Text.Encoding.UTF8, StandardErrorEncoding = System.Text.Encoding.UTF8,
        Environment = { ["RALDETIX_REPAIR_LOG_DIR"] = diagnosticDirectory, ["RALDETIX_NO_UNINSTALL"] = "1", ["RALDETIX_STOP_FILE"] = Path.Combine(diagnosticDirectory, "stop-requested") }
    };
    public Task<OperationResult> PrepareV14Async(IProgress<string>? progress, CancellationToken token) => PrepareV14Async(new Vc14ReinstallEnvironment(false, Baseline), _expectedV14Fingerprint, progress, token);
    internal static async Task<OperationResult> PrepareV14Async(IVc14ReinstallEnvironment environment, string expectedFingerprint, IProgress<string>? progress, CancellationToken token)
    {
        token.ThrowIfCancellationRequested(); if (environment.IsSafeMode) return OperationResult.Fail("安全模式仅使用单独卸载入口，完整安装请回正常模式。"); string? blocker = environment.Blocker(); if (blocker != null) return OperationResult.Fail(blocker); Vc14BaselineInfo _ = Vc14BaselineInfo.For(environment.Baseline); Vc14Scan scan = environment.Scan();
        if (scan.Issues.Count > 0) return OperationResult.Fail(string.Join("\n", scan.Issues)); var plan = environment.Plan(scan);
        // The fresh plan must match the fingerprint from the caller's preview, so a changed
        // machine state forces a new preview.
        if (Vc14Reinstall.Fingerprint(plan, environment.Baseline) != expectedFingerprint) return OperationResult.Fail("V14 状态已变化，请重新预览。");
        if (RuntimeHighFpsMaintenance.NeedsV14Uninstall(scan, plan, environment.PendingInstall(), environment.Baseline))
        {
            Vc14ReinstallPreview v14 = Vc14Reinstall.Preview(environment, Vc14RepairMode.Uninstall); if (!v14.CanRepair) return OperationResult.Fail(v14.Blocker!);
            // The uninstall removal plan is checked against the same expected fingerprint, so it
            // must equal the plan the preview was built from.
            if (Vc14Reinstall.Fingerprint(v14.RemovalPlan, environment.Baseline) != expectedFingerprint) return OperationResult.Fail("V14 卸载清单已变化，请重新预览。");
            OperationResult removed = await Vc14Reinstall.RunAsync(environment, v14.Fingerprint, progress, token, Vc14RepairMode.Uninstall);
            // Failure or a required reboot is returned as is, stopping the repair before any
            // install step.
            if (!removed.Success || removed.RequiresReboot) return removed;
            progress?.Report("V14 卸载及残留复检完成，继续全量修复的安装步骤。");
            // Returns after uninstall without installing; the pending-install record is left for
            // the install steps that follow.
            return OperationResult.Ok("V14 卸载阶段完成，待安装记录保留。", false, false, false, false);
        }
        if (scan.Products.Count == 0)
        {
            // Reuses an existing continuation if present so its id survives; otherwise starts a
            // new one stamped in UTC.
            Vc14Continuation baseline = environment.PendingInstall() ?? new(Guid.NewGuid().ToString("D"), DateTimeOffset.UtcNow);
            // Marked unverified before cleanup, so a failed or interrupted cleanup leaves a record
            // that does not claim a verified uninstall.
            environment.SavePendingInstall(baseline with { UninstallVerified = false, Baseline = environment.Baseline });
            // Only after cleanup succeeds is the record marked verified.
            OperationResult cleanup = environment.Cleanup(scan, progress, token); if (!cleanup.Success) return cleanup; environment.SavePendingInstall(baseline with { UninstallVerified = true, Baseline = environment.Baseline });
        }
        return OperationResult.Ok("无待卸载项或仅续装已核验的部分基线，继续安装/修复。", false, false, false, false);
    }
    public Task<RuntimeStepResult> InstallAioAsync(TimeSpan timeout, IProgress<string>? progress, CancellationToken token) => throw new NotSupportedException("CPP 重装入口不执行 VSTO/VB/AIO；请使用独立非 CPP 入口。");
    public async Task<RuntimeStepResult> InstallBaselineAsync(string arch, TimeSpan timeout, IProgress<string>? progress, CancellationToken token)
    {
        Vc14BaselineInfo info = Vc14BaselineInfo.For(Baseline); Vc14ReinstallEnvironment environment = new(false, Baseline); string? blocker = environment.Blocker(); if (blocker != null) return new(null, blocker, false, false, false, false, false); environment.VerifyBaselines();
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token); deadline.CancelAfter(timeout);
        // A failed or reboot-needing install is reported as done without success, and the
        // post-install scan is skipped.
        Vc14StepResult result = await environment.InstallAsync(arch, progress, deadline.Token); if (!result.Success || result.Reboot) return new(result.ExitCode, result.Detail, result.Unknown, false, false, false, false);
        // Each family for this architecture must appear exactly once at the baseline version; zero
        // or duplicate matches fail the step.
        Vc14Scan scan = environment.Scan(); bool ok = scan.Issues.Count == 0 && Vc14Catalog.Families.Where(f => f.Architecture == arch).All(f => scan.Products.Count(p => p.Architecture == arch && p.Role == f.Role && Vc14Catalog.SameVersion(p.Version, info.Version)) == 1);
        return new(result.ExitCode, result.Detail + (ok ? "\n" + info.Label + " 组件复检通过。" : "\n" + info.Label + " MSI 组件未装齐，已停止。"), result.Unknown, false, ok, false, false);
    }
}
