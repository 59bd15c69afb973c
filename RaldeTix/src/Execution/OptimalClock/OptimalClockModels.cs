/*
 * Immutable records that hold the settings for a scan over a range of resolutions in 100 ns units,
 * plus the per-resolution statistics and per-condition result rows. Every property is init-only,
 * so changed settings come from object initializers or `with` copies.
 */
using System;
using System.Collections.Generic;

namespace RaldeTix.Execution.OptimalClock;

internal sealed record OptimalClockScanOptions
{
    public uint From100ns { get; init; } = 4900;
    public uint To100ns { get; init; } = 6300;
    public int Samples { get; init; } = 50;
    public int Repeats { get; init; } = 3;
    public int VerifySamples { get; init; } = 150;
    public int VerifyRepeats { get; init; } = 2;
    public bool Verify { get; init; } = true;
    public int SpinMs { get; init; }
    public int LoadThreads { get; init; } = DefaultLoadThreads;

    /// <summary>
    /// Takes a quarter of the logical processor count, clamped to 2..8. For example, 4 processors
    /// give 1, raised to 2; 16 give 4; 64 give 16, capped at 8.
    /// </summary>
    public static int DefaultLoadThreads => Math.Clamp(Environment.ProcessorCount / 4, 2, 8);

    /// <summary>
    /// Each access builds a new instance with smaller sample and repeat counts. The range, Verify,
    /// SpinMs and LoadThreads keep their defaults.
    /// </summary>
    public static OptimalClockScanOptions Quick => new()
    {
        Samples = 25,
        Repeats = 2,
        VerifySamples = 60,
        VerifyRepeats = 1
    };
}

internal sealed record OptimalClockCandidate
{
    public required uint Resolution100ns { get; init; }
    public required double Median { get; init; }
    public required double Mean { get; init; }
    public required double P95 { get; init; }
    public required double Spread { get; init; }
    public required double Over130Pct { get; init; }
    public required int Runs { get; init; }
    public required int Samples { get; init; }
    public IReadOnlyList<double> RunMedians { get; init; } = Array.Empty<double>();
    public int RunsInBand { get; init; }
    /// <summary>
    /// Converts 100 ns ticks to milliseconds by dividing by 10,000. For example, 5000 gives 0.5 ms.
    /// </summary>
    public double Milliseconds => Resolution100ns / 10000.0;
}

internal sealed record OptimalClockConditionRow
{
    public required string Name { get; init; }
    public required int LoadThreads { get; init; }
    public required uint Resolution100ns { get; init; }
    public required double Median { get; init; }
    public required double Spread { get; init; }
    public required double Over130Pct { get; init; }
    public required int Runs { get; init; }
    public int RunsInBand { get; init; }
}
