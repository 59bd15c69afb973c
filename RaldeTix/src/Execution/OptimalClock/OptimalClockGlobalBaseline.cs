namespace RaldeTix.Execution.OptimalClock;

/// <summary>
/// Read and Write exchange the whole power state as one value.
/// </summary>
internal interface IOptimalClockTimerPolicyApi
{
    OptimalClockPowerState Read();
    void Write(OptimalClockPowerState state);
}

internal enum OptimalClockMode { Unknown, Global, Self, KernelResolution, DpcProcess }

/// <summary>
/// The later names are aliases that callers from other versions use: Simple and
/// DpcCombinedAssisted run algorithm 1 (LowestLatency), Sbt2ReadOnly runs algorithm 2
/// (StableLatency).
/// </summary>
public enum OptimalClockScanKind { LowestLatency, StableLatency, Simple = LowestLatency, DpcCombinedAssisted = LowestLatency, Sbt2ReadOnly = StableLatency }

internal enum WakeVerdict { Shortlist, Recommend, Keep, Inconclusive, SameOrInconclusive, Same = Keep }
