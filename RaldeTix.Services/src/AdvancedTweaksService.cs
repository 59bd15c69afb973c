using System;
using System.Collections.Generic;

namespace RaldeTix.Services;

public enum AdvancedCategory
{
    MemoryVbs,
    Services,
    Power,
    Scheduler
}

public enum AdvancedRisk { Safe, NeedsRestart, Performance, Security }

public sealed class AdvancedTweakGroup
{
    public required string Id          { get; init; }
    public required string DisplayName { get; init; }
    public required string Description { get; init; }
    public required AdvancedCategory Category { get; init; }
    public required AdvancedRisk Risk { get; init; }
    public required string RiskNote    { get; init; }
    public required bool IsApplied     { get; init; }
    public string Detail { get; init; } = "";
}

public sealed class CleanupTarget
{
    public required string Name { get; init; }
    public required string Path { get; init; }
    /// <summary>
    /// SizeMb is the only settable member, so a target can be created first and its size filled in
    /// afterwards.
    /// </summary>
    public double SizeMb { get; set; }
    public string Note { get; init; } = "";
}

public sealed class ShaderCacheCleanupResult
{
    public double FreedMb { get; init; }
    public int DeletedFiles { get; init; }
    public int FailedItems { get; init; }
    public int SkippedLinks { get; init; }
    public int RemainingFiles { get; init; }
    public bool VerificationComplete { get; init; }
    public bool GameStarted { get; init; }
    public bool Cancelled { get; init; }
    public bool Partial { get; init; }
    public string Message { get; init; } = "";
    /// <summary>
    /// Skipped starts as an empty list, so callers can add to it or enumerate it without a null
    /// check.
    /// </summary>
    public List<string> Skipped { get; init; } = new();
}

public enum ClockEnvironmentAction { CaptureClock, RestoreClock, DisableHpet, RestoreHpet, DefaultSource = CaptureClock, RestoreSource = RestoreClock }
public sealed record ClockEnvironmentArgs(ClockEnvironmentAction Action, string Fingerprint, bool Confirmed);
public sealed record ClockBcdState(string EntryId, string Clock, string Tick, string Inheritance, bool InheritedOverride);
public sealed record HpetDeviceState(string InstanceId, string Identity, string Name, uint Status, uint Problem)
{
    /// <summary>
    /// Disabled is true only for Problem 22; every other nonzero problem code reads as not
    /// disabled, and Disabled and CanDisable are never both true.
    /// </summary>
    public bool Disabled => Problem == 22;
    /// <summary>
    /// CanDisable requires Problem to be 0 and the 0x2000 bit of Status to be set, so a device with
    /// any problem code, including a disabled one, is never offered for disabling.
    /// </summary>
    public bool CanDisable => Problem == 0 && (Status & 0x2000) != 0;
}
public sealed record ClockEnvironmentSystem(string Machine, string CpuVendor, string BootId, ClockBcdState? Bcd,
    IReadOnlyList<HpetDeviceState> Devices, bool DevicesReadable, string Error);
