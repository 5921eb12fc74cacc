using Avalonia.Controls;

namespace Mon_Gestionnaire_Pro.Views;

using System.Collections.Generic;
using System.Threading.Tasks;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.ViewModels;

public partial class CatalogPickerWindow : Window
{
    private readonly CatalogPickerViewModel _vm;

    /// <summary>
    /// Parameterless constructor leaves _vm null.
    /// </summary>
    public CatalogPickerWindow()
    {
        InitializeComponent();
    }

    public CatalogPickerWindow(CatalogPickerViewModel vm) : this()
    {
        _vm = vm;
        DataContext = vm;

        // Close with selected products when user confirms
        vm.ProductsConfirmed += (products) => Close(products);
        // Closing with null is what makes PickProductsAsync return null, so the caller reads both
        // Cancel buttons as "nothing picked".
        vm.RequestClose += () => Close(null);
    }

    /// <summary>
    /// Ouvre la fenêtre du catalogue et retourne la liste d'articles cochés, ou null si annulé.
    /// </summary>
    public static async Task<List<Product>?> PickProductsAsync(Window owner)
    {
        var vm = new CatalogPickerViewModel();
        var win = new CatalogPickerWindow(vm);

        // ShowDialog yields whatever Close received: the confirmed list, or null on cancel or
        // window close.
        var result = await win.ShowDialog<List<Product>?>(owner);
        return result;
    }
}
