namespace RaldeTix.Services.TweakDb;

/// <summary>一个条目的状态读数。</summary>
public sealed class BxItemStateDto
{
    public string SectionId { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>
    /// Applied has the same value as On, so the two cannot be told apart here.
    /// </summary>
    public BxState State { get; init; }
}
