using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Catalog;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class OptionsPickerWindow : Window
{
    public OptionsPickerWindow()
    {
        InitializeComponent();
    }

    public OptionsPickerWindow(OptionsPickerViewModel vm) : this()
    {
        DataContext = vm;
        vm.Confirmed += options => Close(options);
        CancelButton.Click += (_, _) => Close(null);
    }

    /// <summary>
    /// Fenêtre modale ; renvoie les options validées (liste vide si le produit
    /// n'a aucun groupe d'options) ou <c>null</c> si l'utilisateur annule —
    /// l'appelant ne doit alors <b>rien</b> ajouter.
    /// </summary>
    public static async Task<List<SaleOptionInput>?> PickAsync(
        Window owner, Product product, ProductVariant? variant,
        IEnumerable<int>? preselected = null)
    {
        var groups = await OptionsPickerViewModel.LoadGroupsAsync(product.Id);
        // An empty list, not null, means "add with no options"; null is kept for cancellation
        // only.
        if (groups.Count == 0) return []; // pas d'options : rien à choisir

        // Variant is ignored unless the product has variants, so a stray variant never changes the
        // name or price.
        var title = "Options — " + VariantService.LineName(product,
            product.HasVariants ? variant : null);
        var price = VariantService.Price(product, product.HasVariants ? variant : null);
        var vm = new OptionsPickerViewModel(title, price, groups, preselected);
        // Close(null) on cancel and Close(options) on confirm are the only results; closing with
        // the title bar close button also returns null, so the caller adds nothing.
        return await new OptionsPickerWindow(vm).ShowDialog<List<SaleOptionInput>?>(owner);
    }
}
