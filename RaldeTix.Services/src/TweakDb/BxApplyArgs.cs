namespace RaldeTix.Services.TweakDb;

/// <summary>开启或关闭一个条目。</summary>
public sealed class BxApplyArgs
{
    /// <summary>
    /// Empty values match no catalog item, since Parse rejects blank section ids and blank item
    /// names.
    /// </summary>
    public string SectionId { get; init; } = "";
    public string Name { get; init; } = "";
    public bool TurnOn { get; init; }
}
