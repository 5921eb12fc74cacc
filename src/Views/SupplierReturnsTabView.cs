/*
 * Avalonia user control whose constructor builds its layout by calling InitializeComponent.
 */
using Avalonia.Controls;
namespace Mon_Gestionnaire_Pro.Views;

public partial class SupplierReturnsTabView : UserControl
{
    public SupplierReturnsTabView()
    {
        InitializeComponent();
    }
}
