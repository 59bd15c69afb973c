/*
 * Row model for the startup items list that wraps a StartupItemInfo and gates its action buttons
 * on a page-wide editable flag. SetEditable raises change notifications for the three Can
 * properties only when the flag really changes. The visibility properties depend only on Info and
 * are never re-raised.
 */
using System.ComponentModel;
using RaldeTix.Services;
using RaldeTix.Services.Backends;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;

namespace RaldeTix.Views;

public sealed class StartupItemRow : INotifyPropertyChanged
{
    private bool _editable;
    public StartupItemRow(StartupItemInfo info) => Info = info;
    public StartupItemInfo Info { get; }
    public bool CanDisable => _editable && Info.CanDisable;
    public bool CanRestore => _editable && Info.CanRestore;
    public bool CanKeepCurrent => _editable && Info.CanKeepCurrent;
    public Visibility RestoreVisibility => Info.HasBackup ? Visibility.Visible : Visibility.Collapsed;
    public Visibility KeepCurrentVisibility => Info.CanKeepCurrent ? Visibility.Visible : Visibility.Collapsed;
    public event PropertyChangedEventHandler? PropertyChanged;
    internal void SetEditable(bool value)
    {
        // Returning early on an unchanged value avoids redundant binding updates.
        if (_editable == value) return;
        _editable = value;
        foreach (var name in new[] { nameof(CanDisable), nameof(CanRestore), nameof(CanKeepCurrent) })
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
