/*
 * Builds, in code, the layout and data template for the report viewer's list of parameters. Each
 * parameter item gets a label and three editors (a combo box, a text box and a check box), all
 * bound to the item's properties. The item's IsChoice, IsText and IsBoolean values decide which
 * editors are visible. Key presses in the text box go to OnFilterKeyDown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Layout;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class ReportViewerView : UserControl
    {
        /// <summary>
        /// Each call returns a template that makes a new WrapPanel, so parameter fields flow onto
        /// further rows when space runs out.
        /// </summary>
        private static ITemplate<Panel?> CreateWrapItemsPanel()
        {
            return new FuncTemplate<Panel?>(() => new WrapPanel());
        }

        private IDataTemplate CreateParameterTemplate()
        {
            // The item argument is ignored. Every binding resolves through the panel's inherited
            // DataContext, so any item with matching property names will work.
            return new FuncDataTemplate<object>((_, _) =>
            {
                var panel = new StackPanel
                {
                    Spacing = 3,
                    Margin = new Thickness(0, 0, 12, 8)
                };

                var label = new TextBlock { FontSize = 11 };
                panel.Children.Add(label);
                label.Bind(TextBlock.TextProperty, new Binding("Label"));
                // The foreground follows the TextSecondary resource through an observable, so it
                // updates when that resource changes.
                label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("TextSecondary"));

                var choice = new ComboBox
                {
                    Width = 190,
                    FontSize = 12.5
                };
                panel.Children.Add(choice);
                choice.Bind(ItemsControl.ItemsSourceProperty, new Binding("Options"));
                // TwoWay makes the user's pick write back to SelectedOption.
                choice.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedOption") { Mode = BindingMode.TwoWay });
                choice.Bind(Visual.IsVisibleProperty, new Binding("IsChoice"));

                var text = new TextBox
                {
                    Width = 260,
                    Height = 32,
                    FontSize = 12.5,
                    CornerRadius = new CornerRadius(6)
                };
                panel.Children.Add(text);
                text.Bind(TextBox.TextProperty, new Binding("TextValue") { Mode = BindingMode.TwoWay });
                text.Bind(TextBox.PlaceholderTextProperty, new Binding("Placeholder"));
                text.Bind(Visual.IsVisibleProperty, new Binding("IsText"));
                // Direct and Bubble routing let the handler see key presses raised on the text box
                // itself and those bubbling up from its inner parts.
                text.AddHandler(InputElement.KeyDownEvent, OnFilterKeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble);

                var check = new CheckBox { FontSize = 12.5 };
                panel.Children.Add(check);
                check.Bind(ToggleButton.IsCheckedProperty, new Binding("BoolValue") { Mode = BindingMode.TwoWay });
                // The caption comes from the translated Common.Yes text rather than from the item.
                check.Bind(ContentControl.ContentProperty, new TrExtension("Common.Yes").ProvideValue(null!));
                check.Bind(Visual.IsVisibleProperty, new Binding("IsBoolean"));

                return panel;
            });
        }
    }
}
