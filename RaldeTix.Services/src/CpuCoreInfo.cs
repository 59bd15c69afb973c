namespace RaldeTix.Services;

/// <summary>
/// One physical core: its processor group and the mask of its logical processors in that group.
/// </summary>
public sealed record CpuCoreInfo(int Group, ulong Mask);
