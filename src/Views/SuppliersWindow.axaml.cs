using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Fenêtre de gestion du carnet de fournisseurs
/// </summary>
public partial class SuppliersWindow : Window
{
    /// <summary>Constructeur nécessaire au runtime Avalonia (XAML).</summary>
    public SuppliersWindow()
    {
        InitializeComponent();
    }

    /// <summary>Constructeur avec injection du ViewModel.</summary>
    /// <param name="vm">ViewModel des fournisseurs</param>
    public SuppliersWindow(SuppliersViewModel vm) : this()
    {
        // The ViewModel must be set before the callbacks are wired, since the commands invoke
        // these delegates; without them, add, edit and archive would have no dialog to show.
        DataContext = vm;

        // Branchement des callbacks (sur le thread UI avant toute utilisation)
        vm.ShowAddEditSupplierDialogAsync = OpenAddEditSupplierAsync;
        vm.ConfirmAsync                    = async msg =>
        {
            var dlg = new ConfirmDialog(msg);
            return await dlg.ShowDialog<bool>(this);
        };
    }

    /// <summary>
    /// A null supplier opens an empty form for creation; otherwise the form edits that supplier.
    /// Returns the dialog result.
    /// </summary>
    private async Task<bool> OpenAddEditSupplierAsync(Supplier? supplier)
    {
        var dlg = new AddSupplierWindow(
            supplier == null
                ? new AddSupplierViewModel()
                : new AddSupplierViewModel(supplier));

        // Passing this window as owner makes the dialog modal and centres it over the list.
        return await dlg.ShowDialog<bool>(this);
    }
}
