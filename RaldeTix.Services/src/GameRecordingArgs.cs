namespace RaldeTix.Services;

/// <summary>
/// Changes one recording component in one installation. Restore puts the original back,
/// ArchiveRecord only archives a stale record, and neither replaces the component.
/// </summary>
public sealed class GameRecordingArgs
{
    public GameInstallationSelection? Selection { get; init; }
    public string InstallationRoot { get; init; } = "";
    public string ComponentId { get; init; } = "";
    public string ExpectedFingerprint { get; init; } = "";
    public bool Restore { get; init; }
    public bool ArchiveRecord { get; init; }
}
