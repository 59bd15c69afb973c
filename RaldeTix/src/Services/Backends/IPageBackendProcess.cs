namespace RaldeTix.Services.Backends;

/// <summary>栏目租约持有的后端进程：租约结束时须由它确认退出。</summary>
internal interface IPageBackendProcess
{
    string ModuleId { get; }
    bool ExitConfirmed { get; }
    /// <summary>
    /// This is independent of ExitConfirmed, and both are exposed separately.
    /// </summary>
    bool RequiresAttention { get; }
    Task StopForPageAsync();
}
