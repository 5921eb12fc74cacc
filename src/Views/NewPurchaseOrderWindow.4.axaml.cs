/*
 * Avalonia window code-behind whose constructor only loads the markup-defined layout through
 * InitializeComponent.
 */
using Avalonia.Controls;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class NewPurchaseOrderWindow : Window
{
    public NewPurchaseOrderWindow() => InitializeComponent();
}
