using System.Security.AccessControl;

namespace RaldeTix.Inspection;

/// <summary>Reads a prerequisite package's DACL (SDDL) and a size/time identity of the file.</summary>
internal sealed class GuardReadFile : IGuardFiles
{
    public GuardFileValue Read(string path)
    {
        var info = new FileInfo(path);
        var dacl = info.GetAccessControl(AccessControlSections.Access).GetSecurityDescriptorSddlForm(AccessControlSections.Access);
        return new(path, info.Length + ":" + info.CreationTimeUtc.Ticks + ":" + info.LastWriteTimeUtc.Ticks, dacl);
    }
}
