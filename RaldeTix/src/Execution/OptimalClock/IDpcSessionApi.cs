/*
 * Session dependencies: boot and controller identity, a start check, path-based input locks,
 * journal read, save and archive, launching or locating owned processes by pid, start ticks and
 * path, liveness checks, service state and delays.
 */
using RaldeTix.Services;

namespace RaldeTix.Execution.OptimalClock;

internal interface IDpcSessionApi
{
    string BootId { get; }
    int ControllerPid { get; }
    long ControllerStartTicks { get; }
    void CheckStartAllowed();
    IDisposable LockInput(string path);
    DpcPendulumJournal? Read();
    void Save(DpcPendulumJournal record);
    void Archive(DpcPendulumJournal record);
    IDpcOwnedProcess Launch(string path);
    IDpcOwnedProcess? Find(int pid, long ticks, string path);
    bool ControllerAlive(int pid, long ticks);
    DpcServiceObservation Service();
    uint Current();
    void Delay(int milliseconds);
}
