/*
 * Records for scanned runtime files, a repair preview over those files, repair arguments carrying
 * a fingerprint, and a Windows-only DLSS indicator status.
 */
using System.Runtime.Versioning;

namespace RaldeTix.Services;

public sealed record NonCppRuntimeFile(
    string Name,
    string Architecture,
    string Status,
    string Detail,
    bool NeedsRepair,
    bool OsManaged)
{
    public string ObservedHash { get; init; } = "";
}

public sealed record NonCppRuntimePreview(
    bool CanRepair,
    string Blocker,
    string Fingerprint,
    IReadOnlyList<NonCppRuntimeFile> Files)
{
    public bool RecoveryPending { get; init; }
    /// <summary>
    /// Defaults to the moment the record is created unless an initializer sets it.
    /// </summary>
    public DateTimeOffset ScannedUtc { get; init; } = DateTimeOffset.UtcNow;
}

public sealed class NonCppRuntimeRepairArgs
{
    public string Fingerprint { get; set; } = "";
}

[SupportedOSPlatform("windows")]
public sealed record NvDlssIndicatorStatus(bool? Enabled, bool CanSet, string Detail, uint? StoredValue = null);
