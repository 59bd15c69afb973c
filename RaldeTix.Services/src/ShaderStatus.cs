namespace RaldeTix.Services;

/// <summary>
/// Driver state read for the shader pages; DriverVersionRaw is the Windows driver version, while
/// DriverVersion is the NVIDIA-style version shown to the user.
/// </summary>
public sealed class ShaderStatus
{
    public ShaderGpuDetectionState GpuDetectionState { get; init; }
    public bool IsNvidia { get; init; }
    public string DriverVersion { get; init; } = "";
    public string DriverVersionRaw { get; init; } = "";
    public ShaderDriverState DriverState { get; init; }
    public string DriverAdvice { get; init; } = "";
    public bool IsGameRunning { get; init; }
}
