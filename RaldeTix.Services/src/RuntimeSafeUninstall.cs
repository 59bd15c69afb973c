/*
 * Defines plain data records for uninstalling runtime libraries. The preview carries whether the
 * run can proceed, a blocking reason, a fingerprint, the listed entries and init-only
 * temporary-installer flags. The mutable request carries a fingerprint and the user's consent to
 * the temporary installer.
 */
namespace RaldeTix.Services;

/// <summary>开发运行库卸载的只读记录，避免把系统对象传过工程边界。</summary>
public sealed record RuntimeSafeUninstallEntry(
        string Name,
        string Architecture,
        string Version,
        string Kind);

/// <summary>卸载预览的业务契约。</summary>
public sealed record RuntimeSafeUninstallPreview(
        bool CanRun,
        string Blocker,
        string Fingerprint,
        IReadOnlyList<RuntimeSafeUninstallEntry> Entries)
{
    /// <summary>这次卸载需要借用另一架构的系统安装器。</summary>
    public bool RequiresTemporaryInstaller { get; init; }

    /// <summary>当前用户能以管理员身份证明这个安装器确实可用。</summary>
    public bool TemporaryInstallerCanEnable { get; init; }

    /// <summary>只出现在创建预览与执行阶段，传到哪里都不能变成绝对路径。</summary>
    public string TemporaryInstallerDetail { get; init; } = "";
}

/// <summary>后台卸载请求。</summary>
public sealed class RuntimeSafeUninstallArgs
{
    /// <summary>
    /// Defaults to an empty string, so an unset request still holds a non-null fingerprint rather
    /// than null.
    /// </summary>
    public string Fingerprint { get; set; } = "";

    /// <summary>用户是否同意启用临时安装器。</summary>
    public bool AllowTemporaryInstaller { get; set; }
}
