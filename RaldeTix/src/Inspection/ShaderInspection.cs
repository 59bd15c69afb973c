using RaldeTix.Services;

namespace RaldeTix.Inspection;

/// <summary>
/// 着色器缓存与显卡驱动的只读检测，主程序本地读取；读取规则与 ShaderService 相同。
/// 未指定读取函数时读取 Win32_VideoController 与三角洲运行状态。
/// </summary>
internal sealed class ShaderInspection(Func<List<ShaderService.DisplayAdapter>?>? readAdapters = null, Func<bool>? gameRunning = null)
{
    /// <summary>
    /// Every reading from this class names this WMI class as its source.
    /// </summary>
    private const string Source = "Win32_VideoController";
    /// <summary>
    /// Passing no reader falls back to the live adapter read and the live game-process check.
    /// </summary>
    private readonly Func<List<ShaderService.DisplayAdapter>?> _readAdapters = readAdapters ?? ShaderService.ReadAdapters;
    private readonly Func<bool> _gameRunning = gameRunning ?? DeltaForceLocator.IsGameRunning;

    /// <summary>
    /// Adapter and game-state reads run on a thread-pool thread, off the caller's thread.
    /// </summary>
    public Task<ShaderStatus> GetStatusAsync() => Task.Run(() => ShaderService.Evaluate(_readAdapters(), _gameRunning()));
    public Task<ShaderDiagnosis> DiagnoseAsync() =>
        Task.Run(() => ShaderService.Diagnose(_readAdapters(), _gameRunning(), NvShaderInspection.ReadShaderCacheSizes));

    /// <summary>游戏默认使用的显卡：有 NVIDIA 独立显卡时游戏默认使用它（高性能显卡），状态为 DefaultNvidia。</summary>
    public ShaderDriverReading ReadDefaultGameDriver()
    {
        // This goes through the injected reader, unlike ReadCurrentDriver, which always reads live
        // adapters.
        var reading = Read(_readAdapters());
        return reading.State == ShaderGpuDetectionState.Nvidia ? reading with { State = ShaderGpuDetectionState.DefaultNvidia } : reading;
    }

    /// <summary>厂商、名称或 PnP 设备 ID（VEN_10DE）任一表明是 NVIDIA 显卡。</summary>
    public static bool IsNvidiaAdapter(string? vendor, string? name, string? deviceId) =>
        (vendor ?? "").Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)
        || (name ?? "").Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)
        || (deviceId ?? "").Contains("VEN_10DE", StringComparison.OrdinalIgnoreCase);

    /// <summary>当前 NVIDIA 显卡驱动；读取失败为 Unknown，没有 NVIDIA 显卡为 NotPresent。</summary>
    public static ShaderDriverReading ReadCurrentDriver() => Read(ShaderService.ReadAdapters());

    private static ShaderDriverReading Read(List<ShaderService.DisplayAdapter>? adapters)
    {
        // A null list means the adapter read failed (Unknown). An empty list means no adapter
        // matched (NotPresent).
        if (adapters is null) return new(ShaderGpuDetectionState.Unknown, "", Source: Source);
        // Only the first NVIDIA adapter counts. Vendor is passed as null, so the match rests on
        // the name or on VEN_10DE in the device ID.
        var nvidia = adapters.FirstOrDefault(a => IsNvidiaAdapter(null, a.Name, a.PnpDeviceId));
        return nvidia is null
            ? new(ShaderGpuDetectionState.NotPresent, "", Source: Source)
            : new(ShaderGpuDetectionState.Nvidia, ShaderService.NvidiaVersion(nvidia.DriverVersionRaw), nvidia.DriverVersionRaw,
                Source, nvidia.Name, nvidia.PnpDeviceId);
    }
}
