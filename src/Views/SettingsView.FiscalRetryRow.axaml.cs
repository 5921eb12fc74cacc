/*
 * Builds one row of a three-column grid. The row holds a bold label bound to Label, a wrapping
 * message bound to Error in the DangerFg colour, and a retry button. All bindings resolve against
 * the row's data context. The button alone looks up to the nearest ItemsControl for RetryCommand
 * and passes its own row item as the parameter.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class SettingsView : UserControl
    {
        private static Control BuildFiscalRetryRow(IServiceProvider serviceProvider)
        {
            // Fixed 140-wide label column, the error message takes the remaining width, and the
            // button column fits its content.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("140,*,Auto"),
                Margin = new Thickness(0, 0, 0, 6)
            };

            var label = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(label, 0);
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            row.Children.Add(label);

            var errorText = new TextBlock
            {
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 8, 0)
            };
            Grid.SetColumn(errorText, 1);
            errorText.Bind(TextBlock.TextProperty, new Binding("Error"));
            // A resource observable rather than a one-time lookup, so the brush updates if
            // DangerFg changes.
            errorText.Bind(TextBlock.ForegroundProperty, errorText.GetResourceObservable("DangerFg"));
            row.Children.Add(errorText);

            var retryButton = new Button
            {
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            Grid.SetColumn(retryButton, 2);
            retryButton.Bind(ContentControl.ContentProperty,
                new TrExtension("Fiscal.Content_Reessayer").ProvideValue(serviceProvider));
            retryButton.Bind(Button.CommandProperty, new Binding("DataContext.RetryCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // An empty Binding resolves to the data context itself, so the command receives the
            // row's item.
            retryButton.Bind(Button.CommandParameterProperty, new Binding());
            row.Children.Add(retryButton);

            return row;
        }
    }
}
