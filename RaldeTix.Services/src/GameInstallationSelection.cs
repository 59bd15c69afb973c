namespace RaldeTix.Services;

/// <summary>
/// The installations chosen for one operation; InventoryId pins the inventory it was chosen from
/// (GameInstallationScope.InventoryId).
/// </summary>
public sealed class GameInstallationSelection
{
    public string InventoryId { get; init; } = "";
    public string[] Roots { get; init; } = [];
    public bool AllInstallations { get; init; }
    public bool SharedCleanupConfirmed { get; init; }
}
