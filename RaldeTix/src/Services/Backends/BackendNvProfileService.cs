using System.Threading;
using RaldeTix.Backends;

namespace RaldeTix.Services.Backends;

/// <summary>N 卡设置经 gpu 后端读写；设置目录与 DLSS 指示器状态在本地读取。</summary>
internal sealed class BackendNvProfileService : INvProfileService
{
    private readonly BackendCaller _caller = new("gpu");

    /// <summary>
    /// Every gpu call runs with CancellationToken.None, so none of these can be cancelled once
    /// sent.
    /// </summary>
    private async Task<BackendResult> InvokeAsync(string command, object args)
        => await _caller.InvokeAsync(command, args, null, CancellationToken.None);

    public async Task<NvGpuEnvironmentInfo> GetEnvironmentAsync()
        => BackendResults.RequireData<GpuDriverStatus>(await InvokeAsync("gpu.driver.status", new { }), "读取 N 卡环境").Environment;

    public IReadOnlyList<NvSettingDef> GetSettingCatalog() => NvSettingsCatalog.Definitions;

    /// <summary>
    /// Each setting id keeps its override flag and value, copied from the DTO into a tuple.
    /// </summary>
    public async Task<Dictionary<uint, (bool HasOverride, uint Value)>> GetGameSettingValuesAsync()
        => BackendResults.RequireData<Dictionary<uint, NvSettingValueDto>>(await InvokeAsync("gpu.driver.read", new { }), "读取 N 卡设置")
            .ToDictionary(p => p.Key, p => (p.Value.HasOverride, p.Value.Value));

    /// <summary>
    /// A null Value in a change is sent as null; the ReBAR warning counts as accepted only when the
    /// caller passes true.
    /// </summary>
    public async Task<OperationResult> ApplyGameSettingsAsync(IReadOnlyList<(uint Id, uint? Value)> changes, bool rebarWarningAccepted = false)
        => BackendResults.Map(await InvokeAsync("gpu.driver.apply", new NvDriverApplyArgs
        {
            Changes = [.. changes.Select(c => new NvSettingChangeDto { Id = c.Id, Value = c.Value })],
            RebarWarningAccepted = rebarWarningAccepted,
        }), "写入 N 卡设置");

    public async Task<OperationResult> SetDrsFilesReadOnlyAsync(bool readOnly)
        => BackendResults.Map(await InvokeAsync("gpu.driver.lock", new NvDrsLockArgs { ReadOnly = readOnly }), "设置驱动配置只读");

    public async Task<OperationResult> ResetDeltaProfileAsync()
        => BackendResults.Map(await InvokeAsync("gpu.driver.profile-reset", new { }), "重置三角洲配置");

    public async Task<OperationResult> SetShaderCacheSizeAsync(string scope, uint? value)
        => BackendResults.Map(await InvokeAsync("gpu.shader-cache.apply", new NvShaderCacheArgs { Scope = scope, Value = value }), "设置着色器缓存大小");

    public async Task<NvDisplayContainerStatus> ReadDisplayContainerAsync()
        => BackendResults.RequireData<NvDisplayContainerStatus>(await InvokeAsync("gpu.nv-display-container.status", new { }), "读取显示容器状态");

    public async Task<OperationResult> ChangeDisplayContainerAsync(NvDisplayContainerChange args)
        => BackendResults.Map(await InvokeAsync("gpu.nv-display-container.change", args), "切换显示容器");

    /// <summary>
    /// Read locally on a pool thread, not through the gpu backend, although setting it goes through
    /// the backend.
    /// </summary>
    public Task<NvDlssIndicatorStatus> ReadDlssIndicatorAsync() => Task.Run(RaldeTix.Inspection.NvDlssIndicatorInspection.Read);

    public async Task<OperationResult> SetDlssIndicatorAsync(bool enabled)
        => BackendResults.Map(await InvokeAsync("gpu.dlss-indicator.set", new { enabled }), "设置 DLSS 指示器");
}
