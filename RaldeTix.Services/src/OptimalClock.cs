/*
 * Plain data shapes with no logic: OptimalClockSnapshot reports state, OptimalClockArgs carries a
 * request, and OptimalClockScanSummary holds scan results with a list of
 * OptimalClockCandidateSummary entries. By their names, members ending in 100ns hold
 * 100-nanosecond units and members ending in Ms hold milliseconds. Snapshot members such as
 * BestTypical100ns and ScanSafetyMarginMs have the same names as members of the scan summary.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RaldeTix.Services;

/// <summary>
/// Init-only, so a snapshot is fixed once built. Its strings default to text rather than null and
/// Notices to an empty list, so readers need no null checks on them.
/// </summary>
public sealed class OptimalClockSnapshot
{
    public int ClockValueProtocolVersion { get; init; }
    public bool CustomResolutionActive { get; init; }
    public ClockSleepResult SleepTest { get; init; }
    public string Mode { get; init; } = "Unknown";
    public bool Prepared { get; init; }
    public uint SavedResolution100ns { get; init; }
    public bool Supported { get; init; }
    public bool Enabled { get; init; }
    public bool Holding { get; init; }
    public uint Resolution100ns { get; init; }
    public uint Granted100ns { get; init; }
    public uint Current100ns { get; init; }
    public bool VerifiedGlobal { get; init; }
    public bool KernelResolutionVerified { get; init; }
    public bool DpcProcessVerified { get; init; }
    /// <summary>
    /// These nullable values and the Best* fields stay null when unset, unlike the zero defaults of
    /// the plain numbers.
    /// </summary>
    public double? RequestlessMilliseconds { get; init; }
    public int ScanLoadThreads { get; init; }
    public OptimalClockScanMode ScanMode { get; init; }
    public double ScanSafetyMarginMs { get; init; }
    public string DiagnosticHistoryError { get; init; } = "";
    public string DiagnosticLogPath { get; init; } = "";
    public string DiagnosticLogError { get; init; } = "";
    public bool HasError { get; init; }
    public string Message { get; init; } = "尚未核对钟摆计划状态";
    public uint? BestTypical100ns { get; init; }
    public uint? BestStable100ns { get; init; }
    public uint? BestLock100ns { get; init; }
    public double? BestTypicalMedianMs { get; init; }
    public double? BestStableMedianMs { get; init; }
    public double? ScanRequestlessBaselineMs { get; init; }
    public string ScanStableConditions { get; init; } = "";
    public DateTimeOffset? ScanUtc { get; init; }
    public DateTimeOffset UpdatedUtc { get; init; }
    public DateTimeOffset? GlobalVerifiedUtc { get; init; }
    public bool ExperimentalWindows10 { get; init; }
    public List<PendulumClockNotice> Notices { get; init; } = [];
}

/// <summary>
/// Settable, unlike the snapshot; Resolution100ns and Scan default to null.
/// </summary>
public sealed class OptimalClockArgs
{
    public uint? Resolution100ns { get; set; }
    public bool Quick { get; set; }
    public bool CompatibilityOnly { get; set; }
    public bool DpcAlgorithmScan { get; set; }
    public OptimalClockScanMode ScanMode { get; set; }
    public OptimalClockScanSummary? Scan { get; set; }
}

/// <summary>
/// Mode defaults to Unknown and Top to an empty list; the Best* values are nullable.
/// </summary>
public sealed class OptimalClockScanSummary
{
    public OptimalClockScanMode ScanMode { get; set; }
    public double SafetyMarginMs { get; set; }
    public double? RequestlessBaselineMs { get; set; }
    public uint? BestTypical100ns { get; set; }
    public uint? BestStable100ns { get; set; }
    public double? BestTypicalMedianMs { get; set; }
    public double? BestStableMedianMs { get; set; }
    public int Probes { get; set; }
    public double ElapsedSeconds { get; set; }
    public string Mode { get; set; } = "Unknown";
    public string StableConditions { get; set; } = "";
    public List<OptimalClockCandidateSummary> Top { get; set; } = [];
}

/// <summary>
/// One candidate resolution with its median, spread and Over130Pct figures.
/// </summary>
public sealed class OptimalClockCandidateSummary
{
    public uint Resolution100ns { get; set; }
    public double MedianMs { get; set; }
    public double SpreadMs { get; set; }
    public double Over130Pct { get; set; }
}
