namespace RaldeTix.Services.TweakDb;

/// <summary>
/// One row of the tweak database, found by SectionId and Name. Items are compared by reference,
/// so state dictionaries are keyed by the catalog's own instances.
/// </summary>
public sealed class BxItem
{
    public string SectionId { get; init; } = "";
    public string Name { get; init; } = "";
    public List<BxTweak> Tweaks { get; init; } = [];
    /// <summary>Gear names of a multi-gear item; each tweak holds one value per gear.</summary>
    public List<string> Gears { get; init; } = [];
    /// <summary>Lowest Windows build the item applies to; 0 for any.</summary>
    public int MinBuild { get; init; }
    /// <summary>Only meaningful on a solid-state system drive.</summary>
    public bool SsdOnly { get; init; }
    /// <summary>App package family the item belongs to; the item does not apply when it is absent.</summary>
    public string? Appx { get; init; }
}
