namespace RaldeTix.Services.TweakDb;

/// <summary>
/// Readable is false only when the backup file exists but cannot be read; Error then says why.
/// </summary>
public sealed class BxBackupStatus
{
    public bool Readable { get; init; }
    public int Count { get; init; }
    public List<BxBackupEntry> Entries { get; init; } = [];
    public string Error { get; init; } = "";
}
