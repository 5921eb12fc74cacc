/*
 * Builds one editable ingredient row in code: a grid holding an ingredient picker, a variant
 * picker, a quantity field, a unit label and a remove button. Each control binds by property name
 * to the row's data context. The row therefore shows whatever item object the enclosing items
 * control supplies. Only the remove button looks past the row, taking its command from the nearest
 * ItemsControl ancestor's data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class AddProductWindow : Window
{
    private static Control CreateIngredientRow()
    {
        // Star columns split the leftover width two to one between ingredient and variant pickers;
        // the 8 and 6 columns are fixed gaps, quantity gets 110, the unit label 60 and the button
        // its own size.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2*,8,*,8,110,6,60,Auto"),
            Margin = new Thickness(0, 0, 0, 4)
        };

        var ingredientBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = new FuncDataTemplate<IngredientOption>((_, _) =>
            {
                // Ellipsis trimming keeps a long ingredient name from stretching the closed combo
                // box.
                var text = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
                text.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
                return text;
            })
        };
        Grid.SetColumn(ingredientBox, 0);
        ingredientBox.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("IngredientOptions"));
        ingredientBox.Bind(ComboBox.SelectedItemProperty, new ReflectionBinding("SelectedIngredient"));
        // The placeholder is bound to the value the translation extension returns for this key
        // rather than set as fixed text.
        ingredientBox.Bind(ComboBox.PlaceholderTextProperty,
            new TrExtension("AddProduct.PlaceholderText_Ingredient_article_du_stock").ProvideValue(null!));
        grid.Children.Add(ingredientBox);

        var variantBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = new FuncDataTemplate<VariantOption>((_, _) =>
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
                return text;
            })
        };
        Grid.SetColumn(variantBox, 2);
        variantBox.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("VariantOptions"));
        variantBox.Bind(ComboBox.SelectedItemProperty, new ReflectionBinding("SelectedVariant"));
        variantBox.Bind(ComboBox.PlaceholderTextProperty,
            new TrExtension("AddProduct.Text_Variante").ProvideValue(null!));
        // When HasVariants is false the picker is hidden, but its star column still keeps its
        // share, leaving a blank gap.
        variantBox.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasVariants"));
        grid.Children.Add(variantBox);

        var quantityBox = new AmountTextBox
        {
            Decimals = 3,
            Height = 32
        };
        Grid.SetColumn(quantityBox, 4);
        quantityBox.Bind(AmountTextBox.ValueProperty, new ReflectionBinding("Quantity"));
        quantityBox.Bind(ToolTip.TipProperty,
            new TrExtension("AddProduct.Tip_Quantite_consommee_par_unite_ven").ProvideValue(null!));
        grid.Children.Add(quantityBox);

        var unitText = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(unitText, 6);
        unitText.Bind(TextBlock.TextProperty, new ReflectionBinding("UnitLabel"));
        // A resource observable rather than a one-time lookup lets the colour follow later changes
        // to the resource.
        unitText.Bind(TextBlock.ForegroundProperty, unitText.GetResourceObservable("TextSecondary"));
        grid.Children.Add(unitText);

        var removeButton = new Button
        {
            Content = "✕",
            Padding = new Thickness(8, 3, 8, 3)
        };
        Grid.SetColumn(removeButton, 7);
        removeButton.Bind(Button.ForegroundProperty, removeButton.GetResourceObservable("DangerFg"));
        // The row's own data context is the item, so the command is found on the list's owner
        // instead.
        removeButton.Bind(Button.CommandProperty, new ReflectionBinding("DataContext.RemoveIngredientCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // An empty binding yields the row's data context itself, telling the command which item to
        // remove.
        removeButton.Bind(Button.CommandParameterProperty, new ReflectionBinding());
        grid.Children.Add(removeButton);

        return grid;
    }
}
