// Stand-in for LiveChartsCore.SkiaSharpView.Avalonia 2.0.0-rc5.4 (built for Avalonia 11, it fails under Avalonia 12):
// the drawing shared by its CartesianChart and PieChart. A chart of the served engine (LiveChartsCore.SkiaSharpView
// 2.0.0-rc5.4, SKCartesianChart / SKPieChart) is drawn into a bitmap at the control's size; the points under the
// pointer are found by the engine and shown in a tooltip or handed to DataPointerDown.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using LiveChartsCore.Drawing;
using LiveChartsCore.Kernel;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;

namespace LiveChartsCore.SkiaSharpView.Avalonia;

internal sealed class ChartSurface
{
    private readonly Control _owner;
    private readonly InMemorySkiaSharpChart _chart;
    private readonly Func<LvcPointD, FindPointFor, IEnumerable<ChartPoint>> _pointsAt;
    private readonly Func<TooltipPosition> _tooltipPosition;
    private readonly Func<double> _tooltipTextSize;
    private WriteableBitmap? _bitmap;
    private bool _dirty = true;
    private string? _tooltipText;

    public ChartSurface(
        Control owner,
        InMemorySkiaSharpChart chart,
        Func<LvcPointD, FindPointFor, IEnumerable<ChartPoint>> pointsAt,
        Func<TooltipPosition> tooltipPosition,
        Func<double> tooltipTextSize,
        Action<IEnumerable<ChartPoint>> dataPointerDown)
    {
        _owner = owner;
        _chart = chart;
        _pointsAt = pointsAt;
        _tooltipPosition = tooltipPosition;
        _tooltipTextSize = tooltipTextSize;
        // The card behind the control shows through.
        _chart.Background = SKColors.Transparent;

        owner.PointerPressed += (_, e) =>
        {
            var points = PointsAt(e, FindPointFor.PointerDownEvent);
            if (points.Count > 0)
            {
                dataPointerDown(points);
            }
        };
        owner.PointerMoved += (_, e) => ShowTooltip(PointsAt(e, FindPointFor.HoverEvent));
        owner.PointerExited += (_, _) => ShowTooltip([]);
    }

    /// <summary>A chart setting changed: the chart is drawn again at the next render.</summary>
    public void Invalidate()
    {
        _dirty = true;
        _owner.InvalidateVisual();
    }

    public void Render(global::Avalonia.Media.DrawingContext context)
    {
        var size = _owner.Bounds.Size;
        if (size.Width < 1 || size.Height < 1)
        {
            return;
        }

        var scale = TopLevel.GetTopLevel(_owner)?.RenderScaling ?? 1;
        var pixels = new PixelSize((int)Math.Ceiling(size.Width * scale), (int)Math.Ceiling(size.Height * scale));
        if (_dirty || _bitmap is null || _bitmap.PixelSize != pixels
            || _chart.Width != (int)size.Width || _chart.Height != (int)size.Height)
        {
            _bitmap?.Dispose();
            _bitmap = new WriteableBitmap(pixels, new Vector(96 * scale, 96 * scale), PixelFormat.Bgra8888, AlphaFormat.Premul);
            using (var buffer = _bitmap.Lock())
            using (var surface = SKSurface.Create(
                       new SKImageInfo(pixels.Width, pixels.Height, SKColorType.Bgra8888, SKAlphaType.Premul),
                       buffer.Address, buffer.RowBytes))
            {
                // The engine lays the chart out in device-independent units; the canvas scale gives the pixels.
                surface.Canvas.Clear(SKColors.Transparent);
                surface.Canvas.Scale((float)scale);
                _chart.Width = (int)size.Width;
                _chart.Height = (int)size.Height;
                _chart.DrawOnCanvas(surface.Canvas, surface, false);
            }

            _dirty = false;
        }

        // A transparent fill makes the whole area answer the pointer, not only the drawn pixels.
        context.FillRectangle(Brushes.Transparent, new Rect(size));
        context.DrawImage(_bitmap, new Rect(size));
    }

    private List<ChartPoint> PointsAt(PointerEventArgs e, FindPointFor findFor)
    {
        // The points are laid out at the last drawing: nothing to find before it.
        if (_bitmap is null)
        {
            return [];
        }

        var position = e.GetPosition(_owner);
        return _pointsAt(new LvcPointD(position.X, position.Y), findFor).ToList();
    }

    /// <summary>
    /// The engine's tooltip text of each point: the shared label (a column's X label) first, then one line per
    /// series, "name: value" as formatted by the series' tooltip formatter.
    /// </summary>
    private void ShowTooltip(List<ChartPoint> points)
    {
        string? text = null;
        if (points.Count > 0 && _tooltipPosition() != TooltipPosition.Hidden)
        {
            var lines = new List<string>();
            var header = points[0].Context.Series.GetSecondaryToolTipText(points[0]);
            if (!string.IsNullOrEmpty(header) && header != LiveCharts.IgnoreToolTipLabel)
            {
                lines.Add(header);
            }

            foreach (var point in points)
            {
                var series = point.Context.Series;
                var value = series.GetPrimaryToolTipText(point);
                lines.Add(string.IsNullOrEmpty(series.Name) ? value ?? "" : $"{series.Name} : {value}");
            }

            text = string.Join(Environment.NewLine, lines);
        }

        if (text == _tooltipText)
        {
            return;
        }

        _tooltipText = text;
        if (text is null)
        {
            ToolTip.SetIsOpen(_owner, false);
            ToolTip.SetTip(_owner, null);
            return;
        }

        ToolTip.SetTip(_owner, new TextBlock { Text = text, FontSize = _tooltipTextSize() });
        ToolTip.SetIsOpen(_owner, true);
    }
}
