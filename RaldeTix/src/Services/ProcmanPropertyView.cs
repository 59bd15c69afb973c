using System.Diagnostics;

namespace RaldeTix.Services;

public sealed record ProcmanPropertyAccess(bool PermissionDenied);

/// <summary>
/// The process page's reading of one instance's properties, taken from the procman detail: the raw
/// priority class, the display names the page's combos match, and whether access was denied.
/// </summary>
public sealed class ProcmanPropertyView
{
    public bool IdentityOk { get; init; }
    public string IdentityError { get; init; } = "";
    public ProcmanPropertyAccess Access { get; init; } = new(false);
    /// <summary>Win32 priority class, e.g. 0x80 for High; 0 when it could not be read.</summary>
    public int PriorityClass { get; init; }
    public string Affinity { get; init; } = "";
    /// <summary>"非常低", "低", "普通" or "高"; empty when unread.</summary>
    public string IoPriority { get; init; } = "";
    public int? MemoryPriority { get; init; }
    /// <summary>0 to 4; -1 when unread.</summary>
    public int GpuPriority { get; init; } = -1;
    public string GpuPreference { get; init; } = "";
    /// <summary>"开启" or "关闭" for the dynamic boost; empty when unread.</summary>
    public string PriorityBoost { get; init; } = "";
    public string EcoQos { get; init; } = "";
    /// <summary>"已设置" when the process has its own CPU set, else "未设置".</summary>
    public string CpuSetState { get; init; } = "";
    public string CpuSetMask { get; init; } = "";

    public static ProcmanPropertyView From(ProcmanDetailResult detail)
    {
        if (!detail.IdentityOk) return new() { IdentityOk = false, IdentityError = detail.IdentityError };
        // A capability with an error reads as empty, so the page shows it as unread, not as a value.
        string Value(string capability) => detail.Capabilities.FirstOrDefault(c => c.Capability == capability) is { Error: "" } c ? c.CurrentValue : "";
        var eco = Value("ecoQos").Split(':');
        var cpuSet = Value("cpuSet");
        bool ownCpuSet = cpuSet.Length > 0 && cpuSet != "(系统默认)";
        return new()
        {
            IdentityOk = true,
            Access = new(detail.Capabilities.Any(c => c.Support == "access_denied")),
            PriorityClass = Enum.TryParse<ProcessPriorityClass>(Value("priority"), out var priority) && Enum.IsDefined(priority) ? (int)priority : 0,
            Affinity = Value("affinity"),
            IoPriority = Value("ioPriority") switch { "VeryLow" => "非常低", "Low" => "低", "Normal" => "普通", "High" => "高", _ => "" },
            MemoryPriority = int.TryParse(Value("memoryPriority"), out var memory) ? memory : null,
            GpuPriority = int.TryParse(Value("gpuPriority"), out var gpu) ? gpu : -1,
            GpuPreference = Value("gpuPreference"),
            // The backend reports whether boosting is on; "True" means the boost is enabled.
            PriorityBoost = Value("priorityBoost") switch { "True" => "开启", "False" => "关闭", _ => "" },
            // "eco:control:state": bit 0 of the state is execution-speed throttling.
            EcoQos = eco.Length == 3 && eco[0] == "eco" && uint.TryParse(eco[2], out var state) ? ((state & 1) != 0 ? "开启" : "关闭") : "",
            CpuSetState = ownCpuSet ? "已设置" : "未设置",
            CpuSetMask = ownCpuSet ? cpuSet : ""
        };
    }
}
