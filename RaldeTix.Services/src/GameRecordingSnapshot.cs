namespace RaldeTix.Services;

public sealed class GameRecordingSnapshot
{
    public List<GameRecordingItem> Items { get; init; } = [];
    /// <summary>
    /// False when some installation could not be read, so Items may miss roots.
    /// </summary>
    public bool Complete { get; init; }
    public int RecordCount { get; init; }
    public bool RecoveryReadFailed { get; init; }
    public string Message { get; init; } = "";
}
