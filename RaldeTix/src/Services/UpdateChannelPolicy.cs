/*
 * Holds the pure rules for update channel, server and mode settings: normalization of unlisted
 * enum values to defaults, display texts, and filters. Releases are classified from prefixes in
 * their version and display texts. The manifest channel field is used only when both texts are
 * plain numeric versions. Server rules choose manifest sources and accept download URLs, and the
 * mode rules compare two settings after normalizing all three choices.
 */
namespace RaldeTix.Services;

using System.Text.RegularExpressions;

/// <summary>更新通道的显示和匹配规则。</summary>
internal static class UpdateChannelPolicy
{
    /// <summary>
    /// Every value except Internal, including undefined numbers, counts as Public.
    /// </summary>
    internal static UpdateChannel Normalize(UpdateChannel channel) => channel == UpdateChannel.Internal
        ? UpdateChannel.Internal : UpdateChannel.Public;

    internal static string Name(UpdateChannel channel) => Normalize(channel) == UpdateChannel.Internal
        ? "内测通道" : "公测通道";

    internal static UpdateReleaseKind Prefix(string text)
    {
        // The prefix must be followed by a digit, after optional separators and an optional "v".
        // For example, "Alpha_0.9" gives Alpha, "vBeta 1" gives Beta, "PreAlpha2" gives Local, and
        // "1.2.3" gives Unknown. OpenAlpha also maps to Alpha through the EndsWith check.
        var match = Regex.Match(text ?? "", @"^\s*v?(PreAlpha|OpenAlpha|Alpha|Beta|Release)[\s_-]*v?\s*\d",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        if (!match.Success) return UpdateReleaseKind.Unknown;
        string prefix = match.Groups[1].Value;
        if (prefix.Equals("PreAlpha", StringComparison.OrdinalIgnoreCase)) return UpdateReleaseKind.Local;
        if (prefix.EndsWith("Alpha", StringComparison.OrdinalIgnoreCase)) return UpdateReleaseKind.Alpha;
        return prefix.Equals("Beta", StringComparison.OrdinalIgnoreCase)
            ? UpdateReleaseKind.Beta : UpdateReleaseKind.Release;
    }

    internal static UpdateReleaseKind Classify(string version, string display, string? channel = null, bool prerelease = false)
    {
        // When both texts carry a prefix, the kind checked first wins, in the order Local, Alpha,
        // Beta, Release. For example, version "1.2" with display "Beta1.2" gives Beta.
        var kinds = new[] { Prefix(version), Prefix(display) };
        if (kinds.Contains(UpdateReleaseKind.Local)) return UpdateReleaseKind.Local;
        if (kinds.Contains(UpdateReleaseKind.Alpha)) return UpdateReleaseKind.Alpha;
        if (kinds.Contains(UpdateReleaseKind.Beta)) return UpdateReleaseKind.Beta;
        if (kinds.Contains(UpdateReleaseKind.Release)) return UpdateReleaseKind.Release;
        // 旧清单没有显示前缀；仅接受 Release 字段和版本号都安全的结构。
        if (!SafeVersion(version) || !SafeVersion(display)) return UpdateReleaseKind.Unknown;
        // This is reached only for blank or numeric versions such as "1.2.3"; "1.2-rc" returns
        // Unknown above. An unrecognized or missing channel falls back to the prerelease flag.
        return channel?.Trim().ToLowerInvariant() switch
        {
            "alpha" or "internal" => UpdateReleaseKind.Alpha,
            "beta" => UpdateReleaseKind.Beta,
            "release" or "stable" => UpdateReleaseKind.Release,
            _ => prerelease ? UpdateReleaseKind.Alpha : UpdateReleaseKind.Release
        };
    }

    /// <summary>
    /// Release and Beta pass on every channel, Alpha passes only on Internal, and Local and Unknown
    /// never pass.
    /// </summary>
    internal static bool Allows(UpdateChannel channel, UpdateReleaseKind kind)
    {
        return kind is UpdateReleaseKind.Release or UpdateReleaseKind.Beta ||
            Normalize(channel) == UpdateChannel.Internal && kind == UpdateReleaseKind.Alpha;
    }

    /// <summary>
    /// Passes prerelease as false, so an unprefixed manifest with no channel field counts as
    /// Release.
    /// </summary>
    internal static bool Allows(UpdateChannel channel, UpdateManifest manifest) =>
        Allows(channel, Classify(manifest.Version, manifest.DisplayVersion, manifest.Channel, false));

    /// <summary>
    /// True only for an available update that classifies as Beta, has a version that parses, and
    /// compares greater than current.
    /// </summary>
    internal static bool IsNewerBeta(UpdateCheckResult? result, Version current)
    {
        if (result?.HasUpdate != true) return false;
        var manifest = result.Manifest;
        return manifest != null && Classify(manifest.Version, manifest.DisplayVersion, manifest.Channel, false) == UpdateReleaseKind.Beta
            && UpdateService.TryParseVersion(manifest.Version, out var latest)
            && UpdateService.CompareVersions(latest, current) > 0;
    }

    internal static bool SafeVersion(string value) => string.IsNullOrWhiteSpace(value) ||
        Regex.IsMatch(value.Trim(), @"^v?\d+(\.\d+){1,3}$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
}

/// <summary>更新服务器来源的规则。</summary>
internal static class UpdateServerPolicy
{
    /// <summary>
    /// Undefined numeric values fall back to SelfHosted, so an unlisted stored value behaves like
    /// the self-hosted server.
    /// </summary>
    internal static UpdateServer Normalize(UpdateServer server) =>
        !Enum.IsDefined(server) ? UpdateServer.SelfHosted : server;

    internal static UpdateServer EffectiveServer(AppSettings settings) => Normalize(settings.UpdateServer);

    internal static string Name(UpdateServer server) => Normalize(server) switch
    {
        UpdateServer.Github => "仅 GitHub",
        UpdateServer.SelfHosted => "仅自建服务器",
        _ => "自动（GitHub 优先）"
    };

    internal static string Description(UpdateServer server) => Normalize(server) switch
    {
        UpdateServer.Github => "从 GitHub 检查并下载更新，连接失败时可手动切换服务器。",
        UpdateServer.SelfHosted => "默认服务器：从国内自建服务器检查并下载，支持文件替换和全量更新。",
        _ => "优先从 GitHub 检查并下载，失败后尝试自建服务器。"
    };

    internal static IEnumerable<string> ManifestSources(UpdateConfig config, AppSettings settings)
    {
        // Github uses one fixed releases query, and SelfHosted asks UpdateService for the
        // channel's manifest. Any other server uses the internal URLs for the Internal channel
        // when that list is non-empty, otherwise ManifestUrls, or an empty list when ManifestUrls
        // is null.
        return EffectiveServer(settings) switch
        {
            UpdateServer.Github => new[] { "https://api.github.com/repos/TalvoZa/RaldeTix/releases?per_page=100" },
            UpdateServer.SelfHosted => new[] { UpdateService.SelfHostedManifest(settings.UpdateChannel) },
            _ => UpdateChannelPolicy.Normalize(settings.UpdateChannel) == UpdateChannel.Internal &&
                config.InternalManifestUrls.Count > 0 ? config.InternalManifestUrls : config.ManifestUrls ?? new List<string>()
        };
    }
    /// <summary>
    /// The default arm accepts every URL, so only Github and SelfHosted restrict where downloads
    /// come from.
    /// </summary>
    internal static bool Allows(UpdateServer server, string url) => Normalize(server) switch
    {
        UpdateServer.Github => UpdateUrlRewriter.IsGitHubUrl(url),
        UpdateServer.SelfHosted => UpdateUrlRewriter.IsSelfHostedUrl(url),
        _ => true
    };
}

/// <summary>更新方式的显示和规则。</summary>
internal static class UpdateModePolicy
{
    /// <summary>
    /// Every value except FullUpdate, including undefined numbers, counts as Patch.
    /// </summary>
    internal static UpdateMode Normalize(UpdateMode mode) =>
        mode is UpdateMode.FullUpdate ? UpdateMode.FullUpdate : UpdateMode.Patch;

    internal static string Name(UpdateMode mode) => Normalize(mode) switch
    {
        UpdateMode.FullUpdate => "全量更新",
        _ => "仅替换变更文件"
    };

    internal static string Description(UpdateMode mode) => Normalize(mode) switch
    {
        UpdateMode.FullUpdate => "从所选服务器下载完整安装包并更新。",
        _ => "默认方式：比对文件，只下载和替换变化内容；失败时自动回退全量更新。"
    };

    /// <summary>
    /// Values are compared after normalization, so an undefined stored server equals SelfHosted and
    /// an undefined channel equals Public.
    /// </summary>
    internal static bool SameSelection(AppSettings first, AppSettings second) =>
        Normalize(first.UpdateMode) == Normalize(second.UpdateMode) &&
        UpdateServerPolicy.Normalize(first.UpdateServer) == UpdateServerPolicy.Normalize(second.UpdateServer) &&
        UpdateChannelPolicy.Normalize(first.UpdateChannel) == UpdateChannelPolicy.Normalize(second.UpdateChannel);
}
