namespace RaldeTix.Services;

/// <summary>界面使用的发布通道功能开关，规则见 ReleaseFeaturePolicy。</summary>
public static class ReleaseFeatures
{
    /// <summary>
    /// Same value as the policy, fixed for the life of the process.
    /// </summary>
    public static bool RuntimeUiEnabled => ReleaseFeaturePolicy.RuntimeUiEnabled;
}
