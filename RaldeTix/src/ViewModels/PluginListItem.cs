/*
 * Holds one plugin list row; only IsEnabled can change after construction and notifies bindings,
 * while every other property is init-only.
 */
using System.ComponentModel;

namespace RaldeTix.ViewModels;

public sealed class PluginListItem : INotifyPropertyChanged
{
    private bool _isEnabled;
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Author { get; init; }
    public required string Version { get; init; }
    public required string StateText { get; init; }
    public required bool IsAuthorized { get; init; }
    public required bool IsPendingRestore { get; init; }
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    public bool IsEnabled
    {
        get => _isEnabled;
        // PropertyChanged fires on every set, even when the value is unchanged, so bindings
        // refresh each time.
        set { _isEnabled = value; Raise(nameof(IsEnabled)); }
    }
}
