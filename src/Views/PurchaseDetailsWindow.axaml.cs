/*
 * Avalonia window that shows a purchase's details from its view model and closes itself whenever
 * that view model raises RequestClose.
 */
using Avalonia.Controls;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class PurchaseDetailsWindow : Window
{
    public PurchaseDetailsWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to the parameterless constructor loads the XAML layout before the view model is
    /// assigned.
    /// </summary>
    public PurchaseDetailsWindow(PurchaseDetailsViewModel vm) : this()
    {
        DataContext = vm;
        vm.RequestClose += () => Close();
    }
}
