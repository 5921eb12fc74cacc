/*
 * Backs a dialog for entering a manual journal entry made of several debit and credit lines. It
 * loads active accounts into a shared list that every line's picker uses, and recalculates the
 * totals and balance badge whenever a line is added, removed or edited. Saving checks the header
 * and each line, turns the lines into inputs for AccountingService.CreateManualEntryAsync, and
 * closes the dialog with the created entry. F10 and Escape act as the save and cancel shortcuts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;

namespace Mon_Gestionnaire_Pro.Views;

public partial class NewJournalEntryWindow : Window
{
    /// <summary>
    /// Holds the accounts offered in the pickers. This same list object is handed to every line, so
    /// refilling it updates what all lines can pick from.
    /// </summary>
    private readonly List<AccountOption> _allAccounts;
    /// <summary>
    /// Bound as the items source of the lines control, so adding or removing lines here updates the
    /// display.
    /// </summary>
    private readonly ObservableCollection<ManualEntryLineItem> _lines;
    /// <summary>
    /// Set only while the service call is awaited, so a second click or F10 press cannot start
    /// another save.
    /// </summary>
    private bool _isSaving;

    /// <summary>
    /// Set to the saved entry before the window closes, and null when the dialog is cancelled.
    /// </summary>
    public JournalEntry? CreatedEntry { get; private set; }

    public NewJournalEntryWindow()
    {
        InitializeComponent();
        _lines = new ObservableCollection<ManualEntryLineItem>();
        _allAccounts = new List<AccountOption>();
        IcLines.ItemsSource = _lines;
        CmbJournal.ItemsSource = JournalCodes.ManualAllowed;
        CmbJournal.SelectedItem = JournalCodes.OperationsDiverses;

        // Default date
        DpDate.SelectedDate = DateTime.Today;

        // Load from DB
        _ = LoadAccountsAsync();
    }

    private async System.Threading.Tasks.Task LoadAccountsAsync()
    {
        // The context is disposed when this method ends. Only the projected AccountOption values
        // are kept after that.
        await using var db = new AppDbContext();
        var accounts = await db.Accounts
            .Where(a => a.Actif && a.Numero != "571")
            .OrderBy(a => a.Numero)
            .ToListAsync();

        // Clearing before refilling means a repeated load replaces the options instead of
        // appending duplicates.
        _allAccounts.Clear();
        foreach (var acc in accounts)
        {
            _allAccounts.Add(new AccountOption
            {
                Id = acc.Id,
                Numero = acc.Numero,
                Libelle = acc.Libelle
            });
        }
    }

    private void AddNewLine()
    {
        // Each new line starts with the entry's label as its own label. Its change callbacks keep
        // the totals and the Save button in step with what the user types.
        var item = new ManualEntryLineItem
        {
            AvailableAccounts = _allAccounts,
            Libelle = TxtLibelle.Text?.Trim() ?? string.Empty,
            OnAmountChanged = () => RecalculateTotals(),
            OnAccountChanged = () => RecalculateTotals()
        };

        _lines.Add(item);
        RecalculateTotals();
    }

    private void OnAddLineClick(object? sender, RoutedEventArgs e)
    {
        AddNewLine();
    }

    private void OnDeleteLineClick(object? sender, RoutedEventArgs e)
    {
        // The delete button's Tag carries the line it belongs to. Clicks without such a tag are
        // ignored.
        if (sender is Button btn && btn.Tag is ManualEntryLineItem item)
        {
            _lines.Remove(item);
            RecalculateTotals();
        }
    }

    private void RecalculateTotals()
    {
        decimal totalDebit = _lines.Sum(l => l.Debit);
        decimal totalCredit = _lines.Sum(l => l.Credit);
        decimal ecart = Math.Abs(totalDebit - totalCredit);

        TxtTotalDebit.Text = $"{totalDebit:N0} FCFA";
        TxtTotalCredit.Text = $"{totalCredit:N0} FCFA";
        TxtEcart.Text = $"{ecart:N0} FCFA";
        TxtLinesCount.Text = $"{_lines.Count} ligne{(_lines.Count > 1 ? "s" : "")}";

        // Equilibrium badge highlighting
        bool isBalanced = (ecart == 0 && totalDebit > 0 && _lines.Count >= 2);

        if (isBalanced)
        {
            BrdEquilibreBadge.Background = Avalonia.Media.Brush.Parse("#DCFCE7"); // Light Green
            TxtEquilibreBadge.Text = "✓ Écriture équilibrée";
            TxtEquilibreBadge.Foreground = Avalonia.Media.Brush.Parse("#15803D"); // Dark Green
            TxtEcart.Foreground = Avalonia.Media.Brush.Parse("#15803D");
            BtnSave.IsEnabled = true;
        }
        else
        {
            BrdEquilibreBadge.Background = Avalonia.Media.Brush.Parse("#FEE2E2"); // Light Red
            TxtEquilibreBadge.Text = ecart > 0 ? $"✗ Écart : {ecart:N0} FCFA" : "✗ Moins de 2 lignes";
            TxtEquilibreBadge.Foreground = Avalonia.Media.Brush.Parse("#DC2626"); // Dark Red
            TxtEcart.Foreground = Avalonia.Media.Brush.Parse("#DC2626");
            BtnSave.IsEnabled = false;
        }
    }

    private async void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        // Clicks or F10 presses that arrive while a save is in progress return at once.
        if (_isSaving) return;
        TxtError.IsVisible = false;

        string? libelle = TxtLibelle.Text?.Trim();
        if (string.IsNullOrWhiteSpace(libelle))
        {
            TxtError.Text = "Le libellé de l'écriture est obligatoire.";
            TxtError.IsVisible = true;
            TxtLibelle.Focus();
            return;
        }

        if (_lines.Count < 2)
        {
            TxtError.Text = "Une écriture comptable doit contenir au moins 2 lignes.";
            TxtError.IsVisible = true;
            return;
        }

        // Parse current states
        DateTime dateEcriture = DpDate.SelectedDate ?? DateTime.Today;

        // Keeps only the first space-separated word of the selected journal text, so an item
        // reading "XY Some name" yields "XY". When nothing is selected, it falls back to "OD".
        string journal = (CmbJournal.SelectedItem?.ToString() ?? "OD").Split(' ')[0].Trim();
        string piece = string.IsNullOrWhiteSpace(TxtPiece.Text) ? "MANUELLE" : TxtPiece.Text.Trim();

        // Collect inputs
        var lineInputs = new List<ManualJournalLineInput>();
        // Stops at the first invalid line and reports it with a 1-based number. The line is
        // skipped if no account is chosen, the account is 571, both amounts are zero or below, or
        // an account starting with 411 or 401 has no third-party name.
        for (int i = 0; i < _lines.Count; i++)
        {
            var item = _lines[i];
            if (item.SelectedAccount == null)
            {
                TxtError.Text = $"Ligne {i + 1} : Veuillez choisir un compte comptable.";
                TxtError.IsVisible = true;
                return;
            }

            if (item.SelectedAccount.Numero == "571")
            {
                TxtError.Text = "Le compte 571 Caisse est interdit en saisie manuelle (utilisez la page Caisse).";
                TxtError.IsVisible = true;
                return;
            }

            decimal debit = item.Debit;
            decimal credit = item.Credit;

            if (debit <= 0 && credit <= 0)
            {
                TxtError.Text = $"Ligne {i + 1} : Le montant au débit ou au crédit doit être supérieur à zéro.";
                TxtError.IsVisible = true;
                return;
            }

            if ((item.SelectedAccount.Numero.StartsWith("411") || item.SelectedAccount.Numero.StartsWith("401")) && string.IsNullOrWhiteSpace(item.TiersNom))
            {
                TxtError.Text = $"Ligne {i + 1} : L'indication du tiers est obligatoire pour le compte {item.SelectedAccount.Numero}.";
                TxtError.IsVisible = true;
                return;
            }

            // The third-party type is derived from the account prefix: 411 gives Client, 401 gives
            // Fournisseur, and any other account gives none.
            string? tt = null;
            if (item.SelectedAccount.Numero.StartsWith("411")) tt = "Client";
            else if (item.SelectedAccount.Numero.StartsWith("401")) tt = "Fournisseur";

            lineInputs.Add(new ManualJournalLineInput
            {
                AccountId = item.SelectedAccount.Id,
                TiersType = tt,
                TiersNom = string.IsNullOrWhiteSpace(item.TiersNom) ? null : item.TiersNom.Trim(),
                Libelle = string.IsNullOrWhiteSpace(item.Libelle) ? libelle : item.Libelle.Trim(),
                Debit = debit,
                Credit = credit
            });
        }

        // Validate DEBALANCED sum
        decimal totalDebit = lineInputs.Sum(l => l.Debit);
        decimal totalCredit = lineInputs.Sum(l => l.Credit);

        // Balance is checked again here because F10 calls this handler directly, whatever the
        // state of the Save button.
        if (totalDebit != totalCredit)
        {
            TxtError.Text = $"L'écriture n'est pas équilibrée (Débit: {totalDebit:N0} FCFA, Crédit: {totalCredit:N0} FCFA, Écart: {Math.Abs(totalDebit - totalCredit):N0} FCFA).";
            TxtError.IsVisible = true;
            return;
        }

        _isSaving = true;
        try
        {
            var entry = await AccountingService.CreateManualEntryAsync(
                dateEcriture,
                journal,
                piece,
                libelle,
                lineInputs,
                Common.CurrentSession.CurrentUser?.Id
            );

            CreatedEntry = entry;
            // Passes the entry as the dialog result. When the service throws, the message is shown
            // instead and the window stays open.
            Close(CreatedEntry);
        }
        catch (Exception ex)
        {
            TxtError.Text = ex.Message;
            TxtError.IsVisible = true;
        }
        finally
        {
            _isSaving = false;
        }
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        CreatedEntry = null;
        Close(null);
    }

    private async void OnWindowLoaded(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Accounts are awaited before the first two lines are added, so those lines start with
            // a filled picker list. Any failure is logged rather than shown to the user.
            await LoadAccountsAsync();
            AddNewLine();
            AddNewLine();
            TxtLibelle.Focus();
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "NewJournalEntryWindow.Loaded");
        }
    }

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        // F10 runs the same checks and save path as the Save button. Escape closes the dialog with
        // no result.
        if (e.Key == Key.F10)
        {
            OnSaveClick(this, new RoutedEventArgs());
            return;
        }

        if (e.Key == Key.Escape)
        {
            OnCancelClick(this, new RoutedEventArgs());
        }
    }
}
