namespace RaldeTix.Services;

/// <summary>
/// cpuframe.topology 的结果：处理器名称与物理核心、逻辑处理器数量。
/// </summary>
public sealed class CpuTopology
{
    public string CpuName { get; init; } = "";
    public int PhysicalCores { get; init; }
    public int LogicalProcessors { get; init; }
}
