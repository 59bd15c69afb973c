using RaldeTix.Services.TweakDb;

namespace RaldeTix.Inspection;

/// <summary>扩展库条目与服务组的只读状态，主程序本地读取；读取规则与 BxService 相同。</summary>
public sealed class BxInspection
{
    /// <summary>
    /// One service instance is shared by all four calls, and each call forwards its arguments
    /// unchanged.
    /// </summary>
    private readonly BxService _service = new();

    public Task<Dictionary<BxItem, BxState>> GetItemStatesAsync(IReadOnlyList<BxItem> items) => _service.GetItemStatesAsync(items);
    public Task<BxState> GetServiceGroupStateAsync(BxServiceGroup group) => _service.GetServiceGroupStateAsync(group);
    public Task<List<string>> ResolveServiceGroupAsync(BxServiceGroup group) => _service.ResolveServiceGroupAsync(group);
    public Task<BxGearInfo?> GetGearInfoAsync(BxItem item) => _service.GetGearInfoAsync(item);
}
