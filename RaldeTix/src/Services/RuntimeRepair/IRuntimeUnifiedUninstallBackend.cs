namespace RaldeTix.Services.RuntimeRepair;

/// <summary>
/// UninstallAsync acts on one product of a plan. Its progress parameter is not nullable, unlike
/// RemoveAsync's.
/// </summary>
internal interface IRuntimeUnifiedUninstallBackend
{
    RuntimeMsiProduct ReadProduct(string product);
    RuntimeUnifiedUninstallPlan Resolve(VcRedistEntry entry);
    void ValidateRegistration(RuntimeUnifiedUninstallPlan plan);
    Task<RuntimeStepResult> UninstallAsync(RuntimeUnifiedUninstallPlan plan, string product, string logPath, TimeSpan timeout, IProgress<string> progress, CancellationToken token);
    void CleanupRegistration(RuntimeUnifiedUninstallPlan plan);
}
