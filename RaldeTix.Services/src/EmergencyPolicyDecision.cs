/*
 * Turns the active emergency policies into concrete decisions: which commands are blocked and with
 * what message, and which memory-clean and DWM-restart values apply. Where several policies set a
 * number, the largest one wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace RaldeTix.Services;

public sealed class EmergencyPolicyDecision
{
    private readonly IReadOnlyList<EmergencyPolicy> _policies;
    public EmergencyPolicyDecision(IReadOnlyList<EmergencyPolicy> policies) => _policies = policies;
    public string? BlockReason(string command)
    {
        // A command the verifier does not allow to be blocked returns null before any policy is
        // checked.
        if (!EmergencyPolicyVerifier.CanBlock(command)) return null;
        // When several policies block the command, the last one in list order supplies the
        // message. Matching is exact and case-sensitive.
        var policy = _policies.LastOrDefault(p => p.BlockedCommands.Contains(command, StringComparer.Ordinal));
        return policy is null ? null : $"紧急策略 {policy.Id}（#{policy.Sequence}）暂时停用了此操作：{policy.Message}";
    }
    /// <summary>
    /// An unset value and an empty list both count as 600. For example, policies with 300 and unset
    /// give 600.
    /// </summary>
    public int MemoryCooldownSeconds => _policies.Select(p => p.MemoryCleanCooldownSeconds ?? 600).DefaultIfEmpty(600).Max();
    /// <summary>
    /// Unset values count as 0 here, so the user value can only be raised. For example, user 120
    /// with a policy of 300 gives 300.
    /// </summary>
    public int MemoryCooldown(int userSeconds) => Math.Max(userSeconds, _policies.Select(p => p.MemoryCleanCooldownSeconds ?? 0).DefaultIfEmpty(0).Max());
    public int MemoryThreshold(int userValue) => Math.Max(userValue, _policies.Select(p => p.MemoryCleanThresholdPercent ?? 0).DefaultIfEmpty(0).Max());
    public int DwmDelaySeconds => _policies.Select(p => p.DwmRestartDelaySeconds ?? 5).DefaultIfEmpty(5).Max();
    /// <summary>
    /// Any single policy with exactly "manual-only" switches this on.
    /// </summary>
    public bool ManualMemoryCleanOnly => _policies.Any(p => p.MemoryCleanMode == "manual-only");
}
