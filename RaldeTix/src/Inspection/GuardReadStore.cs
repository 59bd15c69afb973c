using System.Text.Json;

namespace RaldeTix.Inspection;

/// <summary>The guard's state record under the app data root; a missing file is an empty record.</summary>
internal sealed class GuardReadStore : IGuardStateStore
{
    internal static string PathName => Path.Combine(AppDataPaths.Root, "runtime-guard-state.json");

    public GuardProtectionState Load() => File.Exists(PathName)
        ? JsonSerializer.Deserialize<GuardProtectionState>(File.ReadAllBytes(PathName)) ?? throw new InvalidDataException("防护状态文件为空。")
        : new GuardProtectionState();
}
