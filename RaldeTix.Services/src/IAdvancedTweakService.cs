namespace RaldeTix.Services;

/// <summary>
/// Tweaks are listed, applied and reverted per group, addressed by its ID.
/// </summary>
public interface IAdvancedTweakService
{
    Task<List<AdvancedTweakGroup>> GetGroupsAsync();
    Task<OperationResult> ApplyAsync(string groupId);
    Task<OperationResult> RevertAsync(string groupId);
}
