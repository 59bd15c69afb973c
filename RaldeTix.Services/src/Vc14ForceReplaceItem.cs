namespace RaldeTix.Services;

/// <summary>
/// One system 14.x DLL in a force-replace preview; Status is "ok", "replace", "acl", "absent" or
/// "blocked".
/// </summary>
public sealed record Vc14ForceReplaceItem(
    string Architecture,
    string File,
    string CurrentVersion,
    string ExpectedVersion,
    string Status,
    string Detail,
    bool InUse,
    bool Downgrade,
    bool AclBroken,
    bool Locked);
