namespace RaldeTix.Services;

/// <summary>
/// Snapshot of one system DLL's security: the full SDDL (DACL, owner, group), the owner and group
/// SIDs, whether the DACL is protected from inheritance, and the two effective checks the force
/// replace relies on.
/// </summary>
internal sealed record Vc14FileAcl(string Sddl, string OwnerSid, string GroupSid, bool DaclProtected, bool UsersCanRead, bool AdminsCanWrite)
{
    /// <summary>No snapshot: empty strings and false flags, so restore steps are skipped.</summary>
    internal static readonly Vc14FileAcl Unknown = new("", "", "", false, false, false);
}
