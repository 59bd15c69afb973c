namespace RaldeTix.Services;

/// <summary>
/// 钟摆驱动自动准备的授权与进度记录：授权时的原状、当前阶段、各步尝试与确认，以及正在运行的子进程登记。
/// </summary>
public sealed class PendulumPreparationRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string PackageId { get; set; } = PendulumPreparationPackage.Id;
    public string Sid { get; set; } = "";
    public string AuthorizedBootId { get; set; } = "";
    public string Stage { get; set; } = "Authorized";
    public bool TestModeWasActive { get; set; }
    public bool RootWasPresent { get; set; }
    public bool PublisherWasPresent { get; set; }
    public string BootBackupSha { get; set; } = "";
    public bool BootEditAttempted { get; set; }
    public bool RootAddAttempted { get; set; }
    public bool RootAddedConfirmed { get; set; }
    public bool PublisherAddAttempted { get; set; }
    public bool PublisherAddedConfirmed { get; set; }
    public string LastError { get; set; } = "";
    public string ChildKind { get; set; } = "";
    public string ChildBootId { get; set; } = "";
    public int? ChildPid { get; set; }
    public long ChildStartTicks { get; set; }
}
