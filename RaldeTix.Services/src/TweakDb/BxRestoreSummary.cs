namespace RaldeTix.Services.TweakDb;

/// <summary>
/// Outcome of IBxService.RestoreAllAsync: counts of restored and failed entries, plus error texts.
/// </summary>
public sealed class BxRestoreSummary
{
    public int Restored { get; init; }
    public int Failed { get; init; }
    public List<string> Errors { get; init; } = [];
}
