using Avalonia.Controls;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// View de l'onglet "Dépenses".
/// Les textes, couleurs et données sont résolus via les ressources
/// dynamiques et les bindings XAML.
/// La View ne fait que poser le XAML pour activer l'InitializeComponent
/// généré par Avalonia.
/// </summary>
public partial class ExpensesTabView : UserControl
{
    public ExpensesTabView()
    {
        // Loads the compiled XAML; without it the tab renders empty and its compiled bindings
        // never attach.
        InitializeComponent();
    }
}
