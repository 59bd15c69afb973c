using RaldeTix.Services.Backends;

namespace RaldeTix.Services;

/// <summary>
/// 应用层服务入口。受限栏目（PageBackendSessionManager.Restricted）内取得的后端服务属于当前栏目租约，
/// 离开栏目时随租约停止；其他位置共用一份不属于任何栏目的实例。
/// </summary>
internal static class ServiceLocator
{
    /// <summary>
    /// Each service has a lazily created shared instance and a factory for a per-page instance.
    /// PageBackendSessions.Service picks one of them, and the route names decide which page leases
    /// own it.
    /// </summary>
    private static readonly Lazy<IGameRecordingService> SharedGameRecording = new(() => new BackendGameRecordingService());
    private static readonly Lazy<IShaderService> SharedShader = new(() => new BackendShaderService());
    private static readonly Lazy<ISystemTweakService> SharedSystemTweaks = new(() => new BackendSystemTweakService());
    private static readonly Lazy<INvProfileService> SharedNvProfile = new(() => new BackendNvProfileService());
    private static readonly Lazy<GameProcessMonitor> SharedGameMonitor = new(() => new GameProcessMonitor());
    private static readonly Lazy<IFrameService> SharedFrame = new(() => new FrameService());

    internal static IGameRecordingService GameRecording =>
        PageBackendSessions.Service(SharedGameRecording, () => new BackendGameRecordingService(), "gamemods");
    internal static IShaderService Shader =>
        PageBackendSessions.Service(SharedShader, () => new BackendShaderService(), "shader");
    internal static ISystemTweakService SystemTweaks =>
        PageBackendSessions.Service(SharedSystemTweaks, () => new BackendSystemTweakService(), "system");
    // The shader route's stop drains gpu as well (PageBackendSessions.NoteDrain), so its pages lease this too.
    internal static INvProfileService NvProfile =>
        PageBackendSessions.Service(SharedNvProfile, () => new BackendNvProfileService(), "nvsettings", "shader");
    /// <summary>
    /// GameMonitor and Frame never go through page leases. Every caller always gets the one shared
    /// instance.
    /// </summary>
    internal static GameProcessMonitor GameMonitor => SharedGameMonitor.Value;
    internal static IFrameService Frame => SharedFrame.Value;
    internal static GameTargetService GameTarget => GameTargetService.Default;
    /// <summary>
    /// Plugins and PluginRuntime are created together with the class, not on first use.
    /// </summary>
    internal static PluginManager Plugins { get; } = new();
    internal static PluginRuntime PluginRuntime { get; } = new();
}
