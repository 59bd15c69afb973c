/*
 * Asynchronous contract for reading recording-component status and applying one change.
 */
using RaldeTix.Infrastructure;

namespace RaldeTix.Services;

public interface IGameRecordingService
{
    Task<GameRecordingSnapshot> GetStatusAsync();
    Task<OperationResult> ChangeAsync(GameRecordingArgs args);
}
