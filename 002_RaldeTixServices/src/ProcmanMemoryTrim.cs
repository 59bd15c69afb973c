namespace RaldeTix.Services;

/// <summary>
/// One trim result per process; byte counts are nullable because a process may have no reading.
/// </summary>
public sealed record ProcmanMemoryTrimItem(
    int Pid,
    string Name,
    string Status,
    string Message,
    long? BeforeBytes = null,
    long? AfterBytes = null);

public sealed record ProcmanMemoryTelemetry(
    ulong TotalPhysicalBytes,
    ulong AvailablePhysicalBytes,
    uint LoadPercent,
    ulong? CommitBytes = null,
    ulong? CommitLimitBytes = null);

/// <summary>
/// Before and After are optional memory snapshots bracketing the trim pass.
/// </summary>
public sealed record ProcmanMemoryTrimReport(
    IReadOnlyList<ProcmanMemoryTrimItem> Items,
    string Message,
    ProcmanMemoryTelemetry? Before = null,
    ProcmanMemoryTelemetry? After = null);
