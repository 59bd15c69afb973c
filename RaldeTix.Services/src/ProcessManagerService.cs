namespace RaldeTix.Services;

/// <summary>
/// A pid alone can be reused once a process exits, so start time and executable path travel with
/// it. As a record, two identities are equal only when all three fields match.
/// </summary>
public sealed record ProcessIdentityArgs
{
    public int Pid { get; set; }
    public long StartTimeUtcTicks { get; set; }
    public string ExecutablePath { get; set; } = "";
}

public sealed class ProcmanListArgs
{
    public string Scope { get; set; } = "all";          // "all" | "user"
    public string SortOrder { get; set; } = "memory";   // "memory" | "name"
    public string? NameFilter { get; set; }
    /// <summary>
    /// With no paging set, a request starts at offset 0 with a limit of 200.
    /// </summary>
    public int Limit { get; set; } = 200;
    public int Offset { get; set; }
}

public sealed class ProcmanProcessEntry
{
    public int Pid { get; init; }
    public string Name { get; init; } = "";
    public string ExecutablePath { get; init; } = "";
    public long StartTimeUtcTicks { get; init; }
    /// <summary>
    /// Nullable so that a missing reading stays distinguishable from a real 0.
    /// </summary>
    public double? CpuPercent { get; init; }
    public double? WorkingSetMb { get; init; }
    public int OwnedPropertyCount { get; init; }
}

public sealed class ProcmanListResult
{
    public List<ProcmanProcessEntry> Processes { get; init; } = [];
    public int TotalCount { get; init; }
    public int SkippedInaccessible { get; init; }
    public string Note { get; init; } = "";
}

public sealed class ProcmanDetailArgs
{
    public ProcessIdentityArgs Identity { get; set; } = new();
}

public sealed class ProcmanCapabilityInfo
{
    public string Capability { get; init; } = "";
    public string Support { get; init; } = "";         // "supported"|"unsupported"|"access_denied"|"owned_by_other"
    public string CurrentValue { get; init; } = "";
    public string Owner { get; init; } = "system";     // "system"|"delta"|"other_tool"
    public string Error { get; init; } = "";
}

public sealed class ProcmanDetailResult
{
    public bool IdentityOk { get; init; }
    public string IdentityError { get; init; } = "";
    public ProcmanProcessEntry Process { get; init; } = new();
    public List<ProcmanCapabilityInfo> Capabilities { get; init; } = [];
    public List<ProcmanHeldChange> HeldChanges { get; init; } = [];
}

/// <summary>
/// Keeps both the value found before the change and the value applied, so each held change carries
/// what it replaced.
/// </summary>
public sealed class ProcmanHeldChange
{
    public string Capability { get; init; } = "";
    public string OriginalValue { get; init; } = "";
    public string AppliedValue { get; init; } = "";
    public string Owner { get; init; } = "";
    public DateTimeOffset AppliedUtc { get; init; }
}

public sealed class ProcmanSetArgs
{
    public ProcessIdentityArgs Identity { get; set; } = new();
    /// <summary>
    /// Every capability is nullable, so one request can carry any subset of them.
    /// </summary>
    public string? CpuPriority { get; set; }
    public List<ProcmanGroupMask>? AffinityMasks { get; set; }
    public List<ProcmanGroupMask>? CpuSetMasks { get; set; }
    public int? MemoryPriority { get; set; }
    public int? GpuPriority { get; set; }
    public bool? EcoQosEnabled { get; set; }
    public bool? PriorityBoost { get; set; }
    public string? IoPriority { get; set; }
    public string? GpuPreference { get; set; }
    public bool? ConfirmedTakeover { get; set; }
}

/// <summary>
/// Group is a Windows processor group and Mask has one bit per logical processor in it, as in
/// GROUP_AFFINITY. For example, Mask 0x0A on group 0 selects processors 1 and 3.
/// </summary>
public sealed record ProcmanGroupMask(ushort Group, ulong Mask);

