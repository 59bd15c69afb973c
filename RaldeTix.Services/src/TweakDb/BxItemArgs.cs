namespace RaldeTix.Services.TweakDb;

/// <summary>按分区与名称引用一个扩展库条目；后端只经 BxCatalog 白名单解析。</summary>
public sealed class BxItemArgs
{
    public string SectionId { get; init; } = "";
    /// <summary>
    /// FindItem compares this ordinally, so the case must match the catalog.
    /// </summary>
    public string Name { get; init; } = "";
}
