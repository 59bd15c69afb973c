using System.IO;
using System.Text.RegularExpressions;

namespace RaldeTix.Services;

/// <summary>更新检查共用的安装位置、版本解析与清单地址规则。</summary>
internal static class UpdateService
{
    internal static bool IsInstalledCopyAt(string? installLocation, string baseDirectory) =>
        !string.IsNullOrWhiteSpace(installLocation) && Path.IsPathFullyQualified(installLocation) &&
        string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(installLocation)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDirectory)), StringComparison.OrdinalIgnoreCase);

    /// <summary>Accepts an optional "v" and release tag before 2 to 4 numeric parts, e.g. "Beta1.2.3".</summary>
    internal static bool TryParseVersion(string? text, out Version version)
    {
        var match = Regex.Match(text ?? "", @"^\s*v?(?:PreAlpha|OpenAlpha|Alpha|Beta|Release)?[\s_-]*v?\s*(\d+(?:\.\d+){1,3})\s*$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        if (match.Success && Version.TryParse(match.Groups[1].Value, out var parsed))
        {
            version = parsed;
            return true;
        }
        version = new Version(0, 0);
        return false;
    }

    /// <summary>Missing build or revision parts count as 0, so 1.2 equals 1.2.0.0.</summary>
    internal static int CompareVersions(Version left, Version right) => Normalize(left).CompareTo(Normalize(right));

    internal static string SelfHostedManifest(UpdateChannel channel) =>
        $"https://{UpdateUrlRewriter.SelfHostedHost}/raldetix/{(UpdateChannelPolicy.Normalize(channel) == UpdateChannel.Internal ? "internal" : "public")}/manifest.json";

    private static Version Normalize(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
