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
}
