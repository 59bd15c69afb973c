using System.Text.RegularExpressions;
using Microsoft.Win32;
using RaldeTix.Services;
using RaldeTix.Services.RuntimeRepair;

namespace RaldeTix.Inspection;

/// <summary>
/// 运行库防护的只读状态：IFEO 拦截与 UE4 前置包权限（GuardProtectionInspection），以及当前的
/// VC++ 2015-2022 安装登记。查询在只读检测线程上执行。
/// </summary>
internal sealed class RuntimeGuardInspection
{
    private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    internal Task<RuntimeGuardStatus> GetStatusAsync() => InspectionScheduler.Run(Read);

    internal static RuntimeGuardStatus Read()
    {
        var probe = new GuardProtectionInspection().Probe(null);
        // IfeoApplied needs total > 0, so an empty scope never counts as applied.
        int total = GuardProtectionInspection.Scope(probe.Mode).Length;
        string issue = probe.Issue;
        List<VcRedistInfo> installed = [];
        try
        {
            // An entry is kept if its name matches 2015 to 2022 or v14, or if its version has
            // major 14.
            installed = ReadRedists().Where(e => Regex.IsMatch(e.DisplayName, @"^Microsoft Visual C\+\+ (?:2015|2017|2019|2022|v14)\b", RegexOptions.IgnoreCase)
                    || Version.TryParse(e.DisplayVersion, out var v) && v.Major == 14)
                .Select(e => new VcRedistInfo { DisplayName = e.DisplayName, Version = e.DisplayVersion, Architecture = e.Architecture }).ToList();
        }
        catch (Exception ex) { issue += (issue.Length > 0 ? "；" : "") + "运行库登记读取失败：" + ex.Message; }
        return new RuntimeGuardStatus
        {
            IfeoTotal = total,
            IfeoCount = probe.Blocked,
            IfeoManagedCount = probe.Managed,
            IfeoExternalCount = probe.External,
            ScopeManagedCount = probe.ScopeManaged,
            ScopeBlockedCount = probe.ScopeBlocked,
            IfeoApplied = total > 0 && probe.ScopeManaged == total,
            IfeoRestorePending = probe.PendingIfeo,
            Ue4PrereqDenied = probe.FileDenied,
            Ue4RestorePending = probe.PendingAcl,
            GuardIssue = issue,
            InstalledRedists = installed
        };
    }

    /// <summary>
    /// Every Microsoft Visual C++ redistributable or runtime registration of the machine (64- and
    /// 32-bit Uninstall views), once per key; an entry without an architecture in its name is x86.
    /// </summary>
    internal static IReadOnlyList<VcRedistEntry> ReadRedists()
    {
        var result = new List<VcRedistEntry>();
        // The 64-bit view is read first, so when the same key name appears in both views the
        // 64-bit entry is kept.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var root = machine.OpenSubKey(Uninstall);
            foreach (var keyName in root?.GetSubKeyNames() ?? [])
            {
                // Key names are compared case-insensitively across both views.
                if (result.Any(e => e.KeyName.Equals(keyName, StringComparison.OrdinalIgnoreCase))) continue;
                // root is non-null here, because with a null root there are no subkey names to
                // loop over.
                using var key = root!.OpenSubKey(keyName);
                // A missing DisplayName becomes empty and fails the prefix test below.
                var name = key?.GetValue("DisplayName") as string ?? "";
                if (!name.StartsWith("Microsoft Visual C++", StringComparison.OrdinalIgnoreCase) || !Regex.IsMatch(name, @"\b(?:Redistributable|Runtime)\b", RegexOptions.IgnoreCase)) continue;
                string uninstall = key!.GetValue("UninstallString") as string ?? "", quiet = key.GetValue("QuietUninstallString") as string ?? "";
                result.Add(new VcRedistEntry
                {
                    DisplayName = name,
                    Architecture = Regex.IsMatch(name, @"\barm64\b", RegexOptions.IgnoreCase) ? "arm64" : Regex.IsMatch(name, @"\bia64\b", RegexOptions.IgnoreCase) ? "ia64"
                        : Regex.IsMatch(name, @"\b(?:x64|amd64)\b", RegexOptions.IgnoreCase) ? "x64" : "x86",
                    KeyName = keyName,
                    UninstallKind = RuntimeUninstallCommand.Classify(keyName, uninstall, quiet),
                    DisplayVersion = Vc14CatalogInspection.RegistrationVersion(key),
                    UninstallString = uninstall,
                    QuietUninstallString = quiet
                });
            }
        }
        return result;
    }
}
