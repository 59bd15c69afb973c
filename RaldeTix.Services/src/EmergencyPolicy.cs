using System;
using System.Collections.Generic;

namespace RaldeTix.Services;

/// <summary>
/// One signed emergency policy for a channel; unset limits leave the built-in values in force.
/// </summary>
public sealed record EmergencyPolicy(
    string Id,
    long Sequence,
    string Channel,
    DateTimeOffset ExpiresUtc,
    string Message,
    IReadOnlyList<string> BlockedCommands,
    int? MemoryCleanCooldownSeconds = null,
    int? MemoryCleanThresholdPercent = null,
    int? DwmRestartDelaySeconds = null,
    string? MemoryCleanMode = null);
