namespace RaldeTix.Backends;

/// <summary>后端对 hello 的应答：回显随机数、自身身份与各能力协议版本（未声明为 0）。</summary>
public sealed record BackendReady(
    string Nonce,
    string Module,
    string ModuleVersion,
    int ProtocolMinor,
    int Pid,
    long StartTimeUtcTicks,
    string ImagePath,
    string ImageSha256,
    int GameInstallationScopeVersion,
    int ClockValueVersion,
    int ManualAsdVersion,
    int ClockEnvironmentVersion,
    int NvSettingsSaveVersion,
    int NvDisplayContainerVersion);
