/*
 * Fills the dashboard's charts and lists from a DashboardStatsViewModel and provides static cell
 * templates for the product ranking tables. Drawing runs once when the control is loaded, again
 * after the first layout pass, and again each time the view model raises DataRefreshed.
 * PopulateCharts rebuilds every series, axis and ItemsSource from the view model's current
 * collections on each call, so no chart state carries over between refreshes. The templates bind
 * by property name (Rang, Nom, Image, HasImage, Initiales, Statut, CouleurStatut, Montant,
 * CouleurMontant) to whatever row object the grid supplies, and take their colors from theme
 * resources.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LiveChartsCore;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.ViewModels;
using SkiaSharp;

namespace Mon_Gestionnaire_Pro.Views
{
    /// <summary>
    /// Tableau de bord : statistiques live (KPIs, répartition résolutions,
    /// top catégories) + graphique des ventes des 30 derniers jours.
    /// </summary>
    public partial class DashboardStatsView : UserControl
    {
        public DashboardStatsView()
        {
            InitializeComponent();
            // Both handlers are attached before any data arrives, so the first draw happens at
            // Loaded and later draws happen when the view model reports new data.
            Loaded += OnLoaded;
            DataContextChanged += OnDataContextChanged;
        }

        // Redessine à chaque changement de dataset (refresh)
        private void OnDataContextChanged(object? sender, EventArgs e)
        {
            // Only a DashboardStatsViewModel is handled; any other DataContext is ignored, and the
            // handler draws from the view model captured here rather than from the current
            // DataContext.
            if (DataContext is DashboardStatsViewModel vm)
                vm.DataRefreshed += _ => PopulateCharts(vm);
        }

        // Premier chargement + layout pass (dimensions canvas)
        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            if (DataContext is DashboardStatsViewModel vm)
            {
                // The immediate call fills the charts with data right away; the posted call
                // repeats it once the canvas size is known.
                PopulateCharts(vm);
                // Re-dessiner après le premier layout pass (dimensions du canvas connues)
                Dispatcher.UIThread.Post(() => PopulateCharts(vm), DispatcherPriority.Loaded);
            }
        }

        // ── Construction des graphiques ─────────────────────────────────────
        private void PopulateCharts(DashboardStatsViewModel vm)
        {
            // ── Donut résolutions ──────────────────────────────────────────
            var resPalette = new[]
            {
                DashChartHelpers.Hex("#26A69A"), DashChartHelpers.Hex("#7B9FAB"),
                DashChartHelpers.Hex("#F4A261"), DashChartHelpers.Hex("#E63946"),
                DashChartHelpers.Hex("#A8DADC"), DashChartHelpers.Hex("#457B9D"),
            };

            // Each resolution becomes its own single-value pie slice, so slices and their legend
            // names follow the order of vm.Resolutions.
            DashResolutionsDonut.Series = vm.Resolutions
                .Select((r, i) => (ISeries)new PieSeries<int>
                {
                    // The colour index wraps around the six-entry palette, so the seventh
                    // resolution (i = 6) reuses the first colour.
                    Values           = new[] { r.Count },
                    Name             = r.Name,
                    Fill             = new SolidColorPaint(resPalette[i % resPalette.Length]),
                    Pushout          = 2,
                    InnerRadius      = 58,
                    HoverPushout     = 6,
                    DataLabelsSize   = 10,
                    DataLabelsPosition = PolarLabelsPosition.ChartCenter,
                    DataLabelsFormatter = p =>
                    {
                        // The total is recomputed every time a label is drawn, so it always
                        // matches the view model's current counts.
                        double total = vm.Resolutions.Sum(x => x.Count);
                        // Slices under 7% of the total get an empty label to avoid clutter; for
                        // example, 3 of 50 (6%) shows nothing, while 4 of 50 shows "8%".
                        return total > 0 && p.Model! / total >= 0.07 ? $"{p.Model! / total * 100:0}%" : "";
                    },
                    DataLabelsPaint  = new SolidColorPaint(DashChartHelpers.Hex("#0F2027")),
                    ToolTipLabelFormatter = p =>
                    {
                        double total = vm.Resolutions.Sum(x => x.Count);
                        return $"{p.Coordinate.PrimaryValue} — {p.Coordinate.PrimaryValue} ({p.Model! / total * 100:0}%)";
                    }
                })
                .ToArray();

            // When every count is zero, the total is forced to 1 so the divisions below give 0%
            // and a zero-length bar instead of dividing by zero.
            double totalRes = vm.Resolutions.Sum(r => r.Count);
            if (totalRes == 0) totalRes = 1;
            // The same palette index as the donut slices is used, so each bar row has the same
            // colour as its slice.
            ResolutionBarPanel.ItemsSource = vm.Resolutions.Select((r, i) => new
            {
                Name  = r.Name,
                Count = $"{r.Count:N0}",
                Pct   = $"{r.Count / totalRes * 100:0}%",
                Fill  = Avalonia.Media.Brush.Parse(resPalette[i % resPalette.Length].ToString()),
                Bar   = (double)(decimal)r.Count / totalRes * 100,
            });

            // ── Graphique ventes 30j ──────────────────────────────────────
            var ventesSorted = vm.VentesParJour.OrderBy(v => v.Jour).ToList();
            // The header's day count is the number of entries in VentesParJour, not a calendar
            // span, so missing days shorten it.
            int vCount = ventesSorted.Count;
            // Values are taken from the date-sorted list so that each point lines up with its
            // dd/MM label on the X axis.
            SalesChart30.Series = new ISeries[]
            {
                new LineSeries<decimal>
                {
                    Name          = "Ventes",
                    Values        = ventesSorted.Select(v => v.Montant).ToArray(),
                    Fill          = new SolidColorPaint(DashChartHelpers.Hex("#26A69A", 45)),
                    Stroke        = new SolidColorPaint(DashChartHelpers.Hex("#26A69A")) { StrokeThickness = 2 },
                    GeometrySize  = 4,
                    GeometryStroke= new SolidColorPaint(DashChartHelpers.Hex("#26A69A")),
                    GeometryFill  = new SolidColorPaint(DashChartHelpers.Hex("#FFFFFF")),
                    LineSmoothness= 0.35,
                },
            };
            SalesChart30.XAxes = new[]
            {
                new Axis
                {
                    // One label per point, with UnitWidth and MinStep of 1, gives one axis step
                    // per entry.
                    Labels     = ventesSorted.Select(v => v.Jour.ToString("dd/MM")).ToArray(),
                    LabelsRotation = 40,
                    TextSize   = 10,
                    SeparatorsPaint = new SolidColorPaint(DashChartHelpers.Hex("#EBF3F5")),
                    UnitWidth  = 1,
                    MinStep    = 1,
                    LabelsPaint= new SolidColorPaint(DashChartHelpers.Hex("#7B9FAB")),
                },
            };
            SalesChart30.YAxes = new[]
            {
                new Axis
                {
                    // The Y labels append the euro sign directly to the number and do not use the
                    // configured currency.
                    Labeler    = v => $"{v:N0} €",
                    TextSize   = 10,
                    SeparatorsPaint = new SolidColorPaint(DashChartHelpers.Hex("#EBF3F5")),
                    LabelsPaint= new SolidColorPaint(DashChartHelpers.Hex("#7B9FAB")),
                },
            };
            // The total amount and the number of sales are both summed from the same sorted list
            // that feeds the chart.
            var salesHeader = $"Ventes des {vCount} derniers jours — {ventesSorted.Sum(v => v.Montant):N0} € ({ventesSorted.Sum(v => v.Nb)} ventes)";
            // The text is only set when the named header control exists.
            if (DashSalesHeader is not null)
                DashSalesHeader.Text = salesHeader;

            // ── Top catégories ─────────────────────────────────────────────
            var catPalette = new[]
            {
                "#F4A261", "#26A69A", "#7B9FAB", "#A8DADC", "#457B9D",
                "#C5D8DF", "#EBF3F5", "#E63946", "#90BE6D", "#F9844A",
            };
            // Select runs lazily, so Max is only evaluated when there is at least one category and
            // an empty list never reaches it.
            DashTopCategories.ItemsSource = vm.TopCategories
                .Select((c, i) => new
                {
                    Name1 = c.Categorie, Name = c.Categorie,
                    Count = $"{c.Count:N0}",
                    Width = c.Count / (double)vm.TopCategories.Max(x => x.Count) * 160,
                    // Background attendu par le template Avalonia (Background)
                    Fill  = Avalonia.Media.Brush.Parse(catPalette[i % catPalette.Length]),
                });

            // ── Risque deadstock ──────────────────────────────────────────
            DashDeadstockRisk.ItemsSource = vm.DeadstockRisk
                .Select((r, i) => new
                {
                    Risk    = r.RisqueLabel, Name1 = r.RisqueLabel,
                    Count   = $"{r.Nb}",
                    Valeur  = $"{r.Valeur:N2}",
                    Width   = r.Nb / (double)vm.DeadstockRisk.Max(x => x.Nb) * 70,
                    Fill    = Avalonia.Media.Brush.Parse(DashChartHelpers.DeadstockColor(r.RisqueLabel)),
                });

        }

        // ── Templates de cellules (classements produits) ────────────────────

        // Pastille ronde du rang
        public static IDataTemplate RankBadgeTemplate { get; } = new FuncDataTemplate<object>((_, _) =>
        {
            // The property holds a single static template, but the factory builds a new badge for
            // each row it is applied to.
            var badge = new Border
            {
                Width               = 22,
                Height              = 22,
                CornerRadius        = new CornerRadius(11),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center,
            };
            // A resource observable is used instead of a fixed brush, so the colour follows the
            // active theme's AccentSoftBg.
            badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("AccentSoftBg"));

            var rank = new TextBlock
            {
                FontSize            = 11,
                FontWeight          = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center,
            };
            // The rank is read from the Rang property of the row object, resolved through the
            // badge's DataContext.
            rank.Bind(TextBlock.TextProperty, new Binding("Rang"));
            rank.Bind(TextBlock.ForegroundProperty, rank.GetResourceObservable("AccentText"));

            badge.Child = rank;
            return badge;
        });

        // Vignette produit (image ou initiales) + nom
        public static IDataTemplate ProductCellTemplate { get; } = new FuncDataTemplate<object>((_, _) =>
        {
            // The row shows a thumbnail cell followed by the product name.
            var row = new StackPanel
            {
                Orientation       = Orientation.Horizontal,
                Spacing           = 8,
                VerticalAlignment = VerticalAlignment.Center,
                Margin            = new Thickness(2, 3),
            };

            // ClipToBounds keeps a UniformToFill image inside the rounded 28×28 square.
            var thumb = new Border
            {
                Width             = 28,
                Height            = 28,
                CornerRadius      = new CornerRadius(6),
                ClipToBounds      = true,
                VerticalAlignment = VerticalAlignment.Center,
            };
            thumb.Bind(Border.BackgroundProperty, thumb.GetResourceObservable("SurfaceSubtle"));

            // The image and the initials sit stacked in one Panel, and HasImage decides which of
            // the two is visible.
            var layers = new Panel();

            var image = new Image { Stretch = Stretch.UniformToFill };
            // The raw Image value goes through BitmapValueConverter before it reaches
            // Image.Source.
            image.Bind(Image.SourceProperty, new Binding("Image") { Converter = BitmapValueConverter.Instance });
            image.Bind(Visual.IsVisibleProperty, new Binding("HasImage"));
            layers.Children.Add(image);

            var initials = new TextBlock
            {
                FontSize            = 10,
                FontWeight          = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center,
            };
            initials.Bind(TextBlock.TextProperty, new Binding("Initiales"));
            initials.Bind(TextBlock.ForegroundProperty, initials.GetResourceObservable("AccentText"));
            // Binding HasImage through BoolConverters.Not makes the initials the exact opposite of
            // the image, so only one of them shows at a time.
            initials.Bind(Visual.IsVisibleProperty, new Binding("HasImage") { Converter = BoolConverters.Not });
            layers.Children.Add(initials);

            thumb.Child = layers;
            row.Children.Add(thumb);

            // Long names are cut with an ellipsis instead of widening the column.
            var name = new TextBlock
            {
                FontWeight        = FontWeight.SemiBold,
                FontSize          = 12.5,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming      = TextTrimming.CharacterEllipsis,
            };
            name.Bind(TextBlock.TextProperty, new Binding("Nom"));
            name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("TextPrimary"));
            row.Children.Add(name);

            return row;
        });

        // Point de couleur + libellé de statut
        public static IDataTemplate StatusCellTemplate { get; } = new FuncDataTemplate<object>((_, _) =>
        {
            var row = new StackPanel
            {
                Orientation       = Orientation.Horizontal,
                Spacing           = 6,
                VerticalAlignment = VerticalAlignment.Center,
            };

            var dot = new Border
            {
                Width             = 7,
                Height            = 7,
                CornerRadius      = new CornerRadius(4),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The dot's colour comes from the row's CouleurStatut value, not from a theme
            // resource.
            dot.Bind(Border.BackgroundProperty, new Binding("CouleurStatut"));
            row.Children.Add(dot);

            var label = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize   = 12,
            };
            label.Bind(TextBlock.TextProperty, new Binding("Statut"));
            label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("TextPrimary"));
            row.Children.Add(label);

            return row;
        });

        // Montant coloré
        public static IDataTemplate AmountCellTemplate { get; } = new FuncDataTemplate<object>((_, _) =>
        {
            // Both the text and the colour come from the row itself (Montant, CouleurMontant), so
            // formatting and sign colouring are decided before the value reaches the view.
            var amount = new TextBlock
            {
                FontWeight        = FontWeight.Bold,
                FontSize          = 12.5,
                VerticalAlignment = VerticalAlignment.Center,
                Margin            = new Thickness(12, 0),
            };
            amount.Bind(TextBlock.TextProperty, new Binding("Montant"));
            amount.Bind(TextBlock.ForegroundProperty, new Binding("CouleurMontant"));
            return amount;
        });
    }

}
