using Avalonia.Controls;
using Avalonia.Input;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class CreateSalesDocumentWindow : Window
{
    /// <summary>
    /// Only this constructor wires the shortcuts and the initial focus; the parameterless one does
    /// neither.
    /// </summary>
    public CreateSalesDocumentWindow(object dataContext) : this()
    {
        DataContext = dataContext;

        // Raccourcis globaux page Facturation :
        //   Entree        : ajouter la ligne d'arbitrage
        //   Ctrl+Entree   : valider le document
        //   Ctrl+P        : emettre (validation + PDF + imprimer)
        //   F9            : ajouter la ligne d'arbitrage
        //   F12           : valider le document
        //   Esc           : fermer la page de saisie sans valider
        this.KeyDown += (_, e) =>
        {
            if (DataContext is not CreateSalesDocumentViewModel vm) return;
            if (e.Key == Key.Escape)
            {
                vm.CancelCommand.Execute(null);
                return;
            }
            // Read-only is tested after Escape so that Escape still closes a read-only document,
            // while every other shortcut is ignored there.
            if (vm.IsReadOnly) return;

            bool ctrl = (e.KeyModifiers & Avalonia.Input.KeyModifiers.Control) != 0;
            if (e.Key == Key.Enter)
            {
                if (ctrl)
                {
                    if (vm.SaveCommand.CanExecute(null))
                        _ = vm.SaveCommand.ExecuteAsync(null);
                }
                else
                {
                    if (vm.AddLineCommand.CanExecute(null))
                        _ = vm.AddLineCommand.ExecuteAsync(null);
                }
                e.Handled = true;
            }
            else if (e.Key == Key.P && ctrl)
            {
                if (vm.EmitCommand.CanExecute(null))
                {
                    _ = vm.EmitCommand.ExecuteAsync(null);
                    // Ctrl+P is marked handled only when Emit can run; otherwise the key passes
                    // on, unlike Enter, F9 and F12, which are always consumed.
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.F9)
            {
                if (vm.AddLineCommand.CanExecute(null))
                    _ = vm.AddLineCommand.ExecuteAsync(null);
                e.Handled = true;
            }
            else if (e.Key == Key.F12)
            {
                if (vm.SaveCommand.CanExecute(null))
                    _ = vm.SaveCommand.ExecuteAsync(null);
                e.Handled = true;
            }
        };

        // Focus initial : mettre le curseur dans le champ Quantite des qu'on ouvre
        // un devis/facture pour gagner du temps de saisie.
        Opened += (_, _) =>
        {
            if (DataContext is CreateSalesDocumentViewModel vm && !vm.IsReadOnly)
                vm.FocusQuantityRequested?.Invoke();
        };
    }
}
