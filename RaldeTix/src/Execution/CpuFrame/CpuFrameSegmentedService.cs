/*
 * IdentityState returns text for a process identity; Open yields a disposable handle that reads
 * and writes GamePowerState.
 */
using RaldeTix.Execution.Procman;
using RaldeTix.Services;

namespace RaldeTix.Execution.CpuFrame;

internal interface IGamePowerApi
{
    string IdentityState(ProcmanProcessIdentity identity);
    IGamePowerHandle Open(ProcmanProcessIdentity identity);
}

internal interface IGamePowerHandle : IDisposable
{
    GamePowerState Read();
    void Write(GamePowerState state);
}
