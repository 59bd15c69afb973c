/*
 * Makes and checks GUID-named update session directories under the common application data folder,
 * usable only by Administrators and SYSTEM. Create needs an administrator caller, creates the base
 * folder if absent, then a session folder with the same descriptor, and passes it through
 * Validate.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace RaldeTix.Updates;

public static class ProtectedSessions
{
    public static string BaseDirectory
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RaldeTix-FileUpdates");

    public static string Create()
    {
        using var identity = WindowsIdentity.GetCurrent();
        if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) throw new UnauthorizedAccessException("增量替换需要管理员身份。");

        var security = new DirectorySecurity();
        // The descriptor sets Administrators as owner and group, and gives a protected DACL with
        // inherited full control only to SYSTEM and Administrators.
        security.SetSecurityDescriptorSddlForm("O:BAG:BAD:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)");
        // An existing base folder keeps its own ACL, so it is checked rather than re-secured.
        if (!Directory.Exists(BaseDirectory)) new DirectoryInfo(BaseDirectory).Create(security);
        ValidateDirectory(BaseDirectory);

        var session = Path.Combine(BaseDirectory, Guid.NewGuid().ToString("N"));
        new DirectoryInfo(session).Create(security);
        Validate(session);
        return session;
    }

    public static void Validate(string session)
    {
        var full = Path.GetFullPath(session).TrimEnd(Path.DirectorySeparatorChar);
        // The session must be a direct child of the base, compared case-insensitively, and named
        // as 32 hex digits without dashes.
        if (!Path.GetDirectoryName(full)!.Equals(Path.GetFullPath(BaseDirectory), StringComparison.OrdinalIgnoreCase)
            || !Guid.TryParseExact(Path.GetFileName(full), "N", out _))
            throw new InvalidDataException("更新会话目录非法。");
        ValidateDirectory(BaseDirectory);
        ValidateDirectory(full);
    }

    private static void ValidateDirectory(string directory)
    {
        FileUpdateRules.Under(directory, "probe");
        var security = new DirectoryInfo(directory).GetAccessControl();
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        // Ownership by Administrators and a DACL protected from inheritance are both required.
        if (security.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner || !owner.Equals(administrators) || !security.AreAccessRulesProtected)
            throw new UnauthorizedAccessException("更新暂存目录所有者或权限不可信。");
        // Inherited rules are included, so any allow entry for another identity rejects the
        // directory.
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            if (rule.AccessControlType == AccessControlType.Allow && !rule.IdentityReference.Equals(administrators) && !rule.IdentityReference.Equals(system))
                throw new UnauthorizedAccessException("更新暂存目录允许非管理员写入，已拒绝使用。");
    }
}
