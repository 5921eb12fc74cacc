/*
 * Window that turns a StockEntryViewModel's callbacks into UI actions once it becomes the data
 * context: closing with a result, asking for admin authorization in a modal dialog, and collecting
 * lot details through a lot entry dialog.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class StockEntryWindow : Window
{
    public StockEntryWindow()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is StockEntryViewModel vm)
        {
            // Close(saved) returns the flag as the dialog result to whoever awaited this window.
            vm.RequestClose += saved => Close(saved);
            vm.RequestAdminAuthorizationAsync =
                async reason => await new AdminAuthorizationWindow(
                    "Entrée de stock — " + reason).ShowDialog<Models.User?>(this);
            vm.AskLotsAsync = async (product, variant, quantity) =>
            {
                using var db = new Data.AppDbContext();
                // Without a given variant, one is resolved from the database so its Id can look up
                // the available lots.
                var v = variant ?? Services.Catalog.VariantService.Resolve(db, product);
                var existing = await Services.Catalog.LotService.AvailableLotsAsync(db, v.Id);
                // The label shows the variant only for products that have variants, and
                // allowUnknownDate: false makes an expiry date required.
                return await LotEntryWindow.AskAsync(this,
                    "Lots de l'entrée — " + Services.Catalog.VariantService.LineName(
                        product, product.HasVariants ? v : null),
                    "Numéro de lot et date de péremption obligatoires. "
                    + "Une entrée peut être répartie sur plusieurs lots.",
                    quantity, allowUnknownDate: false, quantityDecimals: product.QuantityDecimals,
                    existingLots: existing);
            };
        }
    }
}
