/*
 * Immutable snapshot of clock state: support and hold flags, resolution values in 100-nanosecond
 * units, verification results, scan recommendations and a status message; updates are made by
 * creating new instances with init or with-expressions.
 */
namespace RaldeTix.Execution.OptimalClock;

internal sealed record OptimalClockState
{
    public bool Supported { get; init; }

    public bool Enabled { get; init; }

    public bool Holding { get; init; }

    public uint Resolution100ns { get; init; }

    public uint Granted100ns { get; init; }

    public uint Current100ns { get; init; }

    public bool VerifiedGlobal { get; init; }

    public bool KernelResolutionVerified { get; init; }

    public bool DpcProcessVerified { get; init; }

    public DateTimeOffset? GlobalVerifiedUtc { get; init; }

    public double? RequestlessMilliseconds { get; init; }

    /// <summary>
    /// The request confirmed by the last successful apply, and the requestless Sleep measured for
    /// it in microseconds; both are cleared when nothing is held.
    /// </summary>
    public uint VerifiedTarget { get; init; }

    public double? LastSleepMicro { get; init; }

    public OptimalClockMode Mode { get; init; }

    /// <summary>
    /// Converts 100-nanosecond units to milliseconds by dividing by 10000, so 5000 becomes 0.5 ms.
    /// </summary>
    public double ResolutionMilliseconds => Resolution100ns / 10000d;

    public bool HasError { get; init; }

    /// <summary>
    /// The default text stands until a producer sets its own message.
    /// </summary>
    public string Message { get; init; } = "尚未核对钟摆计划状态";

    public uint? BestTypical100ns { get; init; }

    public uint? BestStable100ns { get; init; }

    public uint? BestLock100ns { get; init; }

    public double? BestTypicalMedianMs { get; init; }

    public double? BestStableMedianMs { get; init; }

    public double? ScanRequestlessBaselineMs { get; init; }

    public int ScanLoadThreads { get; init; }

    public OptimalClockScanKind ScanKind { get; init; }

    public double SafetyMarginMs { get; init; }

    public string StableConditions { get; init; } = "";

    public DateTimeOffset? ScanUtc { get; init; }

    /// <summary>
    /// The default is taken when the record is constructed; a with-expression copies the old
    /// timestamp unless UpdatedUtc is set explicitly.
    /// </summary>
    public DateTimeOffset UpdatedUtc { get; init; } = DateTimeOffset.UtcNow;
}
