using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using RaldeTix.Infrastructure;
using Microsoft.Win32;

namespace RaldeTix.Services;

public enum NvSettingKind
{
    Options,
    /// <summary>
    /// PercentScale settings hold a percentage rather than a choice from a fixed list.
    /// </summary>
    PercentScale
}

/// <summary>
/// Picks whether a clock scan favours the lowest or the steadiest latency.
/// </summary>
public enum OptimalClockScanMode
{
    LowestLatency,
    StableLatency,
    /// <summary>Aliases used by other versions' callers: algorithm 1 and algorithm 2.</summary>
    LowestTypical = LowestLatency,
    Sbt4MinimumProduct = StableLatency,
    Mode2ReportOnly = StableLatency
}
