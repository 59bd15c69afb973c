/*
 * Carries inputs for a manual ASD run and decides from GPU detection and driver version whether it
 * is supported.
 */
namespace RaldeTix.Services;

public sealed record ManualAsdContext(
    bool Supported,
    string DriverKey,
    string Owner,
    GameInstallationSelection Selection,
    string[] PsoPaths,
    string SystemRoot);

public sealed class ManualAsdStartArgs
{
    public string ExpectedContextId { get; init; } = "";
    public GameInstallationSelection Selection { get; init; } = null!;
}

public static class ManualAsdPolicy
{
    public const int Version = 1;
    public const long ThresholdBytes = 104_857_600L;
    /// <summary>
    /// Needs Nvidia and exactly two dot parts, with a major of at least 621 and a minor from 0 to
    /// 99: "621.05" passes, while "620.99" and "621.05.1" fail.
    /// </summary>
    public static bool Supported(ShaderGpuDetectionState state, string version) =>
        state == ShaderGpuDetectionState.Nvidia
        && version.Split('.') is [var major, var minor]
        && int.TryParse(major, out var m)
        && m >= 621
        && int.TryParse(minor, out var decimals)
        && decimals is >= 0 and <= 99;
}
