using System.Security.AccessControl;
using Microsoft.Win32;
using RaldeTix.Inspection;

namespace RaldeTix.Services;

/// <summary>
/// 运行库防护的系统写入：IFEO 项（64 位视图）、UE4 前置包的 DACL 与 runtime-guard-state.json。
/// 只由 RuntimeGuardEngine 调用。
/// </summary>
internal sealed class GuardWriter : IGuardWriter
{
    private static string KeyPath(string name) => GuardProtectionInspection.IfeoRoot + "\\" + name;

    /// <summary>
    /// A null debugger or owner deletes that value, and a key left with no values or subkeys is
    /// deleted too, since the guard creates the key it writes. The owner marker goes on before the
    /// debugger and comes off after it, so an interrupted write leaves a marked entry without a
    /// debugger (reported as pending), never an unmarked taskkill.
    /// </summary>
    public void WriteIfeo(string name, GuardRegistryValue value)
    {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using (var key = value.Debugger is null && value.Owner is null ? machine.OpenSubKey(KeyPath(name), true) : machine.CreateSubKey(KeyPath(name), true))
        {
            if (key is null) return;
            if (value.Owner is not null) key.SetValue(GuardProtectionInspection.OwnerName, value.Owner, RegistryValueKind.String);
            if (value.Debugger is null) key.DeleteValue("Debugger", false);
            else key.SetValue("Debugger", value.Debugger, value.Kind is RegistryValueKind.String or RegistryValueKind.ExpandString ? value.Kind : RegistryValueKind.String);
            if (value.Owner is null) key.DeleteValue(GuardProtectionInspection.OwnerName, false);
            if (key.ValueCount > 0 || key.SubKeyCount > 0) return;
        }
        machine.DeleteSubKey(KeyPath(name), false);
    }

    public void WriteDacl(string path, string sddl)
    {
        var security = new FileSecurity();
        security.SetSecurityDescriptorSddlForm(sddl, AccessControlSections.Access);
        new FileInfo(path).SetAccessControl(security);
    }

    public void Save(GuardProtectionState state)
    {
        Directory.CreateDirectory(AppDataPaths.Root);
        RuntimeOperationJournal.Write(GuardReadStore.PathName, state, overwrite: true);
    }
}
