namespace RaldeTix.Services;

/// <summary>
/// Commands that emergency policies are checked against by purpose rather than by a backend call.
/// </summary>
public static class EmergencyPolicyPurpose
{
    public const string MemoryClean = "cpuframe.memory.clean";
}
