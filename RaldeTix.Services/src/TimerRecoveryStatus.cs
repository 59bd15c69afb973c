/*
 * Describes timer recovery: two boot tick settings read as text, device problem codes, and flags
 * left by an earlier recovery, from which HasOverride, NeedsAttention and a prioritized Summary
 * are derived.
 */
namespace RaldeTix.Services;

public sealed record TimerDeviceState(string InstanceId, int? ProblemCode)
{
    /// <summary>
    /// Only problem code 22 counts as disabled, and a null code counts as not disabled.
    /// </summary>
    public bool Disabled => ProblemCode == 22;
}

public sealed record TimerRecoveryStatus
{
    public bool BcdReadable { get; init; }
    public string DynamicTick { get; init; } = "";
    public string PlatformTick { get; init; } = "";
    public bool DevicesReadable { get; init; }
    public List<TimerDeviceState> Devices { get; init; } = new();
    public string BootId { get; init; } = "";
    public string Error { get; init; } = "";
    public bool RecoveryIncomplete { get; init; }
    public bool PendingRestart { get; init; }
    public string Fingerprint { get; init; } = "";

    /// <summary>
    /// Either tick value parsed as on counts as an override, and an empty value is off.
    /// </summary>
    public bool HasOverride => IsEnabled(DynamicTick) || IsEnabled(PlatformTick);
    /// <summary>
    /// An unreadable boot configuration also needs attention, even when no override is found.
    /// </summary>
    public bool NeedsAttention => HasOverride || RecoveryIncomplete || PendingRestart || !BcdReadable;

    public string Summary
    {
        get
        {
            // Checks run in priority order: a pending restart outranks an incomplete recovery,
            // which outranks an override, and only then does readability pick the last message,
            // with Error appended when it is unreadable.
            if (PendingRestart) return "计时器启动配置已恢复，需重启电脑后重新检测。";
            if (RecoveryIncomplete) return "上次计时器恢复未完成，请进入恢复页核对记录。";
            if (HasOverride) return "发现计时器启动覆盖，请进入恢复页核对。";
            return BcdReadable ? "两项计时器启动覆盖均未开启。" : "计时器启动配置待核对：" + Error;
        }
    }

    public static bool IsEnabled(string value)
    {
        // Normalizing makes " Yes " become "yes", so it returns true.
        string normalized = value.Trim().ToLowerInvariant();
        return normalized == "yes" || normalized == "true" || normalized == "1" || normalized == "是";
    }
    /// <summary>
    /// An empty value counts as known, and anything else must match an on or off form after the
    /// same normalizing, so "maybe" returns false.
    /// </summary>
    public static bool IsKnown(string value) => value.Length == 0 || IsEnabled(value) || value.Trim().ToLowerInvariant() is "no" or "false" or "0" or "否";
}
