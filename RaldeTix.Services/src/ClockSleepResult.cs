namespace RaldeTix.Services;

/// <summary>
/// Outcome of one timer-resolution sleep test; every duration field ending in 100ns counts
/// 100-nanosecond units, so 5000 means 0.5 ms.
/// </summary>
public sealed record ClockSleepResult
{
    public bool Custom { get; init; }
    public bool TargetVerified { get; set; }
    public bool ReleaseConfirmed { get; init; }
    public uint Requested100ns { get; init; }
    public uint Granted100ns { get; init; }
    public uint Current100ns { get; init; }
    public uint? Before100ns { get; init; }
    public uint? After100ns { get; init; }
    public int Samples { get; init; }
    /// <summary>
    /// Statistics stay null when no sample was taken, so zero Samples never reads as a
    /// zero-millisecond sleep.
    /// </summary>
    public double? MedianMs { get; init; }
    public double? MeanMs { get; init; }
    public double? P95Ms { get; init; }
    public double? MinMs { get; init; }
    public double? MaxMs { get; init; }
    public double? Over130Pct { get; init; }
    /// <summary>
    /// Requestless Sleep readings of a single-value test in microseconds; -1 marks an unconfirmed
    /// minimum or maximum.
    /// </summary>
    public double MinimumMicro { get; set; }
    public double MaximumMicro { get; set; }
    public double AverageMicro { get; set; }
    public DateTimeOffset CompletedUtc { get; init; }
    public string Message { get; set; } = "";
}
