namespace RaldeTix.Backends;

/// <summary>IPC 帧类型；线上名称见 BackendProtocol 的小写映射。</summary>
public enum BackendFrameType
{
    /// <summary>
    /// Hello goes from host to backend and Ready answers it, echoing the same nonce.
    /// </summary>
    Hello,
    Ready,
    Invoke,
    Progress,
    Result,
    Cancel,
    Stop,
    Status,
    Ping,
    Pong
}
