/*
 * Builds a "⋮" button whose flyout lists per-row supplier actions. Each menu item takes its header
 * from a translation key, and its command and optional visibility flag from the enclosing
 * DataGrid's DataContext, while passing the row's own data as the command parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Views;

public partial class SuppliersView : UserControl
{
    private static Button CreateSupplierActionsButton()
    {
        var menu = new MenuFlyout();
        // Passing null for the visibility property leaves this item always visible.
        menu.Items.Add(CreateActionItem("Customers.Header_Voir_la_fiche", null, "ViewSupplierCommand"));
        menu.Items.Add(CreateActionItem("Common.Edit", "CanEdit", "EditSupplierCommand"));
        menu.Items.Add(CreateActionItem("Purchases.Text_Nouvelle_commande", "CanEdit", "NewPurchaseOrderCommand"));
        menu.Items.Add(CreateActionItem("SupplierDebts.Content_Regler", "CanPay", "PaySupplierDebtCommand"));
        menu.Items.Add(CreateActionItem("Suppliers.Header_Suspendre_Reactiver", "CanManage", "ToggleSuspendCommand"));
        menu.Items.Add(CreateActionItem("Suppliers.Header_Archiver_Reactiver", "CanManage", "ToggleArchiveCommand"));
        menu.Items.Add(CreateActionItem("Common.Delete", "CanManage", "DeleteSupplierCommand"));

        return new Button
        {
            Content = "⋮",
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            FontSize = 18,
            Flyout = menu
        };
    }

    private static MenuItem CreateActionItem(string headerKey, string? visibilityProperty, string commandProperty)
    {
        var item = new MenuItem();
        item.Bind(MenuItem.HeaderProperty, new TrExtension(headerKey).ProvideValue(null!));
        if (visibilityProperty != null)
            item.Bind(Visual.IsVisibleProperty, FromDataGrid(visibilityProperty));
        item.Bind(MenuItem.CommandProperty, FromDataGrid(commandProperty));
        // An empty binding passes the item's own DataContext, the row, so one grid-level command
        // knows which supplier it acts on.
        item.Bind(MenuItem.CommandParameterProperty, new Binding());
        return item;
    }

    /// <summary>
    /// Commands and flags are read from the grid's DataContext rather than the row's. For example,
    /// "CanEdit" becomes the path "DataContext.CanEdit", resolved on the nearest DataGrid ancestor.
    /// </summary>
    private static Binding FromDataGrid(string property) =>
        new Binding("DataContext." + property)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(DataGrid) }
        };
}
