/*
 * Builds, entirely in code, the visual row for one return line: a Border drawn with only a top
 * edge, wrapping a six-column Grid. The Grid's texts bind by name to the row's data context, and
 * its last column holds a remove button. Every colour comes from a named resource that is observed
 * rather than read once, so brushes follow changes to that resource. The button's Tag carries the
 * row's data context, so OnRemoveLineClick can reach the clicked line through the sender.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Localization;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class SupplierReturnWindow : Window
{
    // Row shown for each line of the supplier return.
    private Control BuildReturnLineRow()
    {
        var border = new Border();
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BorderSubtle"));
        // Only the top edge is drawn, so stacked rows show a single divider between them rather
        // than doubled lines.
        border.BorderThickness = new Thickness(0, 1, 0, 0);
        border.Padding = new Thickness(0, 6, 0, 6);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,110,70,150,140,40")
        };
        border.Child = grid;

        var nameStack = new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(nameStack, 0);
        grid.Children.Add(nameStack);

        var nameText = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("ProductName"));
        nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("TextPrimary"));
        nameStack.Children.Add(nameText);

        var detailText = new TextBlock
        {
            FontSize = 10.5,
            TextWrapping = TextWrapping.Wrap
        };
        detailText.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detailText.Bind(TextBlock.ForegroundProperty, detailText.GetResourceObservable("AccentPurpleFg"));
        // The detail line is hidden when HasDetail is false, so a row without detail shows only
        // the product name in column 0.
        detailText.Bind(Visual.IsVisibleProperty, new Binding("HasDetail"));
        nameStack.Children.Add(detailText);

        var batchText = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(batchText, 1);
        batchText.Bind(TextBlock.TextProperty, new Binding("BatchNumber"));
        batchText.Bind(TextBlock.ForegroundProperty, batchText.GetResourceObservable("TextSecondary"));
        grid.Children.Add(batchText);

        var quantityText = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(quantityText, 2);
        quantityText.Bind(TextBlock.TextProperty, new Binding("Quantity"));
        quantityText.Bind(TextBlock.ForegroundProperty, quantityText.GetResourceObservable("TextSecondary"));
        grid.Children.Add(quantityText);

        var reasonText = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(reasonText, 3);
        reasonText.Bind(TextBlock.TextProperty, new Binding("Reason"));
        reasonText.Bind(TextBlock.ForegroundProperty, reasonText.GetResourceObservable("TextSecondary"));
        grid.Children.Add(reasonText);

        var totalText = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(totalText, 4);
        totalText.Bind(TextBlock.TextProperty, new Binding("TotalText"));
        totalText.Bind(TextBlock.ForegroundProperty, totalText.GetResourceObservable("TextPrimary"));
        grid.Children.Add(totalText);

        var removeButton = new Button
        {
            Content = "✕",
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            FontWeight = FontWeight.Bold,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        Grid.SetColumn(removeButton, 5);
        removeButton.Click += OnRemoveLineClick;
        // An empty Binding binds to the data context itself, so Tag holds the whole line object
        // rather than one of its properties.
        removeButton.Bind(Control.TagProperty, new Binding());
        // The localized tooltip comes from the translation markup extension called directly in
        // code, with no service provider passed.
        removeButton.Bind(ToolTip.TipProperty, new TrExtension("SupplierReturn.Tip_Retirer_cette_ligne").ProvideValue(null!));
        // Foreground is set through TemplatedControl's property so the danger brush colours the ✕
        // glyph.
        removeButton.Bind(TemplatedControl.ForegroundProperty, removeButton.GetResourceObservable("DangerFg"));
        grid.Children.Add(removeButton);

        // The Border is returned rather than the Grid, so the divider and vertical padding belong
        // to the row.
        return border;
    }
}
