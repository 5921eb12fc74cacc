/*
 * View model for a dialog that either creates a customer or edits an existing one. The constructor
 * copies the existing customer's values into the bound fields and records them as a snapshot,
 * which HasUnsavedChanges compares against the current fields. Save validates the required and
 * numeric fields and checks the database for another customer with the same phone. It then inserts
 * or updates through a fresh context, asks CloudSync to refresh, logs, and raises RequestClose
 * with the saved customer. A duplicate phone only produces a warning, so saving that case takes
 * two Save calls. CancelAsync asks ConfirmAsync before closing when fields differ from the
 * snapshot, then raises RequestClose with null.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Cloud;
using Mon_Gestionnaire_Pro.Services.Fiscal;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class AddCustomerViewModel : ViewModelBase
    {
        /// <summary>
        /// Raised with the saved customer after a successful Save and with null on cancel; the view
        /// decides how to close.
        /// </summary>
        public event Action<Customer?>? RequestClose;

        /// <summary>Confirmation asynchrone (oui/non) — câblée par la vue.</summary>
        public Func<string, Task<bool>>? ConfirmAsync { get; set; }

        /// <summary>
        /// Null means create mode. After a successful update its fields are overwritten, so the
        /// caller's instance shows the saved values.
        /// </summary>
        private readonly Customer? _existingCustomer;
        /// <summary>
        /// Called once per Save; the context it returns is disposed when Save exits, including on
        /// early returns.
        /// </summary>
        private readonly Func<AppDbContext> _dbFactory;

        // Valeurs initiales pour HasUnsavedChanges
        private readonly string _initialNom;
        private readonly string _initialTelephone;
        private readonly string _initialEmail;
        private readonly string _initialAdresse;
        private readonly string _initialType;
        private readonly string _initialNcc;
        private readonly string _initialRccm;
        private readonly string _initialRegimeImposition;
        private readonly string _initialPlafondCreditText;
        private readonly string _initialDelaiPaiementText;
        private readonly string _initialTarifGrille;
        private readonly string _initialCategorieFiscale;
        private readonly string _initialNotes;

        /// <summary>
        /// Changing Type also raises change notifications for IsParticulier and IsEntreprise, so
        /// two radio buttons bound to them stay in sync.
        /// </summary>
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsParticulier))] [NotifyPropertyChangedFor(nameof(IsEntreprise))]
        private string _type = "Particulier";

        /// <summary>
        /// Any Type other than "Entreprise" (case-insensitive) counts as Particulier. Setting false
        /// does nothing, because checking the other radio button sets Type through its own setter.
        /// </summary>
        public bool IsParticulier
        {
            get => !string.Equals(Type, "Entreprise", StringComparison.OrdinalIgnoreCase);
            // The ordinal test means a non-canonical value such as "particulier" is rewritten to
            // "Particulier" when this radio is checked.
            set { if (value && !string.Equals(Type, "Particulier", StringComparison.Ordinal)) { Type = "Particulier"; } }
        }

        public bool IsEntreprise
        {
            get => string.Equals(Type, "Entreprise", StringComparison.OrdinalIgnoreCase);
            set { if (value && !string.Equals(Type, "Entreprise", StringComparison.Ordinal)) { Type = "Entreprise"; } }
        }

        [ObservableProperty] private string _nom = string.Empty;
        [ObservableProperty] private string _telephone = string.Empty;
        [ObservableProperty] private string _email = string.Empty;
        [ObservableProperty] private string _adresse = string.Empty;
        [ObservableProperty] private string _ncc = string.Empty;
        [ObservableProperty] private string _rccm = string.Empty;
        [ObservableProperty] private string _regimeImposition = string.Empty;
        [ObservableProperty] private string _plafondCreditText = string.Empty;
        [ObservableProperty] private string _delaiPaiementText = string.Empty;
        [ObservableProperty] private string _tarifGrille = "Détail";
        /// <summary>
        /// Choices for the TarifGrille picker; the selected value is passed through
        /// PricingTiers.Normalize on load and on save.
        /// </summary>
        public string[] TarifGrilles => PricingTiers.All;

        /// <summary>« Automatique » fait déduire la catégorie fiscale du client depuis le régime.</summary>
        public string[] CategoriesFiscales { get; } =
            new[] { "Automatique" }.Concat(FiscalTemplates.All.Select(FiscalTemplates.Label)).ToArray();
        /// <summary>
        /// Holds the display label, not the stored category; Save turns it back into a category
        /// with CategorieFromLabel.
        /// </summary>
        [ObservableProperty] private string _categorieFiscaleLabel = "Automatique";
        /// <summary>
        /// Linear search over the templates by label. A label that no template produces, such as
        /// "Automatique" unless a template carries that label, yields null, which is stored as an
        /// empty category.
        /// </summary>
        private static string? CategorieFromLabel(string label)
            => FiscalTemplates.All.FirstOrDefault(c => FiscalTemplates.Label(c) == label);
        [ObservableProperty] private string _notes = string.Empty;
        [ObservableProperty] private string _errorMessage = string.Empty;
        [ObservableProperty] private string _warningMessage = string.Empty;
        /// <summary>
        /// Set by Save after it shows the duplicate-phone warning; while true, later Save calls
        /// skip that warning.
        /// </summary>
        [ObservableProperty] private bool _hasPhoneWarningAcknowledged;

        public AddCustomerViewModel(Customer? existingCustomer = null, Func<AppDbContext>? dbFactory = null)
        {
            _existingCustomer = existingCustomer;
            // Without a factory, each Save creates a new AppDbContext.
            _dbFactory = dbFactory ?? (() => new AppDbContext());

            if (existingCustomer != null)
            {
                // Trimmed and compared case-insensitively. " entreprise " becomes "Entreprise",
                // and null or any other text becomes "Particulier". Backing fields are assigned
                // directly, so the constructor raises no change notifications.
                _type = string.Equals(existingCustomer.Type?.Trim(), "Entreprise", StringComparison.OrdinalIgnoreCase)
                    ? "Entreprise" : "Particulier";
                _nom = existingCustomer.Nom ?? string.Empty;
                _telephone = existingCustomer.Telephone ?? string.Empty;
                _email = existingCustomer.Email ?? string.Empty;
                _adresse = existingCustomer.Adresse ?? string.Empty;
                _ncc = existingCustomer.Ncc ?? string.Empty;
                _rccm = existingCustomer.Rccm ?? string.Empty;
                _regimeImposition = existingCustomer.RegimeImposition ?? string.Empty;
                _notes = existingCustomer.Notes ?? string.Empty;
                // Only a positive limit is shown; null or 0 gives empty text. The "0" format drops
                // decimals with rounding, so 1500.6 is shown as "1501".
                _plafondCreditText = existingCustomer.PlafondCredit is > 0 ? ((decimal)existingCustomer.PlafondCredit!).ToString("0") : string.Empty;
                _delaiPaiementText = existingCustomer.DelaiPaiementJours?.ToString() ?? string.Empty;
                _tarifGrille = PricingTiers.Normalize(existingCustomer.TarifGrille);
                // A blank stored category maps to "Automatique"; otherwise the category is shown
                // by its template label.
                _categorieFiscaleLabel = string.IsNullOrWhiteSpace(existingCustomer.CategorieFiscale)
                    ? "Automatique" : FiscalTemplates.Label(existingCustomer.CategorieFiscale);
            }

            // Sauvegarder les valeurs initiales pour HasUnsavedChanges
            _initialType = _type;
            _initialNom = _nom;
            _initialTelephone = _telephone;
            _initialEmail = _email;
            _initialAdresse = _adresse;
            _initialNcc = _ncc;
            _initialRccm = _rccm;
            _initialRegimeImposition = _regimeImposition;
            _initialPlafondCreditText = _plafondCreditText;
            _initialDelaiPaiementText = _delaiPaiementText;
            _initialTarifGrille = _tarifGrille;
            _initialCategorieFiscale = _categorieFiscaleLabel;
            _initialNotes = _notes;
        }

        /// <summary>
        /// Reads the Nom of the caller's instance, which Save overwrites after an update.
        /// </summary>
        public string WindowTitle => _existingCustomer != null
            ? $"Modifier le client — {_existingCustomer.Nom}"
            : "Nouveau client";

        public string SubmitButtonText => _existingCustomer != null
            ? "Enregistrer les modifications"
            : "Enregistrer le client";

        public bool IsEditing => _existingCustomer != null;

        /// <summary>
        /// Computed on each read with plain string comparison. Adding only a trailing space counts
        /// as a change, and nothing notifies the view when this value changes.
        /// </summary>
        public bool HasUnsavedChanges =>
            Nom != _initialNom || Telephone != _initialTelephone || Email != _initialEmail
            || Adresse != _initialAdresse || Type != _initialType || Ncc != _initialNcc
            || Rccm != _initialRccm || RegimeImposition != _initialRegimeImposition
            || PlafondCreditText != _initialPlafondCreditText || DelaiPaiementText != _initialDelaiPaiementText
            || TarifGrille != _initialTarifGrille || CategorieFiscaleLabel != _initialCategorieFiscale
            || Notes != _initialNotes;

        // Commandes générées par CommunityToolkit.Mvvm depuis les méthodes [RelayCommand]
        [RelayCommand]
        private void Save()
        {
            // Only the error is cleared here; a previous WarningMessage stays visible.
            ErrorMessage = string.Empty;

            // The trimmed values are the ones validated, stored and used in the duplicate lookup.
            string nom = Nom?.Trim();
            string tel = Telephone?.Trim();

            if (string.IsNullOrWhiteSpace(nom))
            {
                ErrorMessage = "Le nom du client (ou raison sociale) est obligatoire.";
                return;
            }
            if (string.IsNullOrWhiteSpace(tel))
            {
                ErrorMessage = "Le numéro de téléphone est obligatoire.";
                return;
            }

            // Parsing optionnel des nouveaux champs
            decimal? plafond = null;
            if (!string.IsNullOrWhiteSpace(PlafondCreditText))
            {
                // Spaces and the literal "FCFA" are removed before parsing with the current
                // culture, so "150 000 FCFA" becomes "150000" and then 150000. Zero is accepted
                // and stored as 0.
                if (decimal.TryParse(PlafondCreditText.Replace(" ", "").Replace("FCFA", "").Trim(), out decimal p))
                {
                    if (p < 0) { ErrorMessage = "Le plafond de crédit ne peut pas être négatif."; return; }
                    plafond = p;
                }
                else { ErrorMessage = "Le plafond de crédit doit être un montant numérique valide en FCFA."; return; }
            }

            int? delai = null;
            if (!string.IsNullOrWhiteSpace(DelaiPaiementText))
            {
                // A "j" suffix is removed, so "30j" parses as 30. Allowed values run from 0 to 365
                // inclusive, so 366 or "abc" fail with the same message.
                if (!int.TryParse(DelaiPaiementText.Replace("j", "").Trim(), out int d) || d < 0 || d > 365)
                {
                    ErrorMessage = "Le délai de paiement doit être un nombre de jours entre 0 et 365.";
                    return;
                }
                delai = d;
            }

            try
            {
                using var db = _dbFactory();

                // Vérification de doublon téléphone (avertissement à confirmer une fois)
                var existingByPhone = db.Customers.FirstOrDefault(c =>
                    c.Telephone == tel && (_existingCustomer == null || c.Id != _existingCustomer.Id));

                // The lookup matches the trimmed phone exactly and, in edit mode, excludes the
                // customer being edited. The first hit warns and returns without saving; the next
                // Save passes because the flag is now set.
                if (existingByPhone != null && !HasPhoneWarningAcknowledged)
                {
                    WarningMessage = $"Attention : le numéro {tel} existe déjà pour « {existingByPhone.Nom} ». Cliquez à nouveau sur Enregistrer pour confirmer quand même.";
                    HasPhoneWarningAcknowledged = true;
                    return;
                }

                // Name of the session user for the log lines, with a fallback when no user is
                // logged in.
                string handlerName = CurrentSession.CurrentUser?.Nom ?? "Administrateur";

                if (_existingCustomer == null) // MODE CRÉATION
                {
                    // In the blank-to-null mapping, Email and Adresse stay as trimmed empty
                    // strings, while Ncc, Rccm, RegimeImposition and Notes become null when blank.
                    var newCustomer = new Customer
                    {
                        Nom = nom,
                        Telephone = tel,
                        Email = Email?.Trim() ?? string.Empty,
                        Adresse = Adresse?.Trim() ?? string.Empty,
                        Type = Type ?? "Particulier",
                        Ncc = string.IsNullOrWhiteSpace(Ncc) ? null : Ncc.Trim(),
                        Rccm = string.IsNullOrWhiteSpace(Rccm) ? null : Rccm.Trim(),
                        RegimeImposition = string.IsNullOrWhiteSpace(RegimeImposition) ? null : RegimeImposition.Trim(),
                        Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim(),
                        PlafondCredit = plafond,
                        DelaiPaiementJours = delai,
                        TarifGrille = PricingTiers.Normalize(TarifGrille),
                        CategorieFiscale = CategorieFromLabel(CategorieFiscaleLabel),
                        DateCreation = DateTime.Now,
                        Actif = true
                    };

                    db.Customers.Add(newCustomer);
                    // The new Id is available only after SaveChanges, and the log line below uses
                    // it.
                    db.SaveChanges();

                    // Sync requests are made only after the commit succeeds, so a failed save
                    // triggers none.
                    CloudSync.RequestSnapshotRefresh(new[] { "dashboard", "receivables" }, null, false);
                    CloudSync.RequestCatalogSync(false);
                    LoggerService.Log("CLIENTS", $"Création client #{newCustomer.Id} ({newCustomer.Nom}, {newCustomer.Type}) par {handlerName}");
                    RequestClose?.Invoke(newCustomer);
                }
                else // MODE MODIFICATION PAR CHAMP CIBLÉ
                {
                    // Reloads the row by key rather than attaching the caller's instance, so only
                    // this context's tracked copy is changed; the row may have been deleted in the
                    // meantime.
                    var customerToUpdate = db.Customers.Find(_existingCustomer.Id);
                    if (customerToUpdate == null)
                    {
                        ErrorMessage = "Client introuvable dans la base de données.";
                        return;
                    }

                    // Checked on the database row, so the system cash customer cannot be edited
                    // even if the caller's copy is stale.
                    if (customerToUpdate.IsClientComptant)
                    {
                        ErrorMessage = "Le « Client comptant » est un client système et ne peut pas être modifié.";
                        return;
                    }

                    customerToUpdate.Nom = nom;
                    customerToUpdate.Telephone = tel;
                    customerToUpdate.Email = Email?.Trim() ?? string.Empty;
                    customerToUpdate.Adresse = Adresse?.Trim() ?? string.Empty;
                    customerToUpdate.Type = Type ?? "Particulier";
                    customerToUpdate.Ncc = string.IsNullOrWhiteSpace(Ncc) ? null : Ncc.Trim();
                    customerToUpdate.Rccm = string.IsNullOrWhiteSpace(Rccm) ? null : Rccm.Trim();
                    customerToUpdate.RegimeImposition = string.IsNullOrWhiteSpace(RegimeImposition) ? null : RegimeImposition.Trim();
                    customerToUpdate.Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim();
                    customerToUpdate.PlafondCredit = plafond;
                    customerToUpdate.DelaiPaiementJours = delai;
                    customerToUpdate.TarifGrille = PricingTiers.Normalize(TarifGrille);
                    customerToUpdate.CategorieFiscale = CategorieFromLabel(CategorieFiscaleLabel);

                    // In edit mode, DateCreation and Actif are left as they are; only the form
                    // fields are written.
                    db.SaveChanges();

                    CloudSync.RequestSnapshotRefresh(new[] { "dashboard", "receivables" }, null, false);
                    CloudSync.RequestCatalogSync(false);

                    // Mettre à jour l'objet existant en mémoire pour l'UI de la fenêtre parente
                    _existingCustomer.Nom = customerToUpdate.Nom;
                    _existingCustomer.Telephone = customerToUpdate.Telephone;
                    _existingCustomer.Email = customerToUpdate.Email;
                    _existingCustomer.Adresse = customerToUpdate.Adresse;
                    _existingCustomer.Type = customerToUpdate.Type;
                    _existingCustomer.Ncc = customerToUpdate.Ncc;
                    _existingCustomer.Rccm = customerToUpdate.Rccm;
                    _existingCustomer.RegimeImposition = customerToUpdate.RegimeImposition;
                    _existingCustomer.Notes = customerToUpdate.Notes;
                    _existingCustomer.PlafondCredit = customerToUpdate.PlafondCredit;
                    _existingCustomer.DelaiPaiementJours = customerToUpdate.DelaiPaiementJours;
                    _existingCustomer.TarifGrille = customerToUpdate.TarifGrille;
                    _existingCustomer.CategorieFiscale = customerToUpdate.CategorieFiscale;

                    LoggerService.Log("CLIENTS", $"Modification client #{customerToUpdate.Id} ({customerToUpdate.Nom}) par {handlerName}");
                    // Returns the caller's own instance, now carrying the saved values.
                    RequestClose?.Invoke(_existingCustomer);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one from SaveChanges, is logged and shown, and the dialog
                // stays open. In edit mode the caller's instance is untouched, because it is
                // copied to only after SaveChanges succeeds.
                LoggerService.LogException(ex, "SaveCustomer");
                ErrorMessage = "Erreur lors de l'enregistrement : " + ex.Message;
            }
        }

        /// <summary>
        /// The toolkit strips the Async suffix, so the generated command is CancelCommand.
        /// </summary>
        [RelayCommand]
        private async Task CancelAsync()
        {
            // Vérifier s'il y a des modifications non enregistrées
            if (HasUnsavedChanges && ConfirmAsync != null)
            {
                // Declining keeps the dialog open. If no ConfirmAsync is wired, changes are
                // discarded without asking.
                if (!await ConfirmAsync("Vous avez des modifications non enregistrées.\nVoulez-vous vraiment quitter sans enregistrer ?"))
                    return;
            }
            // Null tells the listener that nothing was saved.
            RequestClose?.Invoke(null);
        }
    }
}
