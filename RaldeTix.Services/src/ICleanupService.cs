namespace RaldeTix.Services;

public interface ICleanupService
{
    Task<List<CleanupTarget>> ScanAsync();
    Task<(double FreedMb, List<string> Skipped)> CleanAsync(IProgress<string>? progress = null);
    /// <summary>
    /// Clears the shared system shader caches; the caller decides whether shared cleanup is allowed.
    /// </summary>
    Task<ShaderCacheCleanupResult> CleanShaderCachesAsync(IProgress<string>? progress = null, CancellationToken token = default);
}
