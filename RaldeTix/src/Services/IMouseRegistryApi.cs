using RaldeTix.Services.TweakDb;

namespace RaldeTix.Services;

/// <summary>鼠标加速登记值（HKCU\Control Panel\Mouse）的读取与按备份恢复。</summary>
internal interface IMouseRegistryApi
{
    BxBackupEntry Read(string name);
    void Restore(BxBackupEntry entry);
}
