namespace RaldeTix.Services.TweakDb;

/// <summary>批量读取条目状态的引用列表。</summary>
public sealed class BxStatusArgs
{
    /// <summary>
    /// Both the list and each element are nullable.
    /// </summary>
    public List<BxItemArgs?>? Items { get; init; }
}
