namespace RaldeTix.Services.TweakDb;

/// <summary>
/// One registry value an item writes: Path is the full key path starting with the hive, Key the
/// value name.
/// </summary>
public sealed class BxTweak
{
    public string Path { get; init; } = "";
    public string Key { get; init; } = "";
    /// <summary>REG_DWORD, REG_SZ or TASK (Path is then the scheduled task path and the values are "Enabled"/"Disabled").</summary>
    public string Type { get; init; } = "REG_DWORD";
    /// <summary>Value written when the item is turned on; null deletes the value.</summary>
    public string? On { get; init; }
    /// <summary>Value written when the item is turned off; null deletes the value.</summary>
    public string? Off { get; init; }
    /// <summary>One value per gear of the item, in gear order.</summary>
    public List<string?> Gears { get; init; } = [];
}
