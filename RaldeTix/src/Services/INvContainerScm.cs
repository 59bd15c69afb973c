namespace RaldeTix.Services;

/// <summary>NVIDIA 显示容器服务的 SCM 操作：读取配置与状态、改启动类型、停止、启动和等待状态。</summary>
internal interface INvContainerScm : IDisposable
{
    NvContainerState Read();
    void SetMode(NvContainerMode mode);
    void RequestStop();
    void RequestStart();
    void WaitFor(NvContainerRun expected, NvContainerRun pending);
}
