namespace RaldeTix.Services;

/// <summary>服务运行状态（SCM SERVICE_STOPPED … SERVICE_RUNNING）；其他 SCM 状态值原样保留。</summary>
internal enum NvContainerRun : uint { Stopped = 1, StartPending = 2, StopPending = 3, Running = 4 }
