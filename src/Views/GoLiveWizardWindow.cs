/*
 * Builds, in code, two row controls: a label/value pair and a bulleted warning line. Each call
 * returns a fresh control whose text binds to its DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class GoLiveWizardWindow : Window
    {
        private static Control BuildSummaryRow()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0.0, 3.0, 0.0, 3.0)
            };

            var labelText = new TextBlock();
            grid.Children.Add(labelText);
            labelText.Bind(TextBlock.TextProperty, new Binding("Label"));
            labelText.FontSize = 12.0;
            // A resource observable, not a one-time lookup, keeps the brush updated if the
            // resource changes later.
            labelText.Bind(TextBlock.ForegroundProperty, labelText.GetResourceObservable("TextSecondary"));
            labelText.TextWrapping = TextWrapping.Wrap;

            var valueText = new TextBlock();
            grid.Children.Add(valueText);
            // Column 1 is Auto, so the value keeps its natural width at the right while the label
            // in the star column takes the rest and wraps.
            Grid.SetColumn(valueText, 1);
            valueText.Bind(TextBlock.TextProperty, new Binding("Value"));
            valueText.FontSize = 12.0;
            valueText.FontWeight = FontWeight.SemiBold;
            valueText.Bind(TextBlock.ForegroundProperty, valueText.GetResourceObservable("TextPrimary"));
            valueText.Margin = new Thickness(10.0, 0.0, 0.0, 0.0);

            return grid;
        }

        private static Control BuildWarningItem()
        {
            var textBlock = new TextBlock();
            // With no Path the binding uses the DataContext itself, so a string "Low stock" shows
            // as "• Low stock".
            textBlock.Bind(TextBlock.TextProperty, new Binding { StringFormat = "• {0}" });
            textBlock.FontSize = 12.0;
            textBlock.Bind(TextBlock.ForegroundProperty, textBlock.GetResourceObservable("WarningFg"));
            textBlock.TextWrapping = TextWrapping.Wrap;
            textBlock.Margin = new Thickness(0.0, 2.0, 0.0, 2.0);
            return textBlock;
        }
    }
}
