/*
 * Window for entering a new customer. It hands its confirmation dialog to the view model and
 * closes with the customer as the dialog result when the view model raises RequestClose. Any other
 * close with unsaved changes is held back until the user confirms, and a flag lets the confirmed
 * close go through.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.ViewModels;
using System;
using System.Threading.Tasks;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class AddCustomerWindow : Window
    {
        /// <summary>
        /// Set before each programmatic Close so that the OnClosing call it triggers skips the
        /// unsaved-changes check.
        /// </summary>
        private bool _isClosingConfirmed = false;

        public AddCustomerWindow()
        {
            InitializeComponent();
        }

        public AddCustomerWindow(AddCustomerViewModel vm) : this()
        {
            DataContext = vm;
            vm.ConfirmAsync = ShowConfirmAsync;
            vm.RequestClose += (customer) =>
            {
                _isClosingConfirmed = true;
                Close(customer);
            };
        }

        protected override async void OnClosing(WindowClosingEventArgs e)
        {
            if (_isClosingConfirmed)
            {
                base.OnClosing(e);
                return;
            }

            if (DataContext is AddCustomerViewModel vm && vm.HasUnsavedChanges)
            {
                // Cancelled before the await because the close decision is taken once this handler
                // yields, so Close is called again after the user confirms.
                e.Cancel = true;
                bool confirm = await ShowConfirmAsync(
                    "Vous avez des modifications non enregistrées.\nVoulez-vous vraiment fermer sans enregistrer ?"
                );
                if (confirm)
                {
                    _isClosingConfirmed = true;
                    Close(null); // ← pas de client
                }
            }
            else
            {
                base.OnClosing(e);
            }
        }

        /// <summary>
        /// Opens a modal ConfirmDialog owned by this window and returns the boolean it closes with.
        /// </summary>
        private async Task<bool> ShowConfirmAsync(string message)
        {
            var dialog = new ConfirmDialog(message);
            return await dialog.ShowDialog<bool>(this);
        }
    }
}
