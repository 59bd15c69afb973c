using System.Reflection;

namespace RaldeTix.Services;

/// <summary>
/// 发布通道功能开关：由本构建的版本前缀（程序集信息版本，如 Alpha0.935）按 UpdateChannelPolicy.Prefix 判定。
/// 公测（Beta）版是受限测试版，不开放钟摆计划、帧格忽略定时器请求与运行库页面；其余构建全部开放。
/// </summary>
public static class ReleaseFeaturePolicy
{
    static readonly bool PublicTest = IsLimitedTest(
        typeof(ReleaseFeaturePolicy).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "");

    /// <summary>A Beta version (e.g. "Beta0.9") is the limited test build; Alpha, Release and untagged versions are not.</summary>
    internal static bool IsLimitedTest(string version) => UpdateChannelPolicy.Prefix(version) == UpdateReleaseKind.Beta;

    public static bool PendulumEnabled => !PublicTest;
    public static bool FrameTimerIgnoreEnabled => !PublicTest;
    public static bool RuntimeUiEnabled => !PublicTest;
}
