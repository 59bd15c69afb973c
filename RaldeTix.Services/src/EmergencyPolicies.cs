using System;
using System.Collections.Generic;
using System.Linq;

namespace RaldeTix.Services;

/// <summary>
/// The emergency policies in force for this user: the cached, verified policies of the channels the
/// settings receive; with reception off or nothing cached the built-in values apply.
/// </summary>
public static class EmergencyPolicies
{
    public static EmergencyPolicyStore Store { get; } = new();

    public static EmergencyPolicyDecision Current => new(Active());

    public static string? BlockReason(string command) => Current.BlockReason(command);

    public static int DwmDelaySeconds => Current.DwmDelaySeconds;

    public static string Status => Active() is { Count: > 0 } active
        ? "生效中：" + string.Join("；", active.Select(p => $"{p.Channel} #{p.Sequence} {p.Id}"))
        : "当前无生效紧急策略。";

    private static IReadOnlyList<EmergencyPolicy> Active()
    {
        var settings = AppSettingsStore.Read();
        if (!settings.EmergencyPolicyEnabled) return [];
        string[] channels = settings.UpdateChannel == UpdateChannel.Internal ? ["public", "internal"] : ["public"];
        return Store.Active(channels, DateTimeOffset.UtcNow);
    }
}
