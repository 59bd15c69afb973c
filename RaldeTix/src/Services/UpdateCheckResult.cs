namespace RaldeTix.Services;

/// <summary>一次更新检查的结论。</summary>
internal sealed record UpdateCheckResult(bool HasUpdate, UpdateManifest? Manifest);
