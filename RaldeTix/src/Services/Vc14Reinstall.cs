/*
 * Plans and runs a staged reinstall of the 14.x C++ runtime. BuildRemovalPlan classifies scanned
 * MSI products and registry Uninstall entries into plan items, and PreferVerifiedBundles then
 * folds matching MSI items under a verified bundle. Preview gathers blockers and a stage
 * fingerprint. RunAsync re-runs Preview, requires the caller's fingerprint to match, then removes
 * items, cleans residue, installs x64 then x86, recovers files and verifies four baseline
 * products. The environment's pending-install record carries state between stages: it is saved
 * before removal, marked UninstallVerified only after an empty rescan, and completed only after
 * the final check. Each step rescans and stops at the first problem.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace RaldeTix.Services;

public static class Vc14Reinstall
{
    public const string BaselineVersion = "14.44.35211.0";
    internal static IReadOnlyDictionary<string, string> BaselineHashes => Vc14BaselineInfo.Default.ExeHashes;
    internal static IReadOnlyDictionary<string, string> BaselineBundles => Vc14BaselineInfo.Default.BundleIds;
    /// <summary>
    /// Builds the plan in two passes. First it adds one msi item per in-scope scanned product. Then
    /// it walks each registry view's Uninstall subkeys and turns every relevant entry that is not a
    /// scanned product code into exactly one item of kind appx/arm64/out-of-scope "unknown", "inf",
    /// re-targeted "msi", "bundle", "baseline-bundle", "registry" or fallback "unknown". With
    /// verifyDependencies false, dependency argument and fingerprint stay empty, so
    /// PreferVerifiedBundles will not fold those MSI items into a bundle.
    /// </summary>
    internal static IReadOnlyList<Vc14RemovalPlanItem> BuildRemovalPlan(Vc14Scan scan, bool verifyDependencies = true)
    {
        var plan = new List<Vc14RemovalPlanItem>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // 严格全部：MSI 产品与未知包装均按用户 2026-10-15 授权执行登记的静默卸载命令。
        foreach (var entry in scan.Products)
        {
            if (!Vc14UninstallRules.InScope(entry.Name, entry.Version, entry.Architecture)) continue;
            // A null dependency leaves Argument and Fingerprint empty; when it has clients, their
            // names are appended to the displayed command text, separated by "；".
            var dependency = verifyDependencies ? Vc14DependencyPolicy.Read(entry) : null;
            plan.Add(new Vc14RemovalPlanItem(entry.Code, entry.Architecture, entry.Name, entry.Version, "msi",
                entry.Code, $"msiexec /x {entry.Code}" + (dependency?.Clients.Count > 0 ? "；仅放行核验过的自身包装引用：" + string.Join("；", dependency.Clients) : ""),
                "已核验 MSI 登记：" + entry.Name + " · " + entry.Version, entry.Role, entry.UpgradeCode, dependency?.Argument ?? "", "", "", dependency?.Fingerprint ?? ""));
            seen.Add("msi:" + entry.Code);
        }
        foreach (var (hive, view) in Vc14Catalog.RegistryViews())
        using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
        using (var root = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
        {
            foreach (var keyName in root?.GetSubKeyNames() ?? [])
            {
                // The hive, the view and the subkey name together form the dedupe key, so the same
                // subkey name under another registry view is handled as a separate entry.
                var pathKey = hive + ":" + view + ":" + keyName;
                if (seen.Contains(pathKey)) continue;
                using var item = root!.OpenSubKey(keyName);
                var display = item?.GetValue("DisplayName") as string ?? "";
                var version = Vc14Catalog.RegistrationVersion(item);
                // Irrelevant entries are skipped before being recorded in seen, so only relevant
                // keys take up dedupe slots.
                if (!Vc14Diagnostics.Relevant(display, version)) continue;
                seen.Add(pathKey);
                // A subkey named after a scanned product code was already planned in the first
                // pass, so it is skipped here to avoid a second item.
                if (scan.Products.Any(p => p.Code.Equals(keyName, StringComparison.OrdinalIgnoreCase))) continue;
                if (Vc14Catalog.IsAppxPackage(display))
                { plan.Add(new Vc14RemovalPlanItem(keyName, "arm64", display, version, "unknown", keyName, "无法处理", "系统组件包（Appx），由 Windows 管理，不卸载。")); continue; }
                // The architecture comes from the display name: any "arm64" substring wins, then a
                // whole-word "x64", and anything else defaults to x86. For example
                // "...Redistributable (x64) - 14.40" gives x64, and a name with no tag gives x86.
                var architecture = display.Contains("arm64", StringComparison.OrdinalIgnoreCase) ? "arm64" :
                    Regex.IsMatch(display, @"\bx64\b", RegexOptions.IgnoreCase) ? "x64" : "x86";
                if (architecture == "arm64") { plan.Add(new Vc14RemovalPlanItem(keyName, architecture, display, version, "unknown", keyName, "无法处理", "ARM64 组件不在本次 x86/x64 重装范围，保留并说明。")); continue; }
                if (!Vc14UninstallRules.InScope(display, version, architecture)) { plan.Add(new Vc14RemovalPlanItem(keyName, architecture, display, version, "unknown", keyName, "保留不处理", "未确认属于 14.x release 运行库；仅评估已授权的旧 2026 残留，不执行卸载。")); continue; }
                // Legacy INF wrappers are recognised only by the exact key name for the detected
                // architecture. Any failure while describing or validating one becomes a
                // residue-evaluation item instead of aborting the whole plan.
                if (keyName.Equals("vcredist14_" + architecture, StringComparison.OrdinalIgnoreCase))
                {
                    // 固定模板 + 已核验 x64/x86 产品码INF 已授权卸载（无可利用命令行）。
                    try
                    {
                        var residue = Vc14ResidueCleanup.DescribeLegacyInf(hive.ToString(), view.ToString(), keyName,
                            item, display, version);
                        if (residue is null || residue.Kind != "inf-legacy")
                        {
                            throw new IOException("旧 INF 包装身份未确认。");
                        }
                        // File.ReadAllText throws when the INF template is missing, and the catch
                        // below turns that into the residue-evaluation item.
                        Vc14UninstallRules.ValidateInf(File.ReadAllText(Vc14UninstallRules.LegacyInfPath(architecture)),
                            architecture, Vc14Catalog.ReadAny);
                        plan.Add(new Vc14RemovalPlanItem(keyName, architecture, display, version, "inf",
                            Vc14UninstallRules.LegacyInfCommand(architecture),
                            "Beta0.9：cmd /c 执行旧 INF 卸载节", "固定模板与目标 14.x 产品码已核验；执行前备份登记及 INF/PNF。",
                            "", "", "", hive.ToString(), view.ToString()));
                    }
                    catch (Exception ex)
                    {
                        plan.Add(new Vc14RemovalPlanItem(keyName, architecture, display, version, "unknown", keyName,
                            "残留清理评估", "未执行旧 INF 卸载节：" + ex.Message + "；卸载后保留备份清理路径。"));
                    }
                    continue;
                }
                // Without BundleCachePath, the cache path falls back to the executable resolved
                // from the uninstall command, but only for commands that are neither MSI nor
                // unsupported scripts.
                var cachePath = item?.GetValue("BundleCachePath") as string;
                var command = Vc14UninstallRules.PreferredCommand(
                    item?.GetValue("QuietUninstallString") as string ?? "",
                    item?.GetValue("UninstallString") as string ?? "");
                // 从可执行字符串中取真实程序路径（剥离尾部的 /参数），避免按整串解析而恒返回 null。
                if (string.IsNullOrWhiteSpace(cachePath) && !string.IsNullOrWhiteSpace(command)
                    && !Vc14UninstallRules.IsMsiCommand(command) && !Vc14UninstallRules.IsUnsupportedScript(command)) cachePath = Vc14Catalog.ResolveUninstallExecutable(command);
                // For an msiexec-style command, the product code in the command is re-read through
                // Vc14Catalog.ReadAny. A null result means the product is gone and throws into the
                // kept "unknown" item. A product already planned as msi adds nothing for this key.
                if (Vc14UninstallRules.IsMsiCommand(command))
                {
                    try
                    {
                        var msiTarget = Vc14UninstallRules.MsiTarget(command, Vc14Catalog.ReadAny)
                            ?? throw new IOException("登记的 MSI 产品已不安装；转入残留清理评估。");
                        if (!plan.Any(p => p.Kind == "msi" &&
                            p.Key.Equals(msiTarget.Code, StringComparison.OrdinalIgnoreCase)))
                        {
                            var msiDependency = verifyDependencies ? Vc14DependencyPolicy.Read(msiTarget) : null;
                            plan.Add(new Vc14RemovalPlanItem(msiTarget.Code, msiTarget.Architecture,
                                msiTarget.Name, msiTarget.Version, "msi", msiTarget.Code,
                                "Beta0.9：msiexec /x 产品码",
                                "登记命令中的产品码已重新核验为 14.x。", msiTarget.Role,
                                msiTarget.UpgradeCode, msiDependency?.Argument ?? "", "", "",
                                msiDependency?.Fingerprint ?? ""));
                        }
                    }
                    catch (Exception ex)
                    {
                        plan.Add(new Vc14RemovalPlanItem(keyName, architecture, display, version,
                            "unknown", keyName, "保留不处理", ex.Message));
                    }
                }
                else if (Guid.TryParse(keyName, out _) && Vc14PackageTrust.Verify(cachePath, version, architecture))
                    plan.Add(new Vc14RemovalPlanItem(keyName, architecture, display, version, "bundle", cachePath!,
                        "Beta0.9：cmd /c 执行包装卸载命令",
                        "已核验微软签名包装缓存：" + cachePath, "", "", command, hive.ToString(), view.ToString(), "", Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(cachePath!)))));
                else if (Vc14BaselineInfo.All.FirstOrDefault(info => info.BundleIds.Values.Any(b =>
                             b.Equals(keyName, StringComparison.OrdinalIgnoreCase))) is {} baselineInfo && Guid.TryParse(keyName, out var baselineBundle))
                    plan.Add(new Vc14RemovalPlanItem(keyName, architecture, display, version, "baseline-bundle", baselineBundle.ToString("B"), "安装阶段由原包 /repair 处理",
                        $"基线 {baselineInfo.Label} 包装登记仍在但缓存缺失或未通过核验；不先卸载，安装阶段用原包修复。"));
                else if (!string.IsNullOrWhiteSpace(command) && Vc14Catalog.UninstallExecutableAvailable(command) && !Vc14UninstallRules.IsUnsupportedScript(command))
                    // 未知包装（无可核验微软签名缓存）：按严格全部授权（用户 2026-10-15）执行登记的静默卸载命令。
                    plan.Add(new Vc14RemovalPlanItem(keyName, architecture, display, string.IsNullOrWhiteSpace(version) ? "未知" : version, "registry",
                        command, "Beta0.9：cmd /c 执行登记命令：" + command,
                        "未知包装：无缓存可核验签名。按用户 2026-10-15 授权（严格全部，含未知）执行其登记的静默卸载命令。", "", "", command, hive.ToString(), view.ToString()));
                else plan.Add(new Vc14RemovalPlanItem(keyName, architecture, display, string.IsNullOrWhiteSpace(version) ? "未知" : version, "unknown", keyName,
                    "无法处理", "无法处理：缺少可执行的卸载命令（或命令指向的程序不存在），且身份未经核验；卸载完成后将由残留清理阶段评估。"));
            }
        }
        // The raw plan is returned only after bundle folding and the fixed removal order are
        // applied.
        return PreferVerifiedBundles(plan);
    }
    /// <summary>
    /// Hashes against the V2022 baseline by default.
    /// </summary>
    internal static string Fingerprint(IReadOnlyList<Vc14RemovalPlanItem> plan)
        => Fingerprint(plan, Vc14Baseline.V2022);
    /// <summary>
    /// Hashes the JSON of the baseline plus a fixed field projection of each item in plan order, so
    /// reordering items changes the hash. Method and Detail are not included, so changing only that
    /// text does not invalidate a preview.
    /// </summary>
    internal static string Fingerprint(IReadOnlyList<Vc14RemovalPlanItem> plan, Vc14Baseline baseline)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            baseline,
            items = plan.Select(p => new { p.Key, p.Kind, p.Identity, p.Version, p.Role, p.UpgradeCode, p.Name, p.Architecture, p.Command, p.Hive, p.View, p.DependencyFingerprint, p.CacheSha256, p.BundleChildren }).ToArray()
        }))));
    /// <summary>
    /// Blockers are filled in a set order and the first one set is kept: environment blocker,
    /// undefined mode, safe mode, baseline verification, scan issues, install-mode record checks,
    /// empty plan, then temporary installer. If PendingInstall or Plan throws, the result is
    /// non-repairable with an empty fingerprint and an empty plan.
    /// </summary>
    public static Vc14ReinstallPreview Preview(IVc14ReinstallEnvironment environment, Vc14RepairMode mode = Vc14RepairMode.Complete)
    {
        // 注册表清理以独立阶段预览。
        if (mode == Vc14RepairMode.RemoveVerifiedRegistered)
        {
            // Registration cleanup uses its own preview and skips every check below.
            return Vc14RegistrationCleanup.Preview(environment);
        }
        var baseline = Vc14BaselineInfo.For(environment.Baseline);
        var scan = environment.Scan(); string? blocker = environment.Blocker();
        if (!Enum.IsDefined(mode) && blocker is null) blocker = "未知的 14.x 修复阶段。";
        if (environment.IsSafeMode && mode != Vc14RepairMode.Uninstall && blocker is null) blocker = "安全模式仅支持单独卸载阶段；安装和完整重装请返回正常模式执行。";
        // ??= keeps any earlier blocker, so a baseline verification error only shows when nothing
        // else blocked.
        try { environment.VerifyBaselines(); } catch (Exception ex) { blocker ??= ex.Message; }
        if (blocker is null && scan.Issues.Count > 0) blocker = "14.x 检测存在问题，暂不能重装：\n" + string.Join("\n", scan.Issues);
        IReadOnlyList<Vc14RemovalPlanItem> plan;
        Vc14Continuation? pendingPreview;
        try
        {
            pendingPreview = environment.PendingInstall();
            // Install mode never plans removals; it relies on the pending record and on the checks
            // that follow.
            plan = mode == Vc14RepairMode.Install ? Array.Empty<Vc14RemovalPlanItem>() : environment.Plan(scan);
            if (mode == Vc14RepairMode.Install)
            {
                // Install without a pending record is allowed only when the scan reports the
                // runtime missing.
                if (pendingPreview is null && !scan.IsMissing && blocker is null)
                    blocker = "没有待安装记录，请先预览完整重装或执行单独卸载阶段。";
                // A pending record for another baseline is accepted in only one case: the record
                // is V438, the current baseline is V2022, its uninstall was verified, and the scan
                // is missing.
                if (pendingPreview is not null && pendingPreview.Baseline != environment.Baseline &&
                    (pendingPreview.Baseline != Vc14Baseline.V438 || environment.Baseline != Vc14Baseline.V2022 ||
                     !pendingPreview.UninstallVerified || !scan.IsMissing) && blocker is null)
                    blocker = "历史待安装记录与当前所选 " + baseline.Label + " 不符；请先核对原卸载结果，再重新预览完整修复 14.x。记录保留，不恢复 14.42 安装。";
                // Any remaining product whose version differs from the selected baseline blocks a
                // direct install.
                if (scan.Products.Any(p => !Vc14Catalog.SameVersion(p.Version, baseline.Version)) && blocker is null)
                    blocker = "旧 14.x 组件仍在，不能跳过卸载直接安装。请核对或继续卸载阶段。";
            }
        }
        catch (Exception ex) { return new Vc14ReinstallPreview(scan, Array.Empty<Vc14RemovalPlanItem>(), "", false, "卸载前依赖核验未通过：" + ex.Message) { Baseline = environment.Baseline }; }
        if (blocker is null && plan.Count == 0 && mode == Vc14RepairMode.Uninstall)
            blocker = "未发现可卸载的 C++ 14.x 登记。如需补装，请返回正常模式，选择预览并仅修复 14.x 或安装 " + baseline.Label + "。";
        // In Complete mode, an empty plan is acceptable only when nothing is installed; otherwise
        // unconfirmed components would be skipped.
        if (blocker is null && plan.Count == 0 && mode == Vc14RepairMode.Complete && !scan.IsMissing)
            blocker = "检测到 14.x 组件但未生成卸载计划，请重新检测，不能跳过未确认的组件直接安装。";
        var temporary = environment.TemporaryInstaller();
        // A temporary installer that is required but cannot be enabled supplies its Detail as the
        // blocker, unless another blocker already exists.
        if (temporary is not null && temporary.Required && !temporary.CanEnable)
            blocker ??= temporary.Detail;
        // The stage fingerprint ties the plan, mode, pending record, scan projection, temporary
        // preparation and baseline together; RunCoreAsync compares it with the caller's value.
        return new Vc14ReinstallPreview(scan, plan, StageFingerprint(plan, mode, pendingPreview, scan, temporary, environment.Baseline),
            blocker is null, blocker ?? "") { TemporaryInstaller = temporary, Baseline = environment.Baseline };
    }
    /// <summary>
    /// The attempted flag is set only through the preparing callback, just before a temporary
    /// installer is prepared. Only then is RestoreTemporaryInstaller called, and a failed or
    /// throwing restore marks the combined result partial and outcome-unknown.
    /// </summary>
    public static async Task<OperationResult> RunAsync(
        IVc14ReinstallEnvironment environment,
        string fingerprint,
        IProgress<string>? progress,
        CancellationToken token,
        Vc14RepairMode mode = Vc14RepairMode.Complete)
    {
        if (mode == Vc14RepairMode.RemoveVerifiedRegistered)
        {
            return Vc14RegistrationCleanup.Run(environment, fingerprint, progress, token);
        }
        var attempted = false;
        OperationResult result = await RunCoreAsync(environment, fingerprint, progress, token, mode, () => attempted = true);
        if (!attempted) return result;
        OperationResult restored;
        try { restored = environment.RestoreTemporaryInstaller(); }
        catch (Exception ex) { restored = new OperationResult { Message = "临时 Installer 恢复失败，记录保留：" + ex.Message, OutcomeUnknown = true }; }
        return new OperationResult
        {
            Success = result.Success && restored.Success,
            IsPartial = result.IsPartial || !restored.Success,
            OutcomeUnknown = result.OutcomeUnknown || !restored.Success,
            RequiresReboot = result.RequiresReboot,
            DiagnosticsDirectory = result.DiagnosticsDirectory,
            Message = result.Message + "\n" + restored.Message
        };
    }
    /// <summary>
    /// Runs the stages in a fixed order. Each stage rescans, and any failure returns Fail, which
    /// records whether anything may already have changed.
    /// </summary>
    private static async Task<OperationResult> RunCoreAsync(IVc14ReinstallEnvironment environment, string fingerprint, IProgress<string>? progress, CancellationToken token, Vc14RepairMode mode, Action preparing)
    {
        bool changed = false, attempted = false, reboot = false;
        string? logs = environment.DiagnosticsDirectory;
        var baseline = Vc14BaselineInfo.For(environment.Baseline);
        // IsPartial holds only when a change may have happened and the outcome is not unknown. The
        // message suffix depends first on changed, then on attempted (this local flag, distinct
        // from the one in RunAsync), and otherwise states that nothing ran.
        OperationResult Fail(string text, bool unknown = false) => new()
        {
            Success = false,
            IsPartial = changed && !unknown,
            OutcomeUnknown = unknown,
            RequiresReboot = reboot,
            DiagnosticsDirectory = logs,
            Message = text + (changed ? "\n已尝试执行运行库操作，实际变更以日志和复检为准；不会继续后续步骤或强杀安装器。"
                : attempted ? "\n已调用安装器，但安装服务未能执行事务；未确认卸载或安装变更。"
                : "\n未执行卸载或安装。")
        };
        try
        {
            token.ThrowIfCancellationRequested();
            var preview = Preview(environment, mode);
            if (!preview.CanRepair) return Fail(preview.Blocker);
            // Any change to the plan, scan, pending record or baseline since the user's preview
            // changes the fingerprint and stops the run before any action.
            if (fingerprint != preview.Fingerprint) return Fail("复核中的计划已变化，保留当前状态，请重新预览。");
            environment.Trace("confirmed-plan", new { preview.RemovalPlan.Count, preview.Fingerprint });
            var temporary = preview.TemporaryInstaller;
            if (temporary is not null && temporary.Required)
            {
                // Enabling temporary installer credentials is allowed only in the separate
                // Uninstall stage.
                if (mode != Vc14RepairMode.Uninstall) return Fail("确认随卸载启用临时安装凭据后将丢失待安装记录，已停止；请先预览执行卸载阶段再安装。");
                preparing();
                environment.PrepareTemporaryInstaller(temporary.Fingerprint, token);
            }
            // Before any removal, the pending record is created with a new GUID when none exists,
            // and saved unverified with the current baseline. Install mode with an existing record
            // only updates its baseline and keeps UninstallVerified.
            if (mode != Vc14RepairMode.Install || environment.PendingInstall() is null)
            {
                var continuation = environment.PendingInstall() ?? new Vc14Continuation(Guid.NewGuid().ToString("D"), DateTimeOffset.UtcNow);
                environment.SavePendingInstall(continuation with { UninstallVerified = false, Baseline = environment.Baseline });
            }
            else
            {
                var continuation = environment.PendingInstall();
                if (continuation is not null && continuation.Baseline != environment.Baseline)
                    environment.SavePendingInstall(continuation with { Baseline = environment.Baseline });
            }

            var handledInf = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in preview.RemovalPlan)
            {
                token.ThrowIfCancellationRequested();
                // Non-removable items are skipped, and handledInf.Add returns false for an INF key
                // already run, so a key found in several views is uninstalled once.
                if (!item.CanRemove || item.Kind == "inf" && !handledInf.Add(item.Key)) continue;
                // The system is rescanned and the blocker re-read before every removal, so a state
                // change mid-plan stops the loop.
                var current = environment.Scan();
                if (current.Issues.Count > 0) return Fail("检测出现问题，已停止：" + string.Join("\n", current.Issues));
                var currentBlocker = environment.Blocker();
                if (currentBlocker is not null) return Fail(currentBlocker);
                progress?.Report("卸载 14.x：" + item.Name + "（" + item.Architecture + "）");
                attempted = true;
                var step = await environment.RemoveAsync(item, progress, token);
                // Every exit code other than 1601 or 1652 counts as a possible change, so later
                // failures are reported as partial.
                changed |= step.ExitCode is not (1601 or 1652);
                reboot |= step.Reboot;
                environment.Trace("remove-result", new { item.Key, item.Kind, step.ExitCode, step.Unknown, step.PostcheckPassed, step.Detail });
                // A step that reports success but needs a reboot still stops the run.
                if (!step.Success || step.Reboot) return Fail("14.x 卸载未完成或需要重启：" + item.Name + "\n" + step.Detail, step.Unknown);
                // After a bundle uninstall, a fresh scan must show none of its MSI children,
                // because the wrapper exit code alone does not prove they were removed.
                if (item.BundleChildren?.Count > 0)
                {
                    var checkedBundle = environment.Scan();
                    if (checkedBundle.Issues.Count > 0 || item.BundleChildren.Any(c => checkedBundle.Products.Any(p => p.Code == c.Product.Code)))
                        return Fail("微软包装已退出，但其 MSI 子组件仍在或状态无法确认，未继续后续步骤：" + item.Name);
                }
                if (item.Kind == "msi")
                {
                    var removed = environment.Scan();
                    environment.Trace("remove-postcheck", removed);
                    // An msi item counts as removed only when its product code is absent from a
                    // clean rescan.
                    if (removed.Issues.Count > 0 || removed.Products.Any(p => p.Code.Equals(item.Key, StringComparison.OrdinalIgnoreCase)))
                        return Fail("卸载进程返回成功，但 MSI 组件仍在或状态无法确认，已停止后续卸载和安装：" + item.Name);
                }
            }
            var currentAfterUninstall = environment.Scan();
            if (currentAfterUninstall.Issues.Count > 0) return Fail("卸载后扫描未确认，未启动安装：" + string.Join("；", currentAfterUninstall.Issues));
            // Install mode may continue with products still present, because Preview already
            // required them to match the baseline version.
            if (currentAfterUninstall.Products.Count != 0 && mode != Vc14RepairMode.Install)
                return Fail("仍有 14.x MSI 组件未卸载完成，未启动安装：" + string.Join("; ", currentAfterUninstall.Products.Select(p => p.Name)));
            // In Install mode with products still present, residue cleanup is skipped and a
            // synthetic success carrying the "无可清理" text is used.
            var residue = mode == Vc14RepairMode.Install && currentAfterUninstall.Products.Count > 0
                ? OperationResult.Ok("基线部分已安装，保留登记并以原包修复；无可清理项。")
                : environment.Cleanup(currentAfterUninstall, progress, token);
            environment.Trace("residue-cleanup-result", new { residue.Success, residue.Message });
            // 残留清理未成功时绝不再装基线；
            // 仅"无可清理"放行（卸载后检测噪音时本就没有可清项）。
            if (!residue.Success && !residue.Message.Contains("无可清理"))
                return Fail("残留登记清理未完成，已停止（不会带着阻止安装的残留登记继续装基线）：\n" + residue.Message);
            // UninstallVerified is set only after a second empty scan. A missing record throws
            // here, and the outer catch reports it.
            if (currentAfterUninstall.Products.Count == 0)
            {
                var verifiedEmpty = environment.Scan();
                if (verifiedEmpty.Issues.Count > 0 || verifiedEmpty.Products.Count > 0)
                    return Fail("运行库卸载和可清理残留处理后复检未确认，未启动安装：" +
                                string.Join("；", verifiedEmpty.Issues.Concat(verifiedEmpty.Products.Select(p => p.Name))));
                var pending = environment.PendingInstall()
                    ?? throw new IOException("14.x 待安装记录缺失。");
                environment.SavePendingInstall(pending with { UninstallVerified = true });
            }

            // The Uninstall stage ends here with success and keeps the pending record for a later
            // Install run.
            if (mode == Vc14RepairMode.Uninstall)
                return new OperationResult
                {
                    Success = true, DiagnosticsDirectory = logs,
                    Message = "14.x 卸载阶段已复检完成，尚未安装 " + baseline.Version + "，不代表完整修复完成。\n待安装记录已保留。请手动重启回正常模式，打开运行库页，点击“继续安装 " + baseline.Label + "”并重新确认；不会自动重启或续跑。"
                };
            environment.VerifyBaselines();
            // x64 is installed before x86. After each one, the scan must show exactly two products
            // of that architecture, all at the baseline version.
            foreach (var architecture in new[] { "x64", "x86" })
            {
                token.ThrowIfCancellationRequested();
                if (environment.Blocker() is { } installBlocker) return Fail(installBlocker);
                progress?.Report("安装 2015–2022 " + architecture + " · " + baseline.Version);
                changed = true;
                var step = await environment.InstallAsync(architecture, progress, token);
                reboot |= step.Reboot;
                environment.Trace("install-result", new { architecture, step.ExitCode, step.Unknown, step.Detail });
                // Exit code 1638 is reported on its own because it points to another registered
                // version still present.
                if (step.ExitCode == 1638)
                    return Fail(architecture + " 的 " + baseline.Label + " 安装被其他已登记版本阻止（1638），可能仍有组件或包装登记未处理，未继续后续安装。\n" + step.Detail);
                if (!step.Success || step.Reboot)
                    return Fail(architecture + " 基线安装未完成或需要重启。\n" + step.Detail, step.Unknown);
                var postInstall = environment.Scan();
                environment.Trace("install-postcheck", new { architecture, postInstall.Products.Count, postInstall.Issues });
                if (postInstall.Issues.Count > 0 ||
                    postInstall.Products.Count(p => p.Architecture == architecture) != 2 ||
                    postInstall.Products.Any(p => p.Architecture == architecture && !Vc14Catalog.SameVersion(p.Version, baseline.Version)))
                    return Fail("安装器已返回成功，但 " + architecture + " 的 " + baseline.Label + " 组件未确认装齐，已停止后续安装。若旧包装登记仍存在，安装器可能跳过组件，请核对日志后重试。");
            }
            var after = environment.Scan();
            // Exactly four products must exist, with one per catalog family (architecture and
            // role) at the baseline version.
            if (after.Issues.Count != 0 || after.Products.Count != 4 || !Vc14Catalog.Families.All(f => after.Products.Count(p => p.Architecture == f.Architecture && p.Role == f.Role && Vc14Catalog.SameVersion(p.Version, baseline.Version)) == 1))
                return Fail("安装后未确认 x64/x86 的四个 " + baseline.Label + " 基线组件，不能报告修复成功。");

            // File recovery runs only after the four-product check, and its result is checked
            // again the same way below.
            var fileRecovery = await Vc14FileRecovery.RunAsync(environment, progress, token);
            reboot |= fileRecovery.Reboot;
            if (!fileRecovery.Success || fileRecovery.Reboot)
                return Fail(baseline.Label + " 文件恢复未完成或需要重启。\n" + fileRecovery.Detail, fileRecovery.Unknown);

            after = environment.Scan();
            if (after.Issues.Count != 0 || after.Products.Count != 4
                || Vc14Catalog.Families.Any(f => after.Products.Count(p => p.Architecture == f.Architecture && p.Role == f.Role && Vc14Catalog.SameVersion(p.Version, baseline.Version)) != 1))
                return Fail("文件恢复后的 " + baseline.Label + " 组件身份已变化，保留待安装记录。");
            environment.Trace("verified-after", after);
            // The pending record is completed only after that last check, so any earlier failure
            // leaves it for a retry.
            environment.CompletePendingInstall();
            // Items that were never removable are listed in the success message as kept.
            var failed = preview.RemovalPlan.Where(p => !p.CanRemove).ToArray();
            return new OperationResult
            {
                Success = true,
                DiagnosticsDirectory = logs,
                Message = (preview.RemovalPlan.Any(p => p.CanRemove) ? "已卸载全部检测到的可移除 C++ 14.x 登记，并安装/复检 " : "本次未执行运行库卸载，已安装/修复并复检 ") + "2015–2022 x64/x86 " + baseline.Version + "。" + (residue.Success && !residue.Message.Contains("无可清理") ? "\n" + residue.Message : "") + (failed.Length > 0 ? "\n以下登记在重装阶段保留（未构成安装阻碍）：\n" + string.Join("\n", failed.Select(p => p.Name + " · " + p.Detail)) : "") + (after.HasAbnormal || after.HasWarning ? "\n仍有其他包装登记或兼容性提醒，请核对详情。" : "") + "\n未处理 2005–2013、SDK/Debug、ARM64 或 DirectX；此结果不代表已验证游戏帧率改善。"
            };
        }
        catch (OperationCanceledException) { return Fail("已取消等待或后续步骤。", changed); }
        catch (Exception ex) { return Fail("14.x 修复已停止：" + ex.Message, changed); }
    }
    /// <summary>
    /// Walks bundles in ordinal key order. A standard bundle with a 64-character hash claims one or
    /// two uncovered msi items of the same architecture and version, with distinct roles from
    /// Minimum/Additional and non-empty dependency fingerprints. For example, an x64 14.44 bundle
    /// with a Minimum and an Additional MSI becomes one item with two children, and both MSI items
    /// are dropped. Three matches or a repeated role leave the bundle and the MSI items unchanged.
    /// </summary>
    internal static IReadOnlyList<Vc14RemovalPlanItem> PreferVerifiedBundles(IReadOnlyList<Vc14RemovalPlanItem> plan)
    {
        var covered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<Vc14RemovalPlanItem>();
        foreach (var bundle in plan.Where(p => p.Kind == "bundle").OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            if (!IsStandardBundle(bundle) || bundle.CacheSha256.Length != 64) continue;
            var matched = plan.Where(p => p.Kind == "msi" && !covered.Contains(p.Key) &&
                p.Architecture == bundle.Architecture && Vc14Catalog.SameVersion(p.Version, bundle.Version)).ToArray();
            if (matched.Length is < 1 or > 2 || matched.Select(p => p.Role).Distinct().Count() != matched.Length) continue;
            // 捆绑卸载拆除所有子组件。仅当子组件均为 Minimum/Additional 且带依赖核验指纹时才改用包装卸载；
            // 否则不合并，子组件保留逐项处理。
            if (matched.Any(p => p.Role is not ("Minimum" or "Additional") || p.DependencyFingerprint.Length == 0)) continue;
            result.Add(bundle with {
                Method = "微软原包装 /uninstall /quiet /norestart（优先）",
                BundleChildren = matched.Select(p => new Vc14BundleChild(
                    new Vc14Entry(p.Key, p.Name, p.Version, p.Architecture, p.Role, p.UpgradeCode),
                    p.DependencyFingerprint, p.Command)).ToArray()
            });
            // Claimed MSI keys become covered, so a later bundle cannot claim them again.
            foreach (var child in matched) covered.Add(child.Key);
        }
        // Adds every remaining item except covered MSI items and the bundles already rewritten
        // (same Key, Hive and View), so no bundle appears twice.
        result.AddRange(plan.Where(p => (p.Kind is not "msi" || !covered.Contains(p.Key)) &&
            !result.Any(b => b.Key == p.Key && b.Hive == p.Hive && b.View == p.View)));
        // 调用顺序：捆绑优先（/uninstall 原生事务，破坏空间最小）；x64 先于 x86（安装顺序对称倒序）。
        return result.OrderBy(p => p.BundleChildren?.Count > 0 ? 0 : p.Kind == "msi" ? 1 : 2)
            .ThenBy(p => p.Architecture, StringComparer.Ordinal).ThenBy(p => p.Key, StringComparer.Ordinal).ToArray();
    }
    /// <summary>
    /// The name must end with the item's own architecture in parentheses, optionally followed by "
    /// - 14." and more text; a mismatched tag fails.
    /// </summary>
    private static bool IsStandardBundle(Vc14RemovalPlanItem item)
        => item.Architecture is "x64" or "x86" &&
           Regex.IsMatch(item.Name, @"^Microsoft Visual C\+\+ (?:2015-2022|2015-2019|2015|2017|2019|2022|2026|v14) Redistributable \(" +
                                     item.Architecture + @"\)(?: - 14\..*)?$", RegexOptions.IgnoreCase);
    /// <summary>
    /// ArgumentList passes each argument separately, so a log path containing spaces stays one
    /// argument; UseShellExecute false starts the cache executable directly.
    /// </summary>
    internal static ProcessStartInfo BuildBundleUninstall(string cache, string log)
    {
        var info = new ProcessStartInfo(cache)
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in new[] { "/uninstall", "/quiet", "/norestart", "/log", log })
            info.ArgumentList.Add(argument);
        return info;
    }
    /// <summary>
    /// Nests the plan fingerprint with the mode, pending record, scan projection, temporary
    /// preparation and baseline; any field change produces a different hash.
    /// </summary>
    internal static string StageFingerprint(IReadOnlyList<Vc14RemovalPlanItem> plan, Vc14RepairMode mode, Vc14Continuation? pending, Vc14Scan? scan = null, SafeInstallerPreparation? temporary = null, Vc14Baseline baseline = Vc14Baseline.V2022)
        => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { Base = Fingerprint(plan, baseline), mode, pending, Scan = ScanProjection(scan), temporary, baseline })));
    /// <summary>
    /// Products and notices are sorted so that scan enumeration order does not change the hash;
    /// Issues keep their original order.
    /// </summary>
    private static object? ScanProjection(Vc14Scan? scan)
        => scan is null ? null : new
        {
            Products = scan.Products.OrderBy(p => p.Code, StringComparer.OrdinalIgnoreCase).ToArray(),
            Notices = scan.Notices.OrderBy(n => n.Name, StringComparer.Ordinal).ThenBy(n => n.Architecture, StringComparer.Ordinal).ThenBy(n => n.Version, StringComparer.Ordinal).ToArray(),
            scan.Issues
        };
}
