/*
 * Shows a modal dialog for choosing a product variant, returning the variant the view model
 * reports through Picked, or null when Cancel is clicked.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class VariantPickerWindow : Window
{
    public VariantPickerWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so InitializeComponent creates CancelButton before
    /// it is wired.
    /// </summary>
    public VariantPickerWindow(VariantPickerViewModel vm) : this()
    {
        DataContext = vm;
        vm.Picked += variant => Close(variant);
        CancelButton.Click += (_, _) => Close(null);
    }

    public static async Task<ProductVariant?> PickAsync(Window owner, Product product)
    {
        var dlg = new VariantPickerWindow(VariantPickerViewModel.Load(product));
        // The task completes with whatever value Close receives.
        return await dlg.ShowDialog<ProductVariant?>(owner);
    }
}
