namespace RaldeTix.Services;

/// <summary>Win10 钟摆驱动自动准备所用的系统接口：测试签名、证书信任、启动项备份和驱动安装。</summary>
internal interface IPendulumPreparationEnvironment
{
    string Sid { get; }
    string BootId { get; }
    string? Blocker();
    void VerifyPackage();
    bool TestModeActive();
    bool TrustPresent(bool publisher);
    void AddTrust(bool publisher);
    PendulumWin10DriverStatus Driver();
    PendulumPreparationRecord? Read();
    void Save(PendulumPreparationRecord record);
    void CheckPreviousChild(PendulumPreparationRecord record);
    void BackupBoot(PendulumPreparationRecord record);
    void EnableTestSigning(PendulumPreparationRecord record);
    void InstallOrStart(PendulumPreparationRecord record);
}
