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

/// <summary>
/// A trim candidate from a preview; Identity pins the process instance that the confirmed trim
/// may touch. CpuPercent stays 0 because the preview does not sample CPU use.
/// </summary>
public sealed record ProcmanMemoryCandidate(
    ProcessIdentityArgs Identity,
    string Name,
    long WorkingSetBytes,
    double CpuPercent);

/// <summary>
/// A trim preview. Id is empty when nothing may be trimmed (blocked or stale) and the Message
/// says why; otherwise the trim must quote this Id before ExpiresUtc.
/// </summary>
public sealed record ProcmanMemoryPreview(
    string Id,
    DateTimeOffset ExpiresUtc,
    IReadOnlyList<ProcmanMemoryCandidate> Candidates,
    string Message)
{
    public string Mode { get; init; } = "";
}

public sealed class ProcmanMemoryPreviewArgs
{
}

public sealed class ProcmanMemoryTrimArgs
{
    public string PreviewId { get; set; } = "";
    public List<ProcessIdentityArgs>? Processes { get; set; }
}
