namespace RaldeTix.Services;

/// <summary>NVIDIA 显示容器原启动方式的备份：读取、保存、恢复前标记和恢复后清除。</summary>
internal interface INvContainerBackupStore
{
    NvContainerBackup? Read();
    void Save(NvContainerBackup backup);
    void PrepareRestore(NvContainerBackup backup);
    void Clear(NvContainerBackup backup);
}
