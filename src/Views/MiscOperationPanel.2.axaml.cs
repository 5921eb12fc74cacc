using Avalonia.Controls;

namespace Mon_Gestionnaire_Pro.Views;

public partial class MiscOperationPanel : UserControl
{
    // Constructeur requis par AvaloniaXamlLoader
    public MiscOperationPanel() { InitializeComponent(); }
}
