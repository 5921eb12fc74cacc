/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace Mon_Gestionnaire_Pro.Views;

public partial class StockMovementsTabView : UserControl
{
    public StockMovementsTabView()
    {
        InitializeComponent();
    }
}
