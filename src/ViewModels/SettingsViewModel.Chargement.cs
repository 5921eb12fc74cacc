/*
 * Builds the settings screen and keeps its tabs in step with the saved configuration. The
 * constructor fills the fixed option lists, creates the sub-screen view models, relays their
 * events to delegates set by the main window, loads the settings and reloads them whenever a
 * non-null user signs in. Each editable property maps to a tab in DirtyTabOf, and the
 * OnPropertyChanged override marks that tab as modified. ReloadTab reads values inside a loading
 * scope and ConfirmLeaveTabAsync reloads modified tabs after confirmation. The selected tab index
 * is stored so that RestoreLastTab can reopen it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Performance;
using Mon_Gestionnaire_Pro.Services.ProjectSupport;
using Mon_Gestionnaire_Pro.Services.Security;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    /// <summary>
    /// Construction de l'écran Paramètres, chargement et rechargement des onglets depuis la
    /// configuration, suivi des modifications non enregistrées et navigation entre onglets.
    /// </summary>
    public partial class SettingsViewModel : ViewModelBase
    {
        /// <summary>Clé du dernier onglet ouvert, rouvert au prochain chargement.</summary>
        private const string LastTabKey = "Settings.DernierOnglet";

        /// <summary>Onglet de chaque réglage modifiable : une saisie marque cet onglet « modifié ».</summary>
        private static readonly Dictionary<string, int> DirtyTabOf = new()
        {
            [nameof(SelectedTheme)] = TabGeneral, [nameof(SelectedFontSize)] = TabGeneral,
            [nameof(SelectedDateFormat)] = TabGeneral,
            [nameof(NotifyNouvellesVentes)] = TabGeneral, [nameof(NotifyNouveauxAchats)] = TabGeneral,
            [nameof(NotifyStockFaible)] = TabGeneral, [nameof(NotifyRappelsEcheances)] = TabGeneral,
            [nameof(NotifySauvegardeAncienne)] = TabGeneral, [nameof(NotifyMiseAJour)] = TabGeneral,
            [nameof(NotifyPeremption)] = TabGeneral,

            [nameof(CompanyName)] = TabEntreprise, [nameof(FormeJuridique)] = TabEntreprise,
            [nameof(SecteurActivite)] = TabEntreprise, [nameof(Adresse)] = TabEntreprise,
            [nameof(Telephone)] = TabEntreprise, [nameof(Email)] = TabEntreprise,
            [nameof(Rccm)] = TabEntreprise, [nameof(Ncc)] = TabEntreprise,
            [nameof(SiteWeb)] = TabEntreprise, [nameof(CapitalSocial)] = TabEntreprise,
            [nameof(RegimeImposition)] = TabEntreprise, [nameof(CentreImpots)] = TabEntreprise,
            [nameof(LogoPath)] = TabEntreprise, [nameof(SelectedCurrencyDisplay)] = TabEntreprise,

            [nameof(MaxSellerDiscountPercentage)] = TabModules, [nameof(DefaultCustomerPaymentDays)] = TabModules,
            [nameof(BlockCreditWhenOverdue)] = TabModules, [nameof(OverdueToleranceDays)] = TabModules,
            [nameof(ReminderPaymentInfo)] = TabModules, [nameof(AllowSellersToCollectPayments)] = TabModules,
            [nameof(RequireOpenSessionToSell)] = TabModules, [nameof(DefaultCashFloat)] = TabModules,
            [nameof(AutoPrintReceipt)] = TabModules, [nameof(PrintPreparationTicket)] = TabModules,
            [nameof(CashModeFullScreen)] = TabModules, [nameof(ReturnDeadlineDays)] = TabModules,
            [nameof(MaxRefundWithoutAuth)] = TabModules, [nameof(CashDrawerLimitThreshold)] = TabModules,
            [nameof(SelectedSafeAccountOption)] = TabModules, [nameof(SelectedCashRoundingOption)] = TabModules,
            [nameof(PosTouchModeEnabled)] = TabModules, [nameof(LoyaltyEnabled)] = TabModules,
            [nameof(LoyaltyAmountPerPoint)] = TabModules, [nameof(LoyaltyPointValueFcfa)] = TabModules,
            [nameof(MaxAdjustmentWithoutAuth)] = TabModules, [nameof(MaxEntryPriceGapPercent)] = TabModules,
            [nameof(InventoryGapToJustify)] = TabModules, [nameof(ReportsRetentionDays)] = TabModules,
            [nameof(ReportsDirectory)] = TabModules,

            [nameof(SelectedAutoLogout)] = TabSecurite, [nameof(PasswordExpirationDays)] = TabSecurite,

            [nameof(BackupKeepDaily)] = TabSauvegarde, [nameof(BackupKeepWeekly)] = TabSauvegarde,
            [nameof(BackupKeepMonthly)] = TabSauvegarde, [nameof(BackupKeepBeforeOp)] = TabSauvegarde,
            [nameof(BackupExternalDirectory)] = TabSauvegarde, [nameof(BackupRequireExternal)] = TabSauvegarde,
            [nameof(BackupOnExit)] = TabSauvegarde, [nameof(BackupOnCashClose)] = TabSauvegarde,
            [nameof(BackupEncrypt)] = TabSauvegarde, [nameof(BackupEncryptionPassword)] = TabSauvegarde,
            [nameof(RestoreTestReminderDays)] = TabSauvegarde, [nameof(AutoWeeklyHealthCheck)] = TabSauvegarde,
        };

        /// <summary>Noms d'onglet acceptés par <see cref="SelectTabCommand"/> (libellés et liens de l'aide).</summary>
        private static readonly Dictionary<string, int> TabByName = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Général"] = TabGeneral, ["Entreprise"] = TabEntreprise, ["Utilisateurs"] = TabUtilisateurs,
            ["Modules"] = TabModules, ["Documents"] = TabDocuments, ["Sécurité"] = TabSecurite,
            ["Sauvegarde"] = TabSauvegarde, ["Données"] = TabDonnees, ["Journal d'audit"] = TabJournal,
            ["JournalAudit"] = TabJournal, ["Journal"] = TabJournal, ["Cloud"] = TabCloud,
            ["Certification fiscale"] = TabFiscal, ["Fiscal"] = TabFiscal,
        };

        public SettingsViewModel()
        {
            // The option lists are filled before OnSettingsLoaded runs, because ReloadTab indexes
            // SafeAccountOptions and CashRoundingOptions and assigns labels that must appear in
            // these lists.
            Languages = new ObservableCollection<string> { "Français", "English" };
            // The order matters: ReloadTab picks index 1 when the saved account number is "585"
            // and index 0 for any other value.
            SafeAccountOptions = new[] { "572 - Coffre-fort / Caisse secondaire", "585 - Virements internes (Coffre)" };
            // These labels must match the switch on PosCashRoundingStep in ReloadTab; a step of 5,
            // 25 or 50 selects the matching label and any other step selects "Aucun arrondi".
            CashRoundingOptions = new[] { "Aucun arrondi", "5 FCFA", "25 FCFA", "50 FCFA" };
            // Mêmes libellés que le chargement (SyncDisplayOptionsFromConfig) et l'enregistrement.
            AutoLogoutOptions = new ObservableCollection<string> { "Désactivée", "5 minutes", "15 minutes", "30 minutes" };
            // These labels must match the switch on AppConfig.Currency in ReloadTab, where EUR and
            // USD get their own label and any other code shows FCFA.
            Currencies = new ObservableCollection<string> { "FCFA (Franc CFA)", "EUR (€)", "USD ($)" };
            // Assigning Backups raises a change for the Backups property, and the
            // OnPropertyChanged override then subscribes to this collection's changes.
            Backups = new ObservableCollection<BackupRecord>();

            // The documents sub-screen is given OnDocumentsSaved as its callback after a save.
            Documents = new DocumentSettingsViewModel(OnDocumentsSaved);
            Imports = new DataImportViewModel();
            Commissioning = new CommissioningViewModel();
            Audit = new AuditLogViewModel();
            SystemHealth = new SystemHealthViewModel();
            // The sub-screens are created before their events are wired below, so each handler
            // subscribes to the same instance that the view binds to.
            Distribution = new DistributionViewModel();
            Support = new SupportProjectViewModel();
            Cloud = new CloudSettingsViewModel();
            Fiscal = new FiscalSettingsViewModel();

            // Les événements des sous-écrans sont relayés vers les délégués branchés par la fenêtre.
            Distribution.CheckCanCloseForUpdateAsync = () =>
                ConfirmCloseBeforeUpdateAsync?.Invoke() ?? Task.FromResult(true);
            // Each relay reads the delegate when the event fires, so the window can set
            // DemoDataGenerated, ActivationChanged or CommissioningCompleted after construction.
            // If the delegate is still unset, nothing happens.
            Distribution.DataChanged += () => DemoDataGenerated?.Invoke();
            Distribution.SupportInfoChanged += () => ActivationChanged?.Invoke();
            Commissioning.DataChanged += () => CommissioningCompleted?.Invoke();

            // A failed first load is logged rather than thrown, so the screen can still be built
            // with the values held at that point.
            try
            {
                OnSettingsLoaded();
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "SettingsViewModel");
            }
            // Un changement d'utilisateur recharge les droits et les réglages affichés.
            CurrentSession.UserChanged += user =>
            {
                // A null user, as after sign-out, triggers no reload; any other user reloads
                // rights and displayed settings.
                if (user != null) OnSettingsLoaded();
            };
        }

        // ===== Délégués branchés par la fenêtre principale =====
        public Action? OpenHelpCenterAction { get; set; }
        /// <summary>Demande à la vue de mettre en évidence un bloc (nom de contrôle).</summary>
        public Action<string>? RequestHighlightCard { get; set; }
        /// <summary>Confirmation avant de fermer le logiciel pour installer une mise à jour.</summary>
        public Func<Task<bool>>? ConfirmCloseBeforeUpdateAsync { get; set; }
        /// <summary>Appelé après la génération d'un jeu de données de test.</summary>
        public Func<Task>? DemoDataGenerated { get; set; }
        /// <summary>Appelé quand les informations de soutien acceptées ont changé.</summary>
        public Action? ActivationChanged { get; set; }
        /// <summary>Appelé quand la mise en service a modifié les données.</summary>
        public Func<Task>? CommissioningCompleted { get; set; }
        /// <summary>
        /// The import commands below invoke these delegates, and they complete at once with nothing
        /// done while the delegates are unset.
        /// </summary>
        public Func<Task>? ImportProductsRequestedAsync { get; set; }
        public Func<Task>? ImportSuppliersRequestedAsync { get; set; }
        public Func<Task>? ImportCustomersRequestedAsync { get; set; }

        /// <summary>Adresse de contact du soutien, embarquée dans le logiciel.</summary>
        private static string SupportContactEmail
            => (ProjectSupportService.ReadEmbedded().ContactEmail ?? string.Empty).Trim();

        /// <summary>
        /// The command forwards to ImportProductsRequestedAsync and returns a completed task when
        /// no handler is set.
        /// </summary>
        [RelayCommand]
        private Task ImportProducts() => ImportProductsRequestedAsync?.Invoke() ?? Task.CompletedTask;

        [RelayCommand]
        private Task ImportSuppliers() => ImportSuppliersRequestedAsync?.Invoke() ?? Task.CompletedTask;

        [RelayCommand]
        private Task ImportCustomers() => ImportCustomersRequestedAsync?.Invoke() ?? Task.CompletedTask;

        /// <summary>Ouvre un onglet par son nom (« Cloud », « Sauvegarde »…) ou son numéro.</summary>
        [RelayCommand]
        private void SelectTab(string? tab)
        {
            // An empty or blank name does nothing. A number takes priority: "7" selects tab 7 if
            // it lies below TabLabels.Length, and an out-of-range number then falls through to the
            // name lookup.
            if (string.IsNullOrWhiteSpace(tab)) return;
            // Names are trimmed and compared ignoring case, so " cloud" opens the Cloud tab, and
            // an unknown name leaves the current tab selected.
            if (int.TryParse(tab, out var index) && index >= 0 && index < TabLabels.Length)
                SelectedTabIndex = index;
            else if (TabByName.TryGetValue(tab.Trim(), out index))
                SelectedTabIndex = index;
        }

        /// <summary>
        /// Avant de quitter les Paramètres : s'il reste des modifications non enregistrées,
        /// demande confirmation ; si l'utilisateur accepte, elles sont abandonnées.
        /// </summary>
        public async Task<bool> ConfirmLeaveTabAsync()
        {
            // With no pending change, the user leaves at once without being asked.
            if (!HasAnyPendingChanges) return true;
            // Modified tabs are listed in tab order by their labels, for example "Général,
            // Modules".
            var labels = string.Join(", ", _dirtyTabs.OrderBy(t => t).Select(t => TabLabels[t]));
            // Without a ConfirmAsync delegate the user leaves without being asked, and the changes
            // are still discarded below.
            if (ConfirmAsync != null
                && !await ConfirmAsync($"Des modifications ne sont pas enregistrées ({labels}).\n\nQuitter les Paramètres sans les enregistrer ?"))
                return false;
            // The loop iterates a copy because ClearDirty removes entries from _dirtyTabs while
            // the loop runs.
            foreach (var tab in _dirtyTabs.ToList())
            {
                // Reloading the tab overwrites the unsaved edits with the saved configuration
                // before its modified mark is cleared.
                ReloadTab(tab);
                ClearDirty(tab);
            }
            SaveStatusMessage = string.Empty;
            return true;
        }

        /// <summary>Recharge tous les onglets depuis la configuration enregistrée.</summary>
        private void ReloadAll()
        {
            // Only these six tabs are reloaded; the Users tab is not part of this list.
            foreach (var tab in new[] { TabGeneral, TabEntreprise, TabModules, TabDocuments, TabSecurite, TabSauvegarde })
                ReloadTab(tab);
            // All marks are cleared in one step after the reloads, then NotifyDirty runs once.
            _dirtyTabs.Clear();
            NotifyDirty();
        }

        /// <summary>
        /// Relit un onglet depuis la configuration ; les valeurs relues ne marquent pas l'onglet
        /// comme modifié.
        /// </summary>
        private void ReloadTab(int tab)
        {
            // The scope is disposed when the switch ends, including when a read throws, so the
            // loading state never outlives this call.
            using (BeginLoad())
            {
                switch (tab)
                {
                    case TabGeneral:
                        SyncDisplayOptionsFromConfig();
                        // Notification preferences are read for the current session user, and the
                        // three extra ones below are read through UserPreferencesService.
                        LoadUserNotificationPreferences();
                        var cur = CurrentSession.CurrentUser;
                        NotifySauvegardeAncienne = UserPreferencesService.GetNotify(cur, UserPreferencesService.NotifyBackupOld);
                        NotifyMiseAJour = UserPreferencesService.GetNotify(cur, UserPreferencesService.NotifyUpdate);
                        NotifyPeremption = UserPreferencesService.GetNotify(cur, UserPreferencesService.NotifyExpiry);
                        break;

                    case TabEntreprise:
                        CompanyName = AppConfig.CompanyName;
                        FormeJuridique = AppConfig.FormeJuridique;
                        SecteurActivite = AppConfig.SecteurActivite;
                        Adresse = AppConfig.Adresse;
                        Telephone = AppConfig.Telephone;
                        Email = AppConfig.Email;
                        Rccm = AppConfig.Rccm;
                        Ncc = AppConfig.Ncc;
                        SiteWeb = AppConfig.SiteWeb;
                        CapitalSocial = AppConfig.CapitalSocial;
                        RegimeImposition = AppConfig.RegimeImposition;
                        CentreImpots = AppConfig.CentreImpots;
                        // When no logo is configured, LogoPath becomes null, and the
                        // OnPropertyChanged override then sets HasLogo to false.
                        LogoPath = AppConfig.HasLogo ? AppConfig.LogoPath : null;
                        SelectedCurrencyDisplay = AppConfig.Currency switch
                        {
                            "EUR" => "EUR (€)",
                            "USD" => "USD ($)",
                            _ => "FCFA (Franc CFA)"
                        };
                        // Messages from an earlier company save are cleared so that reloaded
                        // values do not show an old result.
                        CompanyErrorMessage = string.Empty;
                        CompanySuccessMessage = string.Empty;
                        break;

                    case TabModules:
                        MaxSellerDiscountPercentage = AppConfig.MaxSellerDiscountPercentage;
                        DefaultCustomerPaymentDays = AppConfig.DefaultCustomerPaymentDays;
                        BlockCreditWhenOverdue = AppConfig.BlockCreditWhenOverdue;
                        OverdueToleranceDays = AppConfig.OverdueToleranceDays;
                        ReminderPaymentInfo = AppConfig.ReminderPaymentInfo;
                        AllowSellersToCollectPayments = AppConfig.AllowSellersToCollectPayments;
                        RequireOpenSessionToSell = AppConfig.RequireOpenSessionToSell;
                        DefaultCashFloat = AppConfig.DefaultCashFloat;
                        AutoPrintReceipt = AppConfig.AutoPrintReceipt;
                        PrintPreparationTicket = AppConfig.PrintPreparationTicket;
                        CashModeFullScreen = AppConfig.CashModeFullScreen;
                        ReturnDeadlineDays = AppConfig.ReturnDeadlineDays;
                        MaxRefundWithoutAuth = AppConfig.MaxRefundWithoutAuth;
                        CashDrawerLimitThreshold = AppConfig.CashDrawerLimitThreshold;
                        // Any account number other than "585" selects the first option, 572.
                        SelectedSafeAccountOption = SafeAccountOptions[AppConfig.SafeTreasuryAccountNumber == "585" ? 1 : 0];
                        SelectedCashRoundingOption = AppConfig.PosCashRoundingStep switch
                        {
                            5 => "5 FCFA",
                            25 => "25 FCFA",
                            50 => "50 FCFA",
                            _ => CashRoundingOptions[0]
                        };
                        PosTouchModeEnabled = AppConfig.PosTouchModeEnabled;
                        LoyaltyEnabled = AppConfig.LoyaltyEnabled;
                        LoyaltyAmountPerPoint = AppConfig.LoyaltyAmountPerPoint;
                        LoyaltyPointValueFcfa = AppConfig.LoyaltyPointValueFcfa;
                        MaxAdjustmentWithoutAuth = AppConfig.MaxAdjustmentWithoutAuth;
                        MaxEntryPriceGapPercent = AppConfig.MaxEntryPriceGapPercent;
                        InventoryGapToJustify = AppConfig.InventoryGapToJustify;
                        ReportsRetentionDays = AppConfig.ReportsRetentionDays;
                        ReportsDirectory = AppConfig.ReportsDirectory;
                        break;

                    case TabDocuments:
                        Documents.ReloadSettings();
                        break;

                    case TabSecurite:
                        // Only 5, 15 and 30 minutes have their own label; any other value, 10 for
                        // example, is shown as "Désactivée".
                        SelectedAutoLogout = AppConfig.AutoLogoutMinutes switch
                        {
                            5 => "5 minutes",
                            15 => "15 minutes",
                            30 => "30 minutes",
                            _ => "Désactivée"
                        };
                        PasswordExpirationDays = AppConfig.PasswordExpirationDays;
                        AdminRecoveryKeyErrorMessage = string.Empty;
                        AdminRecoveryKeySuccessMessage = string.Empty;
                        break;

                    case TabSauvegarde:
                        BackupKeepDaily = AppConfig.BackupKeepDaily;
                        BackupKeepWeekly = AppConfig.BackupKeepWeekly;
                        BackupKeepMonthly = AppConfig.BackupKeepMonthly;
                        BackupKeepBeforeOp = AppConfig.BackupKeepBeforeOp;
                        BackupExternalDirectory = AppConfig.BackupExternalDirectory;
                        BackupRequireExternal = AppConfig.BackupRequireExternal;
                        BackupOnExit = AppConfig.BackupOnExit;
                        BackupOnCashClose = AppConfig.BackupOnCashClose;
                        BackupEncrypt = AppConfig.BackupEncrypt;
                        // Le mot de passe enregistré n'est jamais réaffiché.
                        BackupEncryptionPassword = string.Empty;
                        RestoreTestReminderDays = AppConfig.RestoreTestReminderDays;
                        AutoWeeklyHealthCheck = AppConfig.AutoWeeklyHealthCheck;
                        // AutoBackupFrequency has no entry in DirtyTabOf, so changing it does not
                        // mark the tab modified.
                        AutoBackupFrequency = AppConfig.AutoBackupFrequency;
                        // The backup list loads without being awaited, so it can fill after
                        // ReloadTab has returned and its loading scope has closed.
                        _ = LoadBackupsAsync();
                        break;

                    case TabUtilisateurs:
                        // The Users tab reloads its list only through this case.
                        LoadUsers();
                        break;
                }
            }
        }

        /// <summary>Rouvre l'onglet consulté en dernier sur ce poste.</summary>
        private void RestoreLastTab()
        {
            try
            {
                // A missing key defaults to "0". An unparsable or out-of-range value leaves the
                // current tab selected, and a failing store read is logged instead of thrown.
                if (int.TryParse(SettingsStore.Get(LastTabKey, "0"), out var tab) && tab >= 0 && tab < TabLabels.Length)
                    SelectedTabIndex = tab;
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "SettingsViewModel.RestoreLastTab");
            }
        }

        partial void OnSelectedTabIndexChanged(int value)
        {
            // The tab label and the save bar depend on the selected index, so both are refreshed
            // first.
            OnPropertyChanged(nameof(CurrentTabLabel));
            OnPropertyChanged(nameof(IsSaveBarVisible));
            // The fiscal card reads its settings, key status and queue when its tab opens.
            if (value == TabFiscal) Fiscal.LoadCommand.Execute(null);
            // The index is written with the invariant culture so that RestoreLastTab's
            // int.TryParse reads it back; a failed write is logged and does not block the tab
            // change.
            try { SettingsStore.Set(LastTabKey, value.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
            catch (Exception ex) { LoggerService.LogException(ex, "SettingsViewModel.OnSelectedTabIndexChanged"); }
            // The Cloud tab reads its state, linked computers and diagnostics each time it opens.
            if (value == TabCloud && Cloud != null) _ = Cloud.LoadAsync();
            // The Documents tab lists the printers and makes the first preview when it first opens.
            if (value == TabDocuments) Documents.EnsurePreviewLoaded();
        }

        /// <summary>Date de la dernière connexion réussie de chaque utilisateur (journal d'audit).</summary>
        private static void FillLastLogins(AppDbContext db, List<User> users)
        {
            // Ids are cast to int? because UserId in the audit log is nullable, and the Contains
            // test then compares values of the same type.
            var ids = users.Select(u => (int?)u.Id).ToList();
            // Only successful logins count. The database groups them per user and keeps the latest
            // DateLocale, and the dictionary is built in memory after ToList.
            var last = db.AuditLogs
                .Where(l => l.Action == LoginService.AuditSuccess && ids.Contains(l.UserId))
                .GroupBy(l => l.UserId)
                .Select(g => new { UserId = g.Key, Date = g.Max(l => l.DateLocale) })
                .ToList()
                .ToDictionary(x => x.UserId!.Value, x => x.Date);
            foreach (var user in users)
                user.LastLoginDisplay = last.TryGetValue(user.Id, out var date) ? date.ToString("dd/MM/yyyy HH:mm") : "—";
        }

        /// <summary>Préférences de notification du bureau propres à l'utilisateur.</summary>
        private void SaveExtraNotificationPreferences(User user)
        {
            // These writes mirror the three reads in the TabGeneral case of ReloadTab, using the
            // same keys.
            UserPreferencesService.SetNotify(user, UserPreferencesService.NotifyBackupOld, NotifySauvegardeAncienne);
            UserPreferencesService.SetNotify(user, UserPreferencesService.NotifyUpdate, NotifyMiseAJour);
            UserPreferencesService.SetNotify(user, UserPreferencesService.NotifyExpiry, NotifyPeremption);
        }

        private void OnBackupsListChanged()
        {
            // Both texts are derived from the backup list, so they are refreshed whenever the list
            // or its contents change.
            OnPropertyChanged(nameof(BackupCountText));
            OnPropertyChanged(nameof(LatestBackupText));
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // The base raise runs first, so bindings see the new value before the modified mark
            // and the derived notifications below.
            base.OnPropertyChanged(e);
            var name = e.PropertyName ?? string.Empty;
            // Only properties listed in DirtyTabOf mark a tab; any other property, such as
            // SelectedTabIndex, never does.
            if (DirtyTabOf.TryGetValue(name, out var tab))
                MarkDirty(tab);

            switch (name)
            {
                case nameof(CompanyName):
                    // The logo initial is derived from the company name and is recomputed on each
                    // change.
                    UpdateCompanyLogoInitial();
                    break;
                case nameof(LogoPath):
                    // A blank or whitespace path counts as having no logo.
                    HasLogo = !string.IsNullOrWhiteSpace(LogoPath);
                    break;
                case nameof(BackupEncrypt):
                    // The warning text depends on BackupEncrypt and is refreshed with it.
                    OnPropertyChanged(nameof(BackupEncryptionWarning));
                    break;
                case nameof(SelectedBackup):
                    OnPropertyChanged(nameof(HasSelectedBackup));
                    break;
                case nameof(Backups):
                    // Each newly assigned collection gets its own CollectionChanged handler, so
                    // later additions and removals refresh the count and latest-backup texts.
                    if (Backups != null) Backups.CollectionChanged += (_, _) => OnBackupsListChanged();
                    OnBackupsListChanged();
                    break;
                case nameof(UsedBackupSpace):
                    // The count text also depends on the used space, so it is refreshed here as
                    // well.
                    OnPropertyChanged(nameof(BackupCountText));
                    break;
                case nameof(SaveStatusMessage):
                    // The save bar's visibility depends on the status message, so clearing the
                    // message can hide the bar.
                    OnPropertyChanged(nameof(IsSaveBarVisible));
                    break;
            }
        }
    }
}
