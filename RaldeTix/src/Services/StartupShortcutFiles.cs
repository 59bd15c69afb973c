using System.IO;
using System.Security.AccessControl;

namespace RaldeTix.Services;

/// <summary>启动目录快捷方式的移除与按备份重建。</summary>
internal static class StartupShortcutFiles
{
    public static void Remove(string path, StartupItemOriginal original)
    {
        // Opened with read sharing only while the fingerprint is compared. On a mismatch the file
        // stays in place.
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            var current = RaldeTix.Inspection.StartupItemInspection.ReadShortcutStream(stream, path, original.Scope, original.Name);
            if (current.Fingerprint != original.Fingerprint) throw new IOException("快捷方式已变化，未删除。");
        }
        // Checked after the stream is closed, immediately before the delete.
        StartupItemStore.RejectLinks(path);
        File.Delete(path);
    }

    public static void Create(string path, StartupItemOriginal original)
    {
        StartupItemStore.RejectLinks(Path.GetDirectoryName(path)!);
        // CreateNew fails if anything already exists at the path, so an existing file is never
        // overwritten.
        using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            stream.Write(Convert.FromBase64String(original.Data));
        if (original.Zone is { } zone) File.WriteAllBytes(path + ":Zone.Identifier", Convert.FromBase64String(zone));
        var acl = new FileSecurity();
        // Only the access section of the stored SDDL is applied. Owner and audit parts are left as
        // created.
        acl.SetSecurityDescriptorSddlForm(original.Acl, AccessControlSections.Access);
        new FileInfo(path).SetAccessControl(acl);
        File.SetCreationTimeUtc(path, new DateTime(original.CreatedTicks, DateTimeKind.Utc));
        File.SetLastWriteTimeUtc(path, new DateTime(original.ModifiedTicks, DateTimeKind.Utc));
        File.SetAttributes(path, (FileAttributes)original.Attributes);
    }
}
