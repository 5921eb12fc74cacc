using Avalonia.Controls;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Fenêtre d'édition des préférences personnelles.
/// </summary>
public partial class MyPreferencesWindow : Window
{
    /// <summary>
    /// Stays false unless RequestClose reports true, so every other close reverts the unsaved
    /// preview.
    /// </summary>
    private bool _closingBySave;

    public MyPreferencesWindow()
    {
        InitializeComponent();
    }

    public MyPreferencesWindow(MyPreferencesViewModel vm) : this()
    {
        DataContext = vm;
        // The flag must be set before Close, because Close raises Closing synchronously and reads
        // it.
        vm.RequestClose += saved =>
        {
            _closingBySave = saved;
            Close(saved);
        };

        // Si l'utilisateur ferme la fenêtre sans sauvegarder, réappliquer
        // les préférences enregistrées de thème / langue pour ne pas laisser
        // l'aperçu non sauvegardé. Le save flag l'évite quand il a cliqué sur Save.
        Closing += (_, _) =>
        {
            // Cancel, the title-bar close button and Save all end up here; only a RequestClose
            // with true skips the reapply, so anything else restores the saved theme and language.
            if (!_closingBySave)
            {
                UserPreferencesService.ApplyFor(CurrentSession.CurrentUser);
            }
        };
    }

    /// <summary>Ouvre la fenêtre de configuration de l'accès rapide à la caisse POS.</summary>
    private async void OnConfigurePosQuickAuthClick(object? sender, RoutedEventArgs e)
    {
        var user = CurrentSession.CurrentUser;
        // No signed-in user means no quick-access profile to configure.
        if (user == null) return;

        var win = new PosQuickAuthConfigWindow(user);
        await win.ShowDialog<bool>(this);
    }
}
