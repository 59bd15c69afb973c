/*
 * Lifts an element a few pixels while the pointer is over it, using a composition Translation
 * animation switched on by the Enabled attached property. Pointer enter and exit both go through
 * Move and TryMove, which keep per-element state in a weak table: the cached visual, the starting
 * translation and a disabled flag. Reset and Restore put the translation back on unload or when
 * the property is turned off. MotionTransform is a separate helper that hands out a
 * CompositeTransform only when the element's RenderTransform may be replaced.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.UI.ViewManagement;
using RaldeTix.Services;

namespace RaldeTix.Controls;

public static class HoverLift
{
    /// <summary>
    /// Weakly keyed, so the state is collected with its element; entries are created on the first
    /// move.
    /// </summary>
    private static readonly ConditionalWeakTable<FrameworkElement, MotionState> States = new();
    public static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached(
        "Enabled", typeof(bool), typeof(HoverLift), new PropertyMetadata(false, OnEnabledChanged));

    public static void SetEnabled(DependencyObject element, bool value) => element.SetValue(EnabledProperty, value);
    public static bool GetEnabled(DependencyObject element) => (bool)element.GetValue(EnabledProperty);

    /// <summary>
    /// Setting true subscribes the pointer and unload handlers; any other value unsubscribes them
    /// and restores the original translation.
    /// </summary>
    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element) return;
        if (e.NewValue is true)
        {
            element.PointerEntered += Enter;
            element.PointerExited += Exit;
            element.PointerCanceled += Exit;
            element.Unloaded += Unload;
            return;
        }

        element.PointerEntered -= Enter;
        element.PointerExited -= Exit;
        element.PointerCanceled -= Exit;
        element.Unloaded -= Unload;
        Reset(element);
    }

    /// <summary>
    /// Negative Y moves up, so hovering lifts by 3 and exiting animates back to the stored
    /// original.
    /// </summary>
    private static void Enter(object sender, PointerRoutedEventArgs e) => Move(sender, -3f);
    private static void Exit(object sender, PointerRoutedEventArgs e) => Move(sender, 0f);
    private static void Unload(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element) Reset(element);
    }

    /// <summary>
    /// A failing UISettings query counts as animations off, which resets instead of animating.
    /// </summary>
    private static void Move(object sender, float offset)
    {
        if (sender is not FrameworkElement element) return;
        bool animations;
        try { animations = new UISettings().AnimationsEnabled; }
        catch { animations = false; }
        TryMove(element, offset, animations);
    }

    /// <summary>
    /// Returns false when the lift is unavailable for this element, true when it animated or reset.
    /// </summary>
    internal static bool TryMove(FrameworkElement element, float offset, bool animationsEnabled)
    {
        if (!animationsEnabled)
        {
            Reset(element);
            return true;
        }

        var state = States.GetValue(element, _ => new MotionState());
        if (state.Disabled) return false;
        try
        {
            if (state.Visual is null)
            {
                var visual = ElementCompositionPreview.GetElementVisual(element);
                // A Translation value present before this class enables translation means
                // something else drives it, so the element is opted out for good.
                if (visual.Properties.TryGetVector3("Translation", out var current) == Microsoft.UI.Composition.CompositionGetValueStatus.Succeeded)
                {
                    state.Disabled = true;
                    return false;
                }

                ElementCompositionPreview.SetIsTranslationEnabled(element, true);
                state.Visual = visual;
                if (visual.Properties.TryGetVector3("Translation", out current) == Microsoft.UI.Composition.CompositionGetValueStatus.Succeeded)
                    state.Original = current;
            }

            var animation = state.Visual.Compositor.CreateVector3KeyFrameAnimation();
            animation.Duration = TimeSpan.FromMilliseconds(160);
            // Targets are absolute: hovering animates to Original plus (0, -3, 0) over 160 ms, and
            // exiting animates back to Original.
            animation.InsertKeyFrame(1f, state.Original + new Vector3(0f, offset, 0f));
            state.Visual.Properties.StartAnimation("Translation", animation);
            return true;
        }
        catch (Exception exception)
        {
            // Any composition failure disables the element permanently and puts the translation
            // back before logging.
            state.Disabled = true;
            Restore(state);
            Log.Warn("悬停动效已停用：" + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Reuses an existing CompositeTransform, and replaces a null or identity MatrixTransform that
    /// neither a local value nor any style in the BasedOn chain sets. Any other transform belongs
    /// to someone else, so it returns null.
    /// </summary>
    internal static CompositeTransform? MotionTransform(FrameworkElement element)
    {
        if (element.RenderTransform is CompositeTransform existing) return existing;
        var emptyMatrix = element.RenderTransform is MatrixTransform matrix && matrix.Matrix.IsIdentity;
        var ownsTransform = emptyMatrix && element.ReadLocalValue(UIElement.RenderTransformProperty) == DependencyProperty.UnsetValue;
        for (var style = element.Style; ownsTransform && style is not null; style = style.BasedOn)
            if (style.Setters.OfType<Setter>().Any(s => s.Property == UIElement.RenderTransformProperty))
                ownsTransform = false;
        if (element.RenderTransform is not null && !ownsTransform) return null;
        var transform = new CompositeTransform();
        element.RenderTransform = transform;
        return transform;
    }

    internal static void Reset(FrameworkElement element)
    {
        if (States.TryGetValue(element, out var state)) Restore(state);
    }

    private static void Restore(MotionState state)
    {
        // Nothing to undo if translation was never enabled for this element.
        if (state.Visual is null) return;
        try
        {
            state.Visual.Properties.StopAnimation("Translation");
            state.Visual.Properties.InsertVector3("Translation", state.Original);
        }
        catch (Exception exception)
        {
            // Only the first failure is logged; after it the element stays disabled.
            if (!state.Disabled) Log.Warn("悬停动效复位未完成：" + exception.Message);
            state.Disabled = true;
        }
    }

    private sealed class MotionState
    {
        internal Microsoft.UI.Composition.Visual? Visual;
        internal Vector3 Original;
        internal bool Disabled;
    }
}
