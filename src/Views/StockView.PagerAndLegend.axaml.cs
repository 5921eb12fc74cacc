/*
 * Builds the stock view's pager and legend controls in code: a plain panel to hold page buttons, a
 * page button and a legend row. Each call returns a new control whose bindings resolve against the
 * data item it is later given. The page button reads its own item for label, state and page
 * number, but takes its command from the enclosing view's DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ClosedXML.Excel;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class StockView : UserControl
    {
        // Panneau des boutons de pagination
        private static Control BuildPagesPanel()
        {
            return new StackPanel();
        }

        // Bouton de page : classe "active" pour la page courante, commande portée par le StockViewModel
        private static Control BuildPageButton()
        {
            var button = new Button();
            button.Classes.Add("btn-page");
            // The "active" class follows the item's IsActive value, so the current page can be
            // styled apart from the others.
            button.BindClass("active", new Binding("IsActive"), null);
            button.Bind(ContentControl.ContentProperty, new Binding("Label"));
            // The button's own DataContext is a page item, so the binding climbs to the nearest
            // UserControl ancestor to find GoToPageCommand; the page Number bound below becomes
            // its parameter.
            button.Bind(Button.CommandProperty, new Binding("DataContext.GoToPageCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            button.Bind(Button.CommandParameterProperty, new Binding("Number"));
            return button;
        }

        // Ligne de légende : pastille de couleur, libellé, valeur
        private static Control BuildLegendItem()
        {
            // The star column gives the label whatever width the Auto dot and value columns leave,
            // so long labels are trimmed instead of pushing the value out.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Margin = new Thickness(0, 3, 0, 3)
            };

            // An 8 by 8 border with corner radius 4 draws a full circle.
            var dot = new Border
            {
                Width = 8,
                Height = 8,
                CornerRadius = new CornerRadius(4),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            };
            Grid.SetColumn(dot, 0);
            dot.Bind(Border.BackgroundProperty, new Binding("Color"));
            grid.Children.Add(dot);

            var label = new TextBlock
            {
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(label, 1);
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            // Binding to the resource observable lets the colour update when the resource changes.
            label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("TextSecondary"));
            grid.Children.Add(label);

            var value = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            };
            Grid.SetColumn(value, 2);
            value.Bind(TextBlock.TextProperty, new Binding("Value"));
            value.Bind(TextBlock.ForegroundProperty, value.GetResourceObservable("TextPrimary"));
            grid.Children.Add(value);

            return grid;
        }
    }
}
