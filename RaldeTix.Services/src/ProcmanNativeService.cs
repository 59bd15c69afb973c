/*
 * Plain data carriers: a probe result listing processor groups, their masks and I/O and GPU
 * priority support, and an argument holding a CCD index.
 */
namespace RaldeTix.Services;

public sealed class ProcmanNativeProbeResult
{
    public int ProcessorGroups { get; init; }
    public List<ProcmanGroupMask> GroupMasks { get; init; } = [];
    public bool IoPrioritySupported { get; init; }
    public bool GpuPrioritySupported { get; init; }
    public string Notes { get; init; } = "";
}

public sealed class ProcmanCcdArgs
{
    public int GameCcdIndex { get; set; }
}
