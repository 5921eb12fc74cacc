/*
 * Builds the cell controls for the stock grid's columns in code rather than in markup. Each static
 * builder creates a new TextBlock or small panel, sets fixed font and alignment values, and binds
 * its content to a named property of whatever object becomes its DataContext. Colours come either
 * from theme resources through GetResourceObservable, which follows later changes to that
 * resource, or from brush properties on the item itself in the status cell. The builders share no
 * state, and every call returns a separate control tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ClosedXML.Excel;
using LiveChartsCore;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using SkiaSharp;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class StockView : UserControl
    {
        // Secondary text cell of the stock grid.
        private static Control BuildCategoryCell()
        {
            var text = new TextBlock
            {
                FontSize = 12d,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The path is a string that is only resolved at runtime against the DataContext, so if
            // the model property is renamed and this string is not, the cell stays empty without a
            // compile error.
            text.Bind(TextBlock.TextProperty, new Binding("Category"));
            // The resource key is looked up from this control's place in the visual tree, so the
            // brush follows theme changes instead of being fixed when the control is built.
            text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("TextSecondary"));
            return text;
        }

        // Bold, centred cell with a tooltip.
        private static Control BuildQuantityCell()
        {
            var text = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                FontSize = 13d,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            text.Bind(TextBlock.TextProperty, new Binding("Quantity"));
            // The tooltip comes from its own QuantityTooltip property, so the number shown and its
            // explanation are supplied separately by the item.
            text.Bind(ToolTip.TipProperty, new Binding("QuantityTooltip"));
            text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("TextPrimary"));
            return text;
        }

        // Secondary, centred text cell.
        private static Control BuildUnitCell()
        {
            var text = new TextBlock
            {
                FontSize = 12d,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            text.Bind(TextBlock.TextProperty, new Binding("Unit"));
            text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("TextSecondary"));
            return text;
        }

        // Semi-bold primary text cell.
        private static Control BuildValueCell()
        {
            var text = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 12d,
                VerticalAlignment = VerticalAlignment.Center
            };
            text.Bind(TextBlock.TextProperty, new Binding("StockValue"));
            text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("TextPrimary"));
            return text;
        }

        // Status badge, followed by a warning badge shown only when an alert applies.
        private static Control BuildStatusCell()
        {
            var panel = new StackPanel
            {
                Spacing = 3d,
                VerticalAlignment = VerticalAlignment.Center
            };

            var statusBadge = new Border
            {
                CornerRadius = new CornerRadius(12d),
                Padding = new Thickness(10d, 3d, 10d, 3d),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // Background and foreground come from brushes on the item, so each row can colour its
            // badge by status. The alert badge below uses fixed theme resources instead.
            statusBadge.Bind(Border.BackgroundProperty, new Binding("StatusBackground"));

            var statusText = new TextBlock
            {
                FontSize = 11d,
                FontWeight = FontWeight.SemiBold
            };
            statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            statusText.Bind(TextBlock.ForegroundProperty, new Binding("StatusForeground"));
            // A Border holds a single child, so the text becomes that child before the badge is
            // added to the panel.
            statusBadge.Child = statusText;
            panel.Children.Add(statusBadge);

            var alertBadge = new Border
            {
                CornerRadius = new CornerRadius(12d),
                Padding = new Thickness(8d, 2d, 8d, 2d),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            alertBadge.Bind(Border.BackgroundProperty, alertBadge.GetResourceObservable("WarningBg"));
            // When HasAlert is false, the badge is hidden and takes no layout space, so the cell
            // shows only the status badge.
            alertBadge.Bind(Visual.IsVisibleProperty, new Binding("HasAlert"));

            var alertText = new TextBlock
            {
                FontSize = 10.5,
                FontWeight = FontWeight.SemiBold
            };
            alertText.Bind(TextBlock.TextProperty, new Binding("AlertText"));
            alertText.Bind(TextBlock.ForegroundProperty, alertText.GetResourceObservable("WarningFg"));
            alertBadge.Child = alertText;
            panel.Children.Add(alertBadge);

            // The status badge sits above the alert badge because that is the order in which they
            // were added to the panel.
            return panel;
        }
    }
}
