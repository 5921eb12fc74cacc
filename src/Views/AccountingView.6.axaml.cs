/*
 * Builds one summary table row in code, as a bordered grid whose cells bind by name to Period,
 * Label, Income, Expense and Balance on the row's data context. BuildSummaryRow lays out the row
 * and the period badge, and CreateSummaryCell makes the four text columns. Colours come from named
 * resources, not fixed brushes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.ViewModels;
using Avalonia.Interactivity;
using Avalonia.Layout;
using ClosedXML.Excel;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using SkiaSharp;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class AccountingView : UserControl
    {
        private static Control BuildSummaryRow()
        {
            // Only the bottom border is 1 thick, so stacked rows are separated by single lines.
            var row = new Border
            {
                Padding = new Thickness(16, 10, 16, 10),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            // Binding to the resource observable lets the brush resolve once the row is attached
            // and update if the resource changes.
            row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("BorderSubtle"));

            // The first column is fixed at 100 for the badge, and the other four share the
            // remaining width equally.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("100,*,*,*,*")
            };
            row.Child = grid;

            var badge = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 2, 8, 2),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("AccentSoftBg"));
            // Left alignment keeps the badge sized to its text instead of filling the 100-wide
            // column.
            Grid.SetColumn(badge, 0);

            var badgeText = new TextBlock
            {
                FontSize = 11.5,
                FontWeight = FontWeight.Bold
            };
            badgeText.Bind(TextBlock.TextProperty, new Binding("Period"));
            badgeText.Bind(TextBlock.ForegroundProperty, badgeText.GetResourceObservable("AccentText"));
            badge.Child = badgeText;
            grid.Children.Add(badge);

            grid.Children.Add(CreateSummaryCell(1, "Label", FontWeight.Normal, "TextPrimary"));
            grid.Children.Add(CreateSummaryCell(2, "Income", FontWeight.SemiBold, "SuccessFg"));
            grid.Children.Add(CreateSummaryCell(3, "Expense", FontWeight.Normal, "TextPrimary"));
            grid.Children.Add(CreateSummaryCell(4, "Balance", FontWeight.SemiBold, "AccentText"));

            return row;
        }

        /// <summary>
        /// Returns a right-aligned, vertically centred cell bound to the property named by path,
        /// coloured by the resource foregroundKey and placed in the given column.
        /// </summary>
        private static TextBlock CreateSummaryCell(int column, string path, FontWeight weight, string foregroundKey)
        {
            var cell = new TextBlock
            {
                FontSize = 12,
                FontWeight = weight,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            cell.Bind(TextBlock.TextProperty, new Binding(path));
            cell.Bind(TextBlock.ForegroundProperty, cell.GetResourceObservable(foregroundKey));
            Grid.SetColumn(cell, column);
            return cell;
        }
    }
}
