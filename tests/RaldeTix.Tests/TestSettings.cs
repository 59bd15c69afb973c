// The tests share one data root (AppDataPaths), so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RaldeTix.Tests;

internal static class TestDataRoot
{
    /// <summary>
    /// Stores that bind their path on first use (AppSettingsStore.DefaultPath, the procman journals,
    /// the shader cache lock) are bound under a temporary root before any test runs, never under the
    /// user's profile.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Isolate() => AppDataPaths.ConfigureIsolatedDataRoot(Path.GetTempPath(), Guid.NewGuid());
}
