/*
 * Message shapes for a process maintenance request and its report: the request carries process
 * snapshots identified by pid plus start time, and the report totals completed items and freed
 * memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace RaldeTix.Backends;

public sealed record BackgroundProcessDto(
    int Pid, long StartTimeUtcTicks, string ExecutablePath, string Name, double MemoryMb, string Category);

public sealed class ProcessMaintenanceArgs
{
    public List<BackgroundProcessDto> Processes { get; set; } = [];
}

public sealed record ProcessMaintenanceItem(int Pid, string Status, string Message, double MemoryMb);

public sealed record ProcessMaintenanceReport(
    IReadOnlyList<ProcessMaintenanceItem> Items,
    bool Cancelled)
{
    /// <summary>
    /// Status must equal "ok" exactly; "OK" or any other value counts toward neither total.
    /// </summary>
    public int Completed => Items.Count(item => item.Status == "ok");

    public double MemoryMb => Items.Where(item => item.Status == "ok").Sum(item => item.MemoryMb);
}
