/*
 * Immutable snapshot of guard protection counts and flags; the positional values are required,
 * while the init-only extras default to zero, false or empty, so the legacy list and issue text
 * are never null.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using RaldeTix.Services;
using Microsoft.Win32;

namespace RaldeTix.Inspection;

internal sealed record GuardProtectionStatus(
    int Blocked,
    int Managed,
    int External,
    bool FileDenied,
    bool PendingAcl)
{
    public RuntimeGuardMode Mode { get; init; }
    public int ScopeManaged { get; init; }
    public int ScopeBlocked { get; init; }
    public IReadOnlyList<RuntimeGuardLegacyEntry> LegacyIfeo { get; init; } = [];
    public bool PendingIfeo { get; init; }
    public string Issue { get; init; } = "";
}
