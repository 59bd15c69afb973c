using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using RaldeTix.Inspection;

namespace RaldeTix.Services;

/// <summary>
/// 运行库防护的写操作：按所选范围写入带归属标记的 IFEO 拦截、按标记移除、切换范围、经确认清理旧拦截，
/// 以及经确认移除 UE4 前置包上的旧拒绝执行权限。每一步先写状态记录再改系统，不覆盖其他程序的拦截。
/// </summary>
internal sealed partial class RuntimeGuardService : IRuntimeGuardService
{
    private static string IfeoPath(string name) => GuardProtectionInspection.IfeoRoot + "\\" + name;
    private static void Save(GuardProtectionState state) { Directory.CreateDirectory(AppDataPaths.Root); RuntimeOperationJournal.Write(GuardReadStore.PathName, state, true); }
    private static bool Ours(GuardRegistryValue value) => value.Owner?.StartsWith(GuardProtectionInspection.OwnerPrefix, StringComparison.Ordinal) == true;

    private static Task<OperationResult> Guarded(Func<OperationResult> write) => Task.Run(() => RuntimeGuardProtection.Exclusive(() =>
    {
        if (!ElevationHelper.IsElevated) return OperationResult.Fail("当前未以管理员身份运行，无法修改系统设置。请右键程序选择「以管理员身份运行」。");
        try { return write(); }
        catch (Exception ex) { return new OperationResult { Message = "运行库防护操作未完成，状态记录保留：" + ex.Message, OutcomeUnknown = true }; }
    }));

    public Task<OperationResult> EnableAsync() => Guarded(() => Apply(new GuardReadStore().Load()));
    public Task<OperationResult> DisableAsync() => Guarded(() => Remove(new GuardReadStore().Load()));

    public Task<OperationResult> SelectModeAsync(RuntimeGuardMode mode) => Guarded(() =>
    {
        var state = new GuardReadStore().Load();
        bool applied = GuardProtectionInspection.Names.Any(n => Ours(new GuardReadRegistry().Read(n)));
        state.Mode = mode; Save(state);
        if (!applied) return OperationResult.Ok("已保存防护范围，开启防护时生效。");
        var removed = Remove(state);
        return removed.Success ? Apply(new GuardReadStore().Load()) : removed;
    });

    /// <summary>Writes the taskkill debugger for every target of the mode that carries no debugger or marker yet.</summary>
    private static OperationResult Apply(GuardProtectionState state)
    {
        state.Mode ??= RuntimeGuardMode.Runtime;
        var registry = new GuardReadRegistry(); var skipped = new List<string>();
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        foreach (var name in GuardProtectionInspection.Scope(state.Mode.Value))
        {
            var current = registry.Read(name);
            if (Ours(current) && GuardProtectionInspection.IsGuardDebugger(current.Debugger)) continue;
            if (!string.IsNullOrWhiteSpace(current.Debugger) || current.Owner is not null) { skipped.Add(name); continue; }
            var marker = GuardProtectionInspection.OwnerPrefix + Guid.NewGuid().ToString("N");
            state.Ifeo.Add(new GuardIfeoRecord { Name = name, Original = null, OriginalKind = RegistryValueKind.None, Marker = marker });
            Save(state);
            using var key = machine.CreateSubKey(IfeoPath(name), true);
            key.SetValue(GuardProtectionInspection.OwnerName, marker, RegistryValueKind.String);
            key.SetValue("Debugger", GuardProtectionInspection.Debugger, RegistryValueKind.ExpandString);
        }
        Save(state);
        return skipped.Count == 0 ? OperationResult.Ok("运行库安装器拦截已开启。")
            : new OperationResult { Success = true, IsPartial = true, Message = "运行库安装器拦截已开启；以下目标已有其他程序的拦截，未覆盖：" + string.Join("、", skipped) };
    }

