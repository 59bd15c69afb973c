/*
 * Attached properties that, once Enabled is set on a Grid, rewrite its column and row definitions
 * whenever the grid loads or resizes, switching between a two-column wide layout and a
 * single-column stack. Changed hooks the grid's Loaded and SizeChanged events, and both handlers
 * funnel into Update. A per-grid State records the last mode and child count, so repeated resizes
 * within one mode change nothing. Children keep their content and bindings; only their Grid.Row,
 * Grid.Column and Grid.ColumnSpan are overwritten.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace RaldeTix.Controls;

// 两列自适应布局（AdaptiveColumns）。
// Grid 足够宽时把内容摆成"左宽右窄"两列，变窄时回退为原本的单列堆叠；
// 在运行时改写 Grid 的列/行定义，
// 不改动页面原有的控件与绑定。
//
// 用法（XAML）：
//   <Grid xmlns:c="using:RaldeTix.Controls" c:AdaptiveColumns.Enabled="True">
//     <!-- 左列子项：设置 c:AdaptiveColumns.WideRow="n"；右列子项：WideColumn="1" -->
//   </Grid>
public static class AdaptiveColumns
{
    /// <summary>
    /// Turning this on subscribes the grid to Loaded and SizeChanged; turning it off unsubscribes
    /// and drops the stored State, but leaves the last applied definitions in place.
    /// </summary>
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(AdaptiveColumns),
            new PropertyMetadata(false, Changed));
    /// <summary>
    /// Width at which the wide layout starts. Update never lets it go below 300, so a Threshold of
    /// 200 still switches at 300.
    /// </summary>
    public static readonly DependencyProperty ThresholdProperty =
        DependencyProperty.RegisterAttached("Threshold", typeof(double), typeof(AdaptiveColumns),
            new PropertyMetadata(900.0));
    /// <summary>
    /// Star weights for the two wide columns, each floored at 1 by Update; with the defaults 3 and
    /// 2 the left column gets 3/5 of the width left after spacing.
    /// </summary>
    public static readonly DependencyProperty LeftWeightProperty =
        DependencyProperty.RegisterAttached("LeftWeight", typeof(double), typeof(AdaptiveColumns),
            new PropertyMetadata(3.0));
    public static readonly DependencyProperty RightWeightProperty =
        DependencyProperty.RegisterAttached("RightWeight", typeof(double), typeof(AdaptiveColumns),
            new PropertyMetadata(2.0));
    /// <summary>
    /// Per-child placement, used only in wide mode: WideRow is floored at 0, WideColumn is clamped
    /// to 0–1 and WideSpan to 1–2, so a span of 2 stretches a child across both columns.
    /// </summary>
    public static readonly DependencyProperty WideRowProperty =
        DependencyProperty.RegisterAttached("WideRow", typeof(int), typeof(AdaptiveColumns),
            new PropertyMetadata(0));
    public static readonly DependencyProperty WideColumnProperty =
        DependencyProperty.RegisterAttached("WideColumn", typeof(int), typeof(AdaptiveColumns),
            new PropertyMetadata(0));
    public static readonly DependencyProperty WideSpanProperty =
        DependencyProperty.RegisterAttached("WideSpan", typeof(int), typeof(AdaptiveColumns),
            new PropertyMetadata(1));

    /// <summary>
    /// Keyed weakly by grid, so a stored State does not keep a discarded Grid alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Grid, State> States = new();

    public static void SetEnabled(DependencyObject d, bool v) => d.SetValue(EnabledProperty, v);
    public static bool GetEnabled(DependencyObject d) => (bool)d.GetValue(EnabledProperty);
    public static void SetThreshold(DependencyObject d, double v) => d.SetValue(ThresholdProperty, v);
    public static double GetThreshold(DependencyObject d) => (double)d.GetValue(ThresholdProperty);
    public static void SetLeftWeight(DependencyObject d, double v) => d.SetValue(LeftWeightProperty, v);
    public static double GetLeftWeight(DependencyObject d) => (double)d.GetValue(LeftWeightProperty);
    public static void SetRightWeight(DependencyObject d, double v) => d.SetValue(RightWeightProperty, v);
    public static double GetRightWeight(DependencyObject d) => (double)d.GetValue(RightWeightProperty);
    public static void SetWideRow(DependencyObject d, int v) => d.SetValue(WideRowProperty, v);
    public static int GetWideRow(DependencyObject d) => (int)d.GetValue(WideRowProperty);
    public static void SetWideColumn(DependencyObject d, int v) => d.SetValue(WideColumnProperty, v);
    public static int GetWideColumn(DependencyObject d) => (int)d.GetValue(WideColumnProperty);
    public static void SetWideSpan(DependencyObject d, int v) => d.SetValue(WideSpanProperty, v);
    public static int GetWideSpan(DependencyObject d) => (int)d.GetValue(WideSpanProperty);

    /// <summary>
    /// Only Grid targets react; on other elements the value is stored but ignored. Any new value
    /// other than true, including a cleared one, unsubscribes.
    /// </summary>
    private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Grid grid) return;
        if (e.NewValue is bool on && on)
        {
            grid.Loaded    += Loaded;
            grid.SizeChanged += Resized;
        }
        else
        {
            grid.Loaded    -= Loaded;
            grid.SizeChanged -= Resized;
            States.Remove(grid);
        }
    }

    private static void Loaded(object sender, RoutedEventArgs e) => Update((Grid)sender);
    private static void Resized(object sender, SizeChangedEventArgs e) => Update((Grid)sender);

    private static void Update(Grid grid)
    {
        // Before load, or while the width is still zero, there is nothing to measure against, so
        // no layout is written and no State is created yet.
        if (!grid.IsLoaded || grid.ActualWidth <= 0) return;
        var state = States.GetValue(grid, _ => new State());
        // Example: with the default threshold a grid 950 wide is wide and one 899 wide is narrow.
        bool wide = grid.ActualWidth >= Math.Max(300, GetThreshold(grid));
        // 只在模式变化或子项个数变化时重算，避免 SizeChanged 无谓刷新。
        if (state.Updating || (state.Wide == wide && state.Count == grid.Children.Count))
            return;
        // Updating stops a nested Update from running while the definitions below are being
        // replaced. The first call always gets here because Wide starts as null.
        state.Updating = true;
        try
        {
            state.Wide = wide;
            state.Count = grid.Children.Count;
            // Both modes have two columns; narrow mode gives the second zero width and the first a
            // single star, so everything stacks in column 0.
            grid.ColumnDefinitions.Clear();
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(wide ? Math.Max(1, GetLeftWeight(grid)) : 1, GridUnitType.Star)
            });
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = wide
                    ? new GridLength(Math.Max(1, GetRightWeight(grid)), GridUnitType.Star)
                    : new GridLength(0)
            });
            grid.ColumnSpacing = wide ? 12 : 0;
            // Wide mode needs the highest WideRow plus one rows, e.g. WideRow values 0, 1, 0 give
            // 2 rows; an empty grid still gets 1 through DefaultIfEmpty. Narrow mode gives every
            // child its own row.
            int rows = wide
                ? grid.Children.Select(GetWideRow).DefaultIfEmpty(0).Max() + 1
                : grid.Children.Count;
            grid.RowDefinitions.Clear();
            for (int i = 0; i < rows; i++)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // In narrow mode each child goes to the row matching its index in Children, so the
            // stack follows document order. Children that are not FrameworkElements are skipped
            // but still count toward the numbering.
            for (int i = 0; i < grid.Children.Count; i++)
            {
                if (grid.Children[i] is not FrameworkElement child) continue;
                Grid.SetRow(child, wide ? Math.Max(0, GetWideRow(child)) : i);
                Grid.SetColumn(child, wide ? Math.Clamp(GetWideColumn(child), 0, 1) : 0);
                Grid.SetColumnSpan(child, wide ? Math.Clamp(GetWideSpan(child), 1, 2) : 1);
            }
        }
        finally { state.Updating = false; }
    }

    /// <summary>
    /// Last applied mode and child count for one grid. Update rewrites the layout only when one of
    /// them differs, so a child added later takes effect on the next Loaded or SizeChanged.
    /// </summary>
    private sealed class State
    {
        public bool? Wide;
        public int Count;
        public bool Updating;
    }
}
