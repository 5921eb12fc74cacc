/*
 * Avalonia user control whose constructor builds its content from the paired XAML markup.
 */
using Avalonia.Controls;

namespace Mon_Gestionnaire_Pro.Views;

public partial class SupplierDebtsTabView : UserControl
{
    public SupplierDebtsTabView()
    {
        // Must run first so the controls declared in the markup exist.
        InitializeComponent();
    }
}
