using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using RaldeTix.Inspection;

namespace RaldeTix.Services;

/// <summary>The guard's writes: one IFEO entry, one file DACL and the guard's state record.</summary>
internal interface IGuardWriter
{
    void WriteIfeo(string name, GuardRegistryValue value);
    void WriteDacl(string path, string sddl);
    void Save(GuardProtectionState state);
}

/// <summary>
/// 运行库防护的写入：按所选范围开启、切换或关闭 IFEO 安装器拦截，清理已确认的旧拦截，修复 UE4 前置包的旧版拒绝执行权限。
/// Every change is recorded in the guard state before it is written; closing puts back exactly
/// the recorded original and only where the guard's own marker still stands.
/// </summary>
internal sealed class RuntimeGuardEngine(IGuardRegistry registry, IGuardFiles files, IGuardStateStore store, IGuardWriter writer)
{
    private const int FileExecute = 0x20;
    private static readonly GuardRegistryValue Absent = new(null, RegistryValueKind.None, null, false);
    /// <summary>Set before the first system write, so a failure after it is reported as unknown.</summary>
    private bool _written;

    internal OperationResult Enable() => Run("开启运行库拦截", state =>
        Apply(state, GuardProtectionInspection.EffectiveMode(state), "运行库拦截已开启"));

    internal OperationResult Disable() => Run("关闭运行库拦截", state => Apply(state, null, "运行库拦截已关闭"));

    internal OperationResult SelectMode(RuntimeGuardMode mode)
    {
        if (!Enum.IsDefined(mode)) return OperationResult.Fail("未知的防护范围，未修改。");
        return Run("保存防护范围", state =>
        {
            // With the guard on, its entries follow the new scope; with it off only the choice is
            // stored, for the next enable.
            if (state.Ifeo.Count > 0) return Apply(state, mode, "防护范围已切换");
            state.Mode = mode;
            writer.Save(state);
            return OperationResult.Ok("防护范围已保存，开启拦截时生效。");
        });
    }

    /// <summary>
    /// Removes the confirmed legacy entries: only those the inspection lists for review (the
    /// guard's debugger under another or no marker), unchanged since they were confirmed. All of
    /// them are recorded before the first one is removed.
    /// </summary>
    internal OperationResult CleanupLegacy(IReadOnlyList<RuntimeGuardLegacyEntry> confirmed)
    {
        if (confirmed is not { Count: > 0 }) return OperationResult.Fail("未选择要清理的旧拦截，未修改。");
        return Run("清理旧拦截", state =>
        {
            var listed = new GuardProtectionInspection(registry, files, store).Probe(null).LegacyIfeo;
            var entries = confirmed.Distinct().ToList();
            var repairs = entries.Select(e => new GuardLegacyIfeoRepair { Name = e.Name, Before = registry.Read(e.Name) }).ToList();
            if (entries.Any(e => !listed.Contains(e))
                || repairs.Zip(entries).Any(p => GuardProtectionInspection.Fingerprint(p.First.Name, p.First.Before) != p.Second.Fingerprint))
                return OperationResult.Fail("旧拦截已变化或不在待确认清单中，请重新检测确认；未修改。");
            state.LegacyIfeoRepairs.AddRange(repairs);
            writer.Save(state);
            var problems = new List<string>();
            foreach (var repair in repairs)
            {
                if (!Put(repair.Name, Absent)) { problems.Add(repair.Name + " 删除后复核不一致"); continue; }
                repair.Completed = true;
                writer.Save(state);
            }
            return Outcome(problems, $"已清理 {repairs.Count} 项旧拦截");
        });
    }

    /// <summary>
    /// Takes the execute right out of the explicit Everyone deny entries of one UE4 prerequisite
    /// package, recording the DACL before and after first; the recheck must find no such deny left.
    /// </summary>
    internal OperationResult RepairLegacyAcl(string path)
    {
        if (!new GuardProtectionInspection(registry, files, store).CanRepairLegacyAcl(path))
            return OperationResult.Fail("该文件不是带旧版拒绝执行权限的 UE4 前置包，未修改。");
        return Run("修复 UE4 前置包权限", state =>
        {
            var file = files.Read(path);
            var repair = new GuardLegacyAclRepair { Path = file.Path, Identity = file.Identity, Before = file.Dacl, After = WithoutExecuteDeny(file.Dacl) };
            state.LegacyAclRepairs.Add(repair);
            writer.Save(state);
            _written = true;
            writer.WriteDacl(path, repair.After);
            if (GuardProtectionInspection.HasExplicitExecuteDeny(files.Read(path).Dacl))
                return new OperationResult { OutcomeUnknown = true, Message = "权限写入后仍有拒绝执行项，修复记录保留，请核对。" };
            repair.Completed = true;
            writer.Save(state);
            return OperationResult.Ok("已移除 UE4 前置包的旧版拒绝执行权限；原权限已记录。");
        });
    }

