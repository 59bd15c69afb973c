namespace RaldeTix.Services.TweakDb;

/// <summary>要作废的缓存：appx、task 或 all。</summary>
public sealed class BxCacheInvalidateArgs
{
    public string? What { get; init; }
}
