using System.Threading.Tasks;
using Avalonia.Controls;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class CreateSalesDocumentWindow : Window
{
    private readonly CreateSalesDocumentViewModel _vm;

    /// <summary>
    /// Parameterless constructor used by the XAML designer; _vm stays null and no dialog delegates
    /// are set.
    /// </summary>
    public CreateSalesDocumentWindow()
    {
        InitializeComponent();
    }

    public CreateSalesDocumentWindow(CreateSalesDocumentViewModel vm) : this()
    {
        _vm = vm;
        DataContext = vm;

        // Configure the dialog delegates that the ViewModel needs.
        vm.ShowAddCustomerDialogAsync = async () =>
        {
            var win = new AddCustomerWindow(new AddCustomerViewModel());
            // Passing this as owner keeps the customer dialog modal over this window; a null
            // result means no customer was added.
            return await win.ShowDialog<Models.Customer?>(this);
        };

        vm.ShowCatalogPickerDialogAsync = async () =>
        {
            return await CatalogPickerWindow.PickProductsAsync(this);
        };

        // Popup de choix de variante lors de l'ajout d'un produit à variantes.
        vm.ShowVariantPickerAsync = product => VariantPickerWindow.PickAsync(this, product);

        // The bool passed to RequestClose becomes the result of ShowDialog<bool>, so
        // ShowDialogAsync and ShowEditDialogAsync return whatever the ViewModel reports.
        vm.RequestClose += result => Close(result);
    }

    /// <summary>
    /// Opens the window as a dialog for creating a new document.
    /// </summary>
    public static async Task<bool> ShowDialogAsync(Window owner, string? docType = null, Models.User? currentUser = null,
        System.Func<Models.SalesDocument, Task>? sendAfterCreation = null)
    {
        var win = new CreateSalesDocumentWindow(new CreateSalesDocumentViewModel(docType, currentUser) { SendAfterCreationAsync = sendAfterCreation });
        return await win.ShowDialog<bool>(owner);
    }

    /// <summary>
    /// Opens the window in edit mode for an existing document.
    /// </summary>
    public static async Task<bool> ShowEditDialogAsync(Window owner, int documentId, Models.User? currentUser = null)
    {
        // Same window as creation; the documentId constructor overload is what switches the
        // ViewModel into edit mode.
        var win = new CreateSalesDocumentWindow(new CreateSalesDocumentViewModel(documentId, currentUser));
        return await win.ShowDialog<bool>(owner);
    }
}
