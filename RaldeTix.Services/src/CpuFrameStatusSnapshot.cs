/*
 * Init-only snapshot of CPU frame monitoring, so its values are fixed once it is built. It holds
 * the target generation and game process details, the priority and affinity rules, and game power
 * apply and restore counts. It also covers memory cleaning, DWM state, the power scheme lock, and
 * the last action and error with their update time.
 */
namespace RaldeTix.Services;

public sealed class CpuFrameStatusSnapshot
{
    /// <summary>
    /// Defaults to "cpuframe" unless an initializer sets another name.
    /// </summary>
    public string Module { get; init; } = "cpuframe";
    public string ModuleVersion { get; init; } = "";
    public bool MonitorRunning { get; init; }
    public long TargetGeneration { get; init; }
    public bool IsCustomTarget { get; init; }
    /// <summary>当前代际 target 直接观察结果</summary>
    public bool GameRunning { get; init; }
    /// <summary>
    /// Nullable, so a third state exists beside running and not running.
    /// </summary>
    public bool? DeltaForceRunning { get; init; }
    public DateTimeOffset? DeltaForceObservedUtc { get; init; }
    public string DeltaForceObservationError { get; init; } = "";
    public int? GamePid { get; init; }
    /// <summary>
    /// DateTime ticks in UTC; stays 0 when no start time is set.
    /// </summary>
    public long GameStartTimeUtcTicks { get; init; }
    public string TargetDisplayName { get; init; } = "";
    public string TargetExecutablePath { get; init; } = "";
    public string GameExecutablePath { get; init; } = "";
    public int GameInstanceCount { get; init; }
    /// <summary>当前游戏优先级策略</summary>
    public bool PriorityEnabled { get; init; }
    public int PriorityAppliedCount { get; init; }
    public string PriorityApplied { get; init; } = "";
    public bool AffinityRuleEnabled { get; init; }
    public ulong AffinityRuleMask { get; init; }
    /// <summary>生成拥有的本次游戏电源上下文</summary>
    public int GamePowerAppliedCount { get; init; }
    public int GamePowerRestorePending { get; init; }
    public bool GamePowerHasError { get; init; }
    public string GamePowerStatus { get; init; } = "";
    public string MemoryCleanStatus { get; init; } = "";
    /// <summary>
    /// Starts as a new instance, so it is not null unless set to null.
    /// </summary>
    public DwmMonitorSnapshot Dwm { get; init; } = new();
    public bool DwmRestartedThisSession { get; init; }
    public bool TempOptimizationApplied { get; init; }
    public bool PowerLockActive { get; init; }
    public string PowerLockedSchemeGuid { get; init; } = "";
    public DateTimeOffset UpdatedUtc { get; init; }
    public string LastAction { get; init; } = "";
    public string LastError { get; init; } = "";
}
