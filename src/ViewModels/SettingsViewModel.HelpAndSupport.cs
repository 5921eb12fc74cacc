/*
 * Part of the settings view model that handles the help and support commands and holds the
 * observable state behind the settings tabs, company profile and display preferences. The
 * [RelayCommand] methods become bindable commands. Two of them hand work to delegates that the
 * hosting view assigns. The [ObservableProperty] fields become properties that raise change
 * notifications for data binding.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Services;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class SettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// Set by the view. When it is null, the ShowTerms command finishes without doing anything.
        /// </summary>
        public Func<Task>? ShowTermsAsync { get; set; }

        [RelayCommand]
        private void OpenHelpCenter()
        {
            // The null-conditional call makes the command do nothing until the action is assigned.
            OpenHelpCenterAction?.Invoke();
        }

        [RelayCommand]
        private async Task ShowTerms()
        {
            // The delegate is awaited, so the command stays busy until the terms display
            // completes.
            if (ShowTermsAsync != null)
                await ShowTermsAsync();
        }

        [RelayCommand]
        private void ContactSupport()
        {
            // Builds a mailto URI and passes it to the file opener. Any exception is logged under
            // this method's name and not rethrown, so a failure never reaches the UI.
            try { FileService.OpenFile("mailto:" + SupportContactEmail); }
            catch (Exception ex) { LoggerService.LogException(ex, "SettingsViewModel.ContactSupport"); }
        }

        /// <summary>
        /// Each real change of the index raises PropertyChanged for the 11 IsXxxTab flags,
        /// HasPendingChanges and ShowSaveBar, so bindings re-read them. For example, switching from
        /// 0 to 3 fires 14 notifications, counting SelectedTabIndex itself.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsGeneralTab))]
        [NotifyPropertyChangedFor(nameof(IsEntrepriseTab))]
        [NotifyPropertyChangedFor(nameof(IsUtilisateursTab))]
        [NotifyPropertyChangedFor(nameof(IsModulesTab))]
        [NotifyPropertyChangedFor(nameof(IsDocumentsTab))]
        [NotifyPropertyChangedFor(nameof(IsSecuriteTab))]
        [NotifyPropertyChangedFor(nameof(IsSauvegardeTab))]
        [NotifyPropertyChangedFor(nameof(IsDonneesTab))]
        [NotifyPropertyChangedFor(nameof(IsJournalTab))]
        [NotifyPropertyChangedFor(nameof(IsCloudTab))]
        [NotifyPropertyChangedFor(nameof(IsFiscalTab))]
        [NotifyPropertyChangedFor(nameof(HasPendingChanges))]
        [NotifyPropertyChangedFor(nameof(ShowSaveBar))]
        private int _selectedTabIndex;
        [ObservableProperty] private string _companyName = "Mon Entreprise";
        [ObservableProperty] private string _formeJuridique = string.Empty;
        [ObservableProperty] private string _secteurActivite = string.Empty;
        [ObservableProperty] private string _adresse = string.Empty;
        [ObservableProperty] private string _telephone = string.Empty;
        [ObservableProperty] private string _email = string.Empty;
        [ObservableProperty] private string _rccm = string.Empty;
        [ObservableProperty] private string _ncc = string.Empty;
        [ObservableProperty] private string _siteWeb = string.Empty;
        [ObservableProperty] private string _capitalSocial = string.Empty;
        [ObservableProperty] private string _regimeImposition = string.Empty;
        [ObservableProperty] private string _centreImpots = string.Empty;
        [ObservableProperty] private string? _logoPath;
        [ObservableProperty] private bool _hasLogo;
        /// <summary>
        /// The default matches the first letter of the default company name.
        /// </summary>
        [ObservableProperty] private string _companyLogoInitial = "M";
        [ObservableProperty] private string _companySuccessMessage = string.Empty;
        [ObservableProperty] private string _companyErrorMessage = string.Empty;

        [ObservableProperty] private string _selectedTheme = "Clair";
        [ObservableProperty] private string _selectedLanguage = "Français";
        [ObservableProperty] private ObservableCollection<string> _fontSizes = ["Petite", "Normale", "Grande", "Très grand"];

        // Devise
        [ObservableProperty] private ObservableCollection<string> _currencies = new();
        [ObservableProperty] private string _selectedCurrencyDisplay = "USD ($)";

        // Format de date
        [ObservableProperty] private ObservableCollection<string> _dateFormats = ["DD/MM/YYYY", "MM/DD/YYYY", "YYYY-MM-DD"];
        [ObservableProperty] private string _selectedDateFormat = "DD/MM/YYYY";

        // Vendeurs
        [ObservableProperty] private decimal _maxSellerDiscountPercentage;

        // Clients
        [ObservableProperty] private decimal _defaultCustomerPaymentDays;
    }
}
