/*
 * Holds the shader-cache types: a driver-version gate that decides whether the system D3DSCache
 * folder is included, records for that folder's entries and errors, a diagnosis result, and a
 * startup-item change request. The evidence record derives completeness and ownership from its
 * lists.
 */
using System.Globalization;

namespace RaldeTix.Services;

/// <summary>Shader 缓存清理的窄契约；真正删除仍只走 RaldeTix.Services。</summary>
public static class ShaderCacheCleanupPolicy
{
    /// <summary>
    /// Its wording names the same driver condition that IncludesSystemD3DCache accepts.
    /// </summary>
    public const string SystemCacheNotice =
            "执行时确认 NVIDIA 621.xx 驱动后，还会同步清理当前用户的 %LOCALAPPDATA%\\D3DSCache。该目录包含其他游戏与应用的系统着色器缓存，清理后也会重新编译。";

    /// <summary>只有实测 621.xx 驱动才提升确认等级；其他版本不能被误圈。</summary>
    public static bool IncludesSystemD3DCache(ShaderGpuDetectionState state, string? version)
    {
        // A detection state other than Nvidia, or a null version, ends the check with false.
        if (state != ShaderGpuDetectionState.Nvidia || version == null) return false;
        // For example, "621.05" splits into two parts, while "621.5.1" gives three and fails.
        var parts = version.Split('.');
        // NumberStyles.None allows only digits, so "+621.05", " 621.05" and "621." fail. Leading
        // zeros still parse, so "621.005" reads as minor 5 and passes, while "621.100" fails the
        // 0–99 range.
        return parts.Length == 2
               && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var major)
               && major == 621
               && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var minor)
               && minor is >= 0 and <= 99;
    }
}

/// <summary>系统 D3DSCache 的条目元数据；损坏文件只保留字段与错误，不暴露文件内容。</summary>
public sealed record D3dsCacheEntry(
        string FileName,
        string? Executable,
        bool HasDriverData,
        string Format,
        string Detail,
        bool? MatchesAdapter = null);

/// <summary>系统缓存证据集合；完整性独立于是否命中当前用户。</summary>
public sealed record D3dsCacheEvidence(
        IReadOnlyList<D3dsCacheEntry> Entries,
        IReadOnlyList<string> Errors)
{
    /// <summary>
    /// This depends only on Errors, so an empty Entries list with no errors still counts as
    /// complete.
    /// </summary>
    public bool Complete => Errors.Count == 0;
    /// <summary>
    /// An entry counts when it has driver data and MatchesAdapter is true or null. Only an explicit
    /// false excludes it, so an unknown adapter match still counts as owned.
    /// </summary>
    public bool HasOwnedDriverData => Entries.Any(e => e.HasDriverData && e.MatchesAdapter != false);
}

/// <summary>Shader 诊断结果。所有字段只读，确保测试与 UI 边界稳定。</summary>
public sealed class ShaderDiagnosis
{
    /// <summary>诊断等级。</summary>
    public required ShaderDiagLevel Level { get; init; }

    /// <summary>NVIDIA 显示缓存布局（可能不确定）。</summary>
    public ShaderCacheLayout CacheLayout { get; init; }

    /// <summary>是否处于不确定状态。</summary>
    public bool IsLayoutUncertain { get; init; }

    /// <summary>系统 D3DSCache 证据（仅 NVIDIA 621.xx）。</summary>
    public D3dsCacheEvidence? SystemCache { get; init; }

    /// <summary>简短结论。</summary>
    public required string Summary { get; init; }

    /// <summary>逐条证据。</summary>
    public required List<string> Details { get; init; }

    /// <summary>下一步建议（不承诺闪退、必现或维修）。</summary>
    public required string Advice { get; init; }
}

/// <summary>后台启动项修改参数。Fingerprint 只表达用户读过的清单，不参与命令行。</summary>
public sealed record StartupItemChangeArgs(
        string Id,
        string Fingerprint,
        StartupItemAction Action);
