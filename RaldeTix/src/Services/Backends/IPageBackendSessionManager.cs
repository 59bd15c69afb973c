namespace RaldeTix.Services.Backends;

/// <summary>栏目导航与游戏运行状态驱动的后端租约管理。</summary>
internal interface IPageBackendSessionManager
{
    PageBackendLease? Current { get; }
    /// <summary>
    /// Null means the game's running state is unknown, not that it stopped.
    /// </summary>
    bool? DeltaRunning { get; }
    event Action? Changed;
    void Navigate(string route);
    void ObserveDelta(bool? running);
}
