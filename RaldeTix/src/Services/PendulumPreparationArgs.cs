namespace RaldeTix.Services;

/// <summary>钟摆驱动自动准备参数：ResumeOnly 只续办已授权记录，新准备必须确认测试签名与证书改动。</summary>
public sealed record PendulumPreparationArgs
{
    public string PackageId { get; init; } = "";
    public bool ConfirmedSensitiveChanges { get; init; }
    public bool ResumeOnly { get; init; }
}
