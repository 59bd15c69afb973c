/*
 * Defines three positional records of plain values; the state and the journal each embed one
 * entry, so record equality compares them member by member.
 */
namespace RaldeTix.Services;

internal sealed record SafeInstallerEntry(
    bool Exists, bool HasDefault, string Default,
    int Kind, string OtherHash, int Subkeys, string Owner);

internal sealed record SafeInstallerState(
    int Mode, bool Elevated, bool ServiceExists, bool Disabled, uint ServiceState,
    SafeInstallerEntry Entry, int ServicePid = 0, long ServiceStartTicks = 0);

/// <summary>
/// Callers may omit the trailing parameters, which then default to false or zero.
/// </summary>
internal sealed record SafeInstallerJournal(
    string Id, int Mode, SafeInstallerEntry Before, bool WasRunning, int OwnerPid, long OwnerStartTicks,
    bool WriteIntent = false, bool StartIntent = false, int ServicePid = 0, long ServiceStartTicks = 0);
