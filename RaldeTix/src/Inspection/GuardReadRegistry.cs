using Microsoft.Win32;

namespace RaldeTix.Inspection;

/// <summary>Reads one IFEO entry of the 64-bit view: its Debugger value and the guard's owner marker.</summary>
internal sealed class GuardReadRegistry : IGuardRegistry
{
    public GuardRegistryValue Read(string name)
    {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = machine.OpenSubKey(GuardProtectionInspection.IfeoRoot + "\\" + name);
        if (key is null) return new(null, RegistryValueKind.None, null, false);
        var kind = key.GetValueNames().Contains("Debugger", StringComparer.OrdinalIgnoreCase) ? key.GetValueKind("Debugger") : RegistryValueKind.None;
        var debugger = key.GetValue("Debugger", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
        var owner = key.GetValue(GuardProtectionInspection.OwnerName) as string;
        // A marker of this guard version makes the entry ours; no marker or an older one is
        // another owner's, kept for review.
        bool foreign = owner is null || !owner.StartsWith(GuardProtectionInspection.OwnerPrefix, StringComparison.Ordinal);
        return new(debugger, kind, owner, foreign) { ForeignMarker = foreign ? owner : null };
    }
}
