namespace RaldeTix.Services;

/// <summary>
/// Id, Kind and State are required, so an object initializer that omits any of them does not
/// compile.
/// </summary>
public sealed class ReconcileItem
{
    public required string Id { get; init; }
    public required string Kind { get; init; }  // what is it? (rule, artifact, mode, runtime, profile, support)
    public required string State { get; init; }  // what state is it in? (enabled, applied, stale, orphan, etc.)
    public bool HasBackup { get; init; }  // can we restore this from backup?
    public string Detail { get; init; } = "";  // optional human-readable detail
}

public sealed class RecoveryScope
{
    public required string Id { get; init; }  // recovery operation identifier
    public required string Description { get; init; }  // what will this recovery do?
    public required bool Available { get; init; }  // can this recovery actually run?
    public int AffectedCount { get; init; }  // how many items does it cover (e.g., 5 stale rules)?
    public string Reason { get; init; } = "";  // optional human-readable reason why a scope is unavailable
}

public sealed class ReconcileSnapshot
{
    public required string Module { get; init; }  // "rules" or similar module name
    public required string Summary { get; init; }  // human-scannable summary (e.g., "12 active, 3 stale")
    public required bool Complete { get; init; }  // is the inventory complete?
    /// <summary>
    /// These default to empty arrays, so a snapshot built without items or scopes does not hold
    /// null here unless null is set explicitly.
    /// </summary>
    public IReadOnlyList<ReconcileItem> Items { get; init; } = Array.Empty<ReconcileItem>();  // items in the inventory
    public IReadOnlyList<RecoveryScope> RecoveryScopes { get; init; } = Array.Empty<RecoveryScope>();  // recovery operations available (some may be unavailable with reason)
}

public sealed class RecoverArgs
{
    public string Scope { get; init; } = "";
}

public sealed class RecoverOutcome
{
    public required string Scope { get; init; }  // which recovery scope was executed
    public required bool Success { get; init; }  // did it succeed?
    /// <summary>
    /// Success and Verified are separate, so a run can report success while its end state is
    /// unverified. VerifiedSnapshot is optional either way.
    /// </summary>
    public required bool Verified { get; init; }  // is the final state verified?
    public ReconcileSnapshot? VerifiedSnapshot { get; init; }  // optional: inventory after recovery
    public string Message { get; init; } = "";  // optional human message (e.g., "Restored 7 rules")
}
