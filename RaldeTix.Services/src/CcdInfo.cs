namespace RaldeTix.Services;

/// <summary>
/// One CCD as found by CcdTopologyDetector; Mask holds its logical processors within Group.
/// </summary>
public sealed class CcdInfo
{
    public int Index { get; init; }
    public int Group { get; init; }
    public ulong Mask { get; init; }
    public int CoreCount { get; init; }
    public int LogicalCount { get; init; }
    public double L3CacheMb { get; init; }
}
