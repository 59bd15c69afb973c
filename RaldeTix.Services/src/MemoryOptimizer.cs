/*
 * Plain data shapes for memory status, purge results and an optimizer run report; they hold no
 * logic, and other code fills them.
 */
namespace RaldeTix.Services;

public sealed class MemoryStatusDto
{
    public ulong TotalPhys { get; set; }
    public ulong AvailPhys { get; set; }
    public uint LoadPercent { get; set; }
    public double AvailRatio { get; set; }
}

public sealed class MemoryPurgeResultDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public long FreedBytes { get; set; }
}

public sealed class OptimizeRunReport
{
    /// <summary>
    /// Starts as an empty list, never null.
    /// </summary>
    public List<string> AppliedSteps { get; set; } = [];
    public double ReclaimedMemoryMb { get; set; }
}
