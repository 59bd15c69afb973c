/*
 * Reports SysMain, memory-agent and prefetch settings only when installed memory is at most 16
 * GiB, running the whole read on the inspection worker. Partial failures are collected as messages
 * and joined with spaces, so the status text is empty when every part was read.
 */
using Microsoft.Win32;
using RaldeTix.Services;

namespace RaldeTix.Inspection;

public static class LowMemoryInspection
{
    public static Task<LowMemoryStatus> ReadAsync() => InspectionScheduler.Run(ReadCoreAsync);

    private static async Task<LowMemoryStatus> ReadCoreAsync()
    {
        var total = PhysicalMemoryInspection.InstalledBytes();
        if (total is null or 0)
            return new LowMemoryStatus(null, null, null, null, null, null, "无法读取物理总内存。");
        // Above 16 GiB (17,179,869,184 bytes), only the total is returned and no settings are
        // read.
        if (total > 16UL * 1024 * 1024 * 1024)
            return new LowMemoryStatus(total, null, null, null, null, null, "");
        try
        {
            var errors = new List<string>();
            var service = SecurityFeatureInspection.ReadService("SysMain");
            // State 4 maps to true and 1 to false; any other state gives null, which is reported
            // below.
            bool? running = service.RuntimeState switch { 4 => true, 1 => false, _ => null };
            if (service.Exists != true || service.Start is not (2 or 3 or 4) || running is null)
                errors.Add("SysMain 状态待确认。" + service.Error);

            var (kept, pages, trim) = await SystemTweakInspection.QueryMmAgentAsync();
            if (kept is null || pages is null || trim is null)
                errors.Add("MMAgent 状态读取未完成。");

            var (prefetch, warning) = PrefetchInspection.Read(trim, null);
            if (prefetch is null)
                errors.Add(warning);
            return new LowMemoryStatus(
                total,
                service.Start,
                running,
                kept,
                pages,
                prefetch,
                string.Join(' ', errors));
        }
        catch (Exception ex)
        {
            // An exception keeps the known total but drops every partial result read so far.
            return new LowMemoryStatus(
                total,
                null,
                null,
                null,
                null,
                null,
                "低内存配置读取失败：" + ex.Message);
        }
    }

    internal static bool? EvaluatePrefetch(IReadOnlyList<int?> values, bool? preLaunchOn)
        => PrefetchInspection.Evaluate(values, preLaunchOn);
}
