namespace RaldeTix.Services;

/// <summary>服务启动类型（SCM SERVICE_AUTO_START / DEMAND_START / DISABLED）。</summary>
internal enum NvContainerMode : uint { Automatic = 2, Manual = 3, Disabled = 4 }
