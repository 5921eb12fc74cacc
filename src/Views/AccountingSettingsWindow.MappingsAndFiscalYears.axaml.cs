/*
 * Code-behind handlers for an accounting settings window. They delete chart-of-accounts entries
 * once no reference to them remains, and load and save the default account mappings. They also
 * list, create and close fiscal years, set the period lock and record definitive period closures,
 * and add expense categories. Handlers that query the database create their own short-lived
 * AppDbContext and dispose it on exit; the others go through the static AccountingService and
 * ExpenseService. After a successful change, each handler reloads the affected grid or fields
 * through the matching Load method, and feedback goes to the tab's message TextBlock, which is
 * cleared at the start.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Mon_Gestionnaire_Pro.Views;

public partial class AccountingSettingsWindow : Window
{
    /// <summary>
    /// The account to delete comes from the clicked button's Tag. The checks run from hardest to
    /// softest: system account, then journal use, then other references, then user confirmation.
    /// Each blocking case shows a dialog and returns before anything is removed.
    /// </summary>
    private async void OnDeleteAccountClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is Button btn && btn.Tag is Account acc)
            {
                // System accounts return without any dialog, so the click simply has no effect for
                // them.
                if (acc.EstSysteme)
                    return;

                await using var db = new AppDbContext();
                
                // Journal use is checked first, so this message wins even when the account is also
                // referenced elsewhere.
                var usedInJournal = await db.JournalLines.AnyAsync(l => l.AccountId == acc.Id);
                if (usedInJournal)
                {
                    var warnDlg = new ConfirmDialog($"Le compte [{acc.Numero}] {acc.Libelle} a déjà été utilisé dans des écritures comptables. Conformément aux règles SYSCOHADA, il ne peut être ni supprimé ni renuméroté.", true);
                    await warnDlg.ShowDialog(this);
                    return;
                }
                
                // The || chain stops at the first query that finds a reference, so later tables
                // are not queried. The dialog text mentions only categories and natures, but the
                // same message covers misc operations and their lines, recurring operations,
                // payments and refunds.
                var hasCategory = await db.ExpenseCategories.AnyAsync(c => c.AccountId == acc.Id)
                    || await db.OperationNatures.AnyAsync(n => n.AccountId == acc.Id)
                    || await db.MiscOperations.AnyAsync(o => o.AccountId == acc.Id || o.TreasuryAccountId == acc.Id || o.DestinationAccountId == acc.Id)
                    || await db.MiscOperationLines.AnyAsync(l => l.AccountId == acc.Id)
                    || await db.RecurringOperations.AnyAsync(r => r.AccountId == acc.Id || r.TreasuryAccountId == acc.Id || r.DestinationAccountId == acc.Id)
                    || await db.Payments.AnyAsync(p => p.TreasuryAccountId == acc.Id)
                    || await db.Refunds.AnyAsync(r => r.TreasuryAccountId == acc.Id);

                if (hasCategory)
                {
                    var warnDlg = new ConfirmDialog($"Le compte [{acc.Numero}] {acc.Libelle} est encore associé à une catégorie de dépenses ou à une nature d'opération. Modifiez d'abord cette association avant de le supprimer.", true);
                    await warnDlg.ShowDialog(this);
                    return;
                }
                
                var confirmDlg = new ConfirmDialog($"Êtes-vous sûr de vouloir supprimer le compte [{acc.Numero}] {acc.Libelle} ?");
                if (await confirmDlg.ShowDialog<bool>(this))
                {
                    // The Account in the Tag comes from another context, so it is fetched again
                    // here to get an entity this context tracks. If it has already been deleted,
                    // nothing is removed and the list is not reloaded.
                    var dbAcc = await db.Accounts.FindAsync(acc.Id);
                    if (dbAcc != null)
                    {
                        db.Accounts.Remove(dbAcc);
                        await db.SaveChangesAsync();
                        LoggerService.Log("COMPTA", $"Suppression du compte [{acc.Numero}] {acc.Libelle} par {CurrentSession.CurrentUser?.Nom}");
                        await LoadAccountsAsync();
                    }
                }
            }
        }
        catch (DbUpdateException ex)
        {
            // This catch comes before the general one, so a foreign-key failure from a reference
            // not covered by the checks above gets a dedicated message instead of the raw
            // exception text.
            LoggerService.LogException(ex, "AccountingSettingsWindow.OnDeleteAccountClick");
            var warnDlg = new ConfirmDialog("Impossible de supprimer ce compte : il est encore référencé par d'autres enregistrements.", true);
            await warnDlg.ShowDialog(this);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "AccountingSettingsWindow.OnDeleteAccountClick");
            var warnDlg = new ConfirmDialog("Erreur lors de la suppression du compte : " + ex.Message, true);
            await warnDlg.ShowDialog(this);
        }
    }

    private async Task LoadMappingsAsync()
    {
        await using var db = new AppDbContext();
        // With no settings row, a fresh AccountingSetting supplies the displayed values. Nothing
        // is saved here, so the row is only created by the save handler.
        var settings = await db.AccountingSettings.FirstOrDefaultAsync() ?? new AccountingSetting();
        
        TxtAccVente.Text = settings.CompteVentes;
        TxtAccClient.Text = settings.CompteClient;
        TxtAccTvaVente.Text = settings.CompteTvaCollectee;
        TxtAccAchat.Text = settings.CompteAchats;
        TxtAccFournisseur.Text = settings.CompteFournisseur;
        TxtAccTvaAchat.Text = settings.CompteTvaDeductible;
        TxtAccCaisse.Text = settings.CompteCaisse;
        TxtAccMobileMoney.Text = settings.CompteMobileMoney;
        TxtAccBanque.Text = settings.CompteBanque;
    }

    private async void OnSaveMappingsClick(object? sender, RoutedEventArgs e)
    {
        TxtMappingsMsg.Text = string.Empty;
        try
        {
            await using var db = new AppDbContext();
            // Settings are treated as a single row: the first row is updated, or a new one is
            // added when the table is empty.
            var settings = await db.AccountingSettings.FirstOrDefaultAsync();
            if (settings == null)
            {
                settings = new AccountingSetting();
                db.AccountingSettings.Add(settings);
            }
            
            // The ?? default only applies when Text is null; an empty or blank box is saved as an
            // empty string, e.g. "   " becomes "" and " 7011 " becomes "7011".
            settings.CompteVentes = (TxtAccVente.Text ?? "7011").Trim();
            settings.CompteClient = (TxtAccClient.Text ?? "411").Trim();
            settings.CompteTvaCollectee = (TxtAccTvaVente.Text ?? "4431").Trim();
            settings.CompteAchats = (TxtAccAchat.Text ?? "6011").Trim();
            settings.CompteFournisseur = (TxtAccFournisseur.Text ?? "401").Trim();
            settings.CompteTvaDeductible = (TxtAccTvaAchat.Text ?? "4452").Trim();
            settings.CompteCaisse = (TxtAccCaisse.Text ?? "571").Trim();
            settings.CompteMobileMoney = (TxtAccMobileMoney.Text ?? "5212").Trim();
            settings.CompteBanque = (TxtAccBanque.Text ?? "5211").Trim();
            settings.DerniereMiseAJour = DateTime.Now;
            
            await db.SaveChangesAsync();
            LoggerService.Log("COMPTA", "Mise à jour des correspondances comptables par " + CurrentSession.CurrentUser?.Nom);
            TxtMappingsMsg.Text = "Correspondances enregistrées avec succès ✓";
        }
        catch (Exception ex)
        {
            // Failures here are only shown in the message field, not logged.
            TxtMappingsMsg.Text = "Erreur : " + ex.Message;
        }
    }
    
    private async Task LoadFiscalYearsAsync()
    {
        await using var db = new AppDbContext();
        // Newest first by start date; the grid receives a detached list from a context that is
        // disposed on return.
        var fys = await db.FiscalYears.OrderByDescending(f => f.DateDebut).ToListAsync();
        DgFiscalYears.ItemsSource = fys;
    }

    /// <summary>
    /// Validation stops at the first problem: missing title, then missing dates, then reversed
    /// dates, then overlap with an existing year.
    /// </summary>
    private async void OnCreateFiscalYearClick(object? sender, RoutedEventArgs e)
    {
        TxtFyError.Text = string.Empty;
        var title = TxtNewFyLibelle.Text?.Trim();
        if (string.IsNullOrWhiteSpace(title))
        {
            TxtFyError.Text = "L'intitulé de l'exercice est obligatoire.";
            return;
        }
        
        if (!DpNewFyStart.SelectedDate.HasValue || !DpNewFyEnd.SelectedDate.HasValue)
        {
            TxtFyError.Text = "Les dates de début et de fin sont obligatoires.";
            return;
        }
        
        // .Date drops the time part so comparisons are by calendar day; start equal to end passes,
        // giving a one-day year.
        var start = DpNewFyStart.SelectedDate.Value.DateTime.Date;
        var end = DpNewFyEnd.SelectedDate.Value.DateTime.Date;
        
        if (start > end)
        {
            TxtFyError.Text = "La date de début doit précéder la date de fin.";
            return;
        }
        
        try
        {
            await using var db = new AppDbContext();
            
            // Check overlap
            var overlap = await db.FiscalYears.AnyAsync(f => 
                (start >= f.DateDebut && start <= f.DateFin) ||
                (end >= f.DateDebut && end <= f.DateFin) ||
                (start <= f.DateDebut && end >= f.DateFin));
                
            // Bounds are inclusive, so sharing one day counts as overlap. With an existing year
            // 01/01/2024–31/12/2024, a new year starting 31/12/2024 is rejected and one starting
            // 01/01/2025 is accepted. The third clause catches a new range that fully encloses an
            // existing one.
            if (overlap)
            {
                TxtFyError.Text = "Cet exercice chevauche un exercice déjà existant. Les exercices doivent être consécutifs sans chevauchement.";
                return;
            }
            
            // New years always start with status "Ouvert"; closing happens only through the
            // wizard.
            var fy = new FiscalYear
            {
                Libelle = title,
                DateDebut = start,
                DateFin = end,
                Statut = "Ouvert"
            };
            
            db.FiscalYears.Add(fy);
            await db.SaveChangesAsync();
            LoggerService.Log("COMPTA", $"Création de l'exercice [{fy.Libelle}] par {CurrentSession.CurrentUser?.Nom}");
            await LoadFiscalYearsAsync();
            
            // Only the title is cleared; the date pickers keep their values for the next entry.
            TxtNewFyLibelle.Text = string.Empty;
        }
        catch (Exception ex)
        {
            TxtFyError.Text = "Erreur : " + ex.Message;
        }
    }

    private async void OnCloseFiscalYearClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is FiscalYear fy)
        {
            // The wizard receives only the year's Id. The whole window is reloaded only when the
            // wizard returns true, and a cancelled wizard leaves the screen as it was.
            var wizard = new CloseFiscalYearWizardWindow(fy.Id);
            var res = await wizard.ShowDialog<bool>(this);
            if (res)
            {
                await LoadAllDataAsync();
            }
        }
    }

    /// <summary>
    /// Fills the lock status line, the lock date picker and the closures grid. Errors go to
    /// TxtLockMsg, the same field the lock save handler uses.
    /// </summary>
    private async Task LoadPeriodLockAsync()
    {
        try
        {
            var lockDate = await AccountingService.GetLockDateAsync();
            if (lockDate != null)
            {
                TxtCurrentLockDate.Text = $"Verrouillé jusqu'au {lockDate.Value:dd/MM/yyyy}";
                TxtCurrentLockDate.Foreground = global::Avalonia.Media.Brush.Parse("#DC2626");
                // The picker is preset to the current lock so saving without a change reapplies
                // the same date.
                DpLockDate.SelectedDate = new DateTimeOffset(lockDate.Value);
            }
            else
            {
                TxtCurrentLockDate.Text = "Aucune période verrouillée (toutes les dates modifiables)";
                TxtCurrentLockDate.Foreground = global::Avalonia.Media.Brush.Parse("#15803D");
                // With no lock, the picker defaults to yesterday, the latest date the save handler
                // accepts.
                DpLockDate.SelectedDate = new DateTimeOffset(DateTime.Today.AddDays(-1));
            }
            
            var closures = await AccountingService.GetPeriodClosuresAsync();
            DgPeriodClosures.ItemsSource = closures;
        }
        catch (Exception ex)
        {
            TxtLockMsg.Text = "Erreur chargement verrou : " + ex.Message;
        }
    }

    private async void OnClosePeriodClick(object? sender, RoutedEventArgs e)
    {
        TxtClosePeriodMsg.Text = string.Empty;
        if (!DpClosePeriodDate.SelectedDate.HasValue)
        {
            TxtClosePeriodMsg.Text = "Veuillez sélectionner une date de clôture.";
            TxtClosePeriodMsg.Foreground = global::Avalonia.Media.Brushes.Red;
            return;
        }

        var targetDate = DpClosePeriodDate.SelectedDate.Value.DateTime.Date;
        // Only days before today are accepted. If today is 10/05, a closure up to 09/05 is allowed
        // and 10/05 is rejected.
        if (targetDate >= DateTime.Today.Date)
        {
            TxtClosePeriodMsg.Text = "La date de clôture doit être au plus la veille d'aujourd'hui.";
            TxtClosePeriodMsg.Foreground = global::Avalonia.Media.Brushes.Red;
            return;
        }

        var confirmDlg = new ConfirmDialog($"Confirmez-vous la clôture DÉFINITIVE et IRRÉVERSIBLE de la période jusqu'au {targetDate:dd/MM/yyyy} ?\n\nAucune facture, aucun avoir et aucune écriture comptable ne pourra plus être ajouté ni modifié à cette date ou avant.");
        if (!await confirmDlg.ShowDialog<bool>(this))
        {
            return;
        }

        try
        {
            // With no session user, the closure is recorded under user id 1.
            var userId = CurrentSession.CurrentUser?.Id ?? 1;
            var closure = await AccountingService.CloturerPeriodeDefinitivementAsync(userId, targetDate, TxtClosePeriodMotif.Text);
            TxtClosePeriodMotif.Text = string.Empty;
            await LoadPeriodLockAsync();
            // The message shows the counts returned by the service and the first 12 characters of
            // the closure's integrity hash.
            TxtClosePeriodMsg.Text = $"Période clôturée définitivement jusqu'au {closure.ClosedUntilDate:dd/MM/yyyy} ({closure.SalesCount} vente(s), {closure.EntriesCount} écriture(s), empreinte {closure.IntegrityHash.Substring(0, 12)}…).";
            TxtClosePeriodMsg.Foreground = global::Avalonia.Media.Brush.Parse("#15803D");
        }
        catch (Exception ex)
        {
            TxtClosePeriodMsg.Text = "Erreur : " + ex.Message;
            TxtClosePeriodMsg.Foreground = global::Avalonia.Media.Brushes.Red;
        }
    }

    /// <summary>
    /// Moving the lock to a date at or after the current lock, or setting a first lock, needs no
    /// reason and passes a null motif. Moving it earlier requires a reason entered in a dialog
    /// built in code.
    /// </summary>
    private async void OnSaveLockClick(object? sender, RoutedEventArgs e)
    {
        TxtLockMsg.Text = string.Empty;
        if (!DpLockDate.SelectedDate.HasValue)
        {
            TxtLockMsg.Text = "Veuillez sélectionner une date de verrouillage.";
            TxtLockMsg.Foreground = global::Avalonia.Media.Brushes.Red;
            return;
        }

        var newLockDate = DpLockDate.SelectedDate.Value.DateTime.Date;
        if (newLockDate >= DateTime.Today.Date)
        {
            TxtLockMsg.Text = "La date de verrouillage doit être au plus la veille d'aujourd'hui.";
            TxtLockMsg.Foreground = global::Avalonia.Media.Brushes.Red;
            return;
        }

        try
        {
            var userId = CurrentSession.CurrentUser?.Id ?? 1;
            var existingLockDate = await AccountingService.GetLockDateAsync();

            string? motif = null;
            // If the current lock is 31/03 and the new date is 28/02, the reason dialog opens; a
            // new date of 30/04 skips it.
            if (existingLockDate != null && newLockDate < existingLockDate.Value)
            {
                var dialog = new Window
                {
                    Title = "Confirmation de recul du verrou de période",
                    Width = 480,
                    Height = 240,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    CanResize = false,
                    Background = global::Avalonia.Media.Brushes.White
                };

                var panel = new StackPanel
                {
                    Margin = new Avalonia.Thickness(18),
                    Spacing = 10
                };
                
                panel.Children.Add(new TextBlock
                {
                    Text = "Attention : vous reculez la date de verrouillage sur une période non clôturée. Cette opération est sensible et sera journalisée.",
                    FontSize = 12,
                    Foreground = global::Avalonia.Media.Brush.Parse("#B45309"),
                    TextWrapping = global::Avalonia.Media.TextWrapping.Wrap
                });
                
                panel.Children.Add(new TextBlock
                {
                    Text = "Motif obligatoire de la modification : *",
                    FontWeight = global::Avalonia.Media.FontWeight.SemiBold,
                    FontSize = 12
                });
                
                var txtMotif = new TextBox
                {
                    PlaceholderText = "Ex: Correction écriture de régularisation autorisée..."
                };
                panel.Children.Add(txtMotif);
                
                var btnConfirm = new Button
                {
                    Content = "Confirmer le recul du verrou",
                    Background = global::Avalonia.Media.Brush.Parse("#DC2626"),
                    Foreground = global::Avalonia.Media.Brushes.White,
                    FontWeight = global::Avalonia.Media.FontWeight.Bold,
                    Padding = new Avalonia.Thickness(12, 6),
                    HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right
                };
                
                // The click handler sets confirmed and motif through the closure. Closing the
                // dialog any other way leaves confirmed false, and the operation is reported as
                // cancelled.
                var confirmed = false;
                btnConfirm.Click += (s, ev) =>
                {
                    // A blank reason makes the button do nothing, and the dialog stays open.
                    if (!string.IsNullOrWhiteSpace(txtMotif.Text))
                    {
                        motif = txtMotif.Text.Trim();
                        confirmed = true;
                        dialog.Close();
                    }
                };
                panel.Children.Add(btnConfirm);
                
                dialog.Content = panel;
                await dialog.ShowDialog(this);
                
                // Both flags are checked, so the lock is never moved back without a non-blank
                // reason.
                if (!confirmed || string.IsNullOrWhiteSpace(motif))
                {
                    TxtLockMsg.Text = "Opération annulée (le motif est obligatoire pour reculer le verrou).";
                    TxtLockMsg.Foreground = global::Avalonia.Media.Brushes.DarkGoldenrod;
                    return;
                }
            }

            await AccountingService.SetPeriodLockAsync(newLockDate, userId, motif);
            await LoadPeriodLockAsync();
            TxtLockMsg.Text = $"Verrouillage appliqué jusqu'au {newLockDate:dd/MM/yyyy} ✓";
            TxtLockMsg.Foreground = global::Avalonia.Media.Brush.Parse("#15803D");
        }
        catch (Exception ex)
        {
            TxtLockMsg.Text = "Erreur : " + ex.Message;
            TxtLockMsg.Foreground = global::Avalonia.Media.Brushes.Red;
        }
    }

    private async void OnOpenCatchupClick(object? sender, RoutedEventArgs e)
    {
        var win = new CatchupAccountingWindow();
        await win.ShowDialog(this);
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Without a session user the handler returns silently. The account must be chosen here, while
    /// validating the label is left to ExpenseService, which receives an empty string when the box
    /// is null.
    /// </summary>
    private async void OnAddExpenseCategoryClick(object? sender, RoutedEventArgs e)
    {
        var user = CurrentSession.CurrentUser;
        if (user is null)
            return;
        try
        {
            var account = CmbNewCategoryAccount.SelectedItem as Account;
            if (account is null)
            {
                // The dialog's result is ignored; it only serves as a modal message.
                await new ConfirmDialog("Choisissez le compte de charge de classe 6 de la catégorie.", true).ShowDialog<bool>(this);
                return;
            }
            await ExpenseService.AddCategoryAsync(TxtNewCategoryLibelle.Text ?? string.Empty, account.Id, user);
            TxtNewCategoryLibelle.Text = string.Empty;
            // Inputs are reset only after the service call succeeds, so a rejected entry stays
            // editable.
            CmbNewCategoryAccount.SelectedItem = null;
            await LoadExpenseCategoriesAsync();
        }
        catch (Exception ex)
        {
            // InvalidOperationException and UnauthorizedAccessException are treated as expected
            // rejections and only shown. Any other exception is also logged before its message is
            // displayed.
            if (ex is not InvalidOperationException and not UnauthorizedAccessException)
                LoggerService.LogException(ex, "AccountingSettingsWindow.OnAddExpenseCategoryClick");
            await new ConfirmDialog(ex.Message, true).ShowDialog<bool>(this);
        }
    }
}
