/*
 * Shows a page title and a header button that navigates to the dashboard, copying the title into
 * the text block and into the button's accessible name whenever it changes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace RaldeTix.Controls;

public sealed partial class PageHeader : UserControl
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(PageHeader), new PropertyMetadata(
            string.Empty, OnTitleChanged));

    public PageHeader()
    {
        InitializeComponent();
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    private static void OnTitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PageHeader header) return;
        // A null title becomes empty, so neither the text nor the automation name shows null.
        var title = e.NewValue as string ?? string.Empty;
        header.TitleText.Text = title;
        AutomationProperties.SetName(header.HeaderButton, "返回主页（当前：" + title + "）");
    }

    private void OnBackToHome(object sender, RoutedEventArgs e)
    {
        // Does nothing when no main window is set.
        App.MainWindow?.NavigateByTag("dashboard");
    }
}
