/*
 * Models a snapshot of a machine's memory settings and decides, for machines at or below 16 GiB,
 * which memory actions still need changing and whether enough was read to judge that. A SHA-256
 * fingerprint identifies the exact snapshot, and the apply-arguments record pairs an action with
 * such a string. A static helper filters displayed tweaks by capacity, and a session record holds
 * the stage, timestamps and match results of a manual Asd run.
 */
using System.Text;

namespace RaldeTix.Services;

public sealed record LowMemoryStatus(
    ulong? TotalBytes,
    int? SysMainStart = null,
    bool? SysMainRunning = null,
    bool? CompressionEnabled = null,
    bool? CombiningEnabled = null,
    bool? PrefetchDisabled = null,
    string Error = "")
{
    /// <summary>
    /// 16 GiB is 17,179,869,184 bytes, and a capacity exactly equal to it still counts as low.
    /// </summary>
    public const ulong LimitBytes = 16UL * 1024 * 1024 * 1024;

    /// <summary>
    /// A null or zero capacity is unknown, so it is never treated as low.
    /// </summary>
    public bool IsLowCapacity => TotalBytes is > 0 and <= LimitBytes;

    public bool CapacityKnown => TotalBytes is not null and not 0;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so above the limit a known capacity is enough. At or below
    /// it, every probe needs a value, Error must be empty, and the SysMain start value must be 2, 3
    /// or 4.
    /// </summary>
    public bool Complete => CapacityKnown && (!IsLowCapacity || Error.Length == 0 &&
                            SysMainStart is 2 or 3 or 4 && SysMainRunning is not null &&
                            CompressionEnabled is not null && CombiningEnabled is not null &&
                            PrefetchDisabled is not null);

    /// <summary>
    /// Returns true when a setting should change, false when it is fine, and null when unknown. For
    /// example, SysMain start 3 and running gives false, while start 2 with running unknown gives
    /// null.
    /// </summary>
    public bool? Needs(LowMemoryAction action) => action switch
    {
        LowMemoryAction.SysMain => SysMainStart == 4 || SysMainRunning == false
            ? true
            : SysMainStart is 2 or 3 && SysMainRunning == true
                ? false
                : null,
        LowMemoryAction.MemoryCompression => CompressionEnabled is { } value ? !value : null,
        LowMemoryAction.PageCombining => CombiningEnabled is { } value ? !value : null,
        LowMemoryAction.Prefetch => PrefetchDisabled is { } value ? !value : null,
        _ => null
    };

    public bool NeedsAttention => IsLowCapacity &&
                                  Enum.GetValues<LowMemoryAction>().Any(a => Needs(a) == true);

    /// <summary>
    /// SysMain and Prefetch can be judged from their own fields even when other probes failed; the
    /// other actions need a complete snapshot.
    /// </summary>
    public bool CanCheckTarget(LowMemoryAction action) =>
        Complete || (
            action == LowMemoryAction.SysMain ? SysMainStart is 2 or 3 or 4 && SysMainRunning is not null :
            action == LowMemoryAction.Prefetch ? PrefetchDisabled is not null : false);

    public bool CanRepairSysMain => IsLowCapacity && CanCheckTarget(LowMemoryAction.SysMain) &&
                                    Needs(LowMemoryAction.SysMain) == true;

    public bool Ready => IsLowCapacity && Complete && !NeedsAttention;

    /// <summary>
    /// Every field, including Error, goes into the hash, so any change yields a different hex
    /// string; null values format as empty text.
    /// </summary>
    public string Fingerprint => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
        Encoding.UTF8.GetBytes($"{TotalBytes}|{SysMainStart}|{SysMainRunning}|{CompressionEnabled}|{CombiningEnabled}|{PrefetchDisabled}|{Error}")));
}


public static class LowMemoryPolicy
{
    /// <summary>
    /// The first two listed tweaks are always hidden, and compression and page combining are hidden
    /// only when capacity is known and at or below the limit.
    /// </summary>
    public static bool ShowUpTweak(SystemTweak tweak, ulong? totalBytes)
        => tweak is not (SystemTweak.HardwareGpuScheduling or SystemTweak.SysMainMemorySupport) &&
           (totalBytes is not (> 0 and <= LowMemoryStatus.LimitBytes) ||
            tweak != SystemTweak.MemoryCompression && tweak != SystemTweak.PageCombining);
}

public sealed record LowMemoryApplyArgs(
    LowMemoryAction Action,
    string Fingerprint,
    bool RestorePrefetch = false);

public sealed record ManualAsdSession
{
    public int Schema { get; init; } = 1;
    public string Id { get; init; } = "";
    public string Owner { get; init; } = "";
    public string DriverKey { get; init; } = "";
    public GameInstallationSelection Selection { get; init; } = new();
    public string SystemRoot { get; init; } = "";
    public DateTimeOffset StartedUtc { get; init; }
    public DateTimeOffset? CleanedUtc { get; init; }
    public DateTimeOffset? CheckedUtc { get; init; }
    public ManualAsdStage Stage { get; init; } = ManualAsdStage.Empty;
    public string Message { get; init; } = "";
    public string MatchedFile { get; init; } = "";
    public long MatchedBytes { get; init; }
}
