namespace RaldeTix.Services;

/// <summary>更新地址的来源判定：固定服务器模式只接受各自主机的 HTTPS 地址。</summary>
internal static class UpdateUrlRewriter
{
    internal const string SelfHostedHost = "update.raldetix.example";

    internal static bool IsGitHubUrl(string url) =>
        Https(url) is { } host && (host is "github.com" or "api.github.com" ||
            host.EndsWith(".githubusercontent.com", StringComparison.Ordinal));

    internal static bool IsSelfHostedUrl(string url) => Https(url) == SelfHostedHost;

    private static string? Https(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            ? uri.IdnHost.ToLowerInvariant() : null;
}
