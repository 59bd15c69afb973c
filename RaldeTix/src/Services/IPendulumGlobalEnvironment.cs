namespace RaldeTix.Services;

/// <summary>Win11 全局定时器精度设置所用的系统接口。</summary>
internal interface IPendulumGlobalEnvironment
{
    string? Blocker();
    PendulumGlobalStatus Read();
    PendulumRegistryValue ReadValue();
    PendulumGlobalRecord? ReadRecord();
    void Backup(PendulumRegistryValue original);
    void Write(bool enabled);
    void Save(PendulumGlobalRecord record);
}
