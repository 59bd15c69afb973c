namespace RaldeTix.Services.RuntimeRepair;

/// <summary>MsiQueryProductState results the uninstall backend compares against (msi.h INSTALLSTATE_*).</summary>
internal enum InstallState
{
    Unknown = -1,
    Default = 5
}
