/*
 * Init-only result of clock-source and HPET detection, with a flag for each action, backup and
 * restart states, and revision and fingerprint strings.
 */
namespace RaldeTix.Services;

public sealed record ClockEnvironmentStatus
{
    /// <summary>
    /// Starts as null despite its type, so callers must set it.
    /// </summary>
    public ClockEnvironmentSystem System { get; init; } = null!;
    public bool RecordsReadable { get; init; }
    public bool CanDefaultSource { get; init; }
    public bool CanDisableHpet { get; init; }
    public bool CanRestoreSource { get; init; }
    public bool CanRestoreHpet { get; init; }
    public bool SourceBackup { get; init; }
    public bool HpetBackup { get; init; }
    public bool PendingRestart { get; init; }
    public bool Incomplete { get; init; }
    public string Revision { get; init; } = "";
    public string Fingerprint { get; init; } = "";
    public string Message { get; init; } = "尚未检测计时源与 HPET 设备。";
}
