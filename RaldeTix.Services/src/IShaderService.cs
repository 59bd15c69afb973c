using RaldeTix.Infrastructure;

namespace RaldeTix.Services;

public interface IShaderService
{
    Task<ShaderStatus> GetStatusAsync();
    /// <summary>
    /// Clears the PSO cache; results come back as an OperationResult.
    /// </summary>
    Task<OperationResult> ClearPsoCacheAsync();
    Task<ShaderDiagnosis> DiagnoseAsync();
    /// <summary>
    /// Cleans the caches for the manual ASD check and saves its session; the selection must cover
    /// every installation with shared cleanup confirmed.
    /// </summary>
    Task<ManualAsdSession> StartManualAsdAsync(ManualAsdStartArgs args);
}
