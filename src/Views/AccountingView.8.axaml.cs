/*
 * Builds, in code, one line of an accounting statement that can show as a detail, subtotal or
 * grand-total line, each laid out over the same six columns. BuildStatementRow stacks all three
 * variants in one Panel, and each variant binds its visibility to its own flag on the bound item,
 * so the data decides which one appears. Every text takes its value from a binding path on the
 * item, and colours come from theme resources through UseResource. BoundText, AmountText and Place
 * are small helpers that return the control they get, so creation, alignment and column placement
 * fit in one expression.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class AccountingView : UserControl
    {
        // Colonnes communes : code, libelle, detail, montant, base, ratio.
        private const string StatementColumns = "70,*,180,140,140,90";

        // Ligne d'etat : detail, sous-total ou total general selon l'element lie.
        private static Control BuildStatementRow(IServiceProvider services)
        {
            // A Panel draws every child over the same area, so which line shows depends only on
            // the IsLine, IsSubtotal and IsGrandTotal flags; if more than one were true, the lines
            // would overlap.
            var root = new Panel();
            root.Children.Add(BuildDetailLine(services));
            root.Children.Add(BuildSubtotalLine());
            root.Children.Add(BuildGrandTotalLine());
            return root;
        }

        /// <summary>
        /// Only this variant needs the service provider, because its estimation badge resolves a
        /// translated text through a markup extension.
        /// </summary>
        private static Border BuildDetailLine(IServiceProvider services)
        {
            var line = new Border
            {
                Padding = new Thickness(16, 8, 16, 8),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            // The bindings here have no source, so they read from the DataContext inherited from
            // the row, the statement item.
            line.Bind(Visual.IsVisibleProperty, new Binding("IsLine"));
            UseResource(line, Border.BorderBrushProperty, "BorderSubtle");

            // All three variants parse the same column string so their columns line up. For a row
            // 800 wide, the 16-pixel paddings leave 768, and the fixed columns take
            // 70+180+140+140+90 = 620, so the label column gets 148.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(StatementColumns) };
            line.Child = grid;

            var codeBadge = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 2, 6, 2),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Child = BoundText("Code", 10.5, FontWeight.SemiBold, "TextSecondary")
            };
            UseResource(codeBadge, Border.BackgroundProperty, "SurfaceSubtle");
            grid.Children.Add(Place(codeBadge, 0));

            var labelPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center
            };
            var label = BoundText("Label", 12, null, "TextPrimary");
            label.VerticalAlignment = VerticalAlignment.Center;
            labelPanel.Children.Add(label);

            var estimation = new TextBlock { FontSize = 9.5, FontWeight = FontWeight.Bold };
            // ProvideValue is called by hand with the services, since the extension is used
            // outside XAML; the result is bound to the text so it follows the translation key.
            estimation.Bind(TextBlock.TextProperty, new TrExtension("Accounting.Text_Estimation").ProvideValue(services));
            UseResource(estimation, TextBlock.ForegroundProperty, "WarningFg");
            var estimationBadge = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(5, 1, 5, 1),
                Child = estimation
            };
            UseResource(estimationBadge, Border.BackgroundProperty, "WarningBg");
            // The badge appears only on items flagged IsEstimated, next to the label rather than
            // in a column of its own.
            estimationBadge.Bind(Visual.IsVisibleProperty, new Binding("IsEstimated"));
            labelPanel.Children.Add(estimationBadge);
            grid.Children.Add(Place(labelPanel, 1));

            var detail = BoundText("Detail", 11, null, "TextSecondary");
            detail.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(Place(detail, 2));

            // Amount and base are right-aligned in their 140-wide columns so that figures line up
            // by their last digit.
            grid.Children.Add(Place(AmountText(BoundText("AmountText", 12, FontWeight.SemiBold, "TextPrimary")), 3));
            grid.Children.Add(Place(AmountText(BoundText("BaseText", 11.5, null, "TextSecondary")), 4));

            var ratio = BoundText("RatioText", 11, null, "TextSecondary");
            ratio.HorizontalAlignment = HorizontalAlignment.Right;
            ratio.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(Place(ratio, 5));

            return line;
        }

        /// <summary>
        /// Subtotals get borders top and bottom only and a 2-pixel outer margin, which sets them
        /// apart from the detail lines, which are ruled only underneath.
        /// </summary>
        private static Border BuildSubtotalLine()
        {
            var line = new Border
            {
                Padding = new Thickness(16, 10, 16, 10),
                BorderThickness = new Thickness(0, 1, 0, 1),
                Margin = new Thickness(0, 2, 0, 2)
            };
            line.Bind(Visual.IsVisibleProperty, new Binding("IsSubtotal"));
            // Tone is bound to an attached ThemeTone property on the whole line, which the detail
            // line does not have.
            line.Bind(ThemeTone.BadgeProperty, new Binding("Tone"));
            UseResource(line, Border.BorderBrushProperty, "BorderSubtle");

            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(StatementColumns) };
            line.Child = grid;

            var codeBadge = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 2, 6, 2),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                BorderThickness = new Thickness(1),
                Child = BoundText("Code", 10.5, FontWeight.Bold)
            };
            UseResource(codeBadge, Border.BackgroundProperty, "SurfaceCard");
            UseResource(codeBadge, Border.BorderBrushProperty, "BorderStrong");
            grid.Children.Add(Place(codeBadge, 0));

            // With no resource key, the label keeps whatever foreground it inherits from the
            // elements around it.
            var label = BoundText("Label", 12.5, FontWeight.Bold);
            label.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(Place(label, 1));

            var detail = BoundText("Detail", 11, null, "TextSecondary");
            // Italic sets the subtotal's detail column apart from the detail line's, which has the
            // same size and colour.
            detail.FontStyle = FontStyle.Italic;
            detail.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(Place(detail, 2));

            grid.Children.Add(Place(AmountText(BoundText("AmountText", 13, FontWeight.Bold)), 3));
            grid.Children.Add(Place(AmountText(BoundText("BaseText", 12, FontWeight.SemiBold, "TextSecondary")), 4));

            var ratioBadge = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 2, 6, 2),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Child = BoundText("RatioText", 11, FontWeight.Bold)
            };
            UseResource(ratioBadge, Border.BackgroundProperty, "SurfaceCard");
            grid.Children.Add(Place(ratioBadge, 5));

            return line;
        }

        /// <summary>
        /// The grand total is framed on all four sides and indented 6 pixels. For a row 800 wide,
        /// margin, border and padding use 12+2+32 = 46, leaving 754, so the label column gets 134
        /// and its edges are narrower than on the other two lines.
        /// </summary>
        private static Border BuildGrandTotalLine()
        {
            var line = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(16, 12, 16, 12),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(6, 4, 6, 4)
            };
            line.Bind(Visual.IsVisibleProperty, new Binding("IsGrandTotal"));
            line.Bind(ThemeTone.BadgeProperty, new Binding("Tone"));
            UseResource(line, Border.BorderBrushProperty, "BorderSubtle");

            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(StatementColumns) };
            line.Child = grid;

            var codeBadge = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 3, 6, 3),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Child = BoundText("Code", 11, FontWeight.Bold)
            };
            UseResource(codeBadge, Border.BackgroundProperty, "SurfaceCard");
            grid.Children.Add(Place(codeBadge, 0));

            var label = BoundText("Label", 13.5, FontWeight.Bold);
            label.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(Place(label, 1));

            var detail = BoundText("Detail", 11.5, FontWeight.SemiBold);
            // Lowering the opacity to 0.85 dims the detail text while it keeps the foreground it
            // inherits.
            detail.Opacity = 0.85;
            detail.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(Place(detail, 2));

            grid.Children.Add(Place(AmountText(BoundText("AmountText", 15, FontWeight.Bold)), 3));
            grid.Children.Add(Place(AmountText(BoundText("BaseText", 13, FontWeight.Bold, "TextSecondary")), 4));

            var ratioBadge = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 3, 8, 3),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Child = BoundText("RatioText", 12, FontWeight.Bold)
            };
            UseResource(ratioBadge, Border.BackgroundProperty, "SurfaceCard");
            grid.Children.Add(Place(ratioBadge, 5));

            return line;
        }

        /// <summary>
        /// The path is relative to the DataContext. A null weight leaves the default weight and a
        /// null key leaves the foreground inherited, so callers pass only what they change.
        /// </summary>
        private static TextBlock BoundText(string path, double fontSize, FontWeight? weight = null, string? foregroundKey = null)
        {
            var text = new TextBlock { FontSize = fontSize };
            text.Bind(TextBlock.TextProperty, new Binding(path));
            if (weight.HasValue)
                text.FontWeight = weight.Value;
            // The colour is bound as a resource rather than set once, so it follows theme changes.
            if (foregroundKey != null)
                UseResource(text, TextBlock.ForegroundProperty, foregroundKey);
            return text;
        }

        /// <summary>
        /// The same TextBlock is changed and returned, so it can be wrapped inside Place.
        /// </summary>
        private static TextBlock AmountText(TextBlock text)
        {
            text.HorizontalAlignment = HorizontalAlignment.Right;
            text.VerticalAlignment = VerticalAlignment.Center;
            // The 10-pixel right margin keeps a right-aligned figure from touching the next
            // column.
            text.Margin = new Thickness(0, 0, 10, 0);
            return text;
        }

        /// <summary>
        /// This sets the attached Grid.Column value, which only counts once the control is a child
        /// of a Grid; the control is returned so it can go straight into Children.Add.
        /// </summary>
        private static Control Place(Control control, int column)
        {
            Grid.SetColumn(control, column);
            return control;
        }

        /// <summary>
        /// GetResourceObservable looks up the key from where the control sits in the tree, so the
        /// value is resolved once the control is attached and again whenever that resource changes.
        /// </summary>
        private static void UseResource(Control control, AvaloniaProperty property, string key)
            => control.Bind(property, control.GetResourceObservable(key));
    }
}
