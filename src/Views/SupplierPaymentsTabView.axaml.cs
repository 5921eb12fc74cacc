/*
 * Avalonia user control whose constructor only loads its XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Mon_Gestionnaire_Pro.Views;

public partial class SupplierPaymentsTabView : UserControl
{
    public SupplierPaymentsTabView()
    {
        InitializeComponent();
    }
}
