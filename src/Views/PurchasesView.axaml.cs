/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Mon_Gestionnaire_Pro.Views;

public partial class PurchasesView : UserControl
{
    public PurchasesView()
    {
        InitializeComponent();
    }
}
