/*
 * Collects a treasury account's name, type and optional external number, asks AccountingService to
 * create the sub-account, and closes with the new Account as the dialog result. Validation and
 * service errors show in TxtError and keep the window open; cancelling closes with null.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class AddTreasuryAccountWindow : Window
    {
        public Account? CreatedAccount { get; private set; }

        public AddTreasuryAccountWindow()
        {
            InitializeComponent();
            // Focus waits for Loaded so the name box gets the cursor once the window is shown.
            Loaded += (s, e) => TxtLibelle.Focus();
        }

        private async void OnSubmitClick(object? sender, RoutedEventArgs e)
        {
            TxtError.IsVisible = false;
            var libelle = TxtLibelle.Text?.Trim();
            if (string.IsNullOrWhiteSpace(libelle))
            {
                TxtError.Text = "L'intitulé du compte est obligatoire.";
                TxtError.IsVisible = true;
                TxtLibelle.Focus();
                return;
            }

            // Index 1 maps to "MobileMoney"; any other index, including -1 when nothing is
            // selected, gives "Banque".
            var type = CmbType.SelectedIndex == 1 ? "MobileMoney" : "Banque";
            // A blank external number becomes null rather than an empty string.
            var numeroExterne = string.IsNullOrWhiteSpace(TxtNumeroExterne.Text)
                ? null
                : TxtNumeroExterne.Text.Trim();

            try
            {
                var acc = await AccountingService.AddTreasurySubAccountAsync(libelle, type, numeroExterne);
                CreatedAccount = acc;
                Close(CreatedAccount);
            }
            catch (Exception ex)
            {
                // Any exception from the service shows its message and leaves the window open for
                // another try.
                TxtError.Text = ex.Message;
                TxtError.IsVisible = true;
            }
        }

        private void OnCancelClick(object? sender, RoutedEventArgs e)
        {
            // Clears any earlier result so callers reading CreatedAccount see null after a cancel.
            CreatedAccount = null;
            Close(null);
        }
    }
}
