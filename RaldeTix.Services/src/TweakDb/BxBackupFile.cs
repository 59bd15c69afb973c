namespace RaldeTix.Services.TweakDb;

/// <summary>
/// The document stored in optimize_backup.json.
/// </summary>
public sealed class BxBackupFile
{
    public List<BxBackupEntry> Entries { get; init; } = [];
}
