/*
 * Builds, in code, the visual for one row of an accounting statement list. The row is a panel
 * stacking three alternative layouts (section header, detail line and total line), and each is
 * shown or hidden by binding its IsVisible to the row's IsHeader, IsLine or IsTotal flag. Text
 * cells bind to row properties by name through CreateCell. Every brush comes from a theme resource
 * key through BindResource, so colors update when those resources change.
 */
using Avalonia;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ClosedXML.Excel;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.ViewModels;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia.Controls.ApplicationLifetimes;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Mon_Gestionnaire_Pro.Views;

public partial class AccountingView : UserControl
{
    private static Control BuildStatementRow()
    {
        // A Panel overlays its children in the same space, so the row relies on the bound flags to
        // show one layout; if several flags were true, their borders would draw on top of each
        // other.
        var panel = new Panel();

        // Section header
        var sectionBorder = new Border
        {
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(0, 2, 0, 1),
            BorderThickness = new Thickness(0, 1, 0, 1)
        };
        // A binding with no explicit source resolves against the inherited DataContext, which here
        // is the statement row item.
        sectionBorder.Bind(Visual.IsVisibleProperty, new Binding("IsHeader"));
        BindResource(sectionBorder, Border.BackgroundProperty, "SurfaceSubtle");
        BindResource(sectionBorder, Border.BorderBrushProperty, "BorderSubtle");
        var sectionTitle = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold
        };
        sectionTitle.Bind(TextBlock.TextProperty, new Binding("Label"));
        BindResource(sectionTitle, TextBlock.ForegroundProperty, "TextPrimary");
        sectionBorder.Child = sectionTitle;
        panel.Children.Add(sectionBorder);

        // Detail line
        var lineBorder = new Border
        {
            Padding = new Thickness(14, 6, 14, 6),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        lineBorder.Bind(Visual.IsVisibleProperty, new Binding("IsLine"));
        BindResource(lineBorder, Border.BorderBrushProperty, "BorderSubtle");
        var lineGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("55,*,85,110,95")
        };
        lineGrid.Children.Add(CreateCell(0, "Code", 11, null, "TextSecondary", false));
        lineGrid.Children.Add(CreateCell(1, "Label", 11.5, null, "TextPrimary", false));
        lineGrid.Children.Add(CreateCell(2, "Detail", 10.5, null, "TextMuted", false));
        lineGrid.Children.Add(CreateCell(3, "AmountText", 11.5, FontWeight.SemiBold, "TextPrimary", true));
        lineGrid.Children.Add(CreateCell(4, "ShareText", 11, null, "TextSecondary", true));
        lineBorder.Child = lineGrid;
        panel.Children.Add(lineBorder);

        // Total line
        var totalBorder = new Border
        {
            Padding = new Thickness(14, 8, 14, 8),
            Margin = new Thickness(0, 1, 0, 4),
            BorderThickness = new Thickness(0, 1, 0, 1)
        };
        totalBorder.Bind(Visual.IsVisibleProperty, new Binding("IsTotal"));
        BindResource(totalBorder, Border.BackgroundProperty, "SurfaceSubtle");
        BindResource(totalBorder, Border.BorderBrushProperty, "BorderStrong");
        // The last two widths repeat 110 and 95 from the detail grid, so total amounts and shares
        // line up under the detail columns.
        var totalGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,110,95")
        };
        totalGrid.Children.Add(CreateCell(0, "Label", 11.5, FontWeight.Bold, "TextPrimary", false));
        totalGrid.Children.Add(CreateCell(1, "AmountText", 12.5, FontWeight.Bold, "AccentText", true));
        totalGrid.Children.Add(CreateCell(2, "ShareText", 11.5, FontWeight.Bold, "TextSecondary", true));
        totalBorder.Child = totalGrid;
        panel.Children.Add(totalBorder);

        return panel;
    }

    /// <summary>
    /// A null fontWeight keeps the TextBlock's default weight, and alignRight is used for the
    /// numeric amount and share columns.
    /// </summary>
    private static TextBlock CreateCell(int column, string path, double fontSize, FontWeight? fontWeight, string foregroundKey, bool alignRight)
    {
        var cell = new TextBlock
        {
            FontSize = fontSize,
            VerticalAlignment = VerticalAlignment.Center
        };
        if (fontWeight.HasValue)
            cell.FontWeight = fontWeight.Value;
        if (alignRight)
            cell.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(cell, column);
        cell.Bind(TextBlock.TextProperty, new Binding(path));
        BindResource(cell, TextBlock.ForegroundProperty, foregroundKey);
        return cell;
    }

    /// <summary>
    /// GetResourceObservable looks the key up from the control's place in the tree and pushes new
    /// values when the resource changes or becomes reachable, so the property follows the current
    /// theme instead of a one-time lookup.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string resourceKey)
    {
        control.Bind(property, control.GetResourceObservable(resourceKey));
    }
}
