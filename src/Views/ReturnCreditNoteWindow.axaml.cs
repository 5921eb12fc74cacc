/*
 * Hosts a credit-note return view model and gives it window-bound callbacks for admin
 * authorization, info messages and closing. Closing through the view model stores the credit note
 * and returns it as the dialog result, while Escape closes with null.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.ViewModels;
using System;

namespace Mon_Gestionnaire_Pro.Views;

public partial class ReturnCreditNoteWindow : Window
{
    /// <summary>
    /// Set only by the view model's close callback, so it stays null when the window is closed with
    /// Escape.
    /// </summary>
    public CreditNote? ResultCreditNote { get; private set; }

    public ReturnCreditNoteWindow()
    {
        InitializeComponent();
    }

    public ReturnCreditNoteWindow(ReturnCreditNoteViewModel vm) : this()
    {
        DataContext = vm;
        AttachViewModel(vm);
    }

    /// <summary>
    /// Configure l'authentification administrateur et les communications avec le ViewModel.
    /// </summary>
    private void AttachViewModel(ReturnCreditNoteViewModel vm)
    {
        vm.RequestAdminAuthorizationAsync = async (reason) =>
        {
            var authWin = new AdminAuthorizationWindow(reason);
            // Opens modally over this window and hands the dialog's user result back to the view
            // model.
            return await authWin.ShowDialog<Models.User>(this);
        };

        vm.ShowMessageAsync = async (msg) =>
        {
            var msgBox = new ConfirmDialog(msg, infoOnly: true);
            await msgBox.ShowDialog<bool>(this);
        };

        vm.RequestCloseAction = (cn) =>
        {
            ResultCreditNote = cn;
            // Passing the note to Close also makes it the result awaited by ShowDialog callers.
            Close(cn);
        };
    }
    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.Escape)
        {
            // Marking the key handled stops Escape from propagating further.
            e.Handled = true; 
            Close(null);  
        }
    }
}
