using Microsoft.Win32;
using RaldeTix.Infrastructure;

namespace RaldeTix.Services;

public enum StartupItemScope
{
    UserRun,
    MachineRun,
    /// <summary>
    /// MachineRun32 is the 32-bit machine Run key, kept apart from MachineRun.
    /// </summary>
    MachineRun32,
    UserFolder,
    CommonFolder
}

public enum StartupItemAction
{
    Disable,
    Restore,
    /// <summary>
    /// KeepCurrent leaves the item untouched.
    /// </summary>
    KeepCurrent
}
