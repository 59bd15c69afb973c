namespace RaldeTix.Services.RuntimeRepair;

/// <summary>
/// Product states as RuntimeMsiProduct.State holds them: an unregistered product reads as -1
/// (INSTALLSTATE_UNKNOWN), an installed one as 5 (INSTALLSTATE_DEFAULT).
/// </summary>
internal static class MsiInstallState
{
    internal const int Absent = -1;
    internal const int Default = 5;
}
