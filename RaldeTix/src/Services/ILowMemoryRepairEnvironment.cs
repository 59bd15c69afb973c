namespace RaldeTix.Services;

/// <summary>低内存配置修正所用的系统接口：阻断条件、检测、预读取备份，以及修改与恢复。</summary>
internal interface ILowMemoryRepairEnvironment
{
    string? Blocker();
    Task<LowMemoryStatus> ReadAsync();
    bool HasPrefetchBackup();
    Task<OperationResult> RestorePrefetchAsync();
    Task<OperationResult> ApplyAsync(LowMemoryAction action);
}
