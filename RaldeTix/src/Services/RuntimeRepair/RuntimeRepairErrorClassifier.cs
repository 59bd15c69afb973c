/*
 * Turns an installer exit code and its detail text into a Chinese guidance message, and separately
 * flags the two codes treated as a version conflict.
 */
namespace RaldeTix.Services.RuntimeRepair;

internal static class RuntimeRepairErrorClassifier
{
    internal static bool IsVersionConflict(int? code) =>
        code is unchecked((int)0x80070666) or 1638;

    /// <summary>
    /// Checks run in a fixed order and the first match wins: a null code, then HRESULT text in
    /// details, then numeric codes. For example, code 1603 with details containing 0x80070005
    /// yields the access-denied message, not the generic 1603 one.
    /// </summary>
    internal static string Describe(int? code, string details)
    {
        if (code is null)
            return "结果未确认：" + details;
        if (details.Contains("0x80070422", StringComparison.OrdinalIgnoreCase))
            return "相关服务被禁用/无法启动（0x80070422）；检查 msiserver 与 TrustedInstaller，不要重复全量卸载。";
        if (details.Contains("0x80070005", StringComparison.OrdinalIgnoreCase))
            return "访问被拒绝（0x80070005）；需要 MSI/CBS 日志确定对象，不要批量重置 WinSxS 权限。";
        if (details.Contains("0x80073712", StringComparison.OrdinalIgnoreCase) ||
            details.Contains("0x80073701", StringComparison.OrdinalIgnoreCase))
            return "组件存储损坏或程序集缺失；先核对 CBS 日志及 Windows 组件健康，不自动接管 WinSxS 或删除组件目录。";
        if (code is 1619 or 1620)
            return "安装包无法打开或格式无效；检查完整解包、路径及安装内容校验。";
        if (code == 1601)
            return "Windows Installer 服务无法访问；检查服务和系统日志，不反复卸载其他分支。";
        if (code == 1618)
            return "其他安装事务正在进行（1618）；等待其结束后再检查，不强杀所有 msiexec。";
        if (code is 1612 or 1706)
            return "原安装源/缓存缺失；需找回对应原安装器，不删除 Installer/Package Cache。";
        if (IsVersionConflict(code))
            return "版本冲突（1638 / 0x80070666），不代表安装成功；需结合安装记录和分支版本复检。";
        if (details.Contains("1935", StringComparison.OrdinalIgnoreCase))
            return "程序集提交失败（1935），需根据底层 HRESULT 和 CBS 日志定位服务、权限或组件存储问题。";
        if (code == 1603)
            return "安装器返回通用失败 1603，详细原因见 MSI 日志；不能直接归因于权限。";
        return $"退出码 {code}；{details}";
    }
}
