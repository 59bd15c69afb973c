namespace RaldeTix.Services;

/// <summary>
/// Preview of one 14.x repair stage; the repair runs only with the same Fingerprint, and Blocker
/// is empty when CanRepair is true.
/// </summary>
public sealed record Vc14ReinstallPreview(
    Vc14Scan Scan,
    IReadOnlyList<Vc14RemovalPlanItem> RemovalPlan,
    string Fingerprint,
    bool CanRepair,
    string Blocker)
{
    public SafeInstallerPreparation? TemporaryInstaller { get; init; }
    public Vc14Baseline Baseline { get; init; }
}
