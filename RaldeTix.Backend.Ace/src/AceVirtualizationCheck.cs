using System.Management;
using Microsoft.Win32;
using RaldeTix.Services;

namespace RaldeTix.Backend.Ace;

/// <summary>
/// ACE 虚拟化兼容性检查：硬件项为处理器与固件的虚拟化支持（只能在 BIOS/硬件层面处理），
/// 系统项为正在运行的虚拟机监控程序、VBS 与内存完整性（HVCI），它们占用虚拟化并与 ACE 冲突。
/// 读取失败的项为 Unknown，不推断结论。
/// </summary>
internal static class AceVirtualizationCheck
{
    internal static AceVirtualizationCheckResult Read()
    {
        var computer = Query(@"root\cimv2", "SELECT HypervisorPresent FROM Win32_ComputerSystem");
        var processor = Query(@"root\cimv2",
            "SELECT VMMonitorModeExtensions, VirtualizationFirmwareEnabled, SecondLevelAddressTranslationExtensions FROM Win32_Processor");
        var guard = Query(@"root\Microsoft\Windows\DeviceGuard",
            "SELECT VirtualizationBasedSecurityStatus, SecurityServicesRunning FROM Win32_DeviceGuard");
        return Evaluate(
            computer?.GetValueOrDefault("HypervisorPresent") as bool?,
            processor?.GetValueOrDefault("VMMonitorModeExtensions") as bool?,
            processor?.GetValueOrDefault("VirtualizationFirmwareEnabled") as bool?,
            processor?.GetValueOrDefault("SecondLevelAddressTranslationExtensions") as bool?,
            guard?.GetValueOrDefault("VirtualizationBasedSecurityStatus") is { } vbs ? Convert.ToInt32(vbs) : null,
            guard?.GetValueOrDefault("SecurityServicesRunning") is uint[] services ? services : null,
            ReadBoard());
    }

    /// <summary>
    /// 虚拟机监控程序运行时，Windows 对处理器与固件的虚拟化项报告 false；此时它们已被占用而非不支持，按通过计。
    /// SecurityServicesRunning 中 2 表示 HVCI 正在运行。
    /// </summary>
    internal static AceVirtualizationCheckResult Evaluate(bool? hypervisor, bool? monitorMode, bool? firmware,
        bool? slat, int? vbs, uint[]? securityServices, string board) => new()
    {
        Hardware =
        [
            Hardware("hardware.cpu-virtualization", "处理器虚拟化扩展", monitorMode, hypervisor, AceVirtStatus.Fail,
                "处理器支持硬件虚拟化（VT-x/AMD-V）。", "处理器未报告硬件虚拟化扩展。", "该处理器不满足要求，无法通过软件设置解决。"),
            Hardware("hardware.firmware-virtualization", "固件虚拟化", firmware, hypervisor, AceVirtStatus.Fail,
                "固件（BIOS/UEFI）已开启虚拟化。", "固件（BIOS/UEFI）未开启虚拟化。", "进入 BIOS/UEFI 开启 Intel VT-x 或 AMD SVM 后重启。"),
            Hardware("hardware.slat", "二级地址转换（SLAT）", slat, hypervisor, AceVirtStatus.Warn,
                "处理器支持二级地址转换。", "处理器未报告二级地址转换（SLAT）。", "部分虚拟化功能依赖 SLAT，如遇 ACE 异常请核对处理器规格。"),
        ],
        System =
        [
            Item("system.hypervisor-runtime", "虚拟机监控程序", "系统", hypervisor switch
            {
                null => (AceVirtStatus.Unknown, "无法读取虚拟机监控程序状态。", "请稍后重试。"),
                true => (AceVirtStatus.Fail, "检测到虚拟机监控程序正在运行（Hyper-V、WSL2、Windows 沙盒等）。", "在系统优化中关闭 Hyper-V 与 VBS 后重启。"),
                false => (AceVirtStatus.Pass, "未检测到运行中的虚拟机监控程序。", "")
            }),
            Item("system.vbs", "基于虚拟化的安全（VBS）", "系统", vbs switch
            {
                null => (AceVirtStatus.Unknown, "VBS 运行状态无法读取。", "请稍后重试。"),
                2 => (AceVirtStatus.Fail, "基于虚拟化的安全（VBS）正在运行。", "在系统优化中关闭 Hyper-V 与 VBS 后重启。"),
                1 => (AceVirtStatus.Warn, "VBS 已启用但未运行。", "重启后可能开始运行，建议一并关闭。"),
                _ => (AceVirtStatus.Pass, "VBS 未启用。", "")
            }),
            Item("system.hvci", "内存完整性（HVCI）", "系统", securityServices switch
            {
                null => (AceVirtStatus.Unknown, "内存完整性运行状态无法读取。", "请稍后重试。"),
                _ when securityServices.Contains(2u) => (AceVirtStatus.Fail, "内存完整性（HVCI）正在运行。", "在高级优化中关闭内存完整性后重启。"),
                _ => (AceVirtStatus.Pass, "内存完整性未运行。", "")
            }),
        ],
        BoardInfo = board
    };

    private static AceVirtCheckItem Hardware(string id, string name, bool? value, bool? hypervisor, AceVirtStatus missing,
        string pass, string miss, string advice)
        => Item(id, name, "硬件", value switch
        {
            true => (AceVirtStatus.Pass, pass, ""),
            false when hypervisor == true => (AceVirtStatus.Pass, "虚拟机监控程序正在运行，虚拟化已被其占用。", ""),
            false => (missing, miss, advice),
            null => (AceVirtStatus.Unknown, "无法读取" + name + "状态。", "请稍后重试。")
        });

    private static AceVirtCheckItem Item(string id, string name, string category,
        (AceVirtStatus Status, string Detail, string Advice) state)
        => new() { Id = id, Name = name, Category = category, Status = state.Status, Detail = state.Detail, Advice = state.Advice };

    /// <summary>第一条实例的属性；WMI 不可用或无实例时为 null。</summary>
    private static Dictionary<string, object?>? Query(string scope, string query)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(scope, query);
            using var results = searcher.Get();
            foreach (ManagementObject item in results)
                using (item) return item.Properties.Cast<PropertyData>().ToDictionary(p => p.Name, p => (object?)p.Value);
        }
        catch { }
        return null;
    }

    private static string ReadBoard()
    {
        try
        {
            using var bios = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
            return bios is null ? "" : string.Join(" ", new[] { "BaseBoardManufacturer", "BaseBoardProduct", "BIOSVersion" }
                .Select(name => bios.GetValue(name) as string).Where(v => !string.IsNullOrWhiteSpace(v)));
        }
        catch { return ""; }
    }
}
