using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RaldeTix.Services.Plugins;
using RaldeTix.ViewModels;

namespace RaldeTix.Views;

/// <summary>A plugin's view on its host page: the run state of the plugin that PluginId names.</summary>
public sealed partial class PluginDeclarativeView : UserControl
{
    /// <summary>
    /// Both properties share OnChanged, which always re-reads Status; a PluginId change only
    /// redraws the same status text.
    /// </summary>
    public static readonly DependencyProperty PluginIdProperty = DependencyProperty.Register(
        nameof(PluginId), typeof(string), typeof(PluginDeclarativeView), new PropertyMetadata("", OnChanged));
    public static readonly DependencyProperty StatusProperty = DependencyProperty.Register(
        nameof(Status), typeof(PluginRunStatus), typeof(PluginDeclarativeView), new PropertyMetadata(null, OnChanged));

    public PluginDeclarativeView()
    {
        InitializeComponent();
        // The property-changed callback doesn't run for the default value, so the initial text is
        // set here, with Status still null.
        StatusText.Text = PluginViewModel.RunStatusText(Status);
    }

    public string PluginId
    {
        get => (string)GetValue(PluginIdProperty);
        set => SetValue(PluginIdProperty, value);
    }

    public PluginRunStatus? Status
    {
        get => (PluginRunStatus?)GetValue(StatusProperty);
        set => SetValue(StatusProperty, value);
    }

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is PluginDeclarativeView view) view.StatusText.Text = PluginViewModel.RunStatusText(view.Status);
    }
}
