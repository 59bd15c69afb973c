/*
 * Prepares and starts a full reinstall of the bundled VC++ runtimes. PreviewAsync runs on a
 * thread-pool task: it checks the mode, baseline, safe mode and environment first, then builds
 * plans for each official C++ package and for the 14.x runtime. It hashes those plans and the
 * installed-product data into a fingerprint and a list of steps. RepairAsync repeats the cheap
 * gates and hands the preview's fingerprint and baseline to RuntimeGuardService for a
 * FullReinstall. Preview failures of every kind come back as a preview that cannot proceed, never
 * as a thrown exception.
 */
using RaldeTix.Services.RuntimeRepair;
using System.Security.Cryptography;
using System.Text.Json;

namespace RaldeTix.Services;

public static class RuntimeHighFpsMaintenance
{
    public static Task<RuntimeHighFpsPreview> PreviewAsync(
        bool strongMode,
        Vc14Baseline baseline = Vc14Baseline.Full)
    {
        // Any exception inside, including one from VerifyCppPayload, is caught below and becomes a
        // failed preview that carries its message.
        return Task.Run(async () =>
        {
            try
            {
                // The gates run in this order so that payload checks and scans only happen once
                // cheap checks have passed.
                if (!Vc14BaselineOption.IsSupported(baseline))
                    return Preview(false, "未知的 14.x 安装基线，未执行修复。");
                var selected = Vc14BaselineInfo.For(baseline);
                // Strong mode is always rejected, with an empty fingerprint and no steps.
                if (strongMode)
                    return new RuntimeHighFpsPreview(false, "强力修复模式已移除，请使用全量修复重新预览确认。", "", false, Array.Empty<string>())
                    { Baseline = baseline };
                if (Vc14InstallerReadiness.IsSafeMode)
                    return Preview(false, "全量修复包含安装步骤，请返回正常模式。安全模式仅使用 14.x 单独卸载入口，且必须先确认 Windows Installer 可用。");
                string? baseBlocker = new Vc14ReinstallEnvironment(false, baseline).Blocker();
                if (baseBlocker is not null) return Preview(false, baseBlocker);
                var service = new RuntimeGuardService();
                var environment = await service.CheckRepairEnvironmentAsync();
                if (!environment.CanProceed) return Preview(false, environment.Summary + "\n" + environment.Details);
                string payload = Path.Combine(BackendEnvironment.AssetsRoot, "RuntimeCppOfficial");
                RuntimeCppOverwriteEnvironment.VerifyCppPayload(payload);
                var diagnostics = new RuntimeRepairDiagnostics(Log.LogDirectory);
                var cpp = new CppReinstaller(new CppReinstallEnvironment(payload, diagnostics), diagnostics);
                var cppPlans = OfficialCppCatalog.Packages.Select(package =>
                    new { package.Id, Plans = cpp.Preview(package) }).ToArray();
                // This hash covers only the per-package C++ plans; it is returned separately, next
                // to the combined fingerprint.
                string cppFingerprint = CppReinstaller.BatchFingerprint(cppPlans.Select(p => (p.Id, p.Plans)));
                var legacy = await service.ScanVcRedistsAsync();
                var pending = new Vc14ReinstallEnvironment(false, baseline).PendingInstall();
                // The installed legacy redistributables, the pending continuation and the C++
                // plans are serialized together, so a change in any of them changes this hash.
                string legacyFingerprint = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
                    new { legacy = legacy.All, pending, cpp = cppPlans })));
                var scan = Vc14Catalog.Scan();
                // Scan issues stop the preview before any removal plan is built from an unreliable
                // scan.
                if (scan.Issues.Count > 0)
                    return Preview(false, string.Join("\n", scan.Issues));
                var v14Plan = Vc14Reinstall.BuildRemovalPlan(scan, true);
                bool hasV14Uninstall = NeedsV14Uninstall(scan, v14Plan, pending, baseline);
                string v14Fingerprint = Vc14Reinstall.Fingerprint(v14Plan, baseline);
                string fingerprint = Fingerprint(legacyFingerprint, v14Fingerprint, strongMode, baseline);
                // The list holds one line per official package, then a single V14 line, then one
                // line per removal item, and removal items appear only when a V14 uninstall is
                // needed.
                var steps = OfficialCppCatalog.Packages.Select(p =>
                    $"{p.Year} · {p.Arch} · 微软原包（先受控 MSI 卸载复检，再安装原包；较新、未知或共享依赖阻塞）")
                    .Concat(new[]
                {
                    hasV14Uninstall
                        ? $"V14：先受控卸载，优先使用已核验微软原包装，再安装自带 {selected.Label} 双架构原包"
                        : $"V14：无待卸载项或续装已核验的部分基线，使用自带 {selected.Label} 双架构原包安装/修复"
                }
                .Concat(!hasV14Uninstall ? Array.Empty<string>() : v14Plan.Select(p =>
                    $"V14 卸载清单：{p.Name} · {p.Architecture} · {p.Version} · {p.Method}")))
                    .ToArray();
                return new RuntimeHighFpsPreview(true, "", fingerprint, strongMode, steps)
                {
                    CppFingerprint = cppFingerprint,
                    V14Fingerprint = v14Fingerprint,
                    HasUninstallSteps = hasV14Uninstall || cppPlans.Any(p => p.Plans.Count > 0),
                    Baseline = baseline
                };
            }
            catch (Exception ex)
            {
                return Preview(false, $"修复前核对未完成：{ex.Message}");
            }

