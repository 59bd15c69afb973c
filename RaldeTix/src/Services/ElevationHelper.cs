using System.Security.Principal;

namespace RaldeTix.Services;

/// <summary>当前进程是否以管理员（提升）身份运行。</summary>
public static class ElevationHelper
{
    /// <summary>
    /// The token is queried on every read and nothing is cached.
    /// </summary>
    public static bool IsElevated
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
