namespace RaldeTix.Services;

/// <summary>电脑清理结果。</summary>
public sealed class CleanupResultDto
{
    public double FreedMb { get; init; }
    public List<string> Skipped { get; init; } = [];
}
