namespace RaldeTix.Services;

/// <summary>更新地址的来源判定：固定服务器模式只接受各自主机的 HTTPS 地址。</summary>
internal static class UpdateUrlRewriter
{
    internal const string SelfHostedHost = "update.raldetix.example";

    internal static bool IsGitHubUrl(string url) =>
        Https(url) is { } host && (host is "github.com" or "api.github.com" ||
            host.EndsWith(".githubusercontent.com", StringComparison.Ordinal));

    internal static bool IsSelfHostedUrl(string url) => Https(url) == SelfHostedHost;

    /// <summary>
    /// Sends a self-hosted address to the server that the setting UpdateSelfHostedUrl names (for
    /// example a local server), keeping its path; with the setting empty, or for any other host, the
    /// address is left as it is.
    /// </summary>
    internal static string Rewrite(string url, string? server) =>
        string.IsNullOrWhiteSpace(server) || !IsSelfHostedUrl(url) ? url : server.TrimEnd('/') + new Uri(url).PathAndQuery;

    private static string? Https(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            ? uri.IdnHost.ToLowerInvariant() : null;
}
