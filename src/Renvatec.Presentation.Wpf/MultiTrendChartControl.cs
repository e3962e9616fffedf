/*
 * Draws up to twelve trend series from a bound collection of task view models as polylines on one
 * shared vertical scale, with wheel zoom, drag panning, a hover cursor line and a tooltip. Zoom
 * and pan live in two fields and are applied in VisiblePoints, which both OnRender and
 * UpdateToolTip call, so the drawn lines and the tooltip values come from the same window of
 * points. A dispatcher timer repaints every half second while the control is loaded, so points
 * appended to an existing series appear without any property change. Mouse handlers only update
 * state and invalidate; all drawing happens in OnRender.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Renvatec.Presentation.Wpf;

/// <summary>多任务趋势图。最多 12 条任务；缩放和平移都在图内完成。</summary>
public sealed class MultiTrendChartControl : FrameworkElement
{
    /// <summary>
    /// AffectsRender repaints only when a different collection is assigned; changes inside the same
    /// collection rely on the timer or on mouse-driven repaints.
    /// </summary>
    public static readonly DependencyProperty SeriesSourceProperty = DependencyProperty.Register(
        nameof(SeriesSource),
        typeof(IEnumerable<PollingTaskViewModel>),
        typeof(MultiTrendChartControl),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// A series takes its colour from its position in SeriesSource, and the length of this array
    /// also caps how many series are drawn or listed in the tooltip.
    /// </summary>
    private static readonly Color[] SeriesColors =
    [
        Colors.DodgerBlue,
        Colors.OrangeRed,
        Colors.SeaGreen,
        Colors.MediumPurple,
        Colors.Goldenrod,
        Colors.DeepPink,
        Colors.Teal,
        Colors.SlateBlue,
        Colors.Brown,
        Colors.DarkCyan,
        Colors.Crimson,
        Colors.OliveDrab
    ];

    /// <summary>
    /// Fraction from 0 to 1 of how far the zoomed window sits from the oldest retained point toward
    /// the newest; reset to 0 whenever zoom returns to 1.
    /// </summary>
    private double _pan;
    private Point? _cursor;
    private Point? _dragStart;
    /// <summary>
    /// Pan at the moment the button went down, so each move is measured from the press point
    /// instead of accumulating per event.
    /// </summary>
    private double _dragPanStart;
    /// <summary>
    /// Clamped to 1..30, where 1 shows the whole retained history and disables panning.
    /// </summary>
    private double _zoom = 1;

    public MultiTrendChartControl()
    {
        // Lets the click handler take keyboard focus.
        Focusable = true;
        ClipToBounds = true;
        // 定时请求渲染，确保持续写入的趋势数据得到刷新。
        var timer = new System.Windows.Threading.DispatcherTimer(
            TimeSpan.FromMilliseconds(500),
            System.Windows.Threading.DispatcherPriority.Background,
            (_, _) => InvalidateVisual(),
            Dispatcher);
        timer.Start();
        // 标签页切换会卸载再加载控件，重新加载时恢复刷新。
        Loaded += (_, _) => timer.Start();
        // Stopping on unload keeps the timer from repainting a control that is not in the visual
        // tree.
        Unloaded += (_, _) => timer.Stop();
    }

    public IEnumerable<PollingTaskViewModel>? SeriesSource
    {
        get => (IEnumerable<PollingTaskViewModel>?)GetValue(SeriesSourceProperty);
        set => SetValue(SeriesSourceProperty, value);
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        // Each notch multiplies or divides by 1.35; from 1, three notches up give about 2.46. A
        // delta of 0 counts as zooming out.
        _zoom = Math.Clamp(_zoom * (e.Delta > 0 ? 1.35 : 1 / 1.35), 1, 30);
        if (_zoom == 1) _pan = 0;
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Focus();
        // A double-click resets the view instead of starting a drag.
        if (e.ClickCount == 2)
        {
            _zoom = 1;
            _pan = 0;
            InvalidateVisual();
            return;
        }

        _dragStart = e.GetPosition(this);
        _dragPanStart = _pan;
        // Capture keeps move and button-up events arriving while the pointer is dragged outside
        // the control.
        CaptureMouse();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        _dragStart = null;
        ReleaseMouseCapture();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var point = e.GetPosition(this);
        _cursor = point;
        if (_dragStart is not null && e.LeftButton == MouseButtonState.Pressed && _zoom > 1)
            _pan = Math.Clamp(_dragPanStart + (_dragStart.Value.X - point.X) / Math.Max(1, ActualWidth), 0, 1);
        UpdateToolTip(point);
        InvalidateVisual();
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        // While captured, the cursor line stays even after the pointer leaves.
        if (!IsMouseCaptured) _cursor = null;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext context)
    {
        context.DrawRectangle(Brushes.White, new Pen(Brushes.LightGray, 1), new Rect(RenderSize));
        // Take runs before the visibility filter so the index stays tied to the source position
        // and never exceeds the entries in SeriesColors.
        var series = (SeriesSource?.Take(SeriesColors.Length).Select((task, index) => (task, index)).Where(item => item.task.IsTrendVisible)
                         .Select(item => (item.task, item.index, points: VisiblePoints(item.task.TrendPoints)))
                         .Where(item => item.points.Length > 1)
                         .ToArray()) ?? [];
        // Needs at least one series with two or more points and a 40 by 40 area; otherwise only
        // the background is drawn.
        if (series.Length == 0 || ActualWidth < 40 || ActualHeight < 40) return;
        var min = series.Min(item => item.points.Min(point => point.Value));
        var max = series.Max(item => item.points.Max(point => point.Value));
        // Equal values would make max minus min zero in the y formula; widening by 1 each way puts
        // a flat series of 5 on a 4..6 scale, at mid-height.
        if (Math.Abs(max - min) < 0.000000000001) { min--; max++; }

        foreach (var (_, index, points) in series)
        {
            var geometry = new StreamGeometry();
            using (var graph = geometry.Open())
            {
                for (var i = 0; i < points.Length; i++)
                {
                    // Points are spaced by index, not timestamp, within a 10-pixel margin, so
                    // every series spans the full width whatever its point count.
                    var x = 10 + i * (ActualWidth - 20) / (points.Length - 1);
                    // Higher values map to smaller y, putting max at the top margin and min at the
                    // bottom.
                    var y = 10 + (max - points[i].Value) * (ActualHeight - 20) / (max - min);
                    if (i == 0) graph.BeginFigure(new Point(x, y), false, false);
                    else graph.LineTo(new Point(x, y), isStroked: true, isSmoothJoin: false);
                }
            }
            context.DrawGeometry(null, new Pen(new SolidColorBrush(SeriesColors[index]), 1.5), geometry);
        }

        // The cursor line is drawn only inside the horizontal margins.
        if (_cursor is { } cursor && cursor.X is >= 10 && cursor.X <= ActualWidth - 10)
        {
            var x = Math.Clamp(cursor.X, 10, ActualWidth - 10);
            context.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(150, 71, 84, 103)), 1), new Point(x, 10), new Point(x, ActualHeight - 10));
        }
        // The label shows the combined value range and the earliest and latest timestamps across
        // all drawn points.
        DrawLabels(context, series.SelectMany(item => item.points).ToArray(), min, max);
    }

    private TrendPoint[] VisiblePoints(IEnumerable<TrendPoint> source)
    {
        // Non-finite values are dropped first, then only the newest 600 remain, so zoom and pan
        // work within that tail.
        var all = source.Where(point => double.IsFinite(point.Value)).TakeLast(600).ToArray();
        if (all.Length < 2 || _zoom <= 1) return all;
        // With 600 points and zoom 2.46, count is ceil(243.9) = 244; pan 0.5 then gives start
        // round(0.5 × 356) = 178.
        var count = Math.Clamp((int)Math.Ceiling(all.Length / _zoom), 2, all.Length);
        var start = (int)Math.Round(_pan * (all.Length - count));
        return all.Skip(start).Take(count).ToArray();
    }

    private void UpdateToolTip(Point position)
    {
        var series = SeriesSource?.Take(SeriesColors.Length).Where(task => task.IsTrendVisible).ToArray() ?? [];
        if (series.Length == 0 || ActualWidth <= 20) { ToolTip = null; return; }
        // Maps the pointer to 0..1 across the plotted width and uses the same index spacing as
        // drawing, so each series reports the point under the cursor.
        var normalized = Math.Clamp((position.X - 10) / (ActualWidth - 20), 0, 1);
        var parts = new List<string>();
        DateTimeOffset? time = null;
        foreach (var task in series)
        {
            var points = VisiblePoints(task.TrendPoints);
            // Unlike OnRender, a series with a single point still appears in the tooltip.
            if (points.Length == 0) continue;
            var point = points[(int)Math.Round(normalized * (points.Length - 1))];
            // The timestamp shown comes from the first series that has points.
            time ??= point.Timestamp;
            parts.Add($"{task.Name}: {point.Value:G8} {task.Unit}");
        }
        ToolTip = time is null ? null : $"{time:yyyy-MM-dd HH:mm:ss.fff}\n{string.Join("\n", parts)}\n缩放 {_zoom:F1}x";
    }

    private void DrawLabels(DrawingContext context, IReadOnlyList<TrendPoint> points, double min, double max)
    {
        if (points.Count == 0) return;
        // Uses the current DPI so text is laid out at the right scale.
        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var typeface = new Typeface("Segoe UI");
        var text = new FormattedText($"{min:G5} — {max:G5}  |  {points.Min(item => item.Timestamp):HH:mm:ss} — {points.Max(item => item.Timestamp):HH:mm:ss}", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 10, Brushes.SlateGray, pixelsPerDip);
        // Sits 22 units above the bottom, but never higher than the top margin.
        context.DrawText(text, new Point(10, Math.Max(10, ActualHeight - 22)));
    }
}
