/*
 * Builds one row of a purchase list as a four-column grid of text cells. Each cell's text binds by
 * property path to the data context the row inherits, and its color follows a named resource, so
 * the row holds no data itself.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Mon_Gestionnaire_Pro.Views;

public partial class SupplierPaymentWindow : Window
{
    private static Grid BuildPurchaseRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,110,110"),
            Margin = new Thickness(0, 3, 0, 3)
        };

        var reference = CreateCell(0, "Compte", "TextPrimary");
        reference.FontWeight = FontWeight.SemiBold;
        reference.TextTrimming = TextTrimming.CharacterEllipsis;
        row.Children.Add(reference);

        var date = CreateCell(1, "Libelle", "TextSecondary");
        date.TextTrimming = TextTrimming.CharacterEllipsis;
        row.Children.Add(date);

        var total = CreateCell(2, "FormattedDebit", "TextPrimary");
        total.HorizontalAlignment = HorizontalAlignment.Right;
        row.Children.Add(total);

        var remaining = CreateCell(3, "FormattedCredit", "TextPrimary");
        remaining.HorizontalAlignment = HorizontalAlignment.Right;
        row.Children.Add(remaining);

        return row;
    }

    private static TextBlock CreateCell(int column, string path, string foregroundKey)
    {
        var cell = new TextBlock { FontSize = 12 };
        Grid.SetColumn(cell, column);
        cell.Bind(TextBlock.TextProperty, new Binding(path));
        // Bound to a resource observable rather than set once, so the color follows the resource
        // if it changes after the cell is built.
        cell.Bind(TextBlock.ForegroundProperty, cell.GetResourceObservable(foregroundKey));
        return cell;
    }
}