            // Failed previews keep the caller's strongMode and baseline but have an empty
            // fingerprint and no steps.
            RuntimeHighFpsPreview Preview(bool can, string message) =>
                new RuntimeHighFpsPreview(can, message, "", strongMode, Array.Empty<string>())
                { Baseline = baseline };
        });
    }

    internal static string Fingerprint(string legacy, string v14, bool strongMode, Vc14Baseline baseline = Vc14Baseline.Full)
    {
        // The anonymous type fixes the property order, so the same inputs always produce the same
        // hex digest.
        string material = JsonSerializer.Serialize(new { legacy, v14, strongMode, baseline });
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(material)));
    }

    internal static bool NeedsV14Uninstall(
        Vc14Scan scan, IReadOnlyList<Vc14RemovalPlanItem> plan, Vc14Continuation? pending = null, Vc14Baseline baseline = Vc14Baseline.Full)
    {
        // Nothing installed and nothing planned means there is nothing to uninstall.
        if (scan.Products.Count == 0 && plan.Count == 0) return false;
        string target = Vc14BaselineInfo.For(baseline).Version;
        // A resumed layout needs a clean scan, an uninstall that was verified earlier for this
        // same baseline, and every installed product already at the target version.
        bool fullLayout = scan.Issues.Count == 0 &&
            pending?.UninstallVerified == true &&
            pending.Baseline == baseline &&
            scan.Products.All(p => Vc14Catalog.SameVersion(p.Version, target));
        if (!fullLayout) return true;
        // Even then, an uninstall is needed if any plan item is not an msi or bundle, is not at
        // the target version, or has no installed product with the same architecture and version.
        // For example, an x64 msi at the target version matched by an installed x64 product at
        // that version gives false.
        return plan.Any(p => p.Kind is not ("msi" or "bundle") || !(Vc14Catalog.SameVersion(p.Version, target) &&
            scan.Products.Any(c => c.Architecture == p.Architecture && Vc14Catalog.SameVersion(c.Version, p.Version))));
    }

    public static Task<OperationResult> RepairAsync(
        string fingerprint, bool strongMode, IProgress<string> progress, CancellationToken token,
        Vc14Baseline baseline = Vc14Baseline.Full)
    {
        // These gates match PreviewAsync and fail before the service is created; the fingerprint
        // itself is passed through unchecked here.
        if (strongMode) return Task.FromResult(OperationResult.Fail("强力修复模式已移除，请使用全量修复重新预览确认。"));
        if (!Vc14BaselineOption.IsSupported(baseline))
            return Task.FromResult(OperationResult.Fail("未知的 14.x 安装基线，未执行修复。"));
        if (Vc14InstallerReadiness.IsSafeMode)
            return Task.FromResult(OperationResult.Fail("全量修复包含安装步骤，请返回正常模式执行；安全模式只使用 14.x 单独卸载入口并先确认 Installer 可用。"));
        return new RuntimeGuardService().RepairVcRedistAsync(
            progress, RuntimeRepairMode.FullReinstall, token, false, fingerprint, baseline);
    }
}
