/*
 * Builds in code the visual trees for two item templates of the consultation window: a bulleted
 * detail line and a device row with a disconnect button. Each control binds to the item it is
 * shown for, and the device row also reaches up to the window's data context for its command.
 * Brushes come from resource lookups that keep following the named theme resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class ConsultationWindow : Window
    {
        private static Control BuildDetailLine()
        {
            var textBlock = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap
            };
            // A binding with no path takes the item itself, so an item "Wi-Fi" is shown as "•
            // Wi-Fi".
            textBlock.Bind(TextBlock.TextProperty, new Binding { StringFormat = "• {0}" });
            // The observable updates the brush whenever the "TextSecondary" resource changes, such
            // as on a theme switch.
            textBlock.Bind(TextBlock.ForegroundProperty, textBlock.GetResourceObservable("TextSecondary"));
            return textBlock;
        }

        private static Control BuildDeviceRow()
        {
            // The star column gives the text all leftover width and the auto column sizes to the
            // button, keeping it at the right edge; the 8-unit bottom margin spaces stacked rows.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto))
                },
                Margin = new Thickness(0.0, 0.0, 0.0, 8.0)
            };

            var infoPanel = new StackPanel
            {
                Spacing = 2.0
            };
            grid.Children.Add(infoPanel);

            var headerPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6.0
            };
            infoPanel.Children.Add(headerPanel);

            var nameText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            headerPanel.Children.Add(nameText);

            var thisDeviceText = new TextBlock();
            // The localized label comes from TrExtension called directly with no service provider,
            // and its result is bound like any other binding.
            thisDeviceText.Bind(TextBlock.TextProperty, new TrExtension("Consultation.Text_cet_appareil").ProvideValue(null!));
            thisDeviceText.Bind(TextBlock.ForegroundProperty, thisDeviceText.GetResourceObservable("AccentText"));
            // The label shows only on the row whose item has IsCurrentDevice true.
            thisDeviceText.Bind(Visual.IsVisibleProperty, new Binding("IsCurrentDevice"));
            headerPanel.Children.Add(thisDeviceText);

            var detailsText = new TextBlock
            {
                FontSize = 12.0
            };
            detailsText.Bind(TextBlock.ForegroundProperty, detailsText.GetResourceObservable("TextSecondary"));
            detailsText.Bind(TextBlock.TextProperty, new Binding("Details"));
            infoPanel.Children.Add(detailsText);

            var disconnectButton = new Button();
            Grid.SetColumn(disconnectButton, 1);
            disconnectButton.Classes.Add("outline");
            disconnectButton.Bind(ContentControl.ContentProperty, new TrExtension("Consultation.Content_Deconnecter").ProvideValue(null!));
            // The command is looked up on the enclosing Window's DataContext, not on the row's
            // item.
            disconnectButton.Bind(Button.CommandProperty, new Binding("DataContext.DisconnectCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Window)
                }
            });
            // An empty binding passes the row's own item as the parameter, telling the shared
            // command which device to act on.
            disconnectButton.Bind(Button.CommandParameterProperty, new Binding());
            grid.Children.Add(disconnectButton);

            return grid;
        }
    }
}
