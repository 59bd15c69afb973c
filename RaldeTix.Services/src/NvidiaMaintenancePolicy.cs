/*
 * Windows-only descriptions of the Nvidia GPU environment and shader-cache state, plus the fixed
 * shader-cache size choices a caller may pick and check.
 */
using System.Runtime.Versioning;

namespace RaldeTix.Services;

[SupportedOSPlatform("windows")]
public sealed class NvGpuEnvironmentInfo
{
    public required bool IsNvidia { get; init; }
    public required string GpuName { get; init; }
    public required bool NvApiAvailable { get; init; }
    public required bool DrsFilesExist { get; init; }
    public required bool DrsFilesLocked { get; init; }
    public uint? DriverVersion { get; init; }
    public NvShaderCacheReport? ShaderCache { get; init; }
}

[SupportedOSPlatform("windows")]
public sealed record NvShaderCacheScope(string Scope, string State, uint? Value, string Detail);

[SupportedOSPlatform("windows")]
public static class NvShaderCacheChoices
{
    /// <summary>
    /// Paired by index with Labels, so both arrays must keep the same order and length; sizes are
    /// in MB, as 1024 is shown as "1 GB".
    /// </summary>
    public static readonly uint?[] Values =
    [
        null,      // 驱动默认
        0,         // 关闭
        128,
        256,
        512,
        1024,
        4096,
        5120,
        10240,
        102400,
        uint.MaxValue // 无限制
    ];

    public static readonly string[] Labels =
    [
        "驱动默认（推荐）",
        "暂时关闭缓存（清理后恢复默认）",
        "128 MB",
        "256 MB",
        "512 MB",
        "1 GB",
        "4 GB",
        "5 GB",
        "10 GB",
        "100 GB",
        "无限制"
    ];

    /// <summary>
    /// Scope must be global or game and the value one of Values: ("game", null) passes and ("game",
    /// 2048) fails.
    /// </summary>
    public static bool IsValid(string? scope, uint? value) =>
        scope is "global" or "game" && Values.Contains(value);
}
