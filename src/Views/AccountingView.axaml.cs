/*
 * Maps function keys in the accounting view to view-model commands: F1 is swallowed, F3 opens a
 * new entry and F5 exports a PDF, each only when its command can run.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class AccountingView : UserControl
{
    private void OnKeyDownHandler(object? sender, KeyEventArgs e)
    {
        // Without an AccountingViewModel as data context, every key passes through unhandled.
        if (DataContext is not AccountingViewModel vm)
        {
            return;
        }

        if (e.Key == Key.F1)
        {
            // F1 is marked handled without any action, so it does not travel further up the event
            // route.
            e.Handled = true;
            return;
        }

        // When the command cannot execute, F3 is left unhandled.
        if (e.Key == Key.F3 && vm.OpenNewEntryCommand.CanExecute(null))
        {
            vm.OpenNewEntryCommand.Execute(null);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.F5 && vm.ExportPdfCommand.CanExecute(null))
        {
            vm.ExportPdfCommand.Execute(null);
            e.Handled = true;
        }
    }
}
