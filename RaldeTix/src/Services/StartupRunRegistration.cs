using System.IO;
using Microsoft.Win32;

namespace RaldeTix.Services;

/// <summary>Run 键中的自启动值：按备份写回原样命令，或删除该值。</summary>
internal static class StartupRunRegistration
{
    /// <summary>
    /// Writes the value back with its backed-up kind, so the original value type is kept. Deleting
    /// throws if the value is already gone.
    /// </summary>
    public static void Apply(StartupItemOriginal original, bool present)
    {
        using var key = RaldeTix.Inspection.StartupItemInspection.OpenRun(original.Scope, true)
            ?? throw new IOException("启动登记键不可写。");
        if (present) key.SetValue(original.Name, original.Data, (RegistryValueKind)original.ValueKind);
        else key.DeleteValue(original.Name, true);
    }
}
