// Stand-in for LiveChartsCore.SkiaSharpView.Avalonia.PieChart of LiveChartsCore.SkiaSharpView.Avalonia 2.0.0-rc5.4
// (built for Avalonia 11, it fails under Avalonia 12): the members the program uses, drawn by the served engine's
// SKCharts.SKPieChart (LiveChartsCore.SkiaSharpView 2.0.0-rc5.4) at the control's size.
using Avalonia.Controls;
using Avalonia.Media;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView.SKCharts;

namespace LiveChartsCore.SkiaSharpView.Avalonia;

/// <summary>A pie or donut chart; each slice is a series.</summary>
public class PieChart : Control
{
    private readonly SKPieChart _chart = new();
    private readonly ChartSurface _surface;

    public PieChart()
    {
        _surface = new ChartSurface(
            this,
            _chart,
            (point, findFor) => _chart.GetPointsAt(point, FindingStrategy.Automatic, findFor),
            () => TooltipPosition,
            () => TooltipTextSize,
            points => DataPointerDown?.Invoke(_chart, points));
    }

    /// <summary>Raised when the pointer goes down over a slice; the points are those of the slice.</summary>
    public event LiveChartsCore.Kernel.Events.ChartPointsHandler? DataPointerDown;

    public IEnumerable<ISeries> Series
    {
        get => _chart.Series;
        set { _chart.Series = value; _surface.Invalidate(); }
    }

    public LegendPosition LegendPosition
    {
        get => _chart.LegendPosition;
        set { _chart.LegendPosition = value; _surface.Invalidate(); }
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
