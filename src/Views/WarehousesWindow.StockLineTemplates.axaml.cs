/*
 * Builds in code the visual pieces of a warehouse window that lists stock lines and code chips.
 * Each stock line becomes a four-column row with a name, a status badge, an availability text and
 * a quantity spinner, all bound by property name to the row's item. Chips are laid out in a
 * wrapping panel, and each chip shows its item with a button that passes that item to the window's
 * remove command.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Views;

public partial class WarehousesWindow : Window
{
    public WarehousesWindow()
    {
        // Loads the window's markup into this instance.
        AvaloniaXamlLoader.Load(this);
    }

    private static FuncDataTemplate<object> CreateStockLineTemplate() =>
        new((_, _) =>
        {
            // The Auto column fits the name, the star column gives the badge the remaining width,
            // and the fixed columns keep the availability text and spinner aligned across rows.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,60,120"),
                Margin = new Thickness(0, 2, 0, 2)
            };

            var name = new TextBlock();
            Grid.SetColumn(name, 0);
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            name.FontSize = 12;
            name.FontWeight = FontWeight.SemiBold;
            name.VerticalAlignment = VerticalAlignment.Center;
            // A resource observable keeps the colour in step if the TextPrimary resource changes
            // later.
            name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("TextPrimary"));
            grid.Children.Add(name);

            var badge = new Border
            {
                Margin = new Thickness(8, 0, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            Grid.SetColumn(badge, 1);
            badge.Classes.Add("badge");
            // Each tone class follows its own boolean, so the badge carries every class whose flag
            // is true.
            badge.BindClass("tone-danger", new Binding("IsDanger"), null!);
            badge.BindClass("tone-warning", new Binding("IsWarning"), null!);
            badge.BindClass("tone-neutral", new Binding("IsNeutral"), null!);
            var badgeText = new TextBlock();
            badgeText.Bind(TextBlock.TextProperty, new Binding("StatusLabel"));
            badge.Child = badgeText;
            grid.Children.Add(badge);

            var detail = new TextBlock();
            Grid.SetColumn(detail, 2);
            detail.Bind(TextBlock.TextProperty, new Binding("AvailableText"));
            detail.FontSize = 11.5;
            detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("TextMuted"));
            detail.VerticalAlignment = VerticalAlignment.Center;
            detail.HorizontalAlignment = HorizontalAlignment.Right;
            detail.Margin = new Thickness(0, 0, 8, 0);
            grid.Children.Add(detail);

            var quantity = new NumericUpDown();
            Grid.SetColumn(quantity, 3);
            // TwoWay writes edits back to the item's Quantity, kept between 0 and the bound
            // MaxQuantity.
            quantity.Bind(NumericUpDown.ValueProperty, new Binding("Quantity") { Mode = BindingMode.TwoWay });
            quantity.Minimum = 0m;
            quantity.Bind(NumericUpDown.MaximumProperty, new Binding("MaxQuantity"));
            quantity.Increment = 1m;
            // Shows up to three decimals without trailing zeros, so 2.5 displays as "2.5" and 3 as
            // "3".
            quantity.FormatString = "0.###";
            quantity.Height = 28;
            quantity.FontSize = 12;
            quantity.HorizontalContentAlignment = HorizontalAlignment.Right;
            grid.Children.Add(quantity);

            return grid;
        });

    private static FuncTemplate<Panel?> CreateChipsPanelTemplate() =>
        new(() => new WrapPanel());

    private FuncDataTemplate<object> CreateChipTemplate() =>
        new((_, _) =>
        {
            var chip = new Border();
            chip.Classes.Add("chip");

            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 2
            };
            chip.Child = content;

            var text = new TextBlock();
            // A pathless binding displays the chip's item itself.
            text.Bind(TextBlock.TextProperty, new Binding());
            text.FontSize = 11.5;
            text.FontFamily = new FontFamily("Consolas,Menlo,monospace");
            text.VerticalAlignment = VerticalAlignment.Center;
            content.Children.Add(text);

            var remove = new Button();
            remove.Classes.Add("chip-close");
            remove.Content = "✕";
            remove.Bind(ToolTip.TipProperty, new TrExtension("Warehouses.Tip_Retirer").ProvideValue(null!));
            // Source is the window because the chip's own DataContext is its item, which is also
            // why this template is built by an instance method.
            remove.Bind(Button.CommandProperty, new Binding("DataContext.RemoveCodeCommand") { Source = this });
            // Passes the chip's item so the command knows which entry to remove.
            remove.Bind(Button.CommandParameterProperty, new Binding());
            content.Children.Add(remove);

            return chip;
        });
}
