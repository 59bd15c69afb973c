namespace RaldeTix.Services;

/// <summary>只携带游戏安装目录选择的命令参数。</summary>
public sealed class GameInstallationArgs
{
    /// <summary>
    /// Null leaves the choice to GameInstallationScope.Enter, which rejects it for writes when
    /// several installs exist.
    /// </summary>
    public GameInstallationSelection? Selection { get; init; }
}
