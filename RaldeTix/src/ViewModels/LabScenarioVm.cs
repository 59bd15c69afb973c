/*
 * Bindable item with a fixed index and title, plus a selection flag that notifies bindings.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RaldeTix.ViewModels;

public partial class LabScenarioVm : ObservableObject
{
    /// <summary>
    /// The toolkit generates IsSelected from this field, raising change notifications.
    /// </summary>
    [ObservableProperty]
    private bool isSelected;

    public required int Index { get; init; }
    public required string Title { get; init; }
}
