namespace RaldeTix.Services.TweakDb;

public sealed class BxServiceGroup
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>Service names; a trailing '*' matches per-user instances by prefix.</summary>
    public List<string> Services { get; init; } = [];
}
