/*
 * Builds one option row as a vertical panel: a label showing the option's name and a combo box
 * listing its choices. Every binding uses a bare path, so it resolves against the panel's
 * inherited DataContext, and the row follows the option item placed there.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Mon_Gestionnaire_Pro.Common;
using System;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class AddProductWindow : Window
    {
        private static Control BuildOptionRow(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = 6,
                Margin = new Thickness(0, 0, 16, 4)
            };
            // Hides the whole row, label and combo together, when the item's IsVisible is false.
            panel.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));

            var label = new TextBlock();
            panel.Children.Add(label);
            // The StringFormat adds the colon, so a Name of "Color" shows as "Color :".
            label.Bind(TextBlock.TextProperty, new Binding("Name") { StringFormat = "{0} :" });
            label.FontSize = 12;
            label.VerticalAlignment = VerticalAlignment.Center;

            var combo = new ComboBox();
            panel.Children.Add(combo);
            combo.Bind(ItemsControl.ItemsSourceProperty, new Binding("Options"));
            // SelectedItem binds two-way by default, so the user's choice is written back to
            // SelectedOption.
            combo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedOption"));
            combo.MinWidth = 130;
            // The translated placeholder is resolved here with the caller's serviceProvider and
            // shows while nothing is selected.
            combo.Bind(ComboBox.PlaceholderTextProperty,
                new TrExtension("AddProduct.PlaceholderText_Choisir").ProvideValue(serviceProvider));

            return panel;
        }
    }
}
