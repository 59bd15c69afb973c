/*
 * Declares the measurement contract used by clock scanning: two samplers take a resolution, sample
 * count and spin time, and the optional load and cleanup members have inert defaults.
 */
using Microsoft.Win32;

namespace RaldeTix.Execution.OptimalClock;

internal interface IOptimalClockMeasurementApi
{
    OptimalClockSample MeasureGlobal(uint resolution100ns, int samples, int spinMs);

    OptimalClockSample MeasureSelf(uint resolution100ns, int samples, int spinMs);

    double? MeasureRequestlessMs(int samples);

    /// <summary>
    /// Default null means the implementation offers no background load.
    /// </summary>
    IOptimalClockLoad? StartLoad(int threads) => null;

    bool HasPendingCleanup => false;

    void CleanupPending() { }
}

internal interface IOptimalClockLoad : IDisposable
{
    int Threads { get; }

    bool EnsureActive() => true;

    bool IsActive => true;
}
