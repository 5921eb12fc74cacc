/*
 * Shows a dialog that moves one journal line to a different active account. The constructor fills
 * read-only fields from the line and starts loading accounts without waiting. That load fills the
 * combo box with "Numero — Libelle" strings and preselects the first account other than the line's
 * current one. On submit, the chosen text is mapped back to an account by its number and checked
 * against the current account. It is then passed with the date, reason and user id to
 * AccountingService.ReclassifyLineAccountAsync, and the dialog closes with true on success or
 * false on cancel.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class ReclassifyLineWindow : Window
    {
        private readonly JournalLine _line;
        private System.Collections.Generic.List<Mon_Gestionnaire_Pro.Models.Account> _accounts = new();

        /// <summary>
        /// Builds the dialog on an empty JournalLine, so the fields show their fallback texts.
        /// </summary>
        public ReclassifyLineWindow() : this(new JournalLine()) { }

        public ReclassifyLineWindow(JournalLine line)
        {
            _line = line;
            InitializeComponent();

            DpReclassifyDate.SelectedDate = new System.DateTimeOffset(System.DateTime.Today);

            TxtEntryNumero.Text  = _line.Entry?.Numero ?? $"#{_line.EntryId}";
            TxtEntryDate.Text    = _line.Entry != null ? AppConfig.FormatDate(_line.Entry.Date) : "—";
            TxtEntryPiece.Text   = string.IsNullOrWhiteSpace(_line.Entry?.Piece) ? "—" : _line.Entry!.Piece!;
            TxtCurrentAccount.Text = _line.Account is not null ? $"{_line.Account.Numero} — {_line.Account.Libelle}" : $"Compte #{_line.AccountId}";

            // The shown amount is the debit when it is positive, otherwise the credit; for
            // example, Debit 0 and Credit 5000 shows 5000 with "Crédit".
            decimal amount = _line.Debit > 0 ? _line.Debit : _line.Credit;
            TxtLineMontant.Text = $"{amount:N0} {AppConfig.Currency}";
            TxtLineSens.Text    = _line.Debit > 0 ? "Débit" : "Crédit";

            // A constructor cannot await, so the list fills after the window opens and _accounts
            // stays empty until then.
            _ = LoadAccountsAsync();
        }

        private async System.Threading.Tasks.Task LoadAccountsAsync()
        {
            await using var db = new AppDbContext();
            _accounts = await db.Accounts
                .Where(a => a.Actif)
                .OrderBy(a => a.Numero)
                .ToListAsync();

            // The items are display strings, not Account objects, so submit must parse the account
            // number back out of the selected text.
            CmbNewAccount.ItemsSource = _accounts
                .Select(a => $"{a.Numero} — {a.Libelle}")
                .ToList();

            // Preselect first different account
            var firstOther = _accounts.FirstOrDefault(a => a.Id != _line.AccountId);
            // If the current account is the only active one, nothing is preselected and submit
            // reports a missing selection.
            if (firstOther is not null)
                CmbNewAccount.SelectedItem = $"{firstOther.Numero} — {firstOther.Libelle}";
        }

        private async void OnSubmitClick(object? sender, RoutedEventArgs e)
        {
            TxtError.Text = string.Empty;

            if (CmbNewAccount.SelectedIndex < 0 || CmbNewAccount.SelectedItem is null)
            {
                TxtError.Text = "Veuillez sélectionner un nouveau compte d'affectation.";
                return;
            }

            var selected = CmbNewAccount.SelectedItem.ToString();
            // Extract account number: "Numero — Libelle"
            var num = selected?.Split('—')[0].Trim();
            var account = _accounts.FirstOrDefault(a => a.Numero == num);
            if (account is null)
            {
                TxtError.Text = "Compte invalide.";
                return;
            }

            if (account.Id == _line.AccountId)
            {
                TxtError.Text = "Le nouveau compte doit être différent du compte actuel.";
                return;
            }

            var date  = DpReclassifyDate.SelectedDate?.Date ?? System.DateTime.Today;
            var motif = TxtMotif.Text?.Trim() ?? string.Empty;
            // Falls back to user id 1 when no session user is set.
            var userId = CurrentSession.CurrentUser?.Id ?? 1;

            // Disabled while the call runs so a second click cannot start another
            // reclassification; it is re-enabled only on failure, because success closes the
            // window.
            BtnSubmit.IsEnabled = false;
            try
            {
                await AccountingService.ReclassifyLineAccountAsync(
                    _line.EntryId,
                    _line.Id,
                    account.Id,
                    motif,
                    date,
                    userId,
                    null);

                Close(true);
            }
            catch (Exception ex)
            {
                TxtError.Text = $"Erreur : {ex.Message}";
                BtnSubmit.IsEnabled = true;
            }
        }

        private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(false);
    }
}
