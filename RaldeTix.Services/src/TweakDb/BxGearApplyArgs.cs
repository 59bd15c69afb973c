namespace RaldeTix.Services.TweakDb;

/// <summary>把多档位条目切到指定档位。</summary>
public sealed class BxGearApplyArgs
{
    public string SectionId { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>
    /// Zero-based index into BxGearInfo.Gears; nothing here checks its range.
    /// </summary>
    public int GearIndex { get; init; }
}
