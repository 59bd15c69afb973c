namespace RaldeTix.Services;

/// <summary>恢复页缓存清理参数：游戏本地缓存与驱动/系统共享缓存分别选择。</summary>
public sealed class ShaderRecoveryCleanArgs
{
    public GameInstallationSelection? Selection { get; init; }
    /// <summary>
    /// Both flags default to false, so an omitted flag leaves that cache unselected.
    /// </summary>
    public bool GameCache { get; init; }
    public bool NvidiaCache { get; init; }
}
