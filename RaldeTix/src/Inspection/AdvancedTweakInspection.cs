using RaldeTix.Services;

namespace RaldeTix.Inspection;

/// <summary>高级优化分组的只读状态，主程序本地读取；读取规则与 AdvancedTweakService 相同。</summary>
public sealed class AdvancedTweakInspection
{
    /// <summary>
    /// Each call creates a fresh service, so nothing is kept between reads.
    /// </summary>
    public Task<List<AdvancedTweakGroup>> GetGroupsAsync() => new AdvancedTweakService().GetGroupsAsync();
}
