using Avalonia.Controls;
using Avalonia.Input;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Tableau de bord Performance vendeur.
/// Sélecteur de période, grid ranking, objectif/commission.
/// </summary>
public partial class SellerPerformanceWindow : Window
{
    public SellerPerformanceWindow(SellerPerformanceViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        // Escape closes the window.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        // Loading starts only once the window is shown, not in the constructor, so the view model
        // is bound before data arrives.
        Opened += async (_, __) => await vm.LoadAsync();
    }
}
