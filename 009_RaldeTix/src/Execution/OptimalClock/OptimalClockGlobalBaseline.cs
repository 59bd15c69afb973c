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

public enum OptimalClockScanKind { LowestLatency, StableLatency }

internal enum WakeVerdict { Shortlist, Recommend, Keep, Inconclusive }
