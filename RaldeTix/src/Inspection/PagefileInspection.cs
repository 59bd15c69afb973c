using RaldeTix.Services;

namespace RaldeTix.Inspection;

/// <summary>页面文件配置的只读状态，主程序本地读取；读取规则与 PagefileService 相同。</summary>
public sealed class PagefileInspection
{
    /// <summary>
    /// A new PagefileService is created for each call.
    /// </summary>
    public Task<PagefileInfo> GetInfoAsync() => new PagefileService().GetInfoAsync();
}
