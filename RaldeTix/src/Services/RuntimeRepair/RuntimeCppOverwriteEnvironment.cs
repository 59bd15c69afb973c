using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;

namespace RaldeTix.Services.RuntimeRepair;

internal sealed class RuntimeCppOverwriteEnvironment(RuntimeRepairDiagnostics diagnostics)
{
    private static string CppRoot => Path.Combine(BackendEnvironment.AssetsRoot,
        "RuntimeCppOfficial");
    /// <summary>
    /// verifyHashes is not consulted; hashes are always verified.
    /// </summary>
    internal static void VerifyCppPayload(string root, CancellationToken token = default,
        bool verifyHashes = true) => OfficialCppCatalog.VerifyAll(root, token);
    public Task<RuntimeStepResult> RepairCppAsync(RuntimeRepairStep step, TimeSpan timeout,
        IProgress<string>? progress, CancellationToken token,
        string? expectedPlanFingerprint = null)
    {
        // Single throws unless exactly one catalog package matches both the step id and its exe
        // path.
        var package = OfficialCppCatalog.Packages.Single(p => p.Id == step.Id &&
            p.Exe == step.RelativeFile);
        return new CppReinstaller(new CppReinstallEnvironment(CppRoot, diagnostics), diagnostics)
            .RunAsync(package, timeout, progress, token, expectedPlanFingerprint);
    }

    /// <summary>
    /// A related product is kept only when upgrade code, architecture and publisher match, its name
    /// has Visual C++ but not Debug, its version is strictly newer, and it lists files to check.
    /// </summary>
    internal static bool CanRetainRelatedPackage(RuntimeMsiPackage source,
        RuntimeMsiPackage installed) =>
        Guid.TryParse(source.UpgradeCode, out var sourceUpgrade) &&
        Guid.TryParse(installed.UpgradeCode, out var installedUpgrade) &&
        sourceUpgrade == installedUpgrade &&
        source.Architecture == installed.Architecture &&
        installed.Publisher.Equals(source.Publisher, StringComparison.OrdinalIgnoreCase) &&
        installed.Name.Contains("Visual C++", StringComparison.OrdinalIgnoreCase) &&
        !installed.Name.Contains("Debug", StringComparison.OrdinalIgnoreCase) &&
        Version.TryParse(installed.Version, out var newer) &&
        Normalize(newer) > Normalize(Version.Parse(source.Version)) &&
        installed.Files.Count > 0;

    private static Version Normalize(Version v) => new(v.Major, v.Minor,
        Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
