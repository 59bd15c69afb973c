namespace RaldeTix.Services.TweakDb;

/// <summary>
/// One saved original value. Registry entries use Kind "Reg" and an Id of
/// "Reg|hive|key path|value name"; ValueKind is the RegistryValueKind number, 0 with empty Data
/// for a value that did not exist.
/// </summary>
public sealed class BxBackupEntry
{
    public string Id { get; init; } = "";
    public string Kind { get; init; } = "";
    public string KeyPath { get; init; } = "";
    public string ValueName { get; init; } = "";
    public int ValueKind { get; init; }
    public string? Data { get; init; }
}
