/*
 * Plays an entrance fade and slide for pages shown in a Frame that has the Enabled attached
 * property set. Navigating stops any running storyboard and swaps the frame's content transitions.
 * Navigated then builds a storyboard over the page, or over the children of a Stagger-marked
 * panel. State records the original opacities and offsets so Stop can put them back. The dashboard
 * page keeps the frame's original transitions and gets no custom animation.
 */
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Windows.UI.ViewManagement;

namespace RaldeTix.Controls;

public static class PageMotion
{
    /// <summary>
    /// One State per frame, weakly keyed so it goes away with the frame.
    /// </summary>
    private static readonly ConditionalWeakTable<Frame, State> States = new();

    public static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached(
        "Enabled", typeof(bool), typeof(PageMotion), new PropertyMetadata(false, Changed));
    public static readonly DependencyProperty StaggerProperty = DependencyProperty.RegisterAttached(
        "Stagger", typeof(bool), typeof(PageMotion), new PropertyMetadata(false));

    public static void SetEnabled(DependencyObject d, bool value) => d.SetValue(EnabledProperty, value);
    public static bool GetEnabled(DependencyObject d) => (bool)d.GetValue(EnabledProperty);
    public static void SetStagger(DependencyObject d, bool value) => d.SetValue(StaggerProperty, value);
    public static bool GetStagger(DependencyObject d) => (bool)d.GetValue(StaggerProperty);

    private static bool IsHome(Type? type) => type?.FullName == "RaldeTix.Views.DashboardPage";

    private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Frame frame) return;
        if (e.NewValue is true)
        {
            // Created here so the captured transitions are the ones set before any navigation
            // swaps them.
            _ = States.GetValue(frame, f => new State(f));
            frame.Navigating += Navigating;
            frame.Navigated += Navigated;
            frame.Unloaded += Unloaded;
            return;
        }
        frame.Navigating -= Navigating;
        frame.Navigated -= Navigated;
        frame.Unloaded -= Unloaded;
        if (States.TryGetValue(frame, out var state))
        {
            state.Stop();
            frame.ContentTransitions = state.OriginalTransitions;
        }
        States.Remove(frame);
    }

    private static void Unloaded(object sender, RoutedEventArgs e)
    {
        if (States.TryGetValue((Frame)sender, out var state)) state.Stop();
    }

    private static void Navigating(object sender, NavigatingCancelEventArgs e)
    {
        var frame = (Frame)sender;
        var state = States.GetValue(frame, f => new State(f));
        state.Stop();
        // For pages other than home, the built-in page transition is suppressed, so only the
        // storyboard from Navigated animates the new content.
        frame.ContentTransitions = IsHome(e.SourcePageType) ? state.OriginalTransitions : new TransitionCollection
        {
            new NavigationThemeTransition { DefaultNavigationTransitionInfo = new SuppressNavigationTransitionInfo() }
        };
    }

    private static void Navigated(object sender, NavigationEventArgs e)
    {
        if (IsHome(e.SourcePageType) || e.Content is not FrameworkElement content) return;
        var frame = (Frame)sender;
        var state = States.GetValue(frame, f => new State(f));
        state.Stop();
        // A failure while building or starting the storyboard restores any targets already
        // recorded.
        try { Animate(state, content); }
        catch { state.Stop(); }
    }

    private static void Animate(State state, FrameworkElement content)
    {
        bool enabled;
        try { enabled = new UISettings().AnimationsEnabled; }
        catch { return; }
        if (!enabled) return;

        var storyboard = new Storyboard();
        var panel = GetStagger(content) ? FindStaggerPanel(content) : null;
        // Without a stagger panel, the page itself is the single target.
        var elements = panel?.Children.OfType<FrameworkElement>().ToArray()
                       ?? [content];
        for (var index = 0; index < elements.Length; index++)
        {
            var element = elements[index];
            if (element.Visibility != Visibility.Visible) continue;
            var original = element.Opacity;
            CompositeTransform? motion = null;
            double translate = 0;
            // Only elements whose RenderTransform can be taken over get a slide; the others only
            // fade.
            if (HoverLift.MotionTransform(element) is { } owned)
            {
                motion = owned;
                translate = owned.TranslateY;
            }
            // Recorded before animating, so Stop can restore opacity and offset even if the
            // storyboard is interrupted.
            state.Targets.Add((element, original, motion, translate));
            // Each child is delayed 40 ms per index, capped at index 4, so indexes 0 to 5 start at
            // 0, 40, 80, 120, 160 and 160 ms. Hidden children are skipped but still use up an
            // index.
            var delay = TimeSpan.FromMilliseconds(panel is null ? 0 : Math.Min(index, 4) * 40);
            var duration = new Duration(TimeSpan.FromMilliseconds(panel is null ? 200 : 160));
            // Fades up to the element's own opacity rather than 1, so partly transparent elements
            // end where they started.
            var fade = new DoubleAnimation { From = 0, To = original, BeginTime = delay, Duration = duration };
            Storyboard.SetTarget(fade, element);
            Storyboard.SetTargetProperty(fade, "Opacity");
            storyboard.Children.Add(fade);
            if (motion is not null)
            {
                // A single page slides down from 12 above its offset; staggered children rise from
                // 8 below it.
                var move = new DoubleAnimation
                {
                    From = translate + (panel is null ? -12 : 8), To = translate, BeginTime = delay, Duration = duration,
                    EnableDependentAnimation = true,
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                Storyboard.SetTarget(move, motion);
                Storyboard.SetTargetProperty(move, "TranslateY");
                storyboard.Children.Add(move);
            }
        }
        state.Running = storyboard;
        // The identity check keeps an older storyboard that finishes late from clearing a newer
        // one's targets.
        storyboard.Completed += (_, _) =>
        {
            if (ReferenceEquals(state.Running, storyboard)) state.Stop();
        };
        storyboard.Begin();
    }

    /// <summary>
    /// Depth-first search for the first Panel with Stagger set, checking a ContentControl's Content
    /// before its visual children.
    /// </summary>
    private static Panel? FindStaggerPanel(DependencyObject root)
    {
        if (root is Panel panel && GetStagger(panel)) return panel;
        if (root is ContentControl content && content.Content is DependencyObject childRoot &&
            FindStaggerPanel(childRoot) is { } childPanel) return childPanel;
        var children = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < children; i++)
            if (FindStaggerPanel(VisualTreeHelper.GetChild(root, i)) is { } nestedPanel) return nestedPanel;
        return null;
    }

    private sealed class State(Frame frame)
    {
        /// <summary>
        /// Captured once, then restored when the property is turned off or the home page is shown.
        /// </summary>
        internal TransitionCollection? OriginalTransitions = frame.ContentTransitions;
        internal Storyboard? Running;
        internal readonly List<(FrameworkElement Element, double Opacity, CompositeTransform? Motion, double Translate)> Targets = new();

        /// <summary>
        /// With nothing running and no targets this does nothing, so handlers call it before every
        /// navigation.
        /// </summary>
        internal void Stop()
        {
            Running?.Stop();
            Running = null;
            foreach (var target in Targets)
            {
                target.Element.Opacity = target.Opacity;
                if (target.Motion is not null) target.Motion.TranslateY = target.Translate;
            }
            Targets.Clear();
        }
    }
}
