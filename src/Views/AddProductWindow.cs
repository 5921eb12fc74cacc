/*
 * Builds in code the item templates for a product window. Each value group becomes a bordered card
 * with a title, a button that passes the group to the window's add-value command, and a wrapping
 * list of checkbox choices. BuildValueGroupItem binds to a group exposing Name, IsVisible and
 * Values. BuildValueChoiceItem renders each entry of Values, binding to Label, SwatchBrush,
 * HasSwatch and IsSelected. Colours come from theme resources, so they follow resource changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.VisualTree;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class AddProductWindow : Window
{
    private static Control BuildValueGroupItem()
    {
        var card = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8),
            Margin = new Thickness(0, 0, 0, 6)
        };
        card.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));
        // Brushes are looked up by key from the resources reachable from the card. Binding to the
        // observable keeps the value current when the resource resolves or changes.
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("SurfaceSubtle"));
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("BorderSubtle"));

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        Grid.SetColumn(title, 0);
        header.Children.Add(title);

        var addValueButton = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            FontSize = 11.5,
            FontWeight = FontWeight.SemiBold,
            Padding = new Thickness(4, 2)
        };
        Grid.SetColumn(addValueButton, 1);
        // The button text comes from the translation markup extension, which is given a null
        // service provider.
        addValueButton.Bind(ContentControl.ContentProperty, new TrExtension("AddProduct.Content_Nouvelle_valeur").ProvideValue(null!));
        // The item's DataContext is the group, so the command is found on the DataContext of the
        // enclosing Window through an ancestor search.
        addValueButton.Bind(Button.CommandProperty, new Binding("DataContext.AddValueCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        });
        // The empty Binding passes the group object itself as the command parameter.
        addValueButton.Bind(Button.CommandParameterProperty, new Binding());
        addValueButton.Bind(TemplatedControl.ForegroundProperty, addValueButton.GetResourceObservable("AccentText"));
        header.Children.Add(addValueButton);

        var values = new ItemsControl
        {
            ItemsPanel = CreateWrapItemsPanel(),
            ItemTemplate = new FuncDataTemplate<ValueChoice>((_, _) => BuildValueChoiceItem())
        };
        values.Bind(ItemsControl.ItemsSourceProperty, new Binding("Values"));

        var content = new StackPanel { Spacing = 6 };
        content.Children.Add(header);
        content.Children.Add(values);

        card.Child = content;
        return card;
    }

    /// <summary>
    /// A WrapPanel lets the choices flow onto further lines when a row fills up.
    /// </summary>
    private static ITemplate<Panel?> CreateWrapItemsPanel() => new FuncTemplate<Panel?>(() => new WrapPanel());

    private static Control BuildValueChoiceItem()
    {
        var swatch = new Border
        {
            Width = 12,
            Height = 12,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center
        };
        swatch.Bind(Border.BackgroundProperty, new Binding("SwatchBrush"));
        swatch.Bind(Border.BorderBrushProperty, swatch.GetResourceObservable("BorderStrong"));
        // When HasSwatch is false the swatch is hidden, leaving only the label.
        swatch.Bind(Visual.IsVisibleProperty, new Binding("HasSwatch"));

        var label = new TextBlock { FontSize = 12 };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5
        };
        content.Children.Add(swatch);
        content.Children.Add(label);

        var choice = new CheckBox
        {
            Margin = new Thickness(0, 0, 14, 2),
            Content = content
        };
        // IsChecked binds two-way by default, so ticking a box updates IsSelected on the value.
        choice.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
        return choice;
    }
}
