namespace RaldeTix.Execution.Procman;

/// <summary>
/// 帧格优先级的属性级接口；生产实现为 NativeFramePriorityApi，测试可注入替代。
/// Both open defaults fall back to Open when apply and restore need no different access.
/// </summary>
internal interface IFramePriorityApi
{
    string IdentityState(ProcmanProcessIdentity identity);
    IFramePriorityHandle Open(ProcmanProcessIdentity identity);
    IFramePriorityHandle OpenForApply(ProcmanProcessIdentity identity) => Open(identity);
    IFramePriorityHandle OpenForRestore(ProcmanProcessIdentity identity, bool customTarget) => Open(identity);
}
