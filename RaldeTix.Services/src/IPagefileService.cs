/*
 * Asynchronous pagefile contract: read info, set a custom size on one drive, or restore automatic
 * or original settings.
 */
using RaldeTix.Infrastructure;

namespace RaldeTix.Services;

public interface IPagefileService
{
    bool HasOriginalBackup { get; }
    Task<PagefileInfo> GetInfoAsync();
    Task<OperationResult> SetCustomAsync(int minMb, int maxMb, char driveLetter);
    Task<OperationResult> RestoreAutomaticAsync();
    Task<OperationResult> RestoreOriginalAsync();
}
