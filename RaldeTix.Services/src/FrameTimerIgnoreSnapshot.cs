namespace RaldeTix.Services;

/// <summary>
/// State of the per-process timer request ignore; the clock readings are set only while every
/// instance is held without errors.
/// </summary>
public sealed record FrameTimerIgnoreSnapshot
{
    public bool Supported { get; set; }
    public bool ExperimentalWindows10 { get; init; }
    public bool? PolicyAccepted { get; init; }
    public bool Maintaining { get; init; }
    public bool HasError { get; init; }
    public bool RestorePending { get; init; }
    public int BackupCount { get; init; }
    public int InstanceCount { get; init; }
    public int AppliedCount { get; init; }
    public bool IgnoreApplied { get; init; }
    public bool? LegacyGlobalReachable { get; init; }
    public bool PostApplyReachabilityConfirmed { get; init; }
    public uint? BeforePolicyClock100ns { get; init; }
    public uint? AfterPolicyClock100ns { get; init; }
    public double? SystemCurrentMilliseconds { get; init; }
    public double? RequestlessGranularityMilliseconds { get; init; }
    public string Message { get; init; } = "尚未核对定时器请求忽略";
    public DateTimeOffset UpdatedUtc { get; init; }
}
