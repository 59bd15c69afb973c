namespace RaldeTix.Services;

/// <summary>
/// State of one recording component in one installation; Fingerprint identifies the state the
/// user confirmed.
/// </summary>
public sealed class GameRecordingItem
{
    public string ComponentId { get; init; } = "";
    public string Title { get; init; } = "";
    public string InstallationRoot { get; init; } = "";
    public string FilePath { get; init; } = "";
    public string Fingerprint { get; init; } = "";
    public string State { get; init; } = "";
    public string Detail { get; init; } = "";
    public bool IsManaged { get; init; }
    public bool HasRecord { get; init; }
    public bool CanApply { get; init; }
    public bool CanRestore { get; init; }
    public bool NeedsReview { get; init; }
    public bool CanArchiveRecord { get; init; }
}
