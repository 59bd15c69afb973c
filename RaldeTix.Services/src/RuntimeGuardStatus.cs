namespace RaldeTix.Services;

/// <summary>
/// IFEO counts: IfeoCount = IfeoManagedCount + IfeoExternalCount; the Scope counts cover only the
/// targets of the current guard mode, out of IfeoTotal.
/// </summary>
public sealed class RuntimeGuardStatus
{
    public bool IfeoApplied { get; init; }
    public int IfeoTotal { get; init; }
    public int IfeoCount { get; init; }
    public int IfeoManagedCount { get; init; }
    public int IfeoExternalCount { get; init; }
    public int ScopeManagedCount { get; init; }
    public int ScopeBlockedCount { get; init; }
    public bool IfeoRestorePending { get; init; }
    public bool Ue4PrereqDenied { get; init; }
    public bool Ue4RestorePending { get; init; }
    public string GuardIssue { get; init; } = "";
    public List<VcRedistInfo> InstalledRedists { get; init; } = [];
}
