/*
 * Asks the user to confirm cancelling an order and to give a reason: Confirm closes the window
 * with the trimmed reason as its result, Cancel closes it with null, and a blank reason shows an
 * error instead of closing.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
namespace Mon_Gestionnaire_Pro.Views;
public partial class CancelOrderDialog : Window
{
    public CancelOrderDialog() { InitializeComponent(true); }

    public CancelOrderDialog(string orderNumber) : this()
    {
        TxtTitle.Text = "Annuler la commande " + orderNumber;
        TxtMessage.Text = "Êtes-vous sûr de vouloir annuler la commande " + orderNumber +
                          " ? Cette commande ne pourra plus faire l'objet de réception.";
        // A null result tells the caller that nothing was cancelled.
        BtnCancel.Click += (_, _) => Close(null);
        BtnConfirm.Click += (_, _) =>
        {
            string? val = TxtMotif.Text?.Trim();
            // A null, empty or whitespace-only reason keeps the window open.
            if (string.IsNullOrWhiteSpace(val))
            {
                TxtError.IsVisible = true;
            }
            else
            {
                Close(val);
            }
        };
    }
}
