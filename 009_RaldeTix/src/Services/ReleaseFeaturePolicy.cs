using System.Reflection;
using System.Text.RegularExpressions;

namespace RaldeTix.Services;

/// <summary>
/// 发布通道功能开关：由本构建的版本前缀（程序集信息版本，如 Alpha0.935）决定。
/// 钟摆计划与帧格忽略定时器请求只在内测（Alpha/PreAlpha）构建开放，公测和正式版不开放；
/// 运行库页面不在公测（Beta）测试版开放。
/// </summary>
public static class ReleaseFeaturePolicy
{
    internal static readonly string BuildVersion =
        typeof(ReleaseFeaturePolicy).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";

    static string Prefix => Regex.Match(BuildVersion, @"^\s*v?(PreAlpha|OpenAlpha|Alpha|Beta|Release)[\s_-]*v?\s*\d",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase).Groups[1].Value.ToLowerInvariant();

    static bool Internal => Prefix is "prealpha" or "openalpha" or "alpha";

    public static bool PendulumEnabled => Internal;
    public static bool FrameTimerIgnoreEnabled => Internal;
    public static bool RuntimeUiEnabled => Prefix != "beta";
}
