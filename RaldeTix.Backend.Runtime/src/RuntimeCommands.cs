using System.Text.Json;
using RaldeTix.Backends;
using RaldeTix.Services;
using RaldeTix.Services.RuntimeRepair;

namespace RaldeTix.Backend.Runtime;

/// <summary>
/// Command table of the runtime backend: the installer guard, the C++ and non-C++ runtime repairs
/// and their recovery. Scans and previews answer with their data even when they carry a blocker;
/// writes hand back the OperationResult of the service that ran them.
/// </summary>
internal static class RuntimeCommands
{
    public static readonly BackendHostOptions Options = new()
    {
        Module = BackendModules.Require("runtime"),
        Handlers = new Dictionary<string, Func<BackendCommandContext, Task<BackendResult>>>(StringComparer.Ordinal)
        {
            ["runtime.status"] = async c =>
            {
                var status = await new RuntimeGuardService().GetStatusAsync();
                return BackendResult.Ok(c.Command, RuntimeGuardRecoveryReport.Build(status).Summary, status);
            },
            // The page reads an unconfirmed scan and a close that left processes running from the
            // data, so both are answered with it.
            ["runtime.file-use.scan"] = async c =>
            {
                var scan = await RuntimeFileUseMaintenance.ScanAsync(c.CancellationToken, c.ArgsAs<RuntimeFileUseScanArgs>().Scope);
                return BackendResult.Ok(c.Command, scan.Message, scan);
            },
            ["runtime.file-use.close"] = async c =>
            {
                var closed = await RuntimeFileUseMaintenance.CloseAsync(c.ArgsAs<RuntimeFileUseCloseArgs>(), c.CancellationToken);
                // A process left waiting at cancellation may still exit: that outcome is unknown.
                return BackendResult.Ok(c.Command, closed.Message, closed, closed.Actions.Any(a => a.Status == "unconfirmed"));
            },
            ["runtime.high-fps.preview"] = async c =>
            {
                var args = c.ArgsAs<RuntimeHighFpsArgs>();
                var preview = await RuntimeHighFpsMaintenance.PreviewAsync(args.StrongMode, args.Baseline);
                return Preview(c.Command, preview.CanRepair, preview.Blocker, preview);
            },
            ["runtime.high-fps.repair"] = async c =>
            {
                var args = c.ArgsAs<RuntimeHighFpsArgs>();
                return Wrap(c.Command, await RuntimeHighFpsMaintenance.RepairAsync(
                    args.Fingerprint, args.StrongMode, c.Progress("high-fps"), c.CancellationToken, args.Baseline));
            },
            ["runtime.non-cpp.preview"] = async c =>
            {
                var preview = await NonCppRuntimeMaintenance.PreviewAsync(c.CancellationToken);
                return Preview(c.Command, preview.CanRepair, preview.Blocker, preview);
            },
            ["runtime.non-cpp.repair"] = async c => Wrap(c.Command, await NonCppRuntimeMaintenance.RepairAsync(
                c.ArgsAs<NonCppRuntimeRepairArgs>().Fingerprint, c.Progress("non-cpp"), c.CancellationToken)),
            ["runtime.vc14.scan"] = async c =>
            {
                var scan = await Vc14Maintenance.ScanAsync();
                return BackendResult.Ok(c.Command, scan.Issues.Count > 0 ? $"14.x 检测有 {scan.Issues.Count} 项问题未确认。"
                    : $"检测到 {scan.Products.Count} 项 C++ 14.x 组件。", scan);
            },
            ["runtime.vc14.preview"] = async c =>
            {
                var args = c.ArgsAs<Vc14RepairArgs>();
                var preview = await Vc14Maintenance.PreviewAsync(args.Mode, args.AllowTemporaryInstaller, args.Baseline);
                return Preview(c.Command, preview.CanRepair, preview.Blocker, preview);
            },
            ["runtime.vc14.repair"] = async c =>
            {
                var args = c.ArgsAs<Vc14RepairArgs>();
                return Wrap(c.Command, await Vc14Maintenance.RepairAsync(
                    args.Fingerprint, c.Progress("vc14"), c.CancellationToken, args.Mode, args.AllowTemporaryInstaller, args.Baseline));
            },
            ["runtime.vc14.force-replace.preview"] = async c =>
            {
                var args = c.ArgsAs<Vc14ForceReplaceArgs>();
                var preview = await Task.Run(() => Vc14ForceReplace.Preview(args.Baseline, c.CancellationToken));
                return Preview(c.Command, preview.CanRun, preview.Blocker, preview);
            },
            ["runtime.vc14.force-replace"] = async c =>
            {
                var args = c.ArgsAs<Vc14ForceReplaceArgs>();
                return Wrap(c.Command, await Vc14ForceReplace.RunAsync(args.Fingerprint, c.Progress("force-replace"), c.CancellationToken, args.Baseline));
            },
            ["runtime.vc14.legacy-clean"] = async c =>
            {
                c.ReportProgress("正在核对并清理 14.x 残留登记…", stage: "legacy-clean");
                return Wrap(c.Command, await Vc14Maintenance.CleanLegacyAsync(c.Progress("legacy-clean"), c.CancellationToken));
            },
            ["runtime.guard.enable"] = async c => Wrap(c.Command, await new RuntimeGuardService().EnableAsync()),
            ["runtime.guard.disable"] = async c => Wrap(c.Command, await new RuntimeGuardService().DisableAsync()),
            ["runtime.guard.select-mode"] = async c => Wrap(c.Command,
                await new RuntimeGuardService().SelectModeAsync(c.ArgsAs<RuntimeSelectModeArgs>().Mode)),
            ["runtime.guard.cleanup-legacy"] = async c => Wrap(c.Command,
                await new RuntimeGuardService().CleanupLegacyIfeoAsync(c.ArgsAs<RuntimeCleanupLegacyArgs>().Entries ?? [])),
            ["runtime.ue4.repair-acl"] = async c => Wrap(c.Command,
                await new RuntimeGuardService().RepairLegacyUe4AclAsync(c.ArgsAs<RuntimeUe4RepairArgs>().ExpectedPath ?? "")),
            ["runtime.safe-uninstall.preview"] = async c =>
            {
                var preview = await RuntimeSafeUninstall.PreviewAsync(c.CancellationToken);
                return Preview(c.Command, preview.CanRun, preview.Blocker, preview);
            },
            ["runtime.safe-uninstall"] = async c =>
            {
                var args = c.ArgsAs<RuntimeSafeUninstallArgs>();
                return Wrap(c.Command, await RuntimeSafeUninstall.RunAsync(
                    args.Fingerprint, args.AllowTemporaryInstaller, c.Progress("safe-uninstall"), c.CancellationToken));
            },
            ["runtime.reconcile"] = ReconcileAsync,
            ["runtime.recover"] = RecoverAsync,
        }
    };

