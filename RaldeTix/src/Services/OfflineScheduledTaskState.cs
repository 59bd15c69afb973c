namespace RaldeTix.Services;

/// <summary>脱机助手计划任务的核对结论：不存在、属于本程序、指向其他程序或无法读取。</summary>
public enum OfflineScheduledTaskState
{
    Absent,
    Registered,
    Foreign,
    /// <summary>
    /// Kept distinct from Absent: the task exists or may exist but could not be read.
    /// </summary>
    Unknown
}
