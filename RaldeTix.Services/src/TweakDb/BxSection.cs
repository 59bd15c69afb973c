namespace RaldeTix.Services.TweakDb;

/// <summary>
/// A section of the tweak database; JsonFile names the item file under Assets\TweakDb, null for a
/// section whose rows are not database items.
/// </summary>
public sealed class BxSection
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string? JsonFile { get; init; }
}
