/*
 * Settings screen state for an Avalonia MVVM view. The view injects dialogs, pickers and message
 * boxes as delegates, and each command here calls its delegate only when one has been set.
 * Observable string properties hold the chosen option values, and the reports-folder commands
 * update or open a directory. Permission flags come from CurrentSession, and the language index
 * passes through to LocalizationService. Tab index constants and a set of tab indexes sit beside a
 * load-depth counter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Cloud;
using Mon_Gestionnaire_Pro.Services.Localization;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class SettingsViewModel : ViewModelBase
    {

        /// <summary>
        /// Set by the view. The command below does nothing while it is null and discards the
        /// returned bool.
        /// </summary>
        public Func<Task<bool>>? ShowPricingPromotionsDialogAsync { get; set; }

        [RelayCommand]
        private async Task OpenPricingPromotions()
        {
            if (ShowPricingPromotionsDialogAsync != null)
            {
                await ShowPricingPromotionsDialogAsync();
            }
        }

        [ObservableProperty]
        private string _selectedFontSize = null!;

        [ObservableProperty]
        private string _reminderPaymentInfo = null!;

        [ObservableProperty]
        private string _selectedSafeAccountOption = null!;

        [ObservableProperty]
        private string _selectedCashRoundingOption = null!;

        [ObservableProperty]
        private string _reportsDirectory = null!;

        /// <summary>
        /// Gets a dialog title and returns the chosen folder path, or null when the user picks
        /// nothing.
        /// </summary>
        public Func<string, Task<string?>>? PickFolderCallback { get; set; }

        [RelayCommand]
        private async Task ChooseReportsDirectory()
        {
            if (PickFolderCallback == null) return;
            var folder = await PickFolderCallback("Choisir le dossier des rapports");
            // A null, empty or whitespace result, such as a cancelled picker, leaves the current
            // ReportsDirectory untouched.
            if (string.IsNullOrWhiteSpace(folder)) return;
            ReportsDirectory = folder;
        }

        [RelayCommand]
        private void ResetReportsDirectory()
        {
            ReportsDirectory = AppConfig.DefaultReportsDirectory;
        }

        [RelayCommand]
        private async Task OpenReportsDirectory()
        {
            try
            {
                // EnsureDirectory supplies the folder path and FileService opens it. Any exception
                // from either call is logged under "SettingsViewModel.OpenReportsDirectory" and
                // shown only if ShowMessageAsync is set.
                var folder = Mon_Gestionnaire_Pro.Services.Reports.ReportStorageService.EnsureDirectory();
                FileService.OpenFile(folder);
            }
            catch (Exception ex)
            {
                Mon_Gestionnaire_Pro.Services.LoggerService.LogException(ex, nameof(SettingsViewModel) + "." + nameof(OpenReportsDirectory));
                if (ShowMessageAsync != null)
                {
                    await ShowMessageAsync("Impossible d'ouvrir le dossier des rapports : " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Fixed French display texts. Nothing in this class checks passwords against them.
        /// </summary>
        public string PasswordPolicyNotice => "Le mot de passe doit comporter au moins 8 caractères avec au moins une lettre et un chiffre.";
        public string ForbiddenPasswordsNotice => "Mots de passe interdits : 12345678, password, motdepasse, azertyui, admin123, etc.";

        // ===== Système & Version =====
        public string AppVersion => AppConfig.AppVersion;
        /// <summary>
        /// Private setters, so only this class can assign these values; they stay null until it
        /// does.
        /// </summary>
        public string? SqliteVersion { get; private set; }
        public string EnvironmentName => "Production";
        public string? LastUpdateDate { get; private set; }
        public string DatabasePath => AppDbContext.DatabasePath;

        public Func<Task<string?>>? PickLogoFileCallback { get; set; }
        public Func<User?, Task<bool>>? ShowAddOrEditUserDialogAsync { get; set; }
        public Func<User, Task<bool>>? ShowPosQuickAuthConfigDialogAsync { get; set; }
        public Func<Task<bool>>? ShowChangePasswordDialogAsync { get; set; }
        public Func<Task<bool>>? ShowAutoBackupConfigDialogAsync { get; set; }
        /// <summary>
        /// ConfirmAsync and ShowMessageAsync take the French text to display; ConfirmAsync returns
        /// the user's yes or no answer.
        /// </summary>
        public Func<string, Task<bool>>? ConfirmAsync { get; set; }
        public Func<string, Task>? ShowMessageAsync { get; set; }
        public Func<string, string, string?, Task<string?>>? ConfirmWordAsync { get; set; }
        public Func<Task<string?>>? PickExternalFolderCallback { get; set; }
        public Func<Task<string?>>? PickExternalBackupFileCallback { get; set; }

        /// <summary>
        /// Tab indexes run from 0 to 10. Keeping them in a HashSet means each tab is stored once,
        /// however often it is added.
        /// </summary>
        public const int TabGeneral = 0;
        public const int TabEntreprise = 1;
        public const int TabUtilisateurs = 2;
        public const int TabModules = 3;
        public const int TabDocuments = 4;
        public const int TabSecurite = 5;
        public const int TabSauvegarde = 6;
        public const int TabDonnees = 7;
        public const int TabJournal = 8;
        public const int TabCloud = 9;
        public const int TabFiscal = 10;
        private readonly HashSet<int> _dirtyTabs = new();
        private int _loadDepth;

        private bool _companyCloudHydrationAttempted;

        [ObservableProperty]
        private bool _hasSearchResults;

        public Action<string>?                  RequestScrollToSection { get; set; }
        public DocumentSettingsViewModel        Documents        { get; }
        public DataImportViewModel              Imports          { get; }
        public CommissioningViewModel           Commissioning    { get; }
        public AuditLogViewModel                Audit            { get; }
        public SystemHealthViewModel            SystemHealth     { get; }
        public DistributionViewModel            Distribution     { get; }
        public SupportProjectViewModel          Support          { get; }

        public CloudSettingsViewModel Cloud { get; }
        public FiscalSettingsViewModel Fiscal { get; }

        /// <summary>
        /// When no user is signed in, the null-coalescing fallback makes IsAdminUser,
        /// CanViewAuditLog and CanViewSystemHealth all true.
        /// </summary>
        public bool IsAdminUser => CurrentSession.CurrentUser?.IsAdmin ?? true;

        public bool CanViewAuditLog => CurrentSession.CurrentUser?.CanViewAuditLog ?? true;

        public bool CanViewSystemHealth => CurrentSession.CurrentUser?.CanViewSystemHealth ?? true;

        /// <summary>
        /// The role must equal "Comptable" exactly, with case counted. Any admin passes without a
        /// role check.
        /// </summary>
        public bool IsAdminOrComptable => IsAdminUser || CurrentSession.CurrentUser?.Role == "Comptable";

        public ObservableCollection<string> Languages { get; }

        public int SelectedLanguageIndex
        {
            // The index is derived from the service rather than a backing field: 1 for English, 0
            // otherwise.
            get => LocalizationService.Instance.IsEnglish ? 1 : 0;
            set
            {
                // Only 1 maps to English. Any other value, such as 0 or 2, selects "Français".
                var language = value == 1 ? "English" : "Français";
                // Both comparisons ignore case and skip the assignment when nothing would change,
                // so setting the current language again does not reset SelectedLanguage or call
                // SetLanguage.
                if (!string.Equals(SelectedLanguage, language, StringComparison.OrdinalIgnoreCase))
                {
                    SelectedLanguage = language;
                }
                if (!string.Equals(LocalizationService.Instance.CurrentLanguageDisplay, language, StringComparison.OrdinalIgnoreCase))
                {
                    LocalizationService.Instance.SetLanguage(language, true);
                }
                // Raised on every set, because the getter reads LocalizationService and no field
                // change would notify bindings otherwise.
                OnPropertyChanged(nameof(SelectedLanguageIndex));
            }
        }

        /// <summary>
        /// Same rule as IsAdminUser: admins, or anyone when no user is signed in.
        /// </summary>
        public bool CanEditMaxSellerDiscount => CurrentSession.CurrentUser?.IsAdmin ?? true;

        public IReadOnlyList<string> SafeAccountOptions { get; }

        public IReadOnlyList<string> CashRoundingOptions { get; }
    }
}
