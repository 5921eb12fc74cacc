/*
 * Binds a stock adjustment view model to this window and gives it the UI callbacks it invokes:
 * closing with a result, asking for admin authorization, and prompting for lot details. Existing
 * lots for the prompt come from the database.
 */
using Avalonia.Controls;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.ViewModels;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Services.Catalog;

namespace Mon_Gestionnaire_Pro.Views;

public partial class StockAdjustmentWindow : Window
{
    public StockAdjustmentWindow() { InitializeComponent(); }
    public StockAdjustmentWindow(StockAdjustmentViewModel viewModel) : this()
    {
        DataContext = viewModel;
        // The result is handed back to whoever awaited this window's ShowDialog.
        viewModel.RequestClose += result => Close(result);
        viewModel.RequestAdminAuthorizationAsync = async reason =>
            await new AdminAuthorizationWindow("Ajustement de stock — " + reason).ShowDialog<User?>(this);
        viewModel.AskLotsAsync = async (product, variant, quantity) =>
        {
            // A fresh context per prompt, disposed only after the lot dialog returns.
            using var db = new AppDbContext();
            // Without a chosen variant, one is resolved from the product.
            var v = variant ?? VariantService.Resolve(db, product);
            var existing = await LotService.AvailableLotsAsync(db, v.Id);
            return await LotEntryWindow.AskAsync(this,
                "Lot de l'ajout — " + VariantService.LineName(product, product.HasVariants ? v : null),
                "Numéro de lot et date de péremption obligatoires. Saisissez un numéro existant pour compléter un lot.", quantity, false, existing, quantityDecimals: product.QuantityDecimals);
        };
        // The search box gets focus only when no product was preselected.
        Loaded += (_, _) => { if (!viewModel.HasProduct) TxtSearch.Focus(); };
    }
}
