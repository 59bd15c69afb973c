/*
 * Holds the outcome of an optimal clock scan as an immutable record. Only Success and Message are
 * required, so a failure can be built early, while a successful scan also fills in the candidates,
 * the best picks, verification, probe and load settings, and timing.
 */
namespace RaldeTix.Execution.OptimalClock;

internal sealed record OptimalClockScanResult
{
    public required bool Success { get; init; }
    public required string Message { get; init; }
    public OptimalClockMode Mode { get; init; }
    public double? RequestlessBaselineMs { get; init; }
    public IReadOnlyList<OptimalClockCandidate> Candidates { get; init; } = Array.Empty<OptimalClockCandidate>();
    public OptimalClockCandidate? BestTypical { get; init; }
    public OptimalClockCandidate? BestStable { get; init; }
    public OptimalClockCandidate? BestLock { get; init; }
    public IReadOnlyList<OptimalClockCandidate> Verified { get; init; } = Array.Empty<OptimalClockCandidate>();
    public int Probes { get; init; }
    public int LoadThreads { get; init; }
    public OptimalClockScanKind ScanKind { get; init; }
    public double SafetyMarginMs { get; init; }
    public string StableConditions { get; init; } = "";
    public IReadOnlyList<OptimalClockConditionRow> StableConditionRows { get; init; } =
        Array.Empty<OptimalClockConditionRow>();
    public double ElapsedSeconds { get; init; }
    /// <summary>
    /// Defaults to the moment the record is created, unless the initializer sets it.
    /// </summary>
    public DateTimeOffset CompletedUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Leaves every other property at its default, so Candidates and Verified are empty lists
    /// rather than null.
    /// </summary>
    public static OptimalClockScanResult Failed(string message) => new()
        { Success = false, Message = message };
}