public sealed class ProcmanSetResult
{
    public bool IdentityOk { get; init; }
    public string IdentityError { get; init; } = "";
    public List<ProcmanCapabilityOutcome> Outcomes { get; init; } = [];
    public bool RequiresReview { get; init; }
}

public sealed class ProcmanCapabilityOutcome
{
    public string Capability { get; init; } = "";
    public string Status { get; init; } = "";          // "applied"|"already_matching"|"requires_confirmation"|"unsupported"|"access_denied"|"error"|"cancelled"
    public string Message { get; init; } = "";
    public string ActualValue { get; init; } = "";
    public bool RequiresReview { get; init; }
}

public sealed class ProcmanResetArgs
{
    public ProcessIdentityArgs Identity { get; set; } = new();
    public List<string>? Capabilities { get; set; }    // null = restore all Delta-owned
}

public sealed class ProcmanReleaseArgs
{
    public ProcessIdentityArgs Identity { get; set; } = new();
    public List<string>? Capabilities { get; set; }
}

public sealed class ProcmanStatusSnapshot
{
    public string Module { get; init; } = "procman";
    public int BackendPid { get; init; }
    public string BackendPriorityClass { get; init; } = "";
    public bool RulesEngineRunning { get; init; }
    public bool ResponsivenessEnabled { get; init; }
    public ProcmanResponsivenessConfigArgs? ResponsivenessConfig { get; init; }
    public int HeldChangeCount { get; init; }
    public int UnreconciledCount { get; init; }
    public bool DualCcdSchedulingActive { get; init; }
    public bool SingleCcdExcludeActive { get; init; }
    public string LastAction { get; init; } = "";
    public string LastError { get; init; } = "";
    public DateTimeOffset UpdatedUtc { get; init; }

    public FrameGamePrioritySnapshot FramePriority { get; init; } = new();
    public FrameNvidiaGpuShareSnapshot FrameNvidiaGpuShare { get; init; } = new();
    public FrameTimerIgnoreSnapshot FrameTimerIgnore { get; init; } = new();
    public FrameTimerIgnoreSnapshot TimerIgnoreList { get; init; } = new();
    public OptimalClockSnapshot OptimalClock { get; init; } = new();
}

public sealed class ProcmanReconcileResult
{
    public List<ProcmanReconcileEntry> Entries { get; init; } = [];
    public string Summary { get; set; } = "";
}

public sealed class ProcmanReconcileEntry
{
    public int Pid { get; init; }
    public string ExecutablePath { get; init; } = "";
    public string Capability { get; init; } = "";
    public string Status { get; init; } = "";          // "current"|"missing"|"changed"|"unknown"|"missing_start_time"|"recovered"|"released"
    public string Message { get; init; } = "";
}

public sealed class ProcmanRecoverArgs
{
    public string? Scope { get; set; }                  // null = all processes, non-empty = specific exe path
}

public sealed class ProcmanTopologyResult
{
    public bool CpuSetMasksSupported { get; init; }
    public List<ProcmanGroupMask> Groups { get; init; } = [];
    public List<ProcmanLogicalCpu> Processors { get; init; } = [];
    public string ProcessorName { get; init; } = "";
    public string DetectionNote { get; init; } = "";
}

public sealed class ProcmanLogicalCpu
{
    /// <summary>
    /// Group and Index are init-only and fixed at creation. The rest have setters so they can be
    /// filled in afterwards, and the nullable ones stay null where never set.
    /// </summary>
    public ushort Group { get; init; }
    public int Index { get; init; }
    public int? Core { get; set; }
    public int? Thread { get; set; }
    public int ThreadCount { get; set; }
    public uint? CpuSetId { get; set; }
    public byte? EfficiencyClass { get; set; }
    public string CoreKind { get; set; } = "";

    public int? Package { get; set; }
    public int? Die { get; set; }
    public int? NumaNode { get; set; }
    public int? L3 { get; set; }
    public uint? L3Bytes { get; set; }
    public int? Ccd { get; set; }
}
