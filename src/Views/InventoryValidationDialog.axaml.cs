using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;

namespace Mon_Gestionnaire_Pro.Views;

// Boîte de confirmation forte avant validation d’un inventaire : l’opérateur
// doit taper le mot « VALIDER » (et peut cocher « compter les non comptés à
// zéro »), pour éviter de vider un stock par erreur.
public partial class InventoryValidationDialog : Window
{
    /// <summary>
    /// Trimmed, so spaces around the word are accepted; a null Text reads as empty and fails the
    /// check.
    /// </summary>
    public string Word => TxtWord.Text?.Trim() ?? string.Empty;
    public bool CountUncountedAsZero => ChkZero.IsChecked == true;

    // Constructeur requis par l'éditeur réactif XAML (designer) : ne pas retirer.
    public InventoryValidationDialog() : this(string.Empty, false) { }

    public InventoryValidationDialog(string message, bool allowCountUncountedAsZero)
    {
        InitializeComponent();
        TxtMessage.Text = message;
        PnlZero.IsVisible = allowCountUncountedAsZero;
        // Enter runs the same check as the confirm button, so a wrong word shows the error instead
        // of closing.
        TxtWord.KeyDown += (_, e) => { if (e.Key == Key.Enter) OnConfirmClick(this, new RoutedEventArgs()); };
        Loaded += (_, _) => TxtWord.Focus();
    }

    private void OnConfirmClick(object? sender, RoutedEventArgs e)
    {
        // Case-sensitive ordinal comparison: "valider" or "Valider" is refused. The word is fixed
        // here, not taken from the translated placeholder.
        if (Word != "VALIDER")
        {
            TxtError.Text = "Saisissez exactement le mot « VALIDER » (en majuscules) pour confirmer.";
            TxtError.IsVisible = true;
            return;
        }
        // The dialog result is true only on this path.
        Close(true);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(false);
}
