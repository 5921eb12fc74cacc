/*
 * Builds the "..." button shown on each stock grid row, which opens a menu of row actions. Each
 * menu item gets a translated header and a command taken from the view model on the nearest
 * UserControl ancestor, and the row's own item is passed as the command parameter. Some items show
 * or enable based on the row's properties, others on flags from that view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class StockView : UserControl
    {
        // Bouton "..." affiché sur chaque ligne de la grille de stock
        private Button BuildRowActionsButton()
        {
            // Transparent (alpha 0) rather than no brush, so the whole padded area still takes
            // clicks while only the icon shows.
            var button = new Button
            {
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(6),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand)
            };

            var flyout = new MenuFlyout
            {
                Placement = PlacementMode.BottomEdgeAlignedRight
            };

            var editItem = CreateRowMenuItem("Common.Edit", "EditProductCommand");
            flyout.Items.Add(editItem);

            var serialNumbersItem = CreateRowMenuItem("Common.Header_Numeros_de_serie", "ShowSerialNumbersCommand");
            // A Binding with no source reads the row item's DataContext, so this item shows only
            // for rows that have serial numbers.
            serialNumbersItem.Bind(Visual.IsVisibleProperty, new Binding("HasSerialNumbers"));
            flyout.Items.Add(serialNumbersItem);

            var stockCardItem = CreateRowMenuItem("AddProduct.Content_Fiche_de_stock", "ShowStockCardCommand");
            flyout.Items.Add(stockCardItem);

            var adjustmentItem = CreateRowMenuItem("StockAdjustment.Title", "AdjustStockCommand");
            // Read from the view model, so this flag applies to every row alike.
            adjustmentItem.Bind(Visual.IsVisibleProperty, CreateViewModelBinding("CanAdjustStock"));
            flyout.Items.Add(adjustmentItem);

            var returnItem = CreateRowMenuItem("SerialNumbers.Content_Retourner_au_fournisseur", "ReturnToSupplierCommand");
            returnItem.Bind(Visual.IsVisibleProperty, CreateViewModelBinding("CanReturnToSupplier"));
            flyout.Items.Add(returnItem);

            var scrapItem = CreateRowMenuItem("Scrap.Content_Mettre_au_rebut", "ScrapProductCommand");
            scrapItem.Bind(Visual.IsVisibleProperty, CreateViewModelBinding("CanScrap"));
            // Stays visible but greyed out when the row has no stock.
            scrapItem.Bind(InputElement.IsEnabledProperty, new Binding("HasStock"));
            flyout.Items.Add(scrapItem);

            flyout.Items.Add(new Separator());

            var deleteItem = CreateRowMenuItem("Common.Delete", "DeleteProductCommand");
            // Taken as a resource observable so the colour follows theme changes.
            deleteItem.Bind(MenuItem.ForegroundProperty, deleteItem.GetResourceObservable("DangerFg"));
            flyout.Items.Add(deleteItem);

            button.Flyout = flyout;

            // If the resource is missing or is not a Geometry, Data is null and the button shows
            // no icon.
            var icon = new Path
            {
                Data = this.FindResource("IconMoreHoriz") as Geometry,
                Width = 16,
                Height = 16,
                Stretch = Stretch.Uniform
            };
            icon.Bind(Shape.FillProperty, icon.GetResourceObservable("IconMuted"));
            button.Content = icon;

            return button;
        }

        private static MenuItem CreateRowMenuItem(string headerKey, string commandName)
        {
            var item = new MenuItem();
            // TrExtension is used from code here, outside XAML, so no service provider is passed.
            item.Bind(MenuItem.HeaderProperty, new TrExtension(headerKey).ProvideValue(null!));
            item.Bind(MenuItem.CommandProperty, CreateViewModelBinding(commandName));
            // An empty Binding passes the row item itself, so every command receives the row it
            // was opened from.
            item.Bind(MenuItem.CommandParameterProperty, new Binding());
            return item;
        }

        // Liaison vers le StockViewModel porté par le UserControl parent
        private static Binding CreateViewModelBinding(string propertyName)
        {
            // For example, "CanScrap" becomes "DataContext.CanScrap", read from the nearest
            // UserControl ancestor rather than from the row.
            return new Binding("DataContext." + propertyName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            };
        }
    }
}
