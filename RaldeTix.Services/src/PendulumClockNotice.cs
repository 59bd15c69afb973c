namespace RaldeTix.Services;

/// <summary>
/// One recorded case of the held resolution being overridden or lost; RecoveredUtc stays null
/// until the resolution is seen back at the requested value.
/// </summary>
public sealed record PendulumClockNotice
{
    public DateTimeOffset FirstSeenUtc { get; init; }
    public uint Requested100ns { get; init; }
    public uint Observed100ns { get; init; }
    public string Message { get; init; } = "";
    public DateTimeOffset? RecoveredUtc { get; init; }
}
