/*
 * Argument and data types plus a service contract for a runtime guard covering redistributable
 * entries, legacy IFEO cleanup, UE4 ACL repair and VC14 runtime work. The interface has six
 * members without bodies: status, enable, disable, mode selection, legacy IFEO cleanup and UE4 ACL
 * repair. Every other member has a default body that throws NotSupportedException, so an
 * implementation that leaves one out still compiles but fails when that member is called.
 */
namespace RaldeTix.Services;

public sealed class VcRedistInfo
{
    public required string DisplayName { get; init; }
    public required string Version { get; init; }
    public required string Architecture { get; init; }
}

/// <summary>
/// A positional record, so two entries with the same name and fingerprint compare equal by value.
/// </summary>
public sealed record RuntimeGuardLegacyEntry(string Name, string Fingerprint);

public sealed class RuntimeSelectModeArgs
{
    public RuntimeGuardMode Mode { get; set; }
}

public sealed class RuntimeCleanupLegacyArgs
{
    public List<RuntimeGuardLegacyEntry> Entries { get; set; } = [];
}

public sealed class RuntimeUe4RepairArgs
{
    public string ExpectedPath { get; set; } = "";
}

public interface IRuntimeGuardService
{
    Task<RuntimeGuardStatus> GetStatusAsync();
    Task<OperationResult> EnableAsync();
    Task<OperationResult> DisableAsync();
    Task<OperationResult> SelectModeAsync(RuntimeGuardMode mode);
    Task<OperationResult> CleanupLegacyIfeoAsync(IReadOnlyList<RuntimeGuardLegacyEntry> confirmedEntries);
    Task<OperationResult> RepairLegacyUe4AclAsync(string expectedPath);
    /// <summary>
    /// Many operations pair a preview with an action that takes a fingerprint string, such as
    /// PreviewNonCppAsync with RepairNonCppAsync; the signatures show that pairing, but nothing
    /// here enforces it.
    /// </summary>
    Task<NonCppRuntimePreview> PreviewNonCppAsync(CancellationToken token) { throw new NotSupportedException(); }
    Task<OperationResult> RepairNonCppAsync(string fingerprint, IProgress<string> progress, CancellationToken token) { throw new NotSupportedException(); }
    Task<OperationResult> RestoreNonCppAsync(IProgress<string> progress, CancellationToken token) { throw new NotSupportedException(); }
    /// <summary>
    /// The scope defaults to Vc14 when the caller passes none.
    /// </summary>
    Task<RuntimeFileUseScan> ScanFileUseAsync(CancellationToken token, RuntimeFileUseScope scope = RuntimeFileUseScope.Vc14) { throw new NotSupportedException(); }
    Task<RuntimeFileUseCloseResult> CloseFileUseAsync(RuntimeFileUseCloseArgs args, CancellationToken token) { throw new NotSupportedException(); }
    /// <summary>
    /// Baseline defaults to V144 on every member here that takes one, while strongMode has no
    /// default and must be passed.
    /// </summary>
    Task<RuntimeHighFpsPreview> PreviewHighFpsAsync(bool strongMode, Vc14Baseline baseline = Vc14Baseline.V144) { throw new NotSupportedException(); }
    Task<OperationResult> RepairHighFpsAsync(string fingerprint, bool strongMode, IProgress<string> progress, CancellationToken token, Vc14Baseline baseline = Vc14Baseline.V144) { throw new NotSupportedException(); }
    Task<RuntimeSafeUninstallPreview> PreviewSafeUninstallAsync(CancellationToken token) { throw new NotSupportedException(); }
    Task<OperationResult> SafeUninstallAllCppAsync(string fingerprint, bool allowTemporaryInstaller, IProgress<string> progress, CancellationToken token) { throw new NotSupportedException(); }
    Task<Vc14Scan> Scan14Async() { throw new NotSupportedException(); }
    /// <summary>
    /// Preview and repair both default to Full mode with no temporary installer, so calling either
    /// without those arguments assumes the same settings.
    /// </summary>
    Task<Vc14ReinstallPreview> Preview14RepairAsync(Vc14RepairMode mode = Vc14RepairMode.Full, bool allowTemporaryInstaller = false, Vc14Baseline baseline = Vc14Baseline.V144) { throw new NotSupportedException(); }
    Task<OperationResult> Repair14Async(string fingerprint, IProgress<string> progress, CancellationToken token, Vc14RepairMode mode = Vc14RepairMode.Full, bool allowTemporaryInstaller = false, Vc14Baseline baseline = Vc14Baseline.V144) { throw new NotSupportedException(); }
    Task<Vc14ForceReplacePreview> PreviewForceReplace14Async(CancellationToken token, Vc14Baseline baseline = Vc14Baseline.V144) { throw new NotSupportedException(); }
    Task<OperationResult> ForceReplace14Async(string fingerprint, IProgress<string> progress, CancellationToken token, Vc14Baseline baseline = Vc14Baseline.V144) { throw new NotSupportedException(); }
    Task<OperationResult> RestoreTemporaryInstallerAsync() { throw new NotSupportedException(); }
}
