/*
 * Enumerates a pid's windows, rereads one by handle, shows or hides it, and closes it.
 */
namespace RaldeTix.Execution.OptimalClock;

internal interface IDpcWindowApi
{
    IReadOnlyList<DpcWindowInfo> Windows(uint pid);
    DpcWindowInfo Read(nint handle, uint pid);
    bool Show(nint handle, bool visible);
    bool Close(nint handle);
}
