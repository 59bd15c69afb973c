namespace RaldeTix.Services.RuntimeRepair;

/// <summary>
/// Everything OfficialCppInstaller touches outside itself: source verification, product state,
/// related products, file checks and execution.
/// </summary>
internal interface IOfficialCppEnvironment
{
    IReadOnlyList<RuntimeMsiPackage> Verify(OfficialCppPackage package);
    RuntimeMsiProduct ReadProduct(string product);
    IReadOnlyList<RuntimeMsiPackage> NewerRelated(RuntimeMsiPackage source);
    OperationResult VerifyFiles(RuntimeMsiPackage package);
    Task<RuntimeStepResult> ExecuteAsync(OfficialCppPackage package, bool repair, string logPath, TimeSpan timeout, IProgress<string>? progress, CancellationToken token);
}