    /// <summary>
    /// An entry whose execute right is its only one is removed; inherited entries are left alone.
    /// </summary>
    internal static string WithoutExecuteDeny(string sddl)
    {
        var descriptor = new RawSecurityDescriptor(sddl);
        var dacl = descriptor.DiscretionaryAcl ?? throw new IOException("文件没有可修复的权限列表。");
        for (int i = dacl.Count - 1; i >= 0; i--)
        {
            if (dacl[i] is not CommonAce { AceQualifier: AceQualifier.AccessDenied } ace || (ace.AceFlags & AceFlags.Inherited) != 0
                || !ace.SecurityIdentifier.IsWellKnown(WellKnownSidType.WorldSid) || (ace.AccessMask & FileExecute) == 0) continue;
            ace.AccessMask &= ~FileExecute;
            if (ace.AccessMask == 0) dacl.RemoveAce(i);
        }
        return descriptor.GetSddlForm(AccessControlSections.Access);
    }

    /// <summary>
    /// Nothing is written without a readable record to write into; a failure after the first
    /// write leaves the records in place and is reported as unknown.
    /// </summary>
    private OperationResult Run(string what, Func<GuardProtectionState, OperationResult> change)
    {
        GuardProtectionState state;
        try { state = store.Load(); }
        catch (Exception ex) { return OperationResult.Fail("防护状态文件无法读取，未修改：" + ex.Message); }
        try { return change(state); }
        catch (Exception ex)
        {
            return new OperationResult
            {
                IsPartial = _written, OutcomeUnknown = _written,
                Message = what + "未完成：" + ex.Message + (_written ? "。已写入的部分有记录，可关闭防护按记录恢复。" : "；未修改。")
            };
        }
    }

