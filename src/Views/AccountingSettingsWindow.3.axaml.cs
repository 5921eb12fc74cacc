/*
 * Code-behind for the accounting settings window, covering six sections: the chart of accounts
 * with a live filter, the payment-method-to-account mappings, fiscal years, expense categories,
 * the period lock date and period closures. The constructor starts LoadAsync without awaiting it,
 * so the window opens empty and each grid fills as its loader finishes. _allAccounts keeps the
 * unfiltered account list, and FilterAccounts narrows it into DgAccounts. Every handler that
 * changes data calls a static service and then reloads the affected grid or panel. Service errors
 * reach the user either in a ConfirmDialog or in a red message TextBlock, and some expected
 * exception types are shown without being logged.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Resources.Strings;
using Mon_Gestionnaire_Pro.Services;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Mon_Gestionnaire_Pro.Views;

public partial class AccountingSettingsWindow : Window
{
    public AccountingSettingsWindow()
    {
        InitializeComponent();
        // A constructor cannot await, so the task is discarded; each awaited loader catches and
        // logs its own exceptions.
        _ = LoadAsync();
    }

    /// <summary>
    /// Full account list from the last successful LoadAccountsAsync. It stays null until then, and
    /// FilterAccounts does nothing while it is null.
    /// </summary>
    private List<AccountingMapping>? _allAccounts;

    // --- Hooks appelés depuis le XAML (filtres en direct) ---
    private void FilterAccounts(object? s, Avalonia.Input.KeyEventArgs e) => FilterAccounts();
    /// <summary>
    /// Two overloads let both the search box key event and the class combo selection change run the
    /// same parameterless filter.
    /// </summary>
    private void FilterAccounts(object? s, SelectionChangedEventArgs e) => FilterAccounts();

    /// <summary>
    /// The loads run one after another. A failing awaited loader logs its error and returns
    /// normally, so the following sections still load.
    /// </summary>
    private async Task LoadAsync()
    {
        await LoadAccountsAsync();
        LoadMappings();
        await LoadFiscalYearsAsync();
        await LoadExpenseCategoriesAsync();
        await LoadLockStatusAsync();
        await LoadPeriodClosuresAsync();
    }

    // --- Comptabilité : paramétrage du plan comptable ---
    private void FilterAccounts()
    {
        // Either the cached list or the grid may be missing. Without both there is nothing to
        // filter or display.
        if (_allAccounts == null || DgAccounts == null) return;
        // The search text is lowercased here and each compared field is lowercased below, making
        // the match case-insensitive: typing "Caisse" becomes "caisse" and matches a label
        // "CAISSE".
        var q = TxtSearchAccount?.Text?.Trim().ToLower() ?? "";
        // CmbClassFilter contient des ComboBoxItem personnalisés (Tag)
        string? cls = null;
        // A missing item, a missing Tag or an empty Tag all leave cls null, which means no class
        // restriction.
        if (CmbClassFilter?.SelectedItem is ComboBoxItem ci && ci.Tag is string ct && !string.IsNullOrEmpty(ct))
            cls = ct;
        var filtered = _allAccounts.AsEnumerable();
        // Class filtering is a prefix match on Numero: with Tag "6", "601" is kept and "706" is
        // dropped.
        if (cls != null) filtered = filtered.Where(a => a.Numero.StartsWith(cls));
        // The text filter is a substring match on either the number or the label, and it is
        // applied on top of the class filter.
        if (q != "") filtered = filtered.Where(a =>
            a.Numero.ToLower().Contains(q) || a.Libelle.ToLower().Contains(q));
        DgAccounts.ItemsSource = filtered.ToList();
        // The grid is hidden when no account matches, and shown again as soon as one does.
        DgAccounts.IsVisible = filtered.Any();
    }

    private async Task LoadAccountsAsync()
    {
        try
        {
            // Replaces the cache and resets the grid to the unfiltered list, so any filter text
            // still in the search box is not reapplied after an add, edit or delete.
            _allAccounts = await AccountingService.GetAllAccountsAsync();
            if (DgAccounts != null)
                DgAccounts.ItemsSource = _allAccounts;
        }
        catch (Exception ex) { LoggerService.LogException(ex, "AccountingSettingsWindow.LoadAccountsAsync"); }
    }

    /// <summary>
    /// Fills one text box per mapping method from the stored mappings; a method with no mapping
    /// shows an empty box.
    /// </summary>
    private void LoadMappings()
    {
        SetText(TxtAccVente,      AccountingMapping.METHODE_VENTE);
        SetText(TxtAccClient,     AccountingMapping.METHODE_CLIENTS);
        SetText(TxtAccTvaVente,   AccountingMapping.METHODE_TVA_VENTE);
        SetText(TxtAccAchat,      AccountingMapping.METHODE_ACHAT);
        SetText(TxtAccFournisseur,AccountingMapping.METHODE_FOURNISSEURS);
        SetText(TxtAccTvaAchat,   AccountingMapping.METHODE_TVA_ACHAT);
        SetText(TxtAccCaisse,     AccountingMapping.METHODE_CAISSE);
        SetText(TxtAccMobileMoney,AccountingMapping.METHODE_MOBILE_MONEY);
        SetText(TxtAccBanque,     AccountingMapping.METHODE_BANQUE);
    }

    private void SetText(TextBox? box, string methode)
    {
        if (box == null) return;
        var m = AccountingService.GetMapping(methode);
        // A null mapping yields an empty string rather than leaving the previous text.
        box.Text = m?.CompteNumero ?? "";
    }

    private async void OnAddAccountClick(object? sender, RoutedEventArgs e)
    {
        // The list is reloaded whatever the dialog returns, so a cancelled dialog still triggers a
        // refresh.
        try { await new AccountDialog().ShowDialog<bool>(this); await LoadAccountsAsync(); }
        catch (Exception ex) { LoggerService.LogException(ex, "AccountingSettingsWindow.OnAddAccountClick"); }
    }

    private async void OnEditAccountClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Each row's edit button carries its AccountingMapping in Tag; any other sender is
            // ignored.
            if (sender is not Button btn || btn.Tag is not AccountingMapping acc) return;
            await new AccountDialog(acc).ShowDialog<bool>(this);
            await LoadAccountsAsync();
        }
        catch (Exception ex) { LoggerService.LogException(ex, "AccountingSettingsWindow.OnEditAccountClick"); }
    }

    private async void OnDeleteAccountClick(object? sender, RoutedEventArgs e)
    {
        // The sender check sits outside the try, so a missing Tag simply returns.
        if (sender is not Button btn || btn.Tag is not AccountingMapping acc) return;
        try
        {
            await AccountingService.DeleteAccountAsync(acc.Id);
            await LoadAccountsAsync();
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException is treated as a refusal from the service: its message
            // is shown to the user and not logged. Any other exception is only logged.
            await new ConfirmDialog(ex.Message, true).ShowDialog<bool>(this);
        }
        catch (Exception ex) { LoggerService.LogException(ex, "AccountingSettingsWindow.OnDeleteAccountClick"); }
    }

    private async void OnSaveMappingsClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Collects every method with its trimmed box text; a missing box counts as empty.
            var pairs = new[]
            {
                (AccountingMapping.METHODE_VENTE,        TxtAccVente?.Text?.Trim()       ?? ""),
                (AccountingMapping.METHODE_CLIENTS,      TxtAccClient?.Text?.Trim()      ?? ""),
                (AccountingMapping.METHODE_TVA_VENTE,    TxtAccTvaVente?.Text?.Trim()    ?? ""),
                (AccountingMapping.METHODE_ACHAT,        TxtAccAchat?.Text?.Trim()       ?? ""),
                (AccountingMapping.METHODE_FOURNISSEURS, TxtAccFournisseur?.Text?.Trim() ?? ""),
                (AccountingMapping.METHODE_TVA_ACHAT,    TxtAccTvaAchat?.Text?.Trim()    ?? ""),
                (AccountingMapping.METHODE_CAISSE,       TxtAccCaisse?.Text?.Trim()      ?? ""),
                (AccountingMapping.METHODE_MOBILE_MONEY, TxtAccMobileMoney?.Text?.Trim() ?? ""),
                (AccountingMapping.METHODE_BANQUE,       TxtAccBanque?.Text?.Trim()      ?? ""),
            };
            // Empty entries are skipped, so clearing a box leaves the stored mapping unchanged.
            // Upserts run in sequence: if one throws, the earlier ones stay saved and the success
            // message is not shown.
            foreach (var (methode, numero) in pairs)
                if (!string.IsNullOrEmpty(numero))
                    await AccountingService.UpsertMappingAsync(methode, numero);

            if (TxtMappingsMsg != null)
            {
                // The message is never hidden again by this window, so it stays visible after
                // later edits.
                TxtMappingsMsg.Text = "✅ Paramètres comptables enregistrés.";
                TxtMappingsMsg.Foreground = Avalonia.Media.Brushes.Green;
                TxtMappingsMsg.IsVisible  = true;
            }
        }
        catch (Exception ex) { LoggerService.LogException(ex, "AccountingSettingsWindow.OnSaveMappingsClick"); }
    }

    // --- Gestion des exercices comptables ---
    private async Task LoadFiscalYearsAsync()
    {
        try
        {
            var years = await AccountingService.GetFiscalYearsAsync();
            if (DgFiscalYears != null) DgFiscalYears.ItemsSource = years;
        }
        catch (Exception ex) { LoggerService.LogException(ex, "AccountingSettingsWindow.LoadFiscalYearsAsync"); }
    }

    private async void OnCreateFyClick(object? sender, RoutedEventArgs e)
    {
        // The error label is needed both for validation and for failure feedback; without it the
        // handler does nothing.
        if (TxtFyError == null) return;
        var lib = TxtNewFyLibelle?.Text?.Trim() ?? "";
        // DatePicker.SelectedDate is a nullable DateTimeOffset; only its DateTime part is passed
        // on.
        var deb = DpNewFyStart?.SelectedDate?.DateTime;
        var fin = DpNewFyEnd?.SelectedDate?.DateTime;
        // Only presence is checked here. Any other rejection by InitFiscalYearAsync shows up as
        // its exception message in the label below.
        if (string.IsNullOrWhiteSpace(lib) || deb == null || fin == null)
        {
            TxtFyError.Text = Strings.FyErrRequired; TxtFyError.IsVisible = true; return;
        }
        try
        {
            await AccountingService.InitFiscalYearAsync(lib, deb.Value, fin.Value);
            TxtFyError.IsVisible = false;
            // Only the label is cleared; both dates stay selected for the next entry.
            if (TxtNewFyLibelle != null) TxtNewFyLibelle.Text = "";
            await LoadFiscalYearsAsync();
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "AccountingSettingsWindow.OnCreateFyClick");
            TxtFyError.Text = ex.Message; TxtFyError.IsVisible = true;
        }
    }

    private async void OnCloseFyClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not FiscalYear fy) return;
        try
        {
            await AccountingService.CloseFiscalYearAsync(fy.Id);
            await LoadFiscalYearsAsync();
        }
        catch (InvalidOperationException ex)
        {
            // As with account deletion, the service's InvalidOperationException message is shown
            // to the user and not logged.
            await new ConfirmDialog(ex.Message, true).ShowDialog<bool>(this);
        }
        catch (Exception ex) { LoggerService.LogException(ex, "AccountingSettingsWindow.OnCloseFyClick"); }
    }

    private async void OnReopenFyClick(object? sender, RoutedEventArgs e)
    {
        // No confirmation is asked, and failures are only logged, so the user sees no error
        // message.
        if (sender is not Button btn || btn.Tag is not FiscalYear fy) return;
        try
        {
            await AccountingService.ReopenFiscalYearAsync(fy.Id);
            await LoadFiscalYearsAsync();
        }
        catch (Exception ex) { LoggerService.LogException(ex, "AccountingSettingsWindow.OnReopenFyClick"); }
    }

    private async void OnDeleteFyClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not FiscalYear fy) return;
        // Anything other than true from the confirmation dialog aborts the deletion.
        var ok = await new ConfirmDialog(Strings.ConfirmDeleteFyMsg, true).ShowDialog<bool>(this);
        if (!ok) return;
        try
        {
            await AccountingService.DeleteFiscalYearAsync(fy.Id);
            await LoadFiscalYearsAsync();
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "AccountingSettingsWindow.OnDeleteFyClick");
            // Every failure is both logged and shown, unlike close, where only
            // InvalidOperationException is shown.
            await new ConfirmDialog(ex.Message, true).ShowDialog<bool>(this);
        }
    }

    // --- Gestionnaire "Catégories de dépenses" ---
    private async Task LoadExpenseCategoriesAsync()
    {
        // Without the grid, nothing loads, including the account combo below.
        if (DgExpenseCategories == null) return;
        try
        {
            // Inactive categories are included so the toggle button can turn them back on.
            var categories = await ExpenseService.GetAllCategoriesIncludingInactiveAsync();
            // The combo is filled only once, while its ItemsSource is still null. Later reloads
            // keep that first list, so accounts added afterwards do not appear in it here.
            if (CmbNewCategoryAccount != null && CmbNewCategoryAccount.ItemsSource == null)
            {
                // Only class "6" accounts whose Categorie is "Dépense" are offered. They are
                // sorted by Numero as strings, so "6011" comes before "602".
                var accounts = (await AccountingService.GetAllAccountsAsync())
                    .Where(a => a.Classe == "6" && a.Categorie == "Dépense")
                    .OrderBy(a => a.Numero).ToList();
                CmbNewCategoryAccount.ItemsSource = accounts;
            }
            DgExpenseCategories.ItemsSource = categories;
        }
        catch (Exception ex) { LoggerService.LogException(ex, "AccountingSettingsWindow.LoadExpenseCategoriesAsync"); }
    }

    private async void OnAddExpenseCategory(object? sender, RoutedEventArgs e)
    {
        var cu = CurrentSession.CurrentUser;
        var acc = CmbNewCategoryAccount?.SelectedItem as AccountingMapping;
        var libelle = TxtNewCategoryLibelle?.Text?.Trim();
        var accountNumero = acc?.Numero?.Trim();
        // Missing user, label or account makes the handler return silently with no message.
        if (cu == null || string.IsNullOrWhiteSpace(libelle) || string.IsNullOrWhiteSpace(accountNumero)) return;
        try
        {
            await ExpenseService.AddCategoryAsync(libelle, accountNumero, cu);
            if (TxtNewCategoryLibelle != null) TxtNewCategoryLibelle.Text = "";
            if (CmbNewCategoryAccount != null) CmbNewCategoryAccount.SelectedItem = null;
            await LoadExpenseCategoriesAsync();
        }
        catch (Exception ex)
        {
            // InvalidOperationException and UnauthorizedAccessException are expected refusals and
            // are only shown; every other exception is logged as well as shown.
            if (ex is not InvalidOperationException && ex is not UnauthorizedAccessException)
                LoggerService.LogException(ex, "AccountingSettingsWindow.OnAddExpenseCategory");
            await new ConfirmDialog(ex.Message, true).ShowDialog<bool>(this);
        }
    }

    private async void OnToggleExpenseCategoryClick(object? sender, RoutedEventArgs e)
    {
        var cu = CurrentSession.CurrentUser;
        if (cu == null) return;
        if (sender is not Button btn || btn.Tag is not ExpenseCategory c) return;
        try
        {
            // The new state is the negation of Actif on the row object from the last load, and the
            // grid is then refreshed from the service.
            await ExpenseService.SetCategoryActiveAsync(c.Id, !c.Actif, cu);
            await LoadExpenseCategoriesAsync();
        }
        catch (Exception ex)
        {
            if (ex is not InvalidOperationException && ex is not UnauthorizedAccessException)
                LoggerService.LogException(ex, "AccountingSettingsWindow.OnToggleExpenseCategoryClick");
            await new ConfirmDialog(ex.Message, true).ShowDialog<bool>(this);
        }
    }

    // --- Verrouillage de période / Clôture comptable irréversible ---
    private async Task LoadLockStatusAsync()
    {
        if (TxtCurrentLockDate == null) return;
        try
        {
            var lockInfo = await ClosingService.GetLockStatusAsync();
            // Both IsLocked and a LockDate are needed to display a lock; any other combination is
            // shown as no lock and clears the picker.
            if (lockInfo.IsLocked && lockInfo.LockDate != null)
            {
                TxtCurrentLockDate.Text = lockInfo.LockDate.Value.ToString("dd/MM/yyyy") + (lockInfo.IsPerpetual ? " (Perpétuel)" : "");
                TxtCurrentLockDate.Foreground = Avalonia.Media.Brushes.White;
                if (BrdCurrentLockStatus != null) BrdCurrentLockStatus.Background = Avalonia.Media.Brushes.DarkOrange;
                // The picker is preset to the current lock date, so saving without changing it
                // resubmits the same date.
                if (DpLockDate != null) DpLockDate.SelectedDate = lockInfo.LockDate;
            }
            else
            {
                TxtCurrentLockDate.Text = Strings.NoLockActive;
                TxtCurrentLockDate.Foreground = Avalonia.Media.Brushes.White;
                if (BrdCurrentLockStatus != null) BrdCurrentLockStatus.Background = Avalonia.Media.Brushes.Transparent;
                if (DpLockDate != null) DpLockDate.SelectedDate = null;
            }
        }
        catch (Exception ex) { LoggerService.LogException(ex, "AccountingSettingsWindow.LoadLockStatusAsync"); }
    }

    private async Task LoadPeriodClosuresAsync()
    {
        if (DgPeriodClosures == null) return;
        try { DgPeriodClosures.ItemsSource = await ClosingService.GetAllClosuresAsync(); }
        catch (Exception ex) { LoggerService.LogException(ex, "AccountingSettingsWindow.LoadPeriodClosuresAsync"); }
    }

    private async void OnSaveLockClick(object? sender, RoutedEventArgs e)
    {
        var cu = Common.CurrentSession.CurrentUser;
        if (cu == null || TxtLockMsg == null) return;
        // Setting the lock date requires IsPrivileged, while closing a period below requires Role
        // to equal "Admin". Both refusals reuse the ErrorPasswordUpdate string.
        if (!PasswordHashService.IsPrivileged(cu))
        {
            TxtLockMsg.Text = Strings.ErrorPasswordUpdate;
            TxtLockMsg.Foreground = Avalonia.Media.Brushes.Red;
            TxtLockMsg.IsVisible = true;
            return;
        }
        try
        {
            // An empty picker passes null, and the success text then reports that the lock was
            // removed.
            var date = DpLockDate?.SelectedDate?.Date;
            await ClosingService.SetLockDateAsync(date, cu.Id, cu.Nom);
            TxtLockMsg.Text = date == null ? Strings.LockDateRemoved : Strings.LockDateActive(date.Value.ToString("dd/MM/yyyy"));
            TxtLockMsg.Foreground = Avalonia.Media.Brushes.Green;
            TxtLockMsg.IsVisible = true;
            await LoadLockStatusAsync();
        }
        catch (FormatException ex) { ShowLockError(ex.Message); }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "AccountingSettingsWindow.OnSaveLockClick");
            ShowLockError(ex.Message);
        }
    }

    private void ShowLockError(string msg)
    {
        if (TxtLockMsg == null) return;
        TxtLockMsg.Text = msg;
        TxtLockMsg.Foreground = Avalonia.Media.Brushes.Red;
        TxtLockMsg.IsVisible = true;
    }

    private async void OnClosePeriodClick(object? sender, RoutedEventArgs e)
    {
        var cu = Common.CurrentSession.CurrentUser;
        if (cu == null || TxtClosePeriodMsg == null) return;
        // This is an exact, case-sensitive string comparison.
        if (cu.Role != "Admin")
        {
            TxtClosePeriodMsg.Text = Strings.ErrorPasswordUpdate;
            TxtClosePeriodMsg.Foreground = Avalonia.Media.Brushes.Red;
            TxtClosePeriodMsg.IsVisible = true;
            return;
        }
        var dateCloture = DpClosePeriodDate?.SelectedDate?.Date;
        var motif = TxtClosePeriodMotif?.Text?.Trim();
        // Both the date and a non-blank reason are checked before the confirmation dialog opens.
        if (dateCloture == null || string.IsNullOrWhiteSpace(motif))
        {
            ShowClosePeriodError(Strings.ErrorMissingData); return;
        }
        try
        {
            var confirmed = await new ConfirmDialog(Strings.ClosePeriodConfirmPrompt, true).ShowDialog<bool>(this);
            if (!confirmed) return;
            // The result carries the entry count (Ecritures) and balance (Solde) that appear in
            // the success message.
            var result = await ClosingService.ClosePeriodAsync(dateCloture.Value, motif, cu.Id, cu.Nom);
            TxtClosePeriodMsg.Text = Strings.ClosePeriodSuccess(result.Ecritures, result.Solde);
            TxtClosePeriodMsg.Foreground = Avalonia.Media.Brushes.Green;
            TxtClosePeriodMsg.IsVisible = true;
            if (TxtClosePeriodMotif != null) TxtClosePeriodMotif.Text = "";
            // The lock status and the closures list are both refreshed after a closure.
            await LoadLockStatusAsync();
            await LoadPeriodClosuresAsync();
        }
        catch (Exception ex) { ShowClosePeriodError(ex.Message); }
    }

    private void ShowClosePeriodError(string msg)
    {
        if (TxtClosePeriodMsg == null) return;
        TxtClosePeriodMsg.Text = msg;
        TxtClosePeriodMsg.Foreground = Avalonia.Media.Brushes.Red;
        TxtClosePeriodMsg.IsVisible = true;
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
