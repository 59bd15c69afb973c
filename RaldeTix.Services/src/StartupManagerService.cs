using Microsoft.Win32;
using RaldeTix.Infrastructure;

namespace RaldeTix.Services;

public enum StartupItemScope
{
    CurrentUser,
    LocalMachine,
    /// <summary>
    /// LocalMachine32All is the 32-bit machine Run key, kept apart from LocalMachine.
    /// </summary>
    LocalMachine32All,
    CurrentUserStartupFolder,
    LocalMachineStartupFolder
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
