/*
 * Turns a ReportChart into an Avalonia control: line or column series on a cartesian chart, or a
 * donut with one pie series per positive slice. Setting Chart, or switching the light/dark theme,
 * calls Rebuild, which replaces Content entirely. If building throws, the error is logged and the
 * view is left empty. Text, separator and point colours are read from theme resources at build
 * time, with fixed hex values as fallback. Clicking a slice passes the slice label to
 * SliceCommand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using LiveChartsCore;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Avalonia;
using LiveChartsCore.SkiaSharpView.Painting;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Reports;
using SkiaSharp;

namespace Mon_Gestionnaire_Pro.Common;

/// <summary>
/// Graphique embarqué dans les états de gestion : courbes et
/// histogrammes multi-séries, donut cliquable pour une répartition.
/// Alimenté par un <see cref="ReportChart"/>.
/// </summary>
public class ReportChartView : UserControl
{
    public static readonly StyledProperty<ReportChart?> ChartProperty =
        AvaloniaProperty.Register<ReportChartView, ReportChart?>(nameof(Chart));

    // Cliqué sur une part du donut : le paramètre porte le libellé de la
    // portion.
    public static readonly StyledProperty<ICommand?> SliceCommandProperty =
        AvaloniaProperty.Register<ReportChartView, ICommand?>(nameof(SliceCommand));

    public static readonly StyledProperty<bool> ShowLegendProperty =
        AvaloniaProperty.Register<ReportChartView, bool>(nameof(ShowLegend), true);

    public ReportChart? Chart
    {
        get => GetValue(ChartProperty);
        set => SetValue(ChartProperty, value);
    }

    public ICommand? SliceCommand
    {
        get => GetValue(SliceCommandProperty);
        set => SetValue(SliceCommandProperty, value);
    }

    public bool ShowLegend
    {
        get => GetValue(ShowLegendProperty);
        set => SetValue(ShowLegendProperty, value);
    }

    static ReportChartView()
    {
        // Only changes to Chart trigger a rebuild here; ShowLegend and SliceCommand are read
        // during Rebuild, so they take effect at the next build.
        ChartProperty.Changed.AddClassHandler<ReportChartView>((view, _) => view.Rebuild());
    }

    public ReportChartView()
    {
        // Les couleurs texte viennent des ressources du thème :
        // on reconstruit dès qu'il bascule clair/sombre.
        ActualThemeVariantChanged += (_, _) => Rebuild();
    }

    /// <summary>
    /// An unparseable hex string falls back to DodgerBlue instead of throwing, so a malformed
    /// series colour still draws.
    /// </summary>
    private static SKColor Color(string hex) =>
        SKColor.TryParse(hex, out var color) ? color : SKColors.DodgerBlue;

    /// <summary>
    /// Looks the key up for the current theme variant. Only a solid brush is converted, channel by
    /// channel, into an SKColor; a missing key or any other resource type uses the fallback hex.
    /// </summary>
    private SKColor ResolveSkColor(string resourceKey, string fallbackHex) =>
        this.TryFindResource(resourceKey, ActualThemeVariant, out var value)
        && value is ISolidColorBrush brush
            ? new SKColor(brush.Color.R, brush.Color.G, brush.Color.B, brush.Color.A)
            : Color(fallbackHex);

    private SolidColorPaint CreateLabelPaint() => new(ResolveSkColor("TextMuted", "#59697E"));

    private SolidColorPaint CreateSeparatorPaint()
    {
        var paint = new SolidColorPaint(ResolveSkColor("BorderSubtle", "#D8E1EC"))
        {
            StrokeThickness = 1f
        };
        return paint;
    }

    private SolidColorPaint CreateLegendPaint() => new(ResolveSkColor("TextSecondary", "#475569"));

    /// <summary>
    /// Y-axis labeler that compacts amounts with ReportValue.Culture's decimal separator: 2 500 000
    /// gives "2.5 M", 1 500 gives "1.5 k" and 999 gives "999". The threshold tests the absolute
    /// value, so -2 000 gives "-2 k".
    /// </summary>
    private static string Short(double value)
    {
        var abs = Math.Abs(value);
        if (abs >= 1_000_000)
        {
            return (value / 1_000_000).ToString("0.#", ReportValue.Culture) + " M";
        }

        if (abs >= 1_000)
        {
            return (value / 1_000).ToString("0.#", ReportValue.Culture) + " k";
        }

        return value.ToString("0", ReportValue.Culture);
    }

    /// <summary>
    /// A null or empty chart clears Content. Donut goes to BuildDonut, and every other kind is
    /// drawn as cartesian.
    /// </summary>
    private void Rebuild()
    {
        var chart = Chart;
        try
        {
            Content = chart is null || chart.IsEmpty
                ? null
                : chart.Kind == ReportChartKind.Donut
                    ? BuildDonut(chart)
                    : BuildCartesian(chart);
        }
        catch (Exception ex)
        {
            // Building errors are logged and leave the view blank instead of propagating into the
            // property-change or theme handler that called Rebuild.
            LoggerService.LogException(ex, "ReportChartView.Rebuild");
            Content = null;
        }
    }

    private Control BuildCartesian(ReportChart chart)
    {
        IList<ISeries> seriesList = new List<ISeries>();
        foreach (var series in chart.Series)
        {
            var color = Color(series.Color);
            // The Line kind produces line series; any other non-donut kind produces columns.
            if (chart.Kind == ReportChartKind.Line)
            {
                // The area fill uses the series colour at alpha 28 of 255, so it appears as a
                // faint tint. Points are filled with the card background colour, so they look
                // hollow.
                seriesList.Add(new LineSeries<double>
                {
                    Name = series.Name,
                    Values = series.Values,
                    Stroke = new SolidColorPaint(color) { StrokeThickness = 2.5f },
                    Fill = new SolidColorPaint(color.WithAlpha(28)),
                    GeometryStroke = new SolidColorPaint(color) { StrokeThickness = 2 },
                    GeometryFill = new SolidColorPaint(ResolveSkColor("SurfaceCard", "#FFFFFF")),
                    GeometrySize = 7,
                    LineSmoothness = 0.35,
                    YToolTipLabelFormatter = point => ReportValue.FormatAmount(point.Coordinate.PrimaryValue)
                });
            }
            else
            {
                seriesList.Add(new ColumnSeries<double>
                {
                    Name = series.Name,
                    Values = series.Values,
                    Fill = new SolidColorPaint(color),
                    MaxBarWidth = 34,
                    Rx = 3,
                    Ry = 3,
                    YToolTipLabelFormatter = point => ReportValue.FormatAmount(point.Coordinate.PrimaryValue)
                });
            }
        }

        // One label paint is shared by both axes.
        var labelPaint = CreateLabelPaint();
        var separatorPaint = CreateSeparatorPaint();
        return new CartesianChart
        {
            Series = seriesList,
            XAxes =
            [
                new Axis
                {
                    // With more than 14 labels, they rotate 45°. With 31 labels or fewer,
                    // ForceStepToMin with MinStep 1 prints every label, for example one per day of
                    // a month. Above that, the library chooses the step.
                    Labels = chart.Labels,
                    TextSize = 11,
                    LabelsPaint = labelPaint,
                    // Avec beaucoup de libellés, rotation pour lisibilité.
                    LabelsRotation = chart.Labels.Length > 14 ? 45 : 0,
                    MinStep = 1,
                    ForceStepToMin = chart.Labels.Length <= 31,
                }
            ],
            YAxes =
            [
                new Axis
                {
                    TextSize = 11,
                    LabelsPaint = labelPaint,
                    SeparatorsPaint = separatorPaint,
                    Labeler = Short,
                    MinLimit = chart.Series.All(s => s.Values.All(v => v >= 0)) ? 0 : null
                }
            ],
            LegendPosition = ShowLegend && chart.Series.Count > 1
                ? LegendPosition.Top
                : LegendPosition.Hidden,
            LegendTextSize = 12,
            LegendTextPaint = CreateLegendPaint(),
            TooltipTextSize = 12,
            TooltipPosition = TooltipPosition.Top
        };
    }

    private Control BuildDonut(ReportChart chart)
    {
        // Only the first series is used. An empty Series list throws here, and Rebuild catches it.
        // The loop stops at the shorter of labels and values.
        var values = chart.Series[0].Values;
        IList<ISeries> seriesList = new List<ISeries>();
        for (var i = 0; i < chart.Labels.Length && i < values.Length; i++)
        {
            // Zero or negative amounts cannot be drawn as slices, so they are skipped.
            if (values[i] <= 0)
            {
                continue;
            }

            var label = chart.Labels[i];
            // "Autres" and "Non classé" get fixed greys. Other slices take Palette[i % length],
            // keyed on the original index, so skipped slices still use up their colour position.
            var color = label switch
            {
                "Autres" => "#94A3B8",
                "Non classé" => "#CBD5E1",
                _ => ReportChart.Palette[i % ReportChart.Palette.Length]
            };
            // Each slice is a separate series, so its Name holds the label that the click handler
            // reads.
            seriesList.Add(new PieSeries<double>
            {
                Name = label,
                Values = new double[] { values[i] },
                Fill = new SolidColorPaint(Color(color)),
                InnerRadius = 46,
                ToolTipLabelFormatter = point => ReportValue.FormatAmount(point.Coordinate.PrimaryValue)
            });
        }

        var pie = new PieChart
        {
            Series = seriesList,
            LegendPosition = LegendPosition.Hidden,
            TooltipTextSize = 12,
            TooltipPosition = TooltipPosition.Top,
            Cursor = SliceCommand is null ? null : new Cursor(StandardCursorType.Hand)
        };

        pie.DataPointerDown += (_, points) =>
        {
            // Takes the first point under the pointer and uses its series name, which is the slice
            // label, as the command parameter.
            var name = points.FirstOrDefault()?.Context.Series.Name;
            if (name is not null && SliceCommand?.CanExecute(name) == true)
            {
                SliceCommand.Execute(name);
            }
        };

        // Libellé de centre superposé au donut via un panneau superposé.
        var centerStack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        var centerValue = new TextBlock
        {
            Text = chart.CenterText,
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // Binding to the resource observable lets the centre text follow theme changes without
        // waiting for a rebuild.
        centerValue.Bind(TextBlock.ForegroundProperty, centerValue.GetResourceObservable("TextPrimary"));
        var centerSubtitle = new TextBlock
        {
            Text = chart.CenterSubtitle,
            FontSize = 10.5,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        centerSubtitle.Bind(TextBlock.ForegroundProperty, centerSubtitle.GetResourceObservable("TextSecondary"));
        centerStack.Children.Add(centerValue);
        centerStack.Children.Add(centerSubtitle);

        // The Panel draws later children on top, so the centre text overlays the pie. Its stack is
        // not hit-test visible, so clicks pass through to the slices.
        return new Panel
        {
            Children = { pie, centerStack }
        };
    }
}
