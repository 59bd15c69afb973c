namespace RaldeTix.Services;

/// <summary>最近一次确认的 CCD 调度状态，供帧格与实验室页面共享；读取失败时保留原值。</summary>
internal static class CpuFrameStatusState
{
    /// <summary>
    /// Both default to false until a read confirms otherwise.
    /// </summary>
    internal static bool DualCcdSchedulingActive { get; set; }
    internal static bool SingleCcdExcludeActive { get; set; }
}
