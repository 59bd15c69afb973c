using System.Runtime.InteropServices;
using RaldeTix.Services.RuntimeRepair;

namespace RaldeTix.Services;

/// <summary>Whether Windows runs in safe mode and whether Windows Installer can take a transaction now.</summary>
internal static class Vc14InstallerReadiness
{
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);

    /// <summary>SM_CLEANBOOT (67) is non-zero in safe mode.</summary>
    internal static bool IsSafeMode => GetSystemMetrics(67) != 0;

    /// <summary>Null when Installer is usable; otherwise the reason, checked in order: busy, service state, safe-mode registration.</summary>
    internal static string? Check()
    {
        if (RuntimeInstallationReview.InstallerBusy()) return "Windows Installer 正在处理其他事务，请等待其结束后重试。";
        var service = RuntimeRepairPreflight.Read().Services.FirstOrDefault(s => s.Name == "msiserver");
        if (service is null || service.Error.Length > 0) return "Windows Installer 服务状态无法确认：" + service?.Error;
        if (service.StartType == 4) return "Windows Installer 服务已禁用；请先恢复服务启动配置，工具不会自动修改。";
        var entry = IsSafeMode ? new SafeInstallerWindowsPlatform().Read().Entry : null;
        if (entry is not null && !(entry.Exists && entry.HasDefault && entry.Default.Equals("Service", StringComparison.OrdinalIgnoreCase)))
            return "安全模式下 Windows Installer 未登记可用；需要临时启用 Installer 后才能执行卸载。";
        return null;
    }
}
