/*
 * Holds a tweak's state as a nullable Disabled flag, and a status entry that describes one tweak
 * for display.
 */
namespace RaldeTix.Services;

public sealed record SystemTweakState(bool? Disabled);

public sealed class TweakStatus
{
    public required SystemTweak Tweak { get; init; }
    public required string DisplayName { get; init; }
    public required string Description { get; init; }
    /// <summary>
    /// Stays true unless an initializer sets it to false.
    /// </summary>
    public bool StateKnown { get; init; } = true;
    public required bool IsOptimized { get; init; }
    public required string Detail { get; init; }
}
