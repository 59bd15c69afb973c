namespace RaldeTix.Services;

/// <summary>
/// Preview of a force replace of the system 14.x DLLs; the run needs the same Fingerprint.
/// </summary>
public sealed record Vc14ForceReplacePreview(
    bool CanRun,
    string Blocker,
    string Fingerprint,
    IReadOnlyList<Vc14ForceReplaceItem> Items,
    string PayloadVersion,
    int ReplaceCount,
    int SkipCount,
    int MissingCount,
    int DowngradeCount,
    int AclRepairCount,
    int LockedCount)
{
    public Vc14Baseline Baseline { get; init; }
}
