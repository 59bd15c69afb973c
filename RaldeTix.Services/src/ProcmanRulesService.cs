/*
 * Data carriers for per-executable rules and for a responsiveness feature: a rule entry with list,
 * save and delete wrappers around it, a threshold configuration, and recorded events with their
 * list wrapper. Save wraps a whole entry, while delete carries only the path and capability, with
 * no value or flags.
 */
namespace RaldeTix.Services;

public sealed class ProcmanRuleEntry
{
    public string ExecutablePath { get; set; } = "";
    public string Capability { get; set; } = "";
    public string Value { get; set; } = "";
    /// <summary>
    /// New entries start enabled unless a caller sets this to false.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public bool AutoTakeover { get; set; }
    public DateTimeOffset UpdatedUtc { get; set; }
}

public sealed class ProcmanRulesListResult
{
    public List<ProcmanRuleEntry> Rules { get; init; } = [];
}

public sealed class ProcmanRulesSaveArgs
{
    public ProcmanRuleEntry Rule { get; set; } = new();
}

public sealed class ProcmanRulesDeleteArgs
{
    public string ExecutablePath { get; set; } = "";
    public string Capability { get; set; } = "";
}

public sealed class ProcmanResponsivenessConfigArgs
{
    public bool Enabled { get; set; }
    /// <summary>
    /// Defaults give a busy threshold of 65 over 3 seconds, an idle threshold of 50 over 6 seconds,
    /// a 15-second cooldown and one adjustment per round; the candidate floor and Enabled default
    /// to zero and false.
    /// </summary>
    public int CpuBusyThreshold { get; set; } = 65;
    public int CpuBusySeconds { get; set; } = 3;
    public int CpuIdleThreshold { get; set; } = 50;
    public int CpuIdleSeconds { get; set; } = 6;
    public int CooldownSeconds { get; set; } = 15;
    public int MaxAdjustPerRound { get; set; } = 1;
    public int CandidateCpuFloorPercent { get; set; }
    public List<string> Exclusions { get; set; } = [];
}

public sealed class ProcmanResponsivenessEvent
{
    public DateTimeOffset TimeUtc { get; init; }
    public int Pid { get; init; }
    public string ExecutablePath { get; init; } = "";
    public string Action { get; init; } = "";
    public string Reason { get; init; } = "";
}

public sealed class ProcmanResponsivenessEventResult
{
    public List<ProcmanResponsivenessEvent> Events { get; init; } = [];
}
