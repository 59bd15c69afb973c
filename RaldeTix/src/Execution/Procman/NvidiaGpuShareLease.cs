/*
 * Provides a machine-wide exclusive lease for changing the global NVIDIA share by opening a lock
 * file with no sharing. Before opening, it rejects reparse points on the folder path and the lock
 * file. It creates the folder with a protected ACL for administrators and SYSTEM and verifies the
 * owner and allow rules on every call. Disposing the returned stream releases the lease.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace RaldeTix.Execution.Procman;

internal static class NvidiaGpuShareLease
{
    internal static IDisposable Acquire()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RaldeTix GPU Lease");
        var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        for (var item = root; !string.IsNullOrEmpty(item); item = Path.GetDirectoryName(item))
            if (Directory.Exists(item) && File.GetAttributes(item).HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("GPU 共享锁目录包含重解析点。");

        var directory = new DirectoryInfo(root);
        if (!directory.Exists)
        {
            var acl = new DirectorySecurity();
            // Inherited rules are dropped, so a newly created folder carries only the two explicit
            // rules.
            acl.SetAccessRuleProtection(true, false);
            acl.SetOwner(admins);
            foreach (var id in new[] { admins, system })
                acl.AddAccessRule(new FileSystemAccessRule(id, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
            directory.Create(acl);
        }
        // Only an administrators or SYSTEM owner, and allow rules for those two alone, are accepted.
        var access = directory.GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner);
        var trustedOwner = admins.Equals(access.GetOwner(typeof(SecurityIdentifier)))
            || system.Equals(access.GetOwner(typeof(SecurityIdentifier)));
        if (!trustedOwner) throw new IOException("GPU 共享锁目录所有者不可信，未接管全局设置。");
        // Inherited rules are included. Deny rules pass, and only an allow rule for any other
        // identity fails.
        foreach (FileSystemAccessRule rule in access.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            if (rule.AccessControlType == AccessControlType.Allow &&
                !admins.Equals(rule.IdentityReference) && !system.Equals(rule.IdentityReference))
                throw new IOException("GPU 共享锁目录权限不符合要求，未接管全局设置。");

        var lockPath = Path.Combine(root, "active.lock");
        if (File.Exists(lockPath) && File.GetAttributes(lockPath).HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("GPU 共享锁文件类型异常。");
        // FileShare.None makes a second open fail with IOException while the first handle lives.
        // That failure is rethrown with a hint about another instance.
        try { return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException ex) { throw new IOException("另一实例可能正在调整 NVIDIA 全局比例，请先关闭其帧格或稍后重试。", ex); }
    }
}