    /// <summary>
    /// Brings the entries to the target scope: each entry of the scope gets the guard's debugger
    /// under the marker of its record, which holds the original value and is saved before the
    /// write; each recorded entry outside the scope gets its original back. Null closes the guard,
    /// then puts back the recorded DACLs and finishes confirmed legacy repairs left midway.
    /// </summary>
    private OperationResult Apply(GuardProtectionState state, RuntimeGuardMode? mode, string done)
    {
        string[] target = mode is { } m ? GuardProtectionInspection.Scope(m) : [];
        // Another program's debugger inside the scope is never overwritten.
        var foreign = target.Where(n => registry.Read(n) is var v && !string.IsNullOrWhiteSpace(v.Debugger) && !Marked(v)).ToArray();
        if (foreign.Length > 0)
            return OperationResult.Fail("以下安装器已有其他程序的 IFEO 设置，不覆盖：" + string.Join("、", foreign) + "。请先核对或清理旧拦截；未修改。");
        if (mode is { } selected && state.Mode != selected)
        {
            state.Mode = selected;
            writer.Save(state);
        }
        var problems = new List<string>();
        foreach (var name in GuardProtectionInspection.Names)
        {
            var current = registry.Read(name);
            var record = state.Ifeo.FirstOrDefault(r => r.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (target.Contains(name))
            {
                if (record is not null && current.Owner == record.Marker && current.Debugger == GuardProtectionInspection.Debugger) continue;
                if (record is null)
                {
                    // A marked entry whose record was lost has no known original; it counts as absent.
                    bool marked = Marked(current);
                    record = new GuardIfeoRecord
                    {
                        Name = name, Original = marked ? null : current.Debugger, OriginalKind = marked ? RegistryValueKind.None : current.Kind,
                        Marker = GuardProtectionInspection.OwnerPrefix + Guid.NewGuid().ToString("N")
                    };
                    state.Ifeo.Add(record);
                    writer.Save(state);
                }
                if (!Put(name, new(GuardProtectionInspection.Debugger, RegistryValueKind.ExpandString, record.Marker, false)))
                    problems.Add(name + " 写入后复核不一致");
            }
            else if (record is not null)
            {
                // An entry rewritten by another program since keeps its value; the record is dropped.
                if (current.Owner == record.Marker && !Put(name, new(record.Original, record.OriginalKind, null, false)))
                {
                    problems.Add(name + " 恢复后复核不一致");
                    continue;
                }
                if (current.Owner != record.Marker && !string.IsNullOrWhiteSpace(current.Debugger))
                    problems.Add(name + " 已被其他程序改写，保留其当前设置");
                state.Ifeo.Remove(record);
                writer.Save(state);
            }
            else if (Marked(current) && !Put(name, Absent))
                problems.Add(name + " 删除后复核不一致");
        }
        if (mode is null) CloseResidue(state, problems);
        return Outcome(problems, done);
    }

    private void CloseResidue(GuardProtectionState state, List<string> problems)
    {
        // A DACL is put back only onto the same file still carrying the DACL the guard applied.
        foreach (var acl in state.Acls.ToList())
        {
            var file = ReadFile(acl.Path);
            if (file is not null && (file.Identity != acl.Identity || file.Dacl != acl.Applied))
            {
                problems.Add("UE4 前置包权限已被改动，未恢复：" + acl.Path);
                continue;
            }
            if (file is not null) { _written = true; writer.WriteDacl(acl.Path, acl.Original); }
            state.Acls.Remove(acl);
            writer.Save(state);
        }
        foreach (var repair in state.LegacyAclRepairs.Where(r => !r.Completed))
        {
            var file = ReadFile(repair.Path);
            if (file is not null && (file.Identity != repair.Identity || file.Dacl != repair.Before && file.Dacl != repair.After))
            {
                problems.Add("UE4 前置包权限修复中断后已被改动：" + repair.Path);
                continue;
            }
            if (file?.Dacl == repair.Before) { _written = true; writer.WriteDacl(repair.Path, repair.After); }
            repair.Completed = true;
            writer.Save(state);
        }
        foreach (var repair in state.LegacyIfeoRepairs.Where(r => !r.Completed))
        {
            var current = registry.Read(repair.Name);
            bool gone = string.IsNullOrWhiteSpace(current.Debugger) && current.Owner is null;
            // The confirmed entry, possibly already without its debugger, is removed; anything
            // written there since is left for review.
            bool same = current.Owner == repair.Before.Owner && (string.IsNullOrWhiteSpace(current.Debugger)
                || GuardProtectionInspection.Fingerprint(repair.Name, current) == GuardProtectionInspection.Fingerprint(repair.Name, repair.Before));
            if (!gone && (!same || !Put(repair.Name, Absent)))
            {
                problems.Add("旧拦截清理中断后未能完成：" + repair.Name);
                continue;
            }
            repair.Completed = true;
            writer.Save(state);
        }
    }

    /// <summary>This version's marker with no debugger or the guard's own: an entry the guard wrote.</summary>
    private static bool Marked(GuardRegistryValue value) =>
        value.Owner?.StartsWith(GuardProtectionInspection.OwnerPrefix, StringComparison.Ordinal) == true
        && (string.IsNullOrWhiteSpace(value.Debugger) || value.Debugger == GuardProtectionInspection.Debugger);

    /// <summary>Writes one entry and reads it back; the kind is compared only where a debugger is set.</summary>
    private bool Put(string name, GuardRegistryValue value)
    {
        _written = true;
        writer.WriteIfeo(name, value);
        var back = registry.Read(name);
        return back.Debugger == value.Debugger && back.Owner == value.Owner && (value.Debugger is null || back.Kind == value.Kind);
    }

    /// <summary>A file deleted since it was recorded has nothing left to put back.</summary>
    private GuardFileValue? ReadFile(string path)
    {
        try { return files.Read(path); }
        catch (Exception ex) when (GuardProtectionInspection.IsMissing(ex)) { return null; }
    }

    private static OperationResult Outcome(List<string> problems, string done) => problems.Count == 0
        ? OperationResult.Ok(done + "。")
        : new OperationResult { IsPartial = true, OutcomeUnknown = true, Message = done + "，但未全部完成：" + string.Join("；", problems) + "。记录保留，可重试。" };
}
