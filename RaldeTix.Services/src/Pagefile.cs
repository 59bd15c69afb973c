/*
 * Plain data for page file status: PagefileInfo with init-only members and empty defaults, a DTO
 * pairing it with a backup flag, and a registry value record.
 */
namespace RaldeTix.Services;

public sealed class PagefileInfo
{
    public bool AutomaticManaged { get; init; }
    public bool HasPagefile { get; init; }
    public string[] RawEntries { get; init; } = [];
    public string Summary { get; init; } = "";
}

public sealed class PagefileStatusDto
{
    public PagefileInfo Info { get; set; } = new();
    public bool HasOriginalBackup { get; set; }
}

public sealed record PendulumRegistryValue(bool Exists, int Value);
