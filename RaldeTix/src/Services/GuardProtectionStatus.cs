/*
 * Immutable record bundling guard counts, flags and mode; every init-only property has a default,
 * so callers set only what they know.
 */
using System;
using System.Collections.Generic;

namespace RaldeTix.Services;

internal sealed record GuardProtectionStatus(
    int Blocked,
    int Managed,
    int External,
    bool FileDenied,
    bool PendingAcl)
{
    public RuntimeGuardMode Mode { get; init; }

    public int ScopeManaged { get; init; } = 0;

    public int ScopeBlocked { get; init; } = 0;

    /// <summary>
    /// An unset list reads as an empty array rather than null.
    /// </summary>
    public IReadOnlyList<RuntimeGuardLegacyEntry> LegacyIfeo { get; init; } = Array.Empty<RuntimeGuardLegacyEntry>();

    public bool PendingIfeo { get; init; } = false;

    public string Issue { get; init; } = "";
}
