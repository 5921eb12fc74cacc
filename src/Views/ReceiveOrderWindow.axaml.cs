using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Services.Catalog;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class ReceiveOrderWindow : Window
{
    public ReceiveOrderWindow()
    {
        // InitializeComponent has to run first, because it assigns the named LinesHost and
        // FeesHost controls that the templates are set on.
        InitializeComponent();
        // Line cards and fee rows are built in code (BuildLineCard / BuildFeeRow).
        LinesHost.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildLineCard());
        // The template ignores its item argument, so each card or row picks up its item through
        // the inherited data context.
        FeesHost.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildFeeRow());
    }

    /// <summary>
    /// Chaining to the parameterless constructor installs the templates before the view model
    /// becomes the data context.
    /// </summary>
    public ReceiveOrderWindow(ReceiveOrderViewModel vm) : this()
    {
        DataContext = vm;
        // The view model's success flag becomes the dialog result.
        vm.RequestClose += success => Close(success);
        vm.AskLotsAsync = async line =>
        {
            using var db = new AppDbContext();
            var product = db.Products.Find(line.ProductId);
            // A product id that no longer resolves yields null instead of opening the lot dialog.
            if (product is null) return null;
            var variant = VariantService.Resolve(db, product, line.VariantId);
            var existing = await LotService.AvailableLotsAsync(db, variant.Id);
            // The dialog is prefilled with the quantity received now, the line's current lots and
            // the resolved variant's available lots.
            return await LotEntryWindow.AskAsync(this, $"Lots reçus — {line.ProductName}",
                "Numéro de lot et date de péremption obligatoires ; la ligne peut être répartie sur plusieurs lots.",
                line.QuantiteRecueMaintenant, false, existing, line.Lots, product.QuantityDecimals);
        };
    }
}
