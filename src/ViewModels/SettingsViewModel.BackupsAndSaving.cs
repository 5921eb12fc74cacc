/*
 * Handles backup commands and the settings save bar. Backup commands (test, restore, delete,
 * create) call BackupService, then usually reload the backup list and SystemHealth indicators, and
 * report the result through optional UI callbacks such as ShowMessageAsync, ConfirmWordAsync and
 * the file pickers. Every callback is null-checked first, so a missing callback skips the prompt
 * or the message. Edits are tracked per tab in _dirtyTabs: MarkDirty ignores changes made while
 * _loadDepth is positive. SaveChanges writes the selected tab to AppConfig (or its own service),
 * clears the flag and reloads the tab. CancelChanges reloads the tab and then clears the flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Views;
using Mon_Gestionnaire_Pro.Services.Localization;
using Mon_Gestionnaire_Pro.Services;
using System.IO;
using System.Diagnostics;
using Avalonia;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class SettingsViewModel : ViewModelBase
{
    public bool HasSelectedBackup => SelectedBackup != null;
    public string BackupCountText
    {
        get
        {
            if (Backups.Count == 0) return string.Empty;
            // Only the part of UsedBackupSpace before the first " (" is shown: "12 MB (4 files)"
            // gives "12 MB", and text without " (" is used whole. An empty backup list gives an
            // empty string.
            return string.Format(LocalizationService.Instance.Get("Settings.Backup_Count"), Backups.Count, UsedBackupSpace.Split(" (")[0]);
        }
    }
    public string LatestBackupText
    {
        get
        {
            // Takes the first record in Backups order whose Statut is exactly "Ok". If there is
            // none, it falls back to the health service's text.
            var latest = Backups.FirstOrDefault(b => b.Statut == "Ok");
            if (latest == null) return SystemHealth.LastBackupInfo;
            return $"{latest.ShortDate} · {latest.TypeBadgeLabel}";
        }
    }

    [RelayCommand]
    private async Task TestLatestBackupAsync()
    {
        // Loads the list on demand, so the command also works before the backup tab has populated
        // Backups.
        if (Backups.Count == 0) await LoadBackupsAsync();
        // Prefers the first "Ok" record. If none exists, any first record is tested, whatever its
        // status.
        var record = Backups.FirstOrDefault(b => b.Statut == "Ok") ?? Backups.FirstOrDefault();
        if (record == null)
        {
            if (ShowMessageAsync != null) await ShowMessageAsync(LocalizationService.Instance.Get("Settings.Backup_NoneToTest"));
            return;
        }
        await TestSelectedBackupAsync(record);
    }

    [RelayCommand]
    public async Task TestSelectedBackupAsync(BackupRecord? record)
    {
        // A record passed by the command (for example from a row button) takes precedence over the
        // list selection.
        var target = record ?? SelectedBackup;
        if (target == null)
        {
            if (ShowMessageAsync != null) await ShowMessageAsync("Veuillez sélectionner une sauvegarde à tester.");
            return;
        }

        try
        {
            var rep = await BackupService.TestBackupAsync(target.Id, TypedBackupPassword);
            // The list and health indicators are refreshed before the message is shown, so the
            // view is already current when the user reads the result.
            await LoadBackupsAsync();
            await SystemHealth.RefreshIndicatorsAsync();
            // A success message reports the schema version from the report. A failure message
            // appends rep.Errors joined with "\n• ".
            string msg = rep.IsSuccess 
                ? $"✓ Test de restauration réussi sur une base temporaire !\nToutes les vérifications sont conformes (intégrité SQLite, SHA-256, schéma v{rep.SchemaVersion}, tables principales, cohérence complète)."
                : $"✗ Échec du test de restauration : {rep.Message}\n{string.Join("\n• ", rep.Errors)}";
            
            if (ShowMessageAsync != null) await ShowMessageAsync(msg);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "SettingsViewModel.TestSelectedBackupAsync");
            if (ShowMessageAsync != null) await ShowMessageAsync($"Erreur lors du test de restauration : {ex.Message}");
        }
    }

    [RelayCommand]
    public async Task RestoreSelectedBackupAsync(BackupRecord? record)
    {
        var target = record ?? SelectedBackup;
        if (target == null)
        {
            if (ShowMessageAsync != null) await ShowMessageAsync("Veuillez sélectionner une sauvegarde à restaurer.");
            return;
        }

        // Restore requires the typed-word confirmation dialog. Without it the command refuses, so
        // a restore never runs unconfirmed.
        if (ConfirmWordAsync == null)
        {
            if (ShowMessageAsync != null) await ShowMessageAsync("Fonctionnalité de restauration non disponible.");
            return;
        }

        // The operations counted from the backup's Date onward are listed in the warning, so the
        // user sees what the replacement discards.
        var lost = await BackupService.GetLostOperationsCountAsync(target.Date);
        string warning = $"ATTENTION : La restauration remplacera l'intégralité de la base de données actuelle par celle du {target.FormattedDate}.\n\n" +
                         $"Opérations enregistrées depuis cette date qui seront DÉFINITIVEMENT PERDUES :\n" +
                         $"• {lost.SalesCount} vente(s)\n" +
                         $"• {lost.PaymentsCount} paiement(s) / règlement(s)\n" +
                         $"• {lost.ReceptionsCount} réception(s) achat\n" +
                         $"• {lost.ExpensesCount} dépense(s)\n" +
                         $"• {lost.JournalEntriesCount} écriture(s) comptable(s)\n\n" +
                         $"Une sauvegarde de sécurité préalable « AvantRestauration » sera automatiquement créée avant le remplacement.\n\n" +
                         $"Pour confirmer la restauration, tapez le mot « RESTAURER » ci-dessous :";

        var typed = await ConfirmWordAsync("Confirmation de restauration", warning, "RESTAURER");
        // The comparison ignores case, so "restaurer" also confirms. A null or different answer,
        // for example a cancelled dialog, does nothing and shows no message.
        if (string.Equals(typed, "RESTAURER", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // AfterDatabaseRestored is handed to the service as a callback, and the typed
                // backup password is passed along. The success message is shown only if this call
                // returns without throwing.
                await BackupService.RestoreDatabaseFromFileAsync(target.CheminLocal, TypedBackupPassword, AfterDatabaseRestored, null, true);
                
                if (ShowMessageAsync != null) await ShowMessageAsync("Restauration effectuée avec succès ! Les données ont été rechargées.");
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "SettingsViewModel.RestoreSelectedBackupAsync");
                if (ShowMessageAsync != null) await ShowMessageAsync($"Erreur lors de la restauration : {ex.Message}");
            }
        }
    }

    [RelayCommand]
    public async Task RestoreFromExternalFileAsync()
    {
        // Without a file picker or a confirmation dialog, this returns silently with no message.
        if (PickExternalBackupFileCallback == null || ConfirmWordAsync == null) return;

        var filePath = await PickExternalBackupFileCallback();
        // A cancelled picker (blank path) or a file that no longer exists ends the command
        // quietly.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return;

        string warning = $"ATTENTION : La restauration remplacera l'intégralité de la base de données actuelle par le fichier sélectionné :\n" +
                         $"{Path.GetFileName(filePath)}\n\n" +
                         $"Une sauvegarde de sécurité préalable « AvantRestauration » sera automatiquement créée avant le remplacement.\n\n" +
                         $"Pour confirmer la restauration, tapez le mot « RESTAURER » ci-dessous :";

        var typed = await ConfirmWordAsync("Confirmation de restauration externe", warning, "RESTAURER");
        if (string.Equals(typed, "RESTAURER", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                await BackupService.RestoreDatabaseFromFileAsync(filePath, TypedBackupPassword, AfterDatabaseRestored, null, true);

                if (ShowMessageAsync != null) await ShowMessageAsync("Restauration effectuée avec succès ! Les données ont été rechargées.");
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "SettingsViewModel.RestoreFromExternalFileAsync");
                if (ShowMessageAsync != null) await ShowMessageAsync($"Erreur lors de la restauration : {ex.Message}");
            }
        }
    }

    [RelayCommand]
    public async Task DeleteSelectedBackupAsync(BackupRecord? record)
    {
        var target = record ?? SelectedBackup;
        // With neither an argument nor a selection, nothing happens and no message is shown.
        if (target == null) return;

        // When ConfirmAsync is null, the delete proceeds without asking.
        if (ConfirmAsync != null)
        {
            if (!await ConfirmAsync($"Voulez-vous vraiment supprimer la sauvegarde du {target.FormattedDate} ({target.Operation}) ?"))
            {
                return;
            }
        }

        try
        {
            await BackupService.DeleteBackupAsync(target.Id);
            await LoadBackupsAsync();
            await SystemHealth.RefreshIndicatorsAsync();
            if (ShowMessageAsync != null) await ShowMessageAsync("Sauvegarde supprimée avec succès.");
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "SettingsViewModel.DeleteSelectedBackupAsync");
            if (ShowMessageAsync != null) await ShowMessageAsync($"Impossible de supprimer la sauvegarde : {ex.Message}");
        }
    }
    /// <summary>
    /// Returns an error message for the save bar, or null on success. The early return happens
    /// before any AppConfig field is touched, so a missing password leaves every backup setting
    /// unsaved.
    /// </summary>
    string? SaveBackupSettings()
    {
        // The encryption password field may have been left empty deliberately:
        // keep the already stored password in that case rather than clearing
        // it (which would make the backups created later unreadable).
        if (BackupEncrypt)
        {
            // A non-null typed password replaces the stored one. Null keeps the stored one, and
            // fails only when nothing is stored yet.
            if (TypedBackupPassword != null)
                BackupService.StoreEncryptionPassword(TypedBackupPassword);
            else if (!BackupService.HasEncryptionPassword)
                return "Saisissez le mot de passe de chiffrement : sans lui, les sauvegardes ne peuvent pas être chiffrées.";
        }
        // Each retention count is at least 1: 0 or -3 is saved as 1.
        AppConfig.BackupKeepDaily = Math.Max(1, BackupKeepDaily);
        AppConfig.BackupKeepWeekly = Math.Max(1, BackupKeepWeekly);
        AppConfig.BackupKeepMonthly = Math.Max(1, BackupKeepMonthly);
        AppConfig.BackupKeepBeforeOp = Math.Max(1, BackupKeepBeforeOp);
        // A null directory is saved as an empty string, and surrounding spaces are trimmed.
        AppConfig.BackupExternalDirectory = BackupExternalDirectory?.Trim() ?? string.Empty;
        AppConfig.BackupRequireExternal = BackupRequireExternal;
        AppConfig.BackupOnExit = BackupOnExit;
        AppConfig.BackupOnCashClose = BackupOnCashClose;
        AppConfig.BackupEncrypt = BackupEncrypt;
        AppConfig.RestoreTestReminderDays = Math.Max(1, RestoreTestReminderDays);
        AppConfig.AutoWeeklyHealthCheck = AutoWeeklyHealthCheck;
        // All backup settings are written in a single call, after every field has been assigned.
        AppConfig.SaveSettingsAs(CurrentSession.CurrentUser);
        return null;
    }

    [RelayCommand]
    public async Task BrowseExternalFolderAsync()
    {
        if (PickExternalFolderCallback != null)
        {
            // Only updates the bound property. The folder is persisted when the backup tab is
            // saved. A blank result (cancelled dialog) keeps the previous folder.
            var path = await PickExternalFolderCallback();
            if (!string.IsNullOrWhiteSpace(path))
            {
                BackupExternalDirectory = path;
            }
        }
    }
	
    [RelayCommand]
    private async Task ModifyAutoBackup()
    {
        if (ShowAutoBackupConfigDialogAsync != null)
        {
            // The dialog reports whether it saved. Only then is the frequency copied back from
            // AppConfig and the list reloaded.
            var saved = await ShowAutoBackupConfigDialogAsync();
            if (saved)
            {
                AutoBackupFrequency = AppConfig.AutoBackupFrequency;
                await LoadBackupsAsync();
            }
        }
    }

    [RelayCommand]
    public async Task LaunchBackupNow()
    {
        // Prevents a second backup from starting while one is running. The flag is reset in
        // finally, including on failure.
        if (IsBackupRunning) return;

        IsBackupRunning = true;
        BackupProgressText = "Sauvegarde en cours…";

        try
        {
            // Encrypts only when encryption is on and a password is present. Otherwise null is
            // passed, with no password.
            var password = BackupEncrypt && !string.IsNullOrEmpty(BackupEncryptionPassword)
                ? BackupEncryptionPassword : null;
            // Progress<string> posts each reported step to the context captured here. The status
            // text therefore follows the service's steps as they are reported.
            var progress = new Progress<string>(step => BackupProgressText = step);

            var record = await BackupService.CreateBackupAsync(
                "Manuelle",
                "Sauvegarde manuelle depuis les Paramètres",
                password: password,
                progress: progress);

            await LoadBackupsAsync();
            await SystemHealth.RefreshIndicatorsAsync();
            // These come from the returned record rather than the reloaded list.
            LastBackupDate   = record.FormattedDate;
            LastBackupStatus = record.Statut;
            if (ShowMessageAsync != null) await ShowMessageAsync($"Sauvegarde créée avec succès !\nFichier : {Path.GetFileName(record.CheminLocal)}\nTaille : {record.FormattedTaille}");
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "SettingsViewModel.LaunchBackupNow");
            if (ShowMessageAsync != null) await ShowMessageAsync($"Erreur lors de la sauvegarde : {ex.Message}");
        }
        finally
        {
            IsBackupRunning   = false;
            BackupProgressText = string.Empty;
        }
    }

    [RelayCommand]
    private async Task RestoreBackup()
    {
        // Delegates to the external-file restore, so both commands share the same checks and
        // confirmation.
        await RestoreFromExternalFileAsync();
    }

    [RelayCommand]
    private void OpenDatabaseFolder()
    {
        try
        {
            // Opens the database's folder through the shell. A missing path or folder does
            // nothing, and any launch error is only logged.
            var folder = Path.GetDirectoryName(DatabasePath);
            if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
        }
        catch (Exception ex) { LoggerService.LogException(ex, "SettingsViewModel"); }
    }

    // ==================== DIRTY TRACKING ====================
    // Le compteur de chargement évite de marquer l'onglet "dirty" juste parce
    // qu'on a relu une valeur stockée.
    public bool IsGeneralTab => SelectedTabIndex == 0;
    public bool IsEntrepriseTab => SelectedTabIndex == 1;
    public bool IsUtilisateursTab => SelectedTabIndex == 2;
    public bool IsModulesTab => SelectedTabIndex == 3;
    public bool IsDocumentsTab => SelectedTabIndex == 4;
    public bool IsSecuriteTab => SelectedTabIndex == 5;
    public bool IsSauvegardeTab => SelectedTabIndex == 6;
    public bool IsDonneesTab => SelectedTabIndex == 7;
    public bool IsJournalTab => SelectedTabIndex == 8;
    public bool IsCloudTab => SelectedTabIndex == 9;
    /// <summary>
    /// The fiscal tab compares against the TabFiscal constant rather than a literal index.
    /// </summary>
    public bool IsFiscalTab => SelectedTabIndex == TabFiscal;

    public bool CanEditSettings => IsAdminUser;
    /// <summary>
    /// Read-only applies to users who pass IsAdminOrComptable but are not admins. Admins edit, and
    /// everyone else gets neither flag.
    /// </summary>
    public bool IsReadOnlyView => !IsAdminUser && IsAdminOrComptable;
    /// <summary>
    /// Reflects only the selected tab, while HasAnyPendingChanges covers all tabs.
    /// </summary>
    public bool HasPendingChanges => _dirtyTabs.Contains(SelectedTabIndex);
    public bool HasAnyPendingChanges => _dirtyTabs.Count > 0;

    /// <summary>
    /// La barre Enregistrer/Annuler apparaît pour les onglets dont les
    /// paramètres ne sont pas sauvegardés à chaque modification. L'onglet
    /// Sécurité est inclus car ses réglages (déconnexion auto) sont enregistrés
    /// au clic. L'onglet Utilisateurs (CRUD immédiat) en est exclu.
    /// </summary>
    public bool ShowSaveBar
    {
        get
        {
            if (!CanEditSettings) return false;
            var tab = SelectedTabIndex;
            // Tabs 2, 7, 8, 9 and the fiscal tab never show the bar. Non-admins never see it at
            // all.
            return tab is 0 or 1 or 3 or 4 or 5 or 6;
        }
    }

    public string CurrentTabLabel
    {
        get
        {
            // Clamps the index so an out-of-range selection still returns a label: -1 maps to the
            // first label, and 15 maps to the last.
            var tab = Math.Clamp(SelectedTabIndex, 0, TabLabels.Length - 1);
            return TabLabels[tab];
        }
    }

    /// <summary>
    /// La barre reste visible tant qu'un retour utilisateur existe (modifications
    /// en attente OU message de confirmation/erreur de l'enregistrement), pour
    /// qu'un "Modifications enregistrées" ne soit pas effacé dès le basculement
    /// de l'onglet.
    /// </summary>
    public bool IsSaveBarVisible => ShowSaveBar && (HasPendingChanges || !string.IsNullOrEmpty(SaveStatusMessage));

    /// <summary>Émis après enregistrement pour permettre au shell d'afficher un toast.</summary>
    public event Action? SettingsSaved;

    private void MarkDirty(int tab)
    {
        // A positive _loadDepth means values are being loaded rather than edited, so nothing is
        // marked.
        if (_loadDepth > 0) return;
        // Any new edit clears the last save or cancel message, so an old "saved" notice does not
        // sit beside fresh changes.
        SaveStatusMessage = string.Empty;
        // Add returns false when the tab is already marked, so notifications fire only on the
        // first edit.
        if (_dirtyTabs.Add(tab))
        {
            NotifyDirty();
        }
    }

    /// <summary>Annule la modification mémorisée pour un onglet (après save/cancel).</summary>
    private void ClearDirty(int tab)
    {
        // Notifies only if the tab was actually marked.
        if (_dirtyTabs.Remove(tab))
        {
            NotifyDirty();
        }
    }

    private void NotifyDirty()
    {
        // These three properties all derive from _dirtyTabs, so each is raised whenever the set
        // changes.
        OnPropertyChanged(nameof(HasPendingChanges));
        OnPropertyChanged(nameof(HasAnyPendingChanges));
        OnPropertyChanged(nameof(IsSaveBarVisible));
    }

    /// <summary>
    /// Returns a disposable LoadScope bound to this view model, to be used with using around code
    /// that loads values.
    /// </summary>
    private System.IDisposable BeginLoad() => new LoadScope(this);

    // ==================== BARRE D'ENREGISTREMENT ====================

    [RelayCommand]
    private void SaveChanges()
    {
        // Non-admins cannot save, even if the command is invoked.
        if (!CanEditSettings) return;
        var tab = SelectedTabIndex;
        // Clears the old company validation error so that only this attempt's error can appear.
        CompanyErrorMessage = string.Empty;
        try
        {
            switch (tab)
            {
                case 0:
                    // ── GÉNÉRAL ────────────────────────────────────────────
                    AppConfig.Theme = AppConfig.NormalizeThemeKey(SelectedTheme);
                    AppConfig.FontSizeOption = SelectedFontSize;
                    AppConfig.DateFormat = SelectedDateFormat;
                    AppConfig.SaveSettingsAs(CurrentSession.CurrentUser);
                    // Applies the saved preferences right away, so the change is visible without
                    // reopening the session.
                    UserPreferencesService.ApplyFor(CurrentSession.CurrentUser);
                    SaveNotificationPreferences();
                    break;

                case 1:
                    // ── ENTREPRISE ─────────────────────────────────────────
                    if (!SaveCompanyInfo())
                    {
                        SaveStatusIsError = true;
                        SaveStatusMessage = CompanyErrorMessage;
                        return;
                    }
                    // Currency is written only while it is not locked. The company info above is
                    // saved either way.
                    if (!IsCurrencyLocked)
                    {
                        // Maps the display label to a code. Any label other than the EUR or USD
                        // ones becomes FCFA.
                        var currCode = SelectedCurrencyDisplay switch { "EUR (€)" => "EUR", "USD ($)" => "USD", _ => "FCFA" };
                        AppConfig.Currency = currCode;
                        AppConfig.SaveSettingsAs(CurrentSession.CurrentUser);
                    }
                    // Synchro cloud : diffuse les infos modifiées.
                    Mon_Gestionnaire_Pro.Services.Cloud.CloudSync.RequestCatalogSync();
                    break;

                case 3:
                    // ── MODULES / MARGE ────────────────────────────────────
                    AppConfig.MaxSellerDiscountPercentage = MaxSellerDiscountPercentage;
                    // Clamped to 0–365 before the int cast: 400 becomes 365, and -5 becomes 0.
                    AppConfig.DefaultCustomerPaymentDays = (int)Math.Clamp(DefaultCustomerPaymentDays, 0, 365);
                    AppConfig.BlockCreditWhenOverdue = BlockCreditWhenOverdue;
                    AppConfig.OverdueToleranceDays = (int)Math.Clamp(OverdueToleranceDays, 0, 365);
                    AppConfig.ReminderPaymentInfo = ReminderPaymentInfo?.Trim() ?? string.Empty;
                    AppConfig.AllowSellersToCollectPayments = AllowSellersToCollectPayments;
                    AppConfig.RequireOpenSessionToSell = RequireOpenSessionToSell;
                    AppConfig.DefaultCashFloat = DefaultCashFloat;
                    AppConfig.AutoPrintReceipt = AutoPrintReceipt;
                    AppConfig.PrintPreparationTicket = PrintPreparationTicket;
                    AppConfig.CashModeFullScreen = CashModeFullScreen;
                    AppConfig.ReturnDeadlineDays = ReturnDeadlineDays;
                    AppConfig.MaxRefundWithoutAuth = MaxRefundWithoutAuth;
                    AppConfig.CashDrawerLimitThreshold = Math.Max(0m, CashDrawerLimitThreshold);
                    // An option starting with "585" stores "585". Every other option stores "572".
                    AppConfig.SafeTreasuryAccountNumber = SelectedSafeAccountOption.StartsWith("585", StringComparison.Ordinal) ? "585" : "572";
                    // Unlisted options, such as a no-rounding label, give a step of 0.
                    AppConfig.PosCashRoundingStep = SelectedCashRoundingOption switch { "5 FCFA" => 5, "25 FCFA" => 25, "50 FCFA" => 50, _ => 0 };
                    AppConfig.PosTouchModeEnabled = PosTouchModeEnabled;
                    AppConfig.LoyaltyEnabled = LoyaltyEnabled;
                    // At least 1 per point, so 0 is saved as 1. The point value may be 0, but not
                    // negative.
                    AppConfig.LoyaltyAmountPerPoint = Math.Max(1m, LoyaltyAmountPerPoint);
                    AppConfig.LoyaltyPointValueFcfa = Math.Max(0m, LoyaltyPointValueFcfa);
                    AppConfig.MaxAdjustmentWithoutAuth = Math.Max(0m, MaxAdjustmentWithoutAuth);
                    AppConfig.MaxEntryPriceGapPercent = Math.Max(0m, MaxEntryPriceGapPercent);
                    AppConfig.InventoryGapToJustify = Math.Max(0m, InventoryGapToJustify);
                    AppConfig.ReportsRetentionDays = Math.Max(0, ReportsRetentionDays);
                    AppConfig.ReportsDirectory = ReportsDirectory;
                    AppConfig.SaveSettingsAs(CurrentSession.CurrentUser);
                    break;

                case 4:
                    // ── DOCUMENTS ──────────────────────────────────────────
                    if (!Documents.SaveSettings())
                    {
                        SaveStatusIsError = true;
                        SaveStatusMessage = "Erreur lors de l'enregistrement des paramètres de documents.";
                        return;
                    }
                    break;

                case 5:
                    // ── SÉCURITÉ ───────────────────────────────────────────
                    AppConfig.AutoLogoutMinutes = SelectedAutoLogout switch
                    {
                        "5 minutes"  => 5,
                        "15 minutes" => 15,
                        "30 minutes" => 30,
                        _            => 0
                    };
                    AppConfig.PasswordExpirationDays = Math.Max(0, PasswordExpirationDays);
                    AppConfig.SaveSettingsAs(CurrentSession.CurrentUser);
                    break;

                case 6:
                    // ── SAUVEGARDE ─────────────────────────────────────────
                    var backupError = SaveBackupSettings();
                    if (backupError != null)
                    {
                        SaveStatusIsError = true;
                        SaveStatusMessage = backupError;
                        return;
                    }
                    break;
                // Tabs without a case keep their dirty state, and no message or event is produced.
                default:
                    return;
            }

            // Reached only after the tab's case succeeded, so any failure or early return leaves
            // the tab marked.
            ClearDirty(tab);
            // Recharger l'onglet pour que l'affichage reflète exactement ce qui
            // est persisté.
            ReloadTab(tab);
            SaveStatusIsError = false;
            SaveStatusMessage = "Modifications enregistrées.";
            LoggerService.LogInfo($"Paramètres enregistrés : onglet « {TabLabels[tab]} »");
            // Raised only after a successful save, once the status message is set.
            SettingsSaved?.Invoke();
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "SettingsViewModel.SaveChanges");
            SaveStatusIsError = true;
            // The exception skips ClearDirty, so the tab stays marked and the user can retry.
            SaveStatusMessage = UserError.From(ex, "L'enregistrement n'a pas pu se faire");
        }
    }

    [RelayCommand]
    private void CancelChanges()
    {
        // Recharger depuis la source pour abandonner tous les changements non sauvés
        var tab = SelectedTabIndex;
        // Reload comes before ClearDirty, so the tab ends clean even if reloading writes bound
        // properties.
        ReloadTab(tab);
        ClearDirty(tab);
        CompanyErrorMessage = string.Empty;
        SaveStatusIsError = false;
        SaveStatusMessage = "Modifications annulées.";
    }

    /// <summary>Recharge l'onglet Entreprise depuis la source.</summary>
    public void RefreshCompanyDisplay()
    {
        // Tab index 1 is the company tab.
        ReloadTab(1);
    }

    /// <summary>
    /// Recharge l'onglet Documents depuis la source, afin que l'affichage
    /// reflète la valeur réellement enregistrée.
    /// </summary>
    public void RefreshDocumentsDisplay()
    {
        // Skips reloading while a load is in progress or while tab 4 holds unsaved edits, so
        // pending changes are not overwritten.
        if (_loadDepth > 0 || _dirtyTabs.Contains(4))
            return; // ne pas écraser une modification non sauvegardée
        ReloadTab(4);
    }
}
