using Avalonia.Controls;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Fenêtre qui porte le panneau des opérations diverses (formulaire ou détail) quand l'écran est
/// trop étroit pour l'afficher sur le côté. Le DataContext est le MiscOperationsViewModel de la
/// liste ; le panneau le reçoit par héritage.
/// </summary>
public class MiscOperationPanelWindow : Window
{
    public MiscOperationPanelWindow()
    {
        Title = "Opération diverse";
        Width = 560;
        Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = new ScrollViewer { Content = new MiscOperationPanel() };
    }
}
