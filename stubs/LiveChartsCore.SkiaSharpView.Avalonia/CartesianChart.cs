// Stand-in for LiveChartsCore.SkiaSharpView.Avalonia.CartesianChart of LiveChartsCore.SkiaSharpView.Avalonia
// 2.0.0-rc5.4 (built for Avalonia 11, it fails under Avalonia 12): the members the program uses, drawn by the served
// engine's SKCharts.SKCartesianChart (LiveChartsCore.SkiaSharpView 2.0.0-rc5.4) at the control's size.
using Avalonia.Controls;
using Avalonia.Media;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.Painting;
using LiveChartsCore.SkiaSharpView.SKCharts;

namespace LiveChartsCore.SkiaSharpView.Avalonia;

/// <summary>A chart on X and Y axes (lines, columns).</summary>
public class CartesianChart : Control
{
    private readonly SKCartesianChart _chart = new();
    private readonly ChartSurface _surface;

    public CartesianChart()
    {
        _surface = new ChartSurface(
            this,
            _chart,
            (point, findFor) => _chart.GetPointsAt(point, _chart.FindingStrategy, findFor),
            () => TooltipPosition,
            () => TooltipTextSize,
            points => DataPointerDown?.Invoke(_chart, points));
    }

    /// <summary>Raised when the pointer goes down over one or more data points.</summary>
    public event LiveChartsCore.Kernel.Events.ChartPointsHandler? DataPointerDown;

    public IEnumerable<ISeries> Series
    {
        get => _chart.Series;
        set { _chart.Series = value; _surface.Invalidate(); }
    }

    public IEnumerable<ICartesianAxis> XAxes
    {
        get => _chart.XAxes;
        set { _chart.XAxes = value; _surface.Invalidate(); }
    }

    public IEnumerable<ICartesianAxis> YAxes
    {
        get => _chart.YAxes;
        set { _chart.YAxes = value; _surface.Invalidate(); }
    }

    public LegendPosition LegendPosition
    {
        get => _chart.LegendPosition;
        set { _chart.LegendPosition = value; _surface.Invalidate(); }
    }

    public double LegendTextSize
    {
        get => _chart.LegendTextSize;
        set { _chart.LegendTextSize = value; _surface.Invalidate(); }
    }

    public Paint? LegendTextPaint
    {
        get => _chart.LegendTextPaint;
        set { _chart.LegendTextPaint = value; _surface.Invalidate(); }
    }

    public TooltipPosition TooltipPosition
    {
        get => _chart.TooltipPosition;
        set => _chart.TooltipPosition = value;
    }

    public double TooltipTextSize
    {
        get => _chart.TooltipTextSize;
        set => _chart.TooltipTextSize = value;
    }

    public override void Render(DrawingContext context) => _surface.Render(context);
}
