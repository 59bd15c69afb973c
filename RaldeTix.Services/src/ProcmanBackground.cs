namespace RaldeTix.Services;

/// <summary>
/// Optional background memory trimming. Disabled by default and never automatic
/// unless explicitly enabled by the user.
/// </summary>
public sealed record ProcmanBackgroundConfig
{
    /// <summary>
    /// Version of this settings shape, starting at 1.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;

    /// <summary>
    /// Off by default — user must opt-in.
    /// </summary>
    public bool AutomaticMemoryEnabled { get; init; }

    /// <summary>
    /// Physical memory load percentage above which automatic trim activates.
    /// </summary>
    public int MemoryPressurePercent { get; init; } = 85;

    /// <summary>
    /// Maximum processes to trim in a single automatic pass.
    /// </summary>
    public int MemoryBatchLimit { get; init; } = 5;

    /// <summary>
    /// Minimum seconds between automatic trim passes.
    /// </summary>
    public int MemoryCooldownSeconds { get; init; } = 600;

    /// <summary>
    /// Trim mode as free text, "normal" by default.
    /// </summary>
    public string MemoryMode { get; init; } = "normal";

    /// <summary>
    /// Executable paths excluded from automatic trimming.
    /// Processes running from these paths are never automatically trimmed.
    /// </summary>
    public List<string> ExcludedExecutablePaths { get; init; } = [];
}

/// <summary>
/// Reports config alongside live state; effective values may differ from configured ones, cooldown
/// defaulting to the configured 600 seconds and the CPU floor to zero.
/// </summary>
public sealed record ProcmanBackgroundStatus(
    ProcmanBackgroundConfig Config,
    bool AutomaticMemoryActive,
    DateTimeOffset? LastCheckUtc,
    ProcmanMemoryTrimReport? LastReport,
    string Note = "",
    string Feedback = "",
    int EffectiveCandidateCpuFloorPercent = 0,
    int EffectiveMemoryCooldownSeconds = 600);
