namespace RaldeTix.Services.TweakDb;

/// <summary>
/// The gears of a multi-gear item; CurrentIndex is -1 when the current value matches no gear.
/// </summary>
public sealed class BxGearInfo
{
    public List<string> Gears { get; init; } = [];
    public int CurrentIndex { get; init; } = -1;
}
