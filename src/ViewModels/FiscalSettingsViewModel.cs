/*
 * Edits the fiscal certification settings: LoadAsync copies FiscalConfig into observable fields,
 * manual edits raise HasChanges, TestConnectionAsync checks one environment's address and key
 * against the country's provider, and SaveAsync writes everything back once its checks pass. The
 * _loading flag stops HasChanges from being raised while fields are filled from the stored
 * configuration. The _pendingTestOk tuple carries a successful test over to the next save, so Test
 * or Production can be enabled right after testing. Every database access opens its own context
 * from the factory and disposes it. The queue commands show pending or failed sales and requeue
 * them through FiscalCertificationService.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Fiscal;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    /// <summary>
    /// Réglages de la certification fiscale : choix du pays, mode (hors-ligne, test, production),
    /// clés d'API (stockées chiffrées), POS / établissement / exonération, et suivi des
    /// ventes en attente ou en échec avec relance.
    /// </summary>
    public partial class FiscalSettingsViewModel : ObservableObject
    {
        /// <summary>
        /// Called once per operation, so each load, save or queue action works on a fresh context
        /// that is disposed at the end of that operation.
        /// </summary>
        private readonly Func<AppDbContext> _dbFactory;
        /// <summary>
        /// Read again on every use, so CanEdit and the save log always reflect the session's
        /// current user.
        /// </summary>
        private readonly Func<User?> _currentUser;
        /// <summary>
        /// True only while LoadAsync assigns fields, so OnPropertyChanged neither raises HasChanges
        /// nor refreshes key statuses for those assignments.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Last successful test as environment, system code, normalised URL and key; SaveAsync
        /// accepts it only if all four still match, and clears it after saving.
        /// </summary>
        private (string Env, string System, string Url, string Key)? _pendingTestOk;

        public ObservableCollection<FiscalCountry> Countries { get; } = new();
        /// <summary>
        /// Refilled by RefreshQueueAsync with at most 50 failed sales from the certification
        /// service.
        /// </summary>
        public ObservableCollection<Sale> Errors { get; } = new();

        /// <summary>
        /// Every derived property listed below reads System, which is resolved from this country,
        /// so a change must notify all of them.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(System), nameof(IsIntegrated), nameof(IsFne),
            nameof(TaxpayerIdLabel), nameof(TestUrlPlaceholder), nameof(ProductionUrlPlaceholder))]
        private FiscalCountry _selectedCountry;

        /// <summary>
        /// Compared as plain strings: "Désactivé", "Test" and "Production" drive the checks in
        /// SaveAsync.
        /// </summary>
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsTestMode), nameof(IsProductionMode))]
        private string _mode = "Désactivé";
        [ObservableProperty] private string _testUrl = string.Empty;
        [ObservableProperty] private string _productionUrl = string.Empty;
        [ObservableProperty] private string _taxpayerId = string.Empty;
        [ObservableProperty] private string _pointOfSale = string.Empty;
        [ObservableProperty] private string _establishment = string.Empty;

        /// <summary>
        /// Holds only a key typed in this session; LoadAsync empties it, and empty means the stored
        /// key is kept and used.
        /// </summary>
        [ObservableProperty] private string _testApiKey = string.Empty;
        [ObservableProperty] private string _productionApiKey = string.Empty;
        /// <summary>
        /// Text built by RefreshKeyStatus that states whether a key is stored and when it last
        /// passed a test.
        /// </summary>
        [ObservableProperty] private string _testKeyStatus = string.Empty;
        [ObservableProperty] private string _productionKeyStatus = string.Empty;

        [ObservableProperty] private string _testResult = string.Empty;
        [ObservableProperty] private bool _testResultOk;
        [ObservableProperty] private string _statusMessage = string.Empty;
        [ObservableProperty] private bool _statusIsError;
        [ObservableProperty] private string _queueSummary = string.Empty;
        [ObservableProperty] private bool _isBusy;
        [ObservableProperty] private bool _hasChanges;

        /// <summary>Libellés des options d'exonération (doivent rester dans cet ordre).</summary>
        public static readonly string[] ExemptionLabels =
        {
            "TVAD — exonération légale (TEE, RME)",
            "TVAC — exonération conventionnelle"
        };

        /// <summary>
        /// Converted to a code on save by comparing it with ExemptionLabels[1], so reordering the
        /// array would swap TVAD and TVAC.
        /// </summary>
        [ObservableProperty] private string _exemptionLabel = ExemptionLabels[0];

        /// <summary>Stock de stickers FNE bas : un avertissement est affiché.</summary>
        [ObservableProperty] private bool _stickerWarning;
        /// <summary>Statut FNE des stickers restants.</summary>
        [ObservableProperty] private string _stickerSummary = string.Empty;

        /// <summary>
        /// Coordonnées du « client comptant fictif » quand la vente n'a pas de client
        /// enregistré ; la FNE exige le téléphone et l'e-mail. Par défaut : ceux de la
        /// fiche entreprise.
        /// </summary>
        [ObservableProperty] private string _walkInName = string.Empty;
        [ObservableProperty] private string _walkInPhone = string.Empty;
        [ObservableProperty] private string _walkInEmail = string.Empty;

        /// <summary>Placeholders pour ces champs, repris de la fiche entreprise.</summary>
        public string WalkInPhonePlaceholder =>
            string.IsNullOrWhiteSpace(AppConfig.Telephone) ? "Téléphone exigé par la FNE" : AppConfig.Telephone;
        public string WalkInEmailPlaceholder =>
            string.IsNullOrWhiteSpace(AppConfig.Email) ? "E-mail exigé par la FNE" : AppConfig.Email;

        public string[] Modes => FiscalModes.All;
        public string[] ExemptionOptions => ExemptionLabels;

        /// <summary>Le système fiscal du pays choisi est la FNE.</summary>
        public bool IsFne => System.Code == "FNE";

        /// <summary>
        /// Looked up from the catalog on each read instead of being cached, so it always follows
        /// SelectedCountry.
        /// </summary>
        public FiscalSystemInfo System => FiscalCatalog.System(SelectedCountry.SystemCode);
        /// <summary>Un fournisseur est prêt : le sélecteur de mode est actif.</summary>
        public bool IsIntegrated => System.IsIntegrated;

        /// <summary>Libellé de l'identifiant de l'assujetti chez l'administration du pays.</summary>
        public string TaxpayerIdLabel => System.TaxpayerIdLabel + " de l'entreprise (vide = celui de la fiche entreprise)";
        public string TestUrlPlaceholder => System.DefaultTestUrl ?? "Adresse fournie par l'administration";
        public string ProductionUrlPlaceholder => System.DefaultProductionUrl ?? "Adresse fournie par l'administration";
        /// <summary>
        /// Both flags compare Mode with a literal, so a mode outside these two values makes both
        /// false.
        /// </summary>
        public bool IsTestMode => Mode == "Test";
        public bool IsProductionMode => Mode == "Production";

        /// <summary>Seul un administrateur gère la certification fiscale.</summary>
        public bool CanEdit => _currentUser()?.Role == "Administrateur";

        /// <summary>Le stockage protégé des clés n'est garanti qu'avec Windows.</summary>
        public bool CanStoreKeys => FiscalConfig.CanStoreApiKey;

        /// <summary>
        /// Without arguments, a new AppDbContext is created per use and the session's user is read.
        /// </summary>
        public FiscalSettingsViewModel(Func<AppDbContext>? dbFactory = null, Func<User?>? currentUser = null)
        {
            _dbFactory = dbFactory ?? (() => new AppDbContext());
            _currentUser = currentUser
                ?? (() => Mon_Gestionnaire_Pro.Common.CurrentSession.CurrentUser);
            foreach (var c in FiscalCatalog.Countries)
                Countries.Add(c);
            // Assigning the backing field raises no PropertyChanged, so HasChanges stays false;
            // the other fields keep their defaults until LoadAsync runs.
            _selectedCountry = FiscalCatalog.Country(FiscalConfig.CountryIso);
        }

        /// <summary>
        /// Runs for every generated property notification, which is how manual edits are detected
        /// without a handler per field.
        /// </summary>
        protected override void OnPropertyChanged(global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Toute modification manuelle d'un champ active l'enregistrement ; le
            // chargement (LoadAsync) ne le fait pas, pour que l'écran reste clair tant
            // que rien n'a bougé.
            if (!_loading && e.PropertyName is nameof(SelectedCountry) or nameof(Mode) or nameof(TestUrl)
                or nameof(ProductionUrl) or nameof(Establishment) or nameof(TaxpayerId)
                or nameof(TestApiKey) or nameof(WalkInName) or nameof(PointOfSale) or nameof(WalkInPhone)
                or nameof(WalkInEmail) or nameof(ProductionApiKey) or nameof(ExemptionLabel))
                HasChanges = true;
            // Stored keys count only when the selected system is the configured one, so changing
            // the country can change both key statuses.
            if (!_loading && e.PropertyName == nameof(SelectedCountry))
                RefreshKeyStatus();
        }

        [RelayCommand]
        public async Task LoadAsync()
        {
            // Set before any assignment and reset in finally, so an exception during loading does
            // not leave change tracking switched off.
            _loading = true;
            try
            {
                SelectedCountry = FiscalCatalog.Country(FiscalConfig.CountryIso);
                Mode = FiscalConfig.Mode;
                TestUrl = FiscalConfig.TestUrl;
                ProductionUrl = FiscalConfig.ProductionUrl;
                TaxpayerId = FiscalConfig.TaxpayerId;
                PointOfSale = FiscalConfig.PointOfSale;
                Establishment = FiscalConfig.Establishment;
                // Any stored code other than "TVAC", including an empty one, shows the legal
                // exemption label.
                ExemptionLabel = FiscalConfig.ExemptionCode == "TVAC" ? ExemptionLabels[1] : ExemptionLabels[0];
                WalkInName = FiscalConfig.WalkInName;
                WalkInPhone = FiscalConfig.WalkInPhone;
                WalkInEmail = FiscalConfig.WalkInEmail;
                StickerWarning = FiscalConfig.StickerWarning;
                // With a balance of 12 and the warning set this reads "Stickers FNE restants : 12
                // — stock bas, rechargez votre espace FNE."; with no balance it is empty.
                StickerSummary = FiscalConfig.StickerBalance.HasValue
                    ? $"Stickers FNE restants : {FiscalConfig.StickerBalance}"
                    + (FiscalConfig.StickerWarning ? " — stock bas, rechargez votre espace FNE." : ".")
                    : string.Empty;
                // Stored keys are never put back into the fields; the status lines report them
                // instead.
                TestApiKey = ProductionApiKey = string.Empty;
                TestResult = string.Empty;
                RefreshKeyStatus();
                // Explicitly reset because HasChanges may still be true from edits made before
                // this reload.
                HasChanges = false;
            }
            finally
            {
                _loading = false;
            }
            // Runs after the finally block, so the queue refresh happens with _loading already
            // false.
            await RefreshQueueAsync();
        }

        /// <summary>
        /// A key counts as stored only if the selected country uses the configured system and
        /// LoadApiKey returns a non-blank value for that environment.
        /// </summary>
        private void RefreshKeyStatus()
        {
            // Les clés n'existent que pour le système actuellement configuré : un pays
            // d'un autre système a son propre jeu de clés (il sera « enregistré » seulement
            // après l'enregistrement d'une nouvelle configuration).
            string Status(string env, DateTime? lastOk) =>
                FiscalCatalog.System(SelectedCountry.SystemCode).Code == FiscalConfig.System.Code
                && !string.IsNullOrWhiteSpace(FiscalConfig.LoadApiKey(env))
                    ? $"Clé enregistrée (protégée par Windows)." + (lastOk is { } ok
                        ? $" Dernier test réussi le {ok:dd/MM/yyyy à HH:mm}." : string.Empty)
                    : "Aucune clé enregistrée.";
            // The test date is appended only when the key counts as stored, for example " Dernier
            // test réussi le 05/03/2024 à 14:30."
            TestKeyStatus = Status("Test", FiscalConfig.LastTestOkTest);
            ProductionKeyStatus = Status("Production", FiscalConfig.LastTestOkProduction);
        }

        /// <summary>
        /// Counts and the error list come from the same context; the list is cleared first so sales
        /// that are no longer failing drop out.
        /// </summary>
        private async Task RefreshQueueAsync()
        {
            await using var db = _dbFactory();
            var (pending, failed, certified) = await FiscalCertificationService.GetCountsAsync(db);
            QueueSummary = $"{certified} vente(s) certifiée(s), {pending} en attente, {failed} en erreur.";
            Errors.Clear();
            foreach (var sale in await FiscalCertificationService.GetErrorsAsync(db, 50))
                Errors.Add(sale);
        }

        /// <summary>
        /// The typed key, trimmed, wins; if it is blank, the stored key is used only for the
        /// configured system, so after switching to a country with another system a blank field
        /// gives an empty key.
        /// </summary>
        private string KeyFor(string env)
        {
            string key = (env == "Production" ? ProductionApiKey : TestApiKey).Trim();
            if (string.IsNullOrWhiteSpace(key)
                && FiscalCatalog.System(SelectedCountry.SystemCode).Code == FiscalConfig.System.Code)
                key = FiscalConfig.LoadApiKey(env) ?? string.Empty;
            return key;
        }

        /// <summary>
        /// A typed URL is trimmed and loses any trailing slashes, so an entry ending in "/ "
        /// compares equal to the same address without them; a blank field falls back to the
        /// system's default URL, or to empty if there is none.
        /// </summary>
        private string UrlFor(string env)
        {
            var url = env == "Production" ? ProductionUrl : TestUrl;
            if (!string.IsNullOrWhiteSpace(url)) return url.Trim().TrimEnd('/');
            return (env == "Production" ? System.DefaultProductionUrl : System.DefaultTestUrl)?.TrimEnd('/') ?? string.Empty;
        }

        /// <summary>
        /// Parameterless wrappers so the view can bind one generated command to each environment.
        /// </summary>
        [RelayCommand]
        private Task TestTestConnectionAsync() => TestConnectionAsync("Test");
        [RelayCommand]
        private Task TestProductionConnectionAsync() => TestConnectionAsync("Production");

        /// <summary>
        /// Vérifie l'URL + la clé du moment contre l'API (l'assujetti envoyé détermine
        /// le référentiel visible).
        /// </summary>
        public async Task TestConnectionAsync(string environment)
        {
            // A null provider means the selected country's system has no integration, so nothing
            // is sent.
            var provider = FiscalProviders.For(System.Code);
            if (provider == null)
            {
                TestResultOk = false;
                TestResult = "Aucune intégration pour " + SelectedCountry.Name + " pour l'instant.";
                return;
            }
            var url = UrlFor(environment);
            var key = KeyFor(environment);
            if (string.IsNullOrWhiteSpace(url))
            {
                TestResultOk = false;
                TestResult = "Saisissez l'adresse de l'API (" + environment.ToLowerInvariant()
                           + ") fournie par l'administration.";
                return;
            }
            if (string.IsNullOrWhiteSpace(key))
            {
                TestResultOk = false;
                TestResult = "Saisissez la clé d'API (" + environment.ToLowerInvariant() + ").";
                return;
            }
            // The taxpayer id sent is the typed one, or the company's AppConfig.Ncc when the field
            // is blank.
            var assujetti = !string.IsNullOrWhiteSpace(TaxpayerId) ? TaxpayerId.Trim() : AppConfig.Ncc ?? string.Empty;
            // IsBusy is set only once all the input checks have passed, and finally clears it even
            // if the provider call throws.
            IsBusy = true;
            try
            {
                var result = await provider.TestConnectionAsync(url, key, assujetti);
                TestResultOk = result.Success;
                TestResult = environment + " : " + result.Message;
                if (result.Success)
                {
                    // The success time is written to FiscalConfig at once, before any save, and
                    // RefreshKeyStatus later reads it for the status text.
                    if (environment == "Production")
                        FiscalConfig.LastTestOkProduction = DateTime.Now;
                    else
                        FiscalConfig.LastTestOkTest = DateTime.Now;
                    // L'opérateur peut enregistrer juste après la réussite : on note le couple
                    // testé pour l'accepter sans retester.
                    _pendingTestOk = (environment, System.Code, url, key);
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        public async Task SaveAsync()
        {
            // The administrator check comes before every other check, so a non-administrator never
            // reaches the validation messages.
            if (!CanEdit)
            {
                StatusIsError = true;
                StatusMessage = "Seul un administrateur peut modifier la certification fiscale.";
                return;
            }
            // System codes are compared, not ISO codes, so moving between two countries that share
            // a system does not count as a country change.
            bool countryChanged = SelectedCountry.SystemCode != FiscalConfig.System.Code;

            // On exige un test réussi avant d'activer Test/Production.
            if (Mode != "Désactivé")
            {
                if (!IsIntegrated)
                {
                    StatusIsError = true;
                    StatusMessage = "La certification n'est pas encore intégrée pour "
                                  + SelectedCountry.Name + " : laissez-la désactivée.";
                    return;
                }
                if (IsFne)
                {
                    // Jamais d'envoi « à l'aveugle » : ces valeurs sont exigées ici, en clair.
                    var missing = new List<string>();
                    // For FNE these fields are required; phone and e-mail may instead come from
                    // the company record.
                    if (string.IsNullOrWhiteSpace(PointOfSale)) missing.Add("le point de vente");
                    if (string.IsNullOrWhiteSpace(Establishment)) missing.Add("l'établissement");
                    if (string.IsNullOrWhiteSpace(WalkInPhone) && string.IsNullOrWhiteSpace(AppConfig.Telephone))
                        missing.Add("le téléphone par défaut du client comptant");
                    if (string.IsNullOrWhiteSpace(WalkInEmail) && string.IsNullOrWhiteSpace(AppConfig.Email))
                        missing.Add("l'e-mail par défaut du client comptant");
                    if (missing.Count > 0)
                    {
                        StatusIsError = true;
                        StatusMessage = "La FNE exige " + string.Join(", ", missing) + ".";
                        return;
                    }
                }
                // Any active mode other than Production is checked against the Test environment.
                string checkedEnv = Mode == "Production" ? "Production" : "Test";
                // Example: a test passes, then the key field is edited; KeyFor now returns a
                // different key, so this is false and only the earlier history can allow the save.
                bool testedNow = _pendingTestOk is { } p && p.Env == checkedEnv
                                 && p.System == System.Code && p.Url == UrlFor(checkedEnv) && p.Key == KeyFor(checkedEnv);
                // Un test déjà réussi pour cet environnement reste valable, sauf si la clé
                // ou l'adresse ont été modifiées depuis. Une bascule de pays impose un
                // nouveau test (le fournisseur change), jamais l'historique du précédent.
                bool verified = !countryChanged && !HasKeyOrUrlChanged(checkedEnv)
                    && (checkedEnv == "Production" ? FiscalConfig.LastTestOkProduction : FiscalConfig.LastTestOkTest) != null;
                // Either check is enough: a matching test in this session, or an earlier success
                // with the same system, no newly typed key and an unchanged URL.
                if (!testedNow && !verified)
                {
                    StatusIsError = true;
                    StatusMessage = $"Testez d'abord la connexion « {checkedEnv} » : le mode {Mode} ne s'active"
                                    + " qu'après un test réussi.";
                    return;
                }
            }
            // Garde-fou : on ne « réussit » pas un test pour ensuite perdre la clé.
            if ((!string.IsNullOrWhiteSpace(TestApiKey) || !string.IsNullOrWhiteSpace(ProductionApiKey))
                && !FiscalConfig.CanStoreApiKey)
            {
                // Checked even in the disabled mode, because any typed key would otherwise be
                // saved with no protected storage available.
                StatusIsError = true;
                StatusMessage = "Ce système ne permet pas de garder la clé d'API de façon protégée (Windows requis).";
                return;
            }
            // The ISO code is stored even when the system is unchanged, so the exact country
            // chosen is kept.
            FiscalConfig.CountryIso = SelectedCountry.IsoCode;
            if (countryChanged)
            {
                // Nouveau fournisseur : ses tests sont à refaire.
                FiscalConfig.LastTestOkTest = null;
                // Earlier successes belonged to the previous provider and must not satisfy the
                // check on a later save.
                FiscalConfig.LastTestOkProduction = null;
            }
            // The ??= only sets a date that is still null, which here means one cleared just above
            // because the country changed after the test.
            if (_pendingTestOk is { } pending)
            {
                if (pending.Env == "Production")
                    FiscalConfig.LastTestOkProduction ??= DateTime.Now;
                else
                    FiscalConfig.LastTestOkTest ??= DateTime.Now;
            }
            // From here on, every field is copied in trimmed form, which is why HasKeyOrUrlChanged
            // can compare trimmed URLs with the stored ones.
            FiscalConfig.Mode = Mode;
            FiscalConfig.TestUrl = TestUrl.Trim();
            FiscalConfig.ProductionUrl = ProductionUrl.Trim();
            FiscalConfig.TaxpayerId = TaxpayerId.Trim();
            FiscalConfig.PointOfSale = PointOfSale.Trim();
            FiscalConfig.Establishment = Establishment.Trim();
            // TVAC si l'option conventionnelle est choisie, TVAD (valeur par défaut FNE) sinon.
            FiscalConfig.ExemptionCode = ExemptionLabel == ExemptionLabels[1] ? "TVAC" : "TVAD";
            FiscalConfig.WalkInName = WalkInName.Trim();
            FiscalConfig.WalkInPhone = WalkInPhone.Trim();
            FiscalConfig.WalkInEmail = WalkInEmail.Trim();
            // Seule une clé saisie est enregistrée ; un champ vide garde la clé existante.
            if (!string.IsNullOrWhiteSpace(TestApiKey))
                FiscalConfig.SaveApiKey("Test", TestApiKey.Trim());
            // Keys are saved only when typed, so a blank field never erases an existing key.
            if (!string.IsNullOrWhiteSpace(ProductionApiKey))
                FiscalConfig.SaveApiKey("Production", ProductionApiKey.Trim());

            // The configuration is persisted through this context, which is disposed right
            // afterwards.
            await using (var db = _dbFactory())
                FiscalConfig.Save(db);
            // The log names the country, system code, mode and the user's display name.
            LoggerService.Log("FISCAL", $"Certification fiscale : {SelectedCountry.Name}, "
                + System.Code + ", mode " + Mode + ", par " + _currentUser()?.DisplayName + ".");
            // Cleared so a later save cannot reuse this test once the fields have changed.
            _pendingTestOk = null;

            StatusIsError = false;
            StatusMessage = Mode switch
            {
                "Production" => "Certification activée en production : chaque nouvelle vente est"
                                + " certifiée par l'administration fiscale.",
                "Test" => "Certification activée en test : les ventes sont envoyées à l'environnement"
                          + " d'essai, sans valeur fiscale.",
                _ => "Certification désactivée : les factures sont émises sans certification.",
            };
            // Reloading empties the key fields, resets HasChanges and refreshes the queue;
            // StatusMessage is not touched, so the confirmation stays visible.
            await LoadAsync();
            // Called after the new configuration is saved and reloaded.
            FiscalCertificationService.Kick();
        }

        /// <summary>
        /// Any typed key counts as a change, even one equal to the stored key; URLs are compared
        /// trimmed against the stored values.
        /// </summary>
        private bool HasKeyOrUrlChanged(string env)
        {
            if (env == "Production")
                return !string.IsNullOrWhiteSpace(ProductionApiKey) || ProductionUrl.Trim() != FiscalConfig.ProductionUrl;
            return !string.IsNullOrWhiteSpace(TestApiKey) || TestUrl.Trim() != FiscalConfig.TestUrl;
        }

        [RelayCommand]
        private async Task ProcessQueueAsync()
        {
            // IsBusy is cleared in finally; the queue is refreshed afterwards, even when no sale
            // was certified.
            IsBusy = true;
            try
            {
                int processed;
                await using (var db = _dbFactory())
                    processed = await FiscalCertificationService.ProcessPendingAsync(db, default);
                StatusIsError = false;
                // Zero covers both an empty queue and a run where every sale failed, hence the
                // pointer to the lists below.
                StatusMessage = processed > 0
                    ? $"{processed} vente(s) certifiée(s)."
                    : "Aucune vente certifiée : voir les ventes en attente ou en erreur ci-dessous.";
            }
            finally
            {
                IsBusy = false;
            }
            await RefreshQueueAsync();
        }

        [RelayCommand]
        private async Task RetryAsync(Sale? sale)
        {
            // A null parameter, as the command may pass from an empty binding, does nothing.
            if (sale == null) return;
            // Only the sale's Id is passed, so the service works on its own copy from this
            // context.
            await using (var db = _dbFactory())
                await FiscalCertificationService.RetryAsync(db, sale.Id);
            StatusIsError = false;
            StatusMessage = "Vente " + sale.Numero + " remise dans la file de certification.";
            // The summary and error list are reloaded so the requeued sale moves out of the error
            // list.
            await RefreshQueueAsync();
        }
    }
}
