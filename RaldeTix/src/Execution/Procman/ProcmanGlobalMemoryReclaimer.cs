using System.Runtime.InteropServices;
using RaldeTix.Services;

namespace RaldeTix.Execution.Procman;

/// <summary>
/// 激进（全局）回收：NtSetSystemInformation(SystemMemoryListInformation) 依次请求清空全部工作集与
/// 清除低优先级待备列表。需要 SeProfileSingleProcessPrivilege（管理员）。不强制写回修改页列表。
/// </summary>
internal static class ProcmanGlobalMemoryReclaimer
{
    private const int SystemMemoryListInformation = 80;
    private const int MemoryEmptyWorkingSets = 2;
    private const int MemoryPurgeLowPriorityStandbyList = 5;

    /// <summary>
    /// The call returns an NTSTATUS; zero is success and anything else is reported in hex.
    /// </summary>
    [DllImport("ntdll.dll")] private static extern int NtSetSystemInformation(int infoClass, ref int command, int length);

    internal static ProcmanMemoryTrimReport Trim(Func<bool> allowed)
    {
        var before = ProcmanMemoryTelemetryReader.Read();
        var items = new List<ProcmanMemoryTrimItem>();
        try
        {
            // The privilege is held across both requests and released when the try block ends.
            using var privilege = FramePriorityPrivilege.Acquire("SeProfileSingleProcessPrivilege");
            // Working sets are emptied before the low-priority standby list is purged.
            foreach (var (command, name) in new[] { (MemoryEmptyWorkingSets, "全局工作集"), (MemoryPurgeLowPriorityStandbyList, "低优先级待备列表") })
            {
                // The allowed check runs before each step, so a stop or policy change between the
                // two requests skips the second one.
                if (!allowed()) { items.Add(new(0, name, "skipped", "回收条件已变化，未执行。")); continue; }
                // The command is copied to a local because the call takes it by reference.
                var value = command;
                var status = NtSetSystemInformation(SystemMemoryListInformation, ref value, sizeof(int));
                items.Add(status == 0 ? new(0, name, "requested", "已请求回收。") : new(0, name, "failed", $"请求失败：NTSTATUS 0x{status:X8}"));
            }
        }
        catch (Exception ex) { items.Add(new(0, "全局回收", "failed", "权限不足或请求失败：" + ex.Message)); }
        var requested = items.Count(i => i.Status == "requested");
        // The count is out of two; for example one success and one skip gives "1/2". Telemetry
        // from before and after is attached either way.
        return new(items, requested == 0 ? "全局回收未执行。" : $"全局回收已请求 {requested}/2 项；工作集可能回涨，不能按工作集减少量推算实际释放的物理内存。",
            before, ProcmanMemoryTelemetryReader.Read());
    }
}