    /// <summary>Removes only values stamped with this guard's marker, then empties the record.</summary>
    private static OperationResult Remove(GuardProtectionState state)
    {
        var registry = new GuardReadRegistry();
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        foreach (var name in GuardProtectionInspection.Names)
        {
            var current = registry.Read(name);
            if (!Ours(current) || !string.IsNullOrWhiteSpace(current.Debugger) && !GuardProtectionInspection.IsGuardDebugger(current.Debugger)) continue;
            using (var key = machine.OpenSubKey(IfeoPath(name), true))
            {
                key?.DeleteValue("Debugger", false);
                key?.DeleteValue(GuardProtectionInspection.OwnerName, false);
            }
            using (var left = machine.OpenSubKey(IfeoPath(name)))
                if (left is { ValueCount: 0, SubKeyCount: 0 }) machine.DeleteSubKey(IfeoPath(name), false);
        }
        state.Ifeo.Clear(); Save(state);
        var after = RuntimeGuardInspection.Read();
        return after.IfeoManagedCount == 0 ? OperationResult.Ok("已关闭本工具的运行库安装器拦截。" + (after.IfeoExternalCount > 0 ? "其他程序的拦截未处理。" : ""))
            : new OperationResult { Message = "仍有本工具拦截未能移除，请重试。", IsPartial = true };
    }

    /// <summary>Removes confirmed tool-owned entries whose current value still has the confirmed fingerprint.</summary>
    public Task<OperationResult> CleanupLegacyIfeoAsync(IReadOnlyList<RuntimeGuardLegacyEntry> confirmedEntries) => Guarded(() =>
    {
        var state = new GuardReadStore().Load(); var registry = new GuardReadRegistry(); var changed = new List<string>();
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        foreach (var entry in confirmedEntries)
        {
            var current = registry.Read(entry.Name);
            if (!GuardProtectionInspection.Names.Contains(entry.Name, StringComparer.OrdinalIgnoreCase) || Ours(current) || !GuardProtectionInspection.IsGuardDebugger(current.Debugger)
                || GuardProtectionInspection.Fingerprint(entry.Name, current) != entry.Fingerprint) { changed.Add(entry.Name); continue; }
            var repair = new GuardLegacyIfeoRepair { Name = entry.Name, Before = current };
            state.LegacyIfeoRepairs.Add(repair); Save(state);
            using (var key = machine.OpenSubKey(IfeoPath(entry.Name), true)) { key?.DeleteValue("Debugger", false); key?.DeleteValue(GuardProtectionInspection.OwnerName, false); }
            repair.Completed = true; Save(state);
        }
        return changed.Count == 0 ? OperationResult.Ok($"已清理 {confirmedEntries.Count} 项确认的旧拦截。")
            : new OperationResult { IsPartial = changed.Count < confirmedEntries.Count, Message = "以下拦截已变化或不属于可清理范围，未处理，请重新核对：" + string.Join("、", changed) };
    });

    /// <summary>Drops the explicit Everyone deny-execute entries from one confirmed UE4 prerequisite package.</summary>
    public Task<OperationResult> RepairLegacyUe4AclAsync(string expectedPath) => Guarded(() =>
    {
        if (!new GuardProtectionInspection().CanRepairLegacyAcl(expectedPath)) return OperationResult.Fail("该文件不是带旧拒绝执行权限的 UE4 前置包，未修改。");
        var state = new GuardReadStore().Load();
        var current = new GuardReadFile().Read(expectedPath);
        var repair = new GuardLegacyAclRepair { Path = expectedPath, Identity = current.Identity, Before = current.Dacl };
        state.LegacyAclRepairs.Add(repair); Save(state);
        var info = new FileInfo(expectedPath);
        var security = info.GetAccessControl(AccessControlSections.Access);
        var world = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
        foreach (var rule in security.GetAccessRules(true, false, typeof(SecurityIdentifier)).OfType<FileSystemAccessRule>()
            .Where(r => r.AccessControlType == AccessControlType.Deny && world.Equals(r.IdentityReference) && (r.FileSystemRights & FileSystemRights.ExecuteFile) != 0).ToArray())
            security.RemoveAccessRuleSpecific(rule);
        info.SetAccessControl(security);
        repair.After = new GuardReadFile().Read(expectedPath).Dacl;
        if (GuardProtectionInspection.HasExplicitExecuteDeny(repair.After)) { Save(state); return new OperationResult { Message = "拒绝执行权限仍在，记录保留。", OutcomeUnknown = true }; }
        repair.Completed = true;
        state.Acls.RemoveAll(a => a.Path.Equals(expectedPath, StringComparison.OrdinalIgnoreCase));
        Save(state);
        return OperationResult.Ok("已移除 UE4 前置包上的旧拒绝执行权限。");
    });
}
