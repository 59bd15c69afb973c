using System.Text.RegularExpressions;
using RaldeTix.Inspection;
using RaldeTix.Services.RuntimeRepair;

namespace RaldeTix.Services;

/// <summary>
/// Backend-side runtime service: guard status and changes, repair readiness, the VC++ registration
/// scan and the full C++ repair run.
/// </summary>
public sealed partial class RuntimeGuardService : IRuntimeGuardService
{
    public Task<RuntimeGuardStatus> GetStatusAsync() => new RuntimeGuardInspection().GetStatusAsync();

    public Task<OperationResult> EnableAsync() => ChangeGuardAsync(guard => guard.Enable());
    public Task<OperationResult> DisableAsync() => ChangeGuardAsync(guard => guard.Disable());
    public Task<OperationResult> SelectModeAsync(RuntimeGuardMode mode) => ChangeGuardAsync(guard => guard.SelectMode(mode));
    public Task<OperationResult> CleanupLegacyIfeoAsync(IReadOnlyList<RuntimeGuardLegacyEntry> confirmedEntries) => ChangeGuardAsync(guard => guard.CleanupLegacy(confirmedEntries));
    public Task<OperationResult> RepairLegacyUe4AclAsync(string expectedPath) => ChangeGuardAsync(guard => guard.RepairLegacyAcl(expectedPath));

    /// <summary>Guard changes take the same cross-process lock as repairs and uninstalls.</summary>
    private static Task<OperationResult> ChangeGuardAsync(Func<RuntimeGuardEngine, OperationResult> change) => Task.Run(() =>
        RuntimeGuardProtection.Exclusive(() => change(new RuntimeGuardEngine(new GuardReadRegistry(), new GuardReadFile(), new GuardReadStore(), new GuardWriter()))));

    internal Task<RuntimeRepairEnvironmentReport> CheckRepairEnvironmentAsync(CancellationToken token = default) => RuntimeRepairReadiness.ReadAsync(this, token);

    /// <summary>Any guard interception, legacy ACL or unfinished guard record blocks installer work; the guard is never switched off here.</summary>
    internal async Task<string?> RepairProtectionBlockerAsync()
    {
        var guard = await GetStatusAsync();
        return guard.IfeoCount > 0 || guard.Ue4PrereqDenied || guard.IfeoRestorePending || guard.Ue4RestorePending || guard.GuardIssue.Length > 0
            ? "请先关闭运行库防护并核对安装器拦截；不会自动关闭防护。" : null;
    }

    /// <summary>
    /// All VC++ registrations; abnormal ones are MSI entries whose product is no longer installed
    /// and wrappers whose uninstall program is gone; 14.x entries below the default baseline are
    /// reported as suboptimal.
    /// </summary>
    internal Task<VcRedistScanReport> ScanVcRedistsAsync() => InspectionScheduler.Run(() =>
    {
        var all = RuntimeGuardInspection.ReadRedists().ToList();
        var baseline = Vc14BaselineInfo.Default;
        var abnormal = all.Where(e => e.UninstallKind == "Msi"
            ? Guid.TryParse(e.KeyName, out _) && RuntimeMsiMetadata.ReadInstalledProduct(e.KeyName).State != MsiInstallState.Default
            : Vc14Catalog.ResolveUninstallExecutable(Vc14UninstallRules.PreferredCommand(e.QuietUninstallString, e.UninstallString)) is null).ToList();
        var suboptimal = all.Where(e => Regex.IsMatch(e.DisplayName, @"^Microsoft Visual C\+\+ (?:2015|2017|2019|2022|v14)\b", RegexOptions.IgnoreCase)
                && Version.TryParse(e.DisplayVersion, out var v) && v.Major == 14 && v < Version.Parse(baseline.Version))
            .Select(e => new VcRedistSuboptimal { Branch = "2015-2022 (" + e.Architecture + ")", RecommendedVersion = baseline.Version, IsRecommendationOnly = true,
                InstalledVersion = e.DisplayVersion, DisplayName = e.DisplayName, Reason = "低于推荐基线 " + baseline.Label + "。" }).ToList();
        return new VcRedistScanReport
        {
            All = all, Abnormal = abnormal, Suboptimal = suboptimal,
            Advice = abnormal.Count > 0 ? $"发现 {abnormal.Count} 项失效或卸载程序缺失的 C++ 登记，建议预览完整重装。"
                : suboptimal.Count > 0 ? $"有 {suboptimal.Count} 项 14.x 运行库低于推荐基线 {baseline.Label}，可按需修复。" : "未发现异常的 C++ 运行库登记。"
        };
    });

    /// <summary>
    /// Re-previews under the exclusive lock and runs the full repair only when the fingerprint still
    /// matches what the user confirmed.
    /// </summary>
    internal Task<OperationResult> RepairVcRedistAsync(IProgress<string> progress, RuntimeRepairMode mode, CancellationToken token, bool strongMode, string fingerprint, Vc14Baseline baseline)
        => Task.Run(() => RuntimeGuardProtection.Exclusive(() => RepairCoreAsync(progress, token, strongMode, fingerprint, baseline).GetAwaiter().GetResult()), token);

    private async Task<OperationResult> RepairCoreAsync(IProgress<string> progress, CancellationToken token, bool strongMode, string fingerprint, Vc14Baseline baseline)
    {
        if (strongMode) return OperationResult.Fail("强力修复模式已移除，请使用全量修复重新预览确认。");
        var preview = await RuntimeHighFpsMaintenance.PreviewAsync(false, baseline);
        if (!preview.CanRepair) return OperationResult.Fail(preview.Blocker);
        if (fingerprint.Length == 0 || preview.Fingerprint != fingerprint) return OperationResult.Fail("修复清单或系统状态已变化，请重新预览确认；未执行卸载或安装。");
        var diagnostics = new RuntimeRepairDiagnostics(Log.LogDirectory);
        var environment = new RuntimeFullReinstallEnvironment(this, diagnostics, baseline, preview.V14Fingerprint, preview.CppFingerprint);
        return await new RuntimeFullReinstall(environment, diagnostics).RunAsync(progress, token);
    }

    /// <summary>The repair package must sit inside the assets root without links, with its Installer.cmd present.</summary>
    internal static OperationResult VerifyRepairPackage(string assetsRoot, string packageRoot, IProgress<string>? progress)
    {
        progress?.Report("正在核验内置修复包路径…");
        var relative = Path.GetRelativePath(assetsRoot, packageRoot).Replace('\\', '/');
        var installer = OfficialCppCatalog.Resolve(assetsRoot, relative + "/Installer.cmd");
        return OperationResult.Ok("内置修复包路径核验通过：" + installer);
    }
}
