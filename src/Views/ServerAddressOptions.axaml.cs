/*
 * Avalonia user control whose constructor always loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace Mon_Gestionnaire_Pro.Views;

public partial class ServerAddressOptions : UserControl
{
    public ServerAddressOptions()
    {
        this.InitializeComponent(loadXaml: true); // PAS de conditionnel
    }
}
