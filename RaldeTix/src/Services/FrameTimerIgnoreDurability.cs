namespace RaldeTix.Services;

/// <summary>
/// Whether the game's timer-request ignore keeps the pendulum resolution on its own. Durable needs a
/// fresh snapshot, a running rules engine, every instance held without errors, a confirmed
/// post-apply reading, and that reading within 500 × 100 ns of the saved target.
/// </summary>
internal static class FrameTimerIgnoreDurability
{
    internal readonly record struct Result(bool Durable, bool Pending, string Status);

    internal static Result Evaluate(FrameTimerIgnoreSnapshot state, DateTimeOffset now, bool rulesEngineRunning,
        uint savedResolution100ns)
    {
        bool fresh = state.UpdatedUtc != default && state.UpdatedUtc <= now.AddSeconds(2) &&
                     now - state.UpdatedUtc <= TimeSpan.FromSeconds(10);
        bool held = fresh && rulesEngineRunning && state.Maintaining && !state.HasError && !state.RestorePending &&
                    state.InstanceCount > 0 && state.AppliedCount == state.InstanceCount && state.IgnoreApplied;
        if (!held) return new(false, false, "");
        if (!state.PostApplyReachabilityConfirmed || state.AfterPolicyClock100ns is not { } after)
            return new(false, true, "已施加忽略策略，等待复核忽略后的时钟读数");
        return after <= savedResolution100ns + 500UL
            ? new(true, false, $"已忽略游戏精度请求，忽略后读数 {after / 10000d:0.0000} ms")
            : new(false, true, $"忽略后读数 {after / 10000d:0.0000} ms 未达到目标，继续复核");
    }
}
