/*
 * Builds an unparented check box whose text, checked state and enabled state follow the Label,
 * IsSelected and IsEditable members of its data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;

namespace Mon_Gestionnaire_Pro.Views;

public partial class CatalogWindow : Window
{
    private static CheckBox BuildOptionCheckBox()
    {
        var checkBox = new CheckBox();
        checkBox.Bind(ContentControl.ContentProperty, new Binding("Label"));
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
        checkBox.Bind(InputElement.IsEnabledProperty, new Binding("IsEditable"));
        // Leaves 14 units on the right and 2 below to space neighbouring check boxes.
        checkBox.Margin = new Thickness(0, 0, 14, 2);
        return checkBox;
    }
}
