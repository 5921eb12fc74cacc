/*
 * Records payment of the VAT owed. On opening, it sums the credit balance of account 4441 over
 * journal lines whose entries are not reversed, caps the amount field at that balance and lists
 * the class-5 treasury accounts other than 571. UpdatePreview redraws the debit, credit and
 * journal preview whenever the amount or the account changes, and it maps the combo's
 * SelectedIndex straight into the account list. OnValiderClick checks the date, amount, account
 * and reference, then passes the payment to AccountingService.RecordVatPaymentAsync and closes
 * with true. Cancel closes with false.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Mon_Gestionnaire_Pro.Views;

public partial class VatPaymentWindow : Window
{
    /// <summary>
    /// This is positive when VAT is owed, because credits exceed debits. It stays 0 until loading
    /// finishes, so any positive amount is rejected before then.
    /// </summary>
    private decimal _solde4441 = 0;
    /// <summary>
    /// Kept in the same order as the combo's items, so SelectedIndex indexes directly into this
    /// list.
    /// </summary>
    private List<Account> _availableTreasuryAccounts = new();

    public VatPaymentWindow()
    {
        InitializeComponent();

        DpDate.SelectedDate = DateTimeOffset.Now;
        NumMontant.ValueChanged += (s, e) => UpdatePreview();
        CmbCompteTresorerie.SelectionChanged += (s, e) => UpdatePreview();

        // Started without awaiting. Any failure is caught inside LoadDataAsync and shown in
        // TxtError.
        _ = LoadDataAsync();
    }

    private async Task LoadDataAsync()
    {
        try
        {
            await using var db = new AppDbContext();

            // Solde créditeur du compte 4441
            var lines4441 = await db.JournalLines
                .Include(l => l.Account)
                .Include(l => l.Entry)
                .Where(l => l.Account != null && l.Account.Numero == "4441" && l.Entry != null && !l.Entry.EstContrePassee)
                .ToListAsync();
            
            // Example: credits of 500 000 and debits of 200 000 give 300 000 due.
            _solde4441 = lines4441.Sum(l => l.Credit - l.Debit);
            TxtSoldeDu.Text = AppConfig.FormatAmount(Math.Max(0, _solde4441)) + " (Solde créditeur)";
            
            // A zero or debit balance means there is nothing to pay, so submission is disabled and
            // the amount is reset.
            if (_solde4441 <= 0)
            {
                TxtSoldeDu.Text = "0 FCFA (Aucune TVA due à payer)";
                TxtSoldeDu.Foreground = Avalonia.Media.Brushes.Green;
                BtnValider.IsEnabled = false;
                NumMontant.Value = 0;
            }
            else
            {
                // Caps what can be entered at the balance due and prefills the full amount.
                NumMontant.Maximum = _solde4441;
                NumMontant.Value = _solde4441;
            }

            // Comptes de trésorerie
            var accounts = await db.Accounts
                .Where(a => a.Classe == 5 && a.Numero != "571")
                .OrderBy(a => a.Numero)
                .ToListAsync();
            
            _availableTreasuryAccounts = accounts;
            // The labels are projected from the same list in the same order, which keeps the index
            // mapping valid.
            CmbCompteTresorerie.ItemsSource = _availableTreasuryAccounts
                .Select(a => $"{a.Numero} — {a.Libelle}")
                .ToList();

            // Sélectionner en priorité un compte Banque (521xx)
            var defaultAccount = _availableTreasuryAccounts.FirstOrDefault(a => a.Numero.StartsWith("5211"))
                                 ?? _availableTreasuryAccounts.FirstOrDefault(a => a.Numero.StartsWith("521"))
                                 ?? _availableTreasuryAccounts.FirstOrDefault();
            if (defaultAccount != null)
            {
                // If the list is empty, defaultAccount is null and nothing is selected.
                CmbCompteTresorerie.SelectedIndex = _availableTreasuryAccounts.IndexOf(defaultAccount);
            }

            // Refreshes the preview even if no change event fired during loading.
            UpdatePreview();
        }
        catch (Exception ex)
        {
            TxtError.Text = $"Erreur lors du chargement : {ex.Message}";
        }
    }

    private void UpdatePreview()
    {
        // A cleared field gives null, which is treated as 0.
        decimal val = NumMontant.Value ?? 0;

        TxtDebitPreview.Text = AppConfig.FormatAmount(val);
        TxtCreditPreview.Text = AppConfig.FormatAmount(val);

        // Skips the account and journal lines when nothing is selected (-1) or the list is not
        // loaded yet. Those lines then keep their previous text.
        if (CmbCompteTresorerie.SelectedIndex >= 0 && CmbCompteTresorerie.SelectedIndex < _availableTreasuryAccounts.Count)
        {
            var acc = _availableTreasuryAccounts[CmbCompteTresorerie.SelectedIndex];
            TxtCompteCreditPreview.Text = $"{acc.Numero} {acc.Libelle}";
            
            // Example: an account numbered 52120 gives "MM". So does any account whose label
            // contains "mobile" in any case. A plain 52110 bank account gives "BQ".
            var journalCode = acc.Type == "MobileMoney" || acc.Numero.StartsWith("5212") || acc.Libelle.ToLower().Contains("mobile") ? "MM" : "BQ";
            TxtJournalPreview.Text = $"Journal {journalCode} | Écriture équilibrée ✓ ({AppConfig.FormatAmount(val)})";
        }
    }

    private async void OnValiderClick(object? sender, RoutedEventArgs e)
    {
        TxtError.Text = string.Empty;

        if (!DpDate.SelectedDate.HasValue)
        {
            TxtError.Text = "Veuillez sélectionner la date du paiement.";
            return;
        }

        // Only the calendar date is kept; the time of day is dropped.
        DateTime dateReglement = DpDate.SelectedDate.Value.DateTime.Date;
        decimal montant = NumMontant.Value ?? 0;

        if (montant <= 0)
        {
            TxtError.Text = "Le montant du paiement doit être strictement positif.";
            return;
        }

        // If loading failed, the balance is still 0, so every amount is rejected here.
        if (montant > _solde4441)
        {
            TxtError.Text = $"Le montant ({AppConfig.FormatAmount(montant)}) ne peut pas dépasser le solde de la TVA due ({AppConfig.FormatAmount(_solde4441)}).";
            return;
        }

        if (CmbCompteTresorerie.SelectedIndex < 0 || CmbCompteTresorerie.SelectedIndex >= _availableTreasuryAccounts.Count)
        {
            TxtError.Text = "Veuillez sélectionner un compte de trésorerie valide.";
            return;
        }

        var selectedAccount = _availableTreasuryAccounts[CmbCompteTresorerie.SelectedIndex];
        // Enforces the ban on cash account 571 again at submission.
        if (selectedAccount.Numero == "571")
        {
            TxtError.Text = "Le compte 571 Caisse est strictement interdit pour le paiement de la TVA.";
            return;
        }

        string? reference = TxtReference.Text?.Trim();
        if (string.IsNullOrWhiteSpace(reference))
        {
            TxtError.Text = "La référence du paiement est obligatoire.";
            return;
        }

        try
        {
            // Disabled while the call runs. It is re-enabled only on failure, since success closes
            // the window.
            BtnValider.IsEnabled = false;
            // Falls back to user id 1 when there is no session user.
            int userId = CurrentSession.CurrentUser?.Id ?? 1;

            await AccountingService.RecordVatPaymentAsync(
                dateReglement,
                montant,
                selectedAccount.Id,
                reference,
                userId);

            // The true result tells the caller that the payment was recorded.
            Close(true);
        }
        catch (Exception ex)
        {
            TxtError.Text = $"Erreur : {ex.Message}";
            BtnValider.IsEnabled = true;
        }
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }
}