    /// <summary>
    /// Read-only. The installation review scope reads the transaction records and the current
    /// registrations without the guard; no scope, or "guard", reads the guard.
    /// </summary>
    private static async Task<BackendResult> ReconcileAsync(BackendCommandContext context)
    {
        var args = context.ArgsAs<RecoverArgs>();
        var scope = (args.Scope ?? "").Trim().ToLowerInvariant();
        if (scope is not ("" or "guard" or RuntimeLegacyInstallationReview.Scope))
            return BackendResult.Failed(context.Command, $"未知核对范围“{args.Scope}”，已拒绝。");
        context.ReportProgress("正在只读核对运行库状态…", stage: "reconcile");
        var snapshot = scope == RuntimeLegacyInstallationReview.Scope
            ? await RuntimeLegacyInstallationReview.InspectAsync()
            : RuntimeGuardRecoveryReport.Build(await new RuntimeGuardService().GetStatusAsync());
        return BackendResult.Ok(context.Command, snapshot.Summary, snapshot);
    }

    /// <summary>
    /// Each scope puts back what its own records hold and then rechecks. The status is always ok:
    /// Success and Verified in the outcome carry the result, and an unknown outcome is flagged as a
    /// pending restore.
    /// </summary>
    private static async Task<BackendResult> RecoverAsync(BackendCommandContext context)
    {
        var args = context.ArgsAs<RecoverArgs>();
        var scope = (args.Scope ?? "").Trim().ToLowerInvariant();
        if (scope is not ("guard" or RuntimeLegacyInstallationReview.Scope or RuntimeLegacyInstallationReview.RestartScope or "safe-installer" or "non-cpp"))
            return BackendResult.Failed(context.Command, $"未知恢复范围“{args.Scope}”，已拒绝执行。");
        context.ReportProgress("正在按记录恢复并复核…", stage: "recover");
        RecoverOutcome outcome;
        bool unknown = false;
        switch (scope)
        {
            case "guard":
                // Closing puts back the recorded originals; the fresh status decides whether the
                // guard is verified closed.
                var guard = new RuntimeGuardService();
                var closed = await guard.DisableAsync();
                unknown = closed.OutcomeUnknown;
                outcome = RuntimeGuardRecoveryReport.BuildOutcome(closed, await guard.GetStatusAsync());
                break;
            case RuntimeLegacyInstallationReview.Scope:
                outcome = await RuntimeLegacyInstallationReview.ReviewAsync();
                break;
            case RuntimeLegacyInstallationReview.RestartScope:
                outcome = await RuntimeLegacyInstallationReview.PrepareRestartCheckpointAsync();
                break;
            case "safe-installer":
                var installer = await Vc14Maintenance.RestoreTemporaryInstallerAsync();
                var journal = Path.Combine(AppDataPaths.Root, "safe-installer-active.json");
                unknown = installer.OutcomeUnknown;
                outcome = new RecoverOutcome
                {
                    Scope = scope, Success = installer.Success, Message = installer.Message,
                    Verified = installer.Success && !File.Exists(journal) && !Directory.Exists(journal)
                };
                break;
            default:
                var files = await NonCppRuntimeMaintenance.RestoreAsync(context.Progress("recover"), context.CancellationToken);
                unknown = files.OutcomeUnknown;
                outcome = new RecoverOutcome
                {
                    Scope = scope, Success = files.Success, Message = files.Message,
                    Verified = files.Success && !NonCppRuntimeMaintenance.HasPendingRecovery
                };
                break;
        }
        return BackendResult.Ok(context.Command, outcome.Message, outcome, unknown);
    }

    /// <summary>A preview is answered with its data either way; its blocker is the message.</summary>
    private static BackendResult Preview(string command, bool canRun, string blocker, object preview)
        => BackendResult.Ok(command, canRun ? "预览完成，可按此指纹确认执行。" : blocker, preview);

    /// <summary>
    /// The OperationResult always travels as data, so a failed repair still hands back its
    /// diagnostics folder and reboot flag. An unknown outcome is partial with a pending restore,
    /// a failure after partial changes is partial, any other failure is failed.
    /// </summary>
    private static BackendResult Wrap(string command, OperationResult result)
    {
        if (result.OutcomeUnknown) return BackendResult.PartialResult(command, result.Message, [], result, pendingRestore: true);
        if (result.Success) return BackendResult.Ok(command, result.Message, result);
        return result.IsPartial
            ? BackendResult.PartialResult(command, result.Message, [], result)
            : new BackendResult(BackendItemStatuses.Failed, command, result.Message, [], false,
                JsonSerializer.SerializeToElement(result, BackendJson.SerializerOptions));
    }
}
