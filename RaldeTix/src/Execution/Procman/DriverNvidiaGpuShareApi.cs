using RaldeTix.Services;

namespace RaldeTix.Execution.Procman;

/// <summary>
/// 替身（stand-in）：NVIDIA 驱动的“独立驱动模式”私有接口没有公开，这里不重建该设备接口。
/// Open 总是以 IOException 报告不可用，NativeNvidiaGpuShareApi 随即改走已核验的 NVIDIA App 库。
/// </summary>
internal sealed class DriverNvidiaGpuShareApi : IDisposable
{
    private DriverNvidiaGpuShareApi() { }

    /// <summary>
    /// Always throws IOException, so no instance is ever constructed and callers must treat that
    /// exception as unavailable.
    /// </summary>
    internal static DriverNvidiaGpuShareApi Open() => throw new IOException("本版本未提供 NVIDIA 独立驱动接口。");

    internal NvidiaGpuShareInfo Read(string hardwareKey) => throw new IOException("NVIDIA 独立驱动接口不可用：" + hardwareKey);

    internal void Write(NvidiaGpuShareInfo expected, int percent) => throw new IOException("NVIDIA 独立驱动接口不可用。");

    public void Dispose() { }
}
