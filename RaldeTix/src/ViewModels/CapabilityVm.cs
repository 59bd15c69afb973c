/*
 * Derives a capability's chip text, value text and error text, plus their visibility flags, from
 * five required init-only strings; no property raises change notifications.
 */
using Microsoft.UI.Xaml;

namespace RaldeTix.ViewModels;

public sealed class CapabilityVm
{
    public required string Title { get; init; }
    public required string Support { get; init; }
    public required string CurrentValue { get; init; }
    public required string Owner { get; init; }
    public required string Error { get; init; }
    public string ChipText => Support switch { "supported" => Owner == "system" ? "可修改" : "由 " + Owner + " 控制", "readOnly" => "只读", "unsupported" => "暂不支持", _ => Support };
    /// <summary>
    /// The chip is hidden exactly when ChipText would be the editable label, meaning supported and
    /// owned by system.
    /// </summary>
    public Visibility ChipVisibility => Support == "supported" && Owner == "system" ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Only the memory priority capability maps its value through ProcessPriorityDisplay.Memory;
    /// others print raw.
    /// </summary>
    public string ValueText => "当前实际值：" + (Title == "内存优先级" ? ProcessPriorityDisplay.Memory(CurrentValue) : CurrentValue);
    public string ErrorText => Error;
    public Visibility ErrorVisibility => Error.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
}
