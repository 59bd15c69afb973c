using RaldeTix.Services;

namespace RaldeTix.Inspection;

/// <summary>系统深度优化的只读状态，主程序本地读取、不经后端；读取规则与 SystemTweakService 相同。</summary>
public sealed class SystemTweakInspection
{
    /// <summary>
    /// All reads go through one SystemTweakService owned by this instance, so the results follow
    /// that service's rules.
    /// </summary>
    private readonly SystemTweakService _service = new();

    /// <summary>
    /// These are plain forwards with no caching; each call reads again.
    /// </summary>
    public Task<List<TweakStatus>> GetStatusesAsync() => _service.GetStatusesAsync();
    public IReadOnlyList<SystemTweak> GetBackedUpTweaks() => _service.GetBackedUpTweaks();
    public Task<bool?> IsHyperVFullyDisabledAsync() => _service.IsHyperVFullyDisabledAsync();
    public Task<string> GetVbsRuntimeSummaryAsync() => _service.GetVbsRuntimeSummaryAsync();

    /// <summary>MMAgent 的内存压缩、分页合并与应用预启动开关；读取失败的项为 null。</summary>
    public static Task<(bool? Compression, bool? PageCombining, bool? PreLaunch)> QueryMmAgentAsync() => SystemTweakService.QueryMmAgentAsync();
}
