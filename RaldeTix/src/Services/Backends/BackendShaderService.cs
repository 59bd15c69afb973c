/*
 * Sends shader-cache clearing and the manual ASD start to the "system" backend through a
 * BackendCaller. Status and diagnosis run local inspection instead. Backend results are converted
 * by BackendResults.Map or BackendResults.RequireData.
 */
using System.Threading;
using RaldeTix.Backends;

namespace RaldeTix.Services.Backends;

/// <summary>着色器缓存的操作经 system 后端；状态读取暂保持本地检测。</summary>
internal sealed class BackendShaderService : IShaderService
{
    private readonly BackendCaller _caller = new("system");

    public System.Threading.Tasks.Task<ShaderStatus> GetStatusAsync()
        => new RaldeTix.Inspection.ShaderInspection().GetStatusAsync();

    /// <summary>
    /// This always targets the current game selection, passes no progress reporter, and cannot be
    /// cancelled.
    /// </summary>
    public async System.Threading.Tasks.Task<OperationResult> ClearPsoCacheAsync()
        => BackendResults.Map(await _caller.InvokeAsync("system.shader.clear-cache",
            new GameInstallationArgs { Selection = GameInstallationScope.CurrentSelection }, null, CancellationToken.None), "清理着色器缓存");

    public System.Threading.Tasks.Task<ShaderDiagnosis> DiagnoseAsync()
        => new RaldeTix.Inspection.ShaderInspection().DiagnoseAsync();

    public async System.Threading.Tasks.Task<ManualAsdSession> StartManualAsdAsync(ManualAsdStartArgs args)
        => BackendResults.RequireData<ManualAsdSession>(await _caller.InvokeAsync("system.shader.manual-asd.start", args,
            null, CancellationToken.None), "手动 ASD 判定");
}
