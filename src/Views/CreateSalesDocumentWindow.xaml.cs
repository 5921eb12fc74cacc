/*
 * Static factories here build, in code, the cell controls for the grid of a sales document's
 * lines. Each control binds by property path to whatever row object becomes its data context, so
 * none of them reads the row directly. The quantity, unit price and discount cells use
 * AmountTextBox. The article and discount cells take an IServiceProvider only to resolve
 * translated placeholder and tooltip texts through TrExtension. Theme colours come from
 * GetResourceObservable, and the discount unit list reuses a small text template for each item.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Views;

public partial class CreateSalesDocumentWindow : Window
{
    // ========================================================================
    // Modèles des cellules de la grille des lignes du document
    // ========================================================================

    /// <summary>Numéro de ligne, centré.</summary>
    private static Control BuildLineNumberCell()
    {
        var text = new TextBlock
        {
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        text.Bind(TextBlock.TextProperty, new Binding("LineNumber"));
        // The foreground follows the "TextSecondary" resource through an observable rather than a
        // fixed brush, so it tracks that resource once the block is in the visual tree.
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("TextSecondary"));
        return text;
    }

    /// <summary>Désignation modifiable de l'article, avec son détail affiché seulement s'il est renseigné.</summary>
    private static Control BuildArticleCell(IServiceProvider serviceProvider)
    {
        var panel = new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(6, 4, 6, 4),
            VerticalAlignment = VerticalAlignment.Center
        };

        var nameBox = new TextBox
        {
            FontSize = 12.5,
            Height = 34,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // TwoWay lets what the user types in the box be written back to the row's ArticleName.
        nameBox.Bind(TextBox.TextProperty, new Binding("ArticleName") { Mode = BindingMode.TwoWay });
        // The TrExtension is resolved once here with the given service provider, and the value it
        // returns is bound as the placeholder.
        nameBox.Bind(TextBox.PlaceholderTextProperty,
            new TrExtension("CreateSalesDocument.PlaceholderText_Designation_de_l_article_ou_serv").ProvideValue(serviceProvider));
        panel.Children.Add(nameBox);

        var details = new TextBlock { FontSize = 10.5 };
        details.Bind(TextBlock.TextProperty, new Binding("Details"));
        details.Bind(TextBlock.ForegroundProperty, details.GetResourceObservable("TextMuted"));
        // The same "Details" path drives visibility: the converter gives false for null or "", so
        // a line without details shows only the name box.
        details.Bind(Visual.IsVisibleProperty, new Binding("Details") { Converter = StringConverters.IsNotNullOrEmpty });
        panel.Children.Add(details);

        return panel;
    }

    /// <summary>Quantité, centrée, avec un nombre de décimales lié à la ligne.</summary>
    private static Control BuildQuantityCell()
    {
        var amount = new AmountTextBox
        {
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Height = 34,
            Margin = new Thickness(4),
            FontSize = 12.5
        };
        // Both the value and the number of decimals come from the row, so the quantity's precision
        // can differ from one line to another.
        amount.Bind(AmountTextBox.ValueProperty, new Binding("Quantity"));
        amount.Bind(AmountTextBox.DecimalsProperty, new Binding("QuantityDecimals"));
        return amount;
    }

    /// <summary>Prix unitaire, sans décimales et jamais négatif.</summary>
    private static Control BuildUnitPriceCell()
    {
        // Decimals and Minimum are set here instead of bound, so every row shows whole prices and
        // the box takes no value below 0.
        var amount = new AmountTextBox
        {
            Decimals = 0,
            Minimum = 0m,
            HorizontalContentAlignment = HorizontalAlignment.Right,
            VerticalContentAlignment = VerticalAlignment.Center,
            Height = 34,
            Margin = new Thickness(4),
            FontSize = 12.5
        };
        amount.Bind(AmountTextBox.ValueProperty, new Binding("UnitPrice"));
        return amount;
    }

    /// <summary>Remise : montant et choix de l'unité (remise ou FCF).</summary>
    private static Control BuildDiscountCell(IServiceProvider serviceProvider)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(4),
            VerticalAlignment = VerticalAlignment.Center
        };

        var amount = new AmountTextBox
        {
            Minimum = 0m,
            Height = 34,
            HorizontalContentAlignment = HorizontalAlignment.Right,
            VerticalContentAlignment = VerticalAlignment.Center,
            FontSize = 12.5
        };
        // Column 0 has the "*" width, so the amount stretches while the 82-wide unit box in the
        // Auto column keeps its size.
        Grid.SetColumn(amount, 0);
        amount.Bind(AmountTextBox.ValueProperty, new Binding("DiscountValue"));
        // Precision comes from the row's DiscountDecimals, so it can change per line independently
        // of the fixed setup above.
        amount.Bind(AmountTextBox.DecimalsProperty, new Binding("DiscountDecimals"));
        grid.Children.Add(amount);

        var unit = new ComboBox
        {
            Height = 34,
            Width = 82,
            Margin = new Thickness(4, 0, 0, 0),
            Padding = new Thickness(8, 0, 0, 0),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            VerticalContentAlignment = VerticalAlignment.Center,
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildDiscountUnitItem())
        };
        Grid.SetColumn(unit, 1);
        unit.Bind(ItemsControl.ItemsSourceProperty, new Binding("DiscountUnits"));
        // The choices come from the row's DiscountUnits, and TwoWay writes the user's choice back
        // to SelectedDiscountUnit on that same row.
        unit.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedDiscountUnit") { Mode = BindingMode.TwoWay });
        unit.Bind(ToolTip.TipProperty,
            new TrExtension("CreateSalesDocument.Tip_Choisir_l_unite_de_remise_ou_FCF").ProvideValue(serviceProvider));
        grid.Children.Add(unit);

        return grid;
    }

    /// <summary>Élément de la liste des unités de remise.</summary>
    private static Control BuildDiscountUnitItem()
    {
        var text = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        // A Binding with no path binds to the data context itself, which is the unit item, so the
        // item's text form is what is shown.
        text.Bind(TextBlock.TextProperty, new Binding());
        return text;
    }
}
