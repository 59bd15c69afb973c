/*
 * Formats one applied change as a single line holding the capability, its original and applied
 * values, the owner and the apply time.
 */
using System;

namespace RaldeTix.ViewModels;

public sealed class HeldChangeVm
{
    public required string Capability { get; init; }
    public required string OriginalValue { get; init; }
    public required string AppliedValue { get; init; }
    public required string Owner { get; init; }
    public required DateTimeOffset AppliedUtc { get; init; }
    /// <summary>
    /// AppliedUtc is shown in local time as HH:mm:ss, so the date is dropped.
    /// </summary>
    public string DisplayText => $"{Capability}：{(Capability == "内存优先级" ? ProcessPriorityDisplay.Memory(OriginalValue) : OriginalValue)} → {(Capability == "内存优先级" ? ProcessPriorityDisplay.Memory(AppliedValue) : AppliedValue)}（{Owner}，{AppliedUtc.LocalDateTime:HH:mm:ss}）";
}
