namespace RaldeTix.Services.RuntimeRepair;

/// <summary>
/// Removal members CppReinstaller adds on top of the install environment it shares with
/// OfficialCppInstaller.
/// </summary>
internal interface ICppReinstallEnvironment : IOfficialCppEnvironment
{
    IReadOnlyList<RuntimeUnifiedUninstallPlan> PlanRemoval(OfficialCppPackage package, IReadOnlyList<RuntimeMsiPackage> sources);
    Task<RuntimeStepResult> RemoveAsync(RuntimeUnifiedUninstallPlan plan, TimeSpan timeout, IProgress<string>? progress, CancellationToken token);
}
