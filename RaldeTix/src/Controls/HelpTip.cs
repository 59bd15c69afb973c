/*
 * Attached Text property that turns a TextBlock into a heading with a help icon. The icon is a
 * hyperlink appended to the block's inlines, and clicking it opens a flyout with the block's own
 * text as title and the Text value as detail. Attach runs when Text changes and on every Loaded,
 * and the private Link property keeps it from adding a second icon. The flyout is built on the
 * first click and stored in the private Flyout property, and later Text changes rewrite its detail
 * block in place.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using System.Linq;

namespace RaldeTix.Controls;

public static class HelpTip
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached("Text", typeof(string), typeof(HelpTip),
            new PropertyMetadata(string.Empty, OnTextChanged));
    private static readonly DependencyProperty LinkProperty =
        DependencyProperty.RegisterAttached("Link", typeof(Hyperlink), typeof(HelpTip), new PropertyMetadata(null));
    private static readonly DependencyProperty FlyoutProperty =
        DependencyProperty.RegisterAttached("Flyout", typeof(Flyout), typeof(HelpTip), new PropertyMetadata(null));

    public static void SetText(DependencyObject element, string value) => element.SetValue(TextProperty, value);
    public static string GetText(DependencyObject element) => (string)element.GetValue(TextProperty);

    /// <summary>
    /// Only TextBlocks are handled. The detail is the last child of the flyout panel, matching the
    /// order Show builds it in. The Loaded handler is removed before it is added, so repeated
    /// changes leave one subscription.
    /// </summary>
    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock block) return;
        if (block.GetValue(FlyoutProperty) is Flyout flyout &&
            flyout.Content is StackPanel panel &&
            panel.Children.LastOrDefault() is TextBlock detailText)
            detailText.Text = GetText(block);
        Attach(block);
        block.Loaded -= OnLoaded;
        block.Loaded += OnLoaded;
    }

    private static void OnLoaded(object sender, RoutedEventArgs e) => Attach((TextBlock)sender);

    private static void Attach(TextBlock block)
    {
        if (string.IsNullOrEmpty(GetText(block))) return;
        // If the stored link is no longer in Inlines, for example after the block's inlines were
        // replaced, a fresh icon is attached.
        if (block.GetValue(LinkProperty) is Hyperlink existing && block.Inlines.Contains(existing)) return;

        // Read before the icon is appended, so the title is the block's own text. The click
        // handler captures it, and it is used when the flyout is first built.
        var title = block.Text;
        var link = new Hyperlink { UnderlineStyle = UnderlineStyle.None };
        var icon = new Run { Text = "\uE946" };
        // Falls back to the block's font when the app resources hold no FontFamily under that key.
        if (Application.Current.Resources.TryGetValue("SymbolThemeFontFamily", out var symbolFamily) &&
            symbolFamily is FontFamily fontFamily)
            icon.FontFamily = fontFamily;
        link.Inlines.Add(icon);
        AutomationProperties.SetName(link, "说明：" + title);
        link.Click += (_, _) => Show(block, title);

        block.Inlines.Add(new Run { Text = "\u2002" });
        block.Inlines.Add(link);
        block.SetValue(LinkProperty, link);
    }

    private static void Show(TextBlock block, string title)
    {
        // Built once per block and reused on later clicks, so the title stays as first shown while
        // the detail follows Text.
        if (block.GetValue(FlyoutProperty) is not Flyout flyout)
        {
            flyout = new Flyout
            {
                Content = new StackPanel
                {
                    Spacing = 6,
                    MaxWidth = 360,
                    Children =
                    {
                        new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap, Style = Application.Current.Resources["H3Style"] as Style },
                        new TextBlock { Text = GetText(block), IsTextSelectionEnabled = true, Style = Application.Current.Resources["NoteStyle"] as Style }
                    }
                },
                Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft
            };
            block.SetValue(FlyoutProperty, flyout);
        }
        flyout.ShowAt(block);
    }
}
