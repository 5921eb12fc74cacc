/*
 * Builds, in code, one row of an accounting entry list: a Border with a bottom rule holding an
 * eight-column Grid whose cells bind to the row's data context, plus a button that opens the
 * entry's source document. CreateCell makes the plain text cells, and BindResource attaches theme
 * brushes as live resource bindings rather than one-time lookups. The constructor only loads the
 * view's markup; BuildEntryRow is a separate static factory.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Views;

public partial class AccountingView : UserControl
{
    public AccountingView()
    {
        global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    }

    private static Control BuildEntryRow()
    {
        var row = new Border
        {
            Padding = new Thickness(16, 9, 16, 9),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        BindResource(row, Border.BorderBrushProperty, "BorderSubtle");

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("90,110,*,140,90,110,110,Auto")
        };
        row.Child = grid;

        var date = CreateCell(0, "DateLabel", 11.5, "TextSecondary");
        grid.Children.Add(date);

        var reference = CreateCell(1, "Reference", 11.5, "TextPrimary");
        reference.FontWeight = FontWeight.SemiBold;
        grid.Children.Add(reference);

        var label = CreateCell(2, "Label", 11.5, "TextPrimary");
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        grid.Children.Add(label);

        var account = CreateCell(3, "AccountLabel", 11.5, "TextSecondary");
        account.TextTrimming = TextTrimming.CharacterEllipsis;
        grid.Children.Add(account);

        var badge = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(badge, 4);
        // The badge tone follows IsRevenue through BoolToStringConverter, which is given the pair
        // "success|accent" as its parameter.
        badge.Bind(ThemeTone.BadgeProperty, new Binding("IsRevenue")
        {
            Converter = BoolToStringConverter.Instance,
            ConverterParameter = "success|accent"
        });
        var badgeText = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.Bold
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding("TypeLabel"));
        badge.Child = badgeText;
        grid.Children.Add(badge);

        var vat = CreateCell(5, "VatLabel", 11.5, "TextSecondary");
        vat.HorizontalAlignment = HorizontalAlignment.Right;
        grid.Children.Add(vat);

        var amount = CreateCell(6, "AmountLabel", 12, "TextPrimary");
        amount.FontWeight = FontWeight.Bold;
        amount.HorizontalAlignment = HorizontalAlignment.Right;
        // The right margin keeps the bold amount from touching the button in the Auto column.
        amount.Margin = new Thickness(0, 0, 10, 0);
        grid.Children.Add(amount);

        var sourceButton = new Button
        {
            FontSize = 10.5,
            Padding = new Thickness(8, 3, 8, 3),
            CornerRadius = new CornerRadius(4),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(sourceButton, 7);
        sourceButton.Bind(ContentControl.ContentProperty,
            new TrExtension("Accounting.Content_Document_source").ProvideValue(null!));
        // The command is looked up on the DataContext of the nearest UserControl ancestor, because
        // the row's own DataContext is the entry, not the view's model.
        sourceButton.Bind(Button.CommandProperty, new Binding("DataContext.OpenSourceDocumentCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        // An empty Binding passes the row's entry itself as the command parameter.
        sourceButton.Bind(Button.CommandParameterProperty, new Binding());
        BindResource(sourceButton, Button.BackgroundProperty, "SurfaceSubtle");
        BindResource(sourceButton, Button.ForegroundProperty, "TextSecondary");
        sourceButton.Bind(ToolTip.TipProperty,
            new TrExtension("Accounting.Tip_Ouvrir_la_facture_ou_la_receptio").ProvideValue(null!));
        grid.Children.Add(sourceButton);

        return row;
    }

    /// <summary>
    /// Places a TextBlock in the given column and binds its Text to the path and its Foreground to
    /// the theme key. Callers then adjust weight, trimming or alignment.
    /// </summary>
    private static TextBlock CreateCell(int column, string path, double fontSize, string foregroundKey)
    {
        var cell = new TextBlock
        {
            FontSize = fontSize,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(cell, column);
        cell.Bind(TextBlock.TextProperty, new Binding(path));
        BindResource(cell, TextBlock.ForegroundProperty, foregroundKey);
        return cell;
    }

    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        // Binding to the resource observable makes the property update whenever the resource for
        // the key changes, for example when the theme changes.
        control.Bind(property, control.GetResourceObservable(key));
    }
}
