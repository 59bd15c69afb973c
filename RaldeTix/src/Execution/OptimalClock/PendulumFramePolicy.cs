using RaldeTix.Execution.OptimalClock;
namespace RaldeTix.Services;

/// <summary>
/// 帧格钟摆使用值的准入规则：自动值须来自与当前平台和计时环境匹配的扫描或检测；自定义值须在当前
/// 来源下验证保存过。Win10 自备 DPC 路径只认 0.5000～1.0000ms，其余路径为 0.5000～15.6250ms。
/// </summary>
public static class PendulumFramePolicy
{
    private const string AlgorithmSuffix = "/algorithms-v1";

    /// <summary>The value frame mode holds: the verified custom value when selected, else the automatic one.</summary>
    public static uint Resolution(AppSettings settings)
        => settings.OptimalClockUseCustomResolution ? settings.OptimalClockCustomResolution100ns : settings.OptimalClockResolution100ns;

    public static bool Prepared(PendulumGlobalStatus global, AppSettings settings)
        => settings.OptimalClockUseCustomResolution ? CustomPrepared(global, settings) : AutomaticPrepared(global, settings);

    /// <summary>An automatic value saved for this platform and clock environment, within range.</summary>
    public static bool AutomaticPrepared(PendulumGlobalStatus global, AppSettings settings)
        => global.Ready && settings.OptimalClockScanUtc is not null
           && settings.OptimalClockScanEnvironment == global.ClockEnvironmentRevision
           && (global.ExperimentalWindows10
               ? settings.OptimalClockScanPlatform == global.PlatformId || (global.Win10Dpc is not null && settings.OptimalClockScanPlatform == global.PlatformId + AlgorithmSuffix)
               : settings.OptimalClockScanPlatform.Length == 0 || settings.OptimalClockScanPlatform == global.PlatformId)
           && InRange(global, settings.OptimalClockResolution100ns, 5000);

    /// <summary>
    /// Only a measured optimum counts: on Windows 10 the fixed 1ms DPC base record is prepared but
    /// is not an automatic optimum, only an algorithm result is.
    /// </summary>
    public static bool AutomaticOptimumPrepared(PendulumGlobalStatus global, AppSettings settings)
        => AutomaticPrepared(global, settings)
           && (!global.ExperimentalWindows10 || settings.OptimalClockScanPlatform == global.PlatformId + AlgorithmSuffix);

    /// <summary>The source a custom value is verified under; a different source invalidates it.</summary>
    public static string CustomSource(PendulumGlobalStatus global)
        => global.ExperimentalWindows10 ? global.PlatformId + "/custom-v1" : "global-timer/custom-v1";

    private static bool CustomPrepared(PendulumGlobalStatus global, AppSettings settings)
        => global.Ready && settings.OptimalClockCustomVerifiedUtc is not null
           && settings.OptimalClockCustomPlatform == CustomSource(global)
           && settings.OptimalClockCustomEnvironment == global.ClockEnvironmentRevision
           && InRange(global, settings.OptimalClockCustomResolution100ns, 5000);

    private static bool InRange(PendulumGlobalStatus global, uint value, uint minimum)
        => value >= minimum && value <= (global.ExperimentalWindows10 ? OptimalClockNative.OneMillisecond100ns : OptimalClockNative.Default100ns);
}
