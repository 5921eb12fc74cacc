/*
 * Avalonia user control whose constructor builds its interface from the paired markup through
 * InitializeComponent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Mon_Gestionnaire_Pro.Views;

public partial class ComputerSetupView : UserControl
{
    public ComputerSetupView()
    {
        InitializeComponent();
    }
}
