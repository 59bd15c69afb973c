/*
 * Declares the asynchronous Defender steps around a batch: preflight, protection-state refresh,
 * session exclusions and a post-apply step.
 */
using RaldeTix.Infrastructure;

namespace RaldeTix.Services;

public interface IDefenderGuardService
{
    Task<DefenderPreflightReport> PreflightAsync(IReadOnlyList<DefenderBatchItem> batchItems);
    Task<(bool ControlledFolderAccess, bool TamperProtection)> RefreshProtectionStateAsync();
    Task AddSessionExclusionsAsync();
    Task<DefenderPostApplyResult> PostApplyAsync(bool batchNotStarted = false);
}
