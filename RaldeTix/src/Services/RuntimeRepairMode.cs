namespace RaldeTix.Services;

/// <summary>C++ runtime repair modes; full reinstall (controlled uninstall, then the original packages) is the one left.</summary>
internal enum RuntimeRepairMode
{
    FullReinstall
}
