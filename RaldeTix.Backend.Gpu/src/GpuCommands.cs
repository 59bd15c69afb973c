using RaldeTix.Backends;
using RaldeTix.Services;

namespace RaldeTix.Backend.Gpu;

/// <summary>
/// Command table of the gpu backend host: NVIDIA driver settings and shader-cache size (through
/// nvapi64), the DLSS indicator, the NVIDIA display container and the GPU model spoof. The work is
/// done by the services of the app core; input is checked here before any of them runs.
/// </summary>
internal static class GpuCommands
{
    public static readonly BackendHostOptions Options = new()
    {
        Module = BackendModules.Require("gpu"),
        NvSettingsSaveVersion = NvDriverSettingPolicy.SaveProtocolVersion,
        NvDisplayContainerVersion = NvDisplayContainerChange.ProtocolVersion,
        Handlers = new Dictionary<string, Func<BackendCommandContext, Task<BackendResult>>>(StringComparer.Ordinal)
        {
            ["gpu.spoof.status"] = c => Task.Run(() =>
            {
                var status = GpuSpoofService.Status();
                return BackendResult.Ok(c.Command, status.Detail, status);
            }),
            ["gpu.spoof.apply"] = c => WithModel(c, model => Wrap(c.Command, GpuSpoofService.Apply(model))),
            ["gpu.spoof.restore"] = async c => Wrap(c.Command, await GpuSpoofService.RestoreAsync()),
            ["gpu.spoof.driver-name.preview"] = c => WithModel(c, model =>
            {
                var preview = GpuSpoofService.Preview(model);
                return BackendResult.Ok(c.Command, preview.Detail, preview);
            }),
            ["gpu.spoof.driver-name.restore"] = c => Task.Run(() => Wrap(c.Command, GpuSpoofService.RestoreName())),
            ["gpu.spoof.reload"] = async c =>
            {
                c.ReportProgress("正在重新加载显卡驱动，屏幕可能短暂黑屏…", null, "reload");
                return Wrap(c.Command, await GpuSpoofService.ReloadAsync());
            },
            ["gpu.watch.evaluate"] = c => Task.Run(() =>
            {
                var watch = GpuSpoofService.Watch();
                return BackendResult.Ok(c.Command, watch.Detail, watch);
            }),
            ["gpu.driver.status"] = async c =>
            {
                var status = await NvDriverSettingsService.StatusAsync();
                return BackendResult.Ok(c.Command, status.Detail, status);
            },
            ["gpu.driver.read"] = c => Task.Run(() =>
                BackendResult.Ok(c.Command, "已读取三角洲配置的 N 卡设置。", NvDriverSettingsService.ReadGameSettings())),
            ["gpu.driver.apply"] = c => Task.Run(() => Wrap(c.Command, NvDriverSettingsService.Apply(c.ArgsAs<NvDriverApplyArgs>()))),
            ["gpu.driver.restore"] = c => Task.Run(() => Wrap(c.Command, NvDriverSettingsService.Restore())),
            ["gpu.driver.profile-reset"] = c => Task.Run(() => Wrap(c.Command, NvDriverSettingsService.ResetGameProfile())),
            // A missing flag is refused rather than read as false, which would unlock the files.
            ["gpu.driver.lock"] = c => Task.Run(() => BackendJson.TryGetBool(c.Args, "readOnly", out var readOnly)
                ? Wrap(c.Command, NvDriverSettingsService.SetDrsFilesReadOnly(readOnly))
                : BackendResult.Failed(c.Command, "缺少 readOnly，已拒绝。")),
            ["gpu.dlss-indicator.set"] = c => Task.Run(() => BackendJson.TryGetBool(c.Args, "enabled", out var enabled)
                ? Wrap(c.Command, NvDlssIndicatorService.Set(enabled))
                : BackendResult.Failed(c.Command, "缺少 enabled，已拒绝。")),
            ["gpu.nv-display-container.status"] = c => Task.Run(() =>
            {
                var status = NvDisplayContainerService.Status();
                return BackendResult.Ok(c.Command, status.Detail, status);
            }),
            ["gpu.nv-display-container.change"] = c =>
            {
                var args = c.ArgsAs<NvDisplayContainerChange>();
                if (string.IsNullOrEmpty(args.Fingerprint))
                    return Task.FromResult(BackendResult.Failed(c.Command, "缺少状态指纹，请刷新后重试；未改动服务。"));
                return Task.Run(() => Wrap(c.Command, NvDisplayContainerService.Change(args)));
            },
            ["gpu.shader-cache.apply"] = c =>
            {
                var args = c.ArgsAs<NvShaderCacheArgs>();
                if (!NvShaderCacheChoices.IsValid(args.Scope, args.Value))
                    return Task.FromResult(BackendResult.Failed(c.Command, "着色器缓存范围或大小不在可选列表内，未写入。"));
                return Task.Run(() => Wrap(c.Command, NvDriverSettingsService.SetShaderCacheSize(args.Scope, args.Value)));
            },
            ["gpu.reconcile"] = c =>
            {
                var scope = c.ArgsAs<RecoverArgs>().Scope ?? "";
                if (scope.Length > 0 && !GpuRecovery.Scopes.Contains(scope))
                    return Task.FromResult(BackendResult.Failed(c.Command, $"未知核对范围“{scope}”，已拒绝。"));
                c.ReportProgress("正在只读核对显卡模块状态…", stage: "reconcile");
                return Task.Run(() =>
                {
                    var snapshot = GpuRecovery.Reconcile(scope);
                    return BackendResult.Ok(c.Command, snapshot.Summary, snapshot);
                });
            },
            ["gpu.recover"] = async c =>
            {
                var scope = c.ArgsAs<RecoverArgs>().Scope ?? "";
                // Only the model backup is put back here; driver settings and the display container
                // are restored by their own commands, and the DLSS indicator keeps no backup.
                if (scope != "spoof")
                    return BackendResult.Failed(c.Command, $"未知恢复范围“{scope}”，已拒绝执行。");
                c.ReportProgress("正在按可信备份恢复…", stage: "recover");
                var outcome = await Task.Run(GpuRecovery.RecoverSpoofAsync);
                // As in the other modules, Success and Verified inside the outcome carry the result.
                return BackendResult.Ok(c.Command, outcome.Message, outcome);
            },
        },
    };

    /// <summary>
    /// The model is checked before the adapter or the registry is touched.
    /// </summary>
    private static Task<BackendResult> WithModel(BackendCommandContext context, Func<string, BackendResult> action)
    {
        var model = context.ArgsAs<GpuSpoofArgs>().Model;
        return GpuSpoofService.Refuse(model) is { } refused
            ? Task.FromResult(BackendResult.Failed(context.Command, refused))
            : Task.Run(() => action(model.Trim()));
    }

    /// <summary>
    /// OutcomeUnknown is checked before Success, so a write whose result could not be read back is
    /// partial and kept for review, never reported as not written.
    /// </summary>
    private static BackendResult Wrap(string code, OperationResult result)
    {
        if (result.OutcomeUnknown) return BackendResult.PartialResult(code, result.Message, [], result, requiresReview: true, pendingRestore: true);
        return result.Success ? BackendResult.Ok(code, result.Message, result) : BackendResult.Failed(code, result.Message);
    }
}
