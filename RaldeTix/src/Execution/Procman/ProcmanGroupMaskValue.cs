namespace RaldeTix.Execution.Procman;

/// <summary>One processor group and its mask of logical processors, as in GROUP_AFFINITY.</summary>
public sealed record ProcmanGroupMaskValue(ushort Group, ulong Mask);
