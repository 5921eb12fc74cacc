using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Fenêtre de partage d'un document (facture / devis / reçu).
/// Offre les canaux applicables (WhatsApp, email, afficher le fichier, copier
/// le message). Le message est unifié quel que soit le canal.
/// </summary>
public partial class DocumentShareWindow : Window
{
    public DocumentShareWindow()
    {
        InitializeComponent();
    }

    public DocumentShareWindow(DocumentShareViewModel vm) : this()
    {
        DataContext = vm;
        // Le view model ne copie pas lui-même : il passe par ce délégué, car seul le TopLevel de
        // la fenêtre donne accès au presse-papiers.
        vm.CopyToClipboardAsync = CopyAsync;

        // Focuser le bouton du canal préféré au lieu de laisser le focus par
        // défaut sur le premier tabstop venu.
        Opened += (_, _) =>
        {
            // Lu à l'ouverture, donc la valeur de PrefersEmail à cet instant décide ; sinon
            // WhatsApp.
            var preferred = vm.PrefersEmail ? ShareEmailButton : ShareWhatsAppButton;
            preferred?.Focus();
        };
    }

    private async Task CopyAsync(string text)
    {
        // Null tant que la fenêtre n'est rattachée à aucun TopLevel ; la copie est alors ignorée
        // sans erreur.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard != null)
            await clipboard.SetTextAsync(text);
    }

    private void Share_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
            Close();
    }
}
