/*
 * Backs a supplier create-or-edit form whose observable fields mark the form dirty on every
 * change, while Name, Pays, Telephone and LogoPath changes also refresh derived display values
 * such as initials, avatar colour, dial code and the phone warning. The constructor taking a
 * Supplier copies its fields and loads its primary contact, falling back to its first contact, and
 * fixes the id that duplicate checks exclude. Save validates the input, blocks on a duplicate
 * normalized name, and only warns on a shared email, phone or NCC. It then writes the supplier and
 * its contact, requests a cloud snapshot refresh, logs, and raises RequestClose(true); Cancel
 * raises RequestClose(false).
 */
using System;
using System.Net.Mail;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Cloud;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class AddSupplierViewModel : ViewModelBase
    {
        /// <summary>
        /// Null for a new supplier. The duplicate queries use it as `?? 0`, so for a new record
        /// only a row with Id 0 would be excluded from the comparison.
        /// </summary>
        private readonly int? _editingId;

        [ObservableProperty] private string _name = string.Empty;
        [ObservableProperty] private string _email = string.Empty;
        [ObservableProperty] private string _telephone = string.Empty;
        [ObservableProperty] private string _adresse = string.Empty;
        [ObservableProperty] private string _domaineActivite = string.Empty;
        [ObservableProperty] private string _pays = "Côte d'Ivoire";
        [ObservableProperty] private string _ville = string.Empty;
        [ObservableProperty] private string _siteWeb = string.Empty;
        [ObservableProperty] private string _nCC = string.Empty;
        [ObservableProperty] private string _rCCM = string.Empty;
        [ObservableProperty] private string _conditionsPaiement = "Comptant";
        [ObservableProperty] private int? _delaiLivraisonJours;
        [ObservableProperty] private string _notes = string.Empty;
        [ObservableProperty] private string _contactNom = string.Empty;
        [ObservableProperty] private string _contactFonction = string.Empty;
        [ObservableProperty] private string _contactTelephone = string.Empty;
        [ObservableProperty] private string _contactEmail = string.Empty;
        [ObservableProperty] private string _logoPath;
        [ObservableProperty] private string _logoBg = "#0066FF";
        [ObservableProperty] private string _errorMessage = string.Empty;
        [ObservableProperty] private string _warningMessage = string.Empty;
        [ObservableProperty] private string _phoneCountryWarning = string.Empty;
        [ObservableProperty] private bool _hasUnsavedChanges;
        /// <summary>
        /// Set by the view to open an image picker. A null or empty result leaves the current logo
        /// in place.
        /// </summary>
        public Func<Task<string>> RequestPickImage;

        public string[] PaymentTerms { get; } = ["Comptant", "15 jours", "30 jours", "45 jours", "60 jours", "Autre"];
        public string WindowTitle => _editingId == null ? "Nouveau fournisseur" : "Modifier le fournisseur";
        public string WindowSubtitle => _editingId == null ? "Ajoutez un fournisseur à votre carnet." : "Mettez à jour les informations de ce partenaire.";
        /// <summary>
        /// Re-checks the file system on every read, so a stored path whose file was deleted shows
        /// as having no logo.
        /// </summary>
        public bool HasLogo => !string.IsNullOrWhiteSpace(LogoPath) && File.Exists(LogoPath);
        public bool HasNoLogo => !HasLogo;
        public string CountryDialCode => DialCode(Pays);
        public string InitialPreview => Initials(Name);
        public IReadOnlyList<string> Countries { get => CountryDialPlan.Countries; }
        /// <summary>
        /// Carries true after a successful save and false on cancel.
        /// </summary>
        public event Action<bool> RequestClose;

        /// <summary>
        /// Name is still empty here, so the initial avatar colour is the one computed for an empty
        /// string.
        /// </summary>
        public AddSupplierViewModel() => LogoBg = ColorFor(Name);
        /// <summary>
        /// Chains to the default constructor, then assigns each property. The generated setters run
        /// the On…Changed handlers, which set HasUnsavedChanges and may prefill Telephone from
        /// Pays.
        /// </summary>
        public AddSupplierViewModel(Supplier supplier) : this()
        {
            _editingId = supplier.Id;
            Name = supplier.Name; Email = supplier.Email; Telephone = supplier.Telephone;
            Adresse = supplier.Adresse; DomaineActivite = supplier.DomaineActivite; Pays = supplier.Pays;
            Ville = supplier.Ville; SiteWeb = supplier.SiteWeb; NCC = supplier.NCC; RCCM = supplier.RCCM;
            ConditionsPaiement = supplier.ConditionsPaiement; DelaiLivraisonJours = supplier.DelaiLivraisonJours;
            Notes = supplier.Notes; LogoPath = supplier.LogoPath; LogoBg = ColorFor(supplier.Name);
            using var db = new AppDbContext();
            // Prefers the contact flagged as principal. Otherwise it takes whichever contact for
            // this supplier the query returns first.
            var c = db.SupplierContacts.FirstOrDefault(x => x.SupplierId == supplier.Id && x.EstPrincipal) ?? db.SupplierContacts.FirstOrDefault(x => x.SupplierId == supplier.Id);
            if (c != null) { ContactNom = c.Nom; ContactFonction = c.Fonction; ContactTelephone = c.Telephone; ContactEmail = c.Email; }
        }

        [RelayCommand]
        public async Task PickLogoAsync()
        {
            // Does nothing when no picker callback is wired or the picker returns null or an empty
            // path.
            if (RequestPickImage != null) { var path = await RequestPickImage(); if (!string.IsNullOrEmpty(path)) LogoPath = path; }
        }

        [RelayCommand]
        public void RemoveLogo() => LogoPath = null;

        [RelayCommand]
        public void Save()
        {
            // Both messages are cleared first so text from an earlier attempt does not linger
            // after a later failure or success.
            ErrorMessage = WarningMessage = string.Empty;
            if (string.IsNullOrWhiteSpace(Name)) { ErrorMessage = "Le nom du fournisseur est obligatoire."; return; }
            // Counts digits rather than characters so spaces and punctuation are ignored. If the
            // dial code has three digits and Telephone holds only that prefilled code, 3 <= 3
            // fails unless an Email is given.
            var phoneDigits = Telephone.Count(char.IsDigit);
            var codeDigits = CountryDialCode.Count(char.IsDigit);
            if (phoneDigits <= codeDigits && string.IsNullOrWhiteSpace(Email)) { ErrorMessage = "Renseignez au moins un téléphone complet ou un email pour la société."; return; }
            if (!ValidEmail(Email) || !ValidEmail(ContactEmail)) { ErrorMessage = "Vérifiez le format de l'adresse email."; return; }
            // Permission is checked only after the field validation, so input errors are reported
            // before the authorization message.
            if (!SupplierAuthorization.CanEdit) { ErrorMessage = "Votre profil ne peut pas modifier les fournisseurs."; return; }
            try
            {
                using var db = new AppDbContext();
                var normalizedName = SupplierNameNormalization.Normalize(Name);
                // A match on the normalized name key blocks the save. The later email, phone and
                // NCC matches only produce a warning.
                var duplicateName = db.Suppliers.FirstOrDefault(s => s.Id != (_editingId ?? 0) && s.NameKey == normalizedName);
                if (duplicateName != null) { ErrorMessage = $"Un fournisseur nommé « {duplicateName.Name} » existe déjà."; return; }
                var warnings = new List<string>();
                // Email and NCC are compared case-insensitively after trimming the input.
                // Telephone is compared exactly after trimming.
                var primaryEmail = string.IsNullOrWhiteSpace(Email) ? null : db.Suppliers.FirstOrDefault(s => s.Id != (_editingId ?? 0) && s.Email.ToLower() == Email.Trim().ToLower());
                var primaryPhone = string.IsNullOrWhiteSpace(Telephone) ? null : db.Suppliers.FirstOrDefault(s => s.Id != (_editingId ?? 0) && s.Telephone == Telephone.Trim());
                var primaryNcc = string.IsNullOrWhiteSpace(NCC) ? null : db.Suppliers.FirstOrDefault(s => s.Id != (_editingId ?? 0) && s.NCC.ToLower() == NCC.Trim().ToLower());
                if (primaryEmail != null) warnings.Add($"email déjà utilisé par {primaryEmail.Name}");
                if (primaryPhone != null) warnings.Add($"téléphone déjà utilisé par {primaryPhone.Name}");
                if (primaryNcc != null) warnings.Add($"NCC déjà utilisé par {primaryNcc.Name}");
                if (warnings.Count > 0) WarningMessage = "Attention : " + string.Join(" ; ", warnings) + ".";
                // Editing a supplier that no longer exists throws here, and the catch below turns
                // that into the error message.
                Supplier entity = _editingId.HasValue ? db.Suppliers.Find(_editingId.Value) ?? throw new InvalidOperationException("Fournisseur introuvable.") : new Supplier { DateCreation = DateTime.Now, Statut = "Actif" };
                if (!_editingId.HasValue) db.Suppliers.Add(entity);
                entity.Name = Name.Trim(); entity.NameKey = normalizedName; entity.Email = Email.Trim(); entity.Telephone = Telephone.Trim();
                entity.Adresse = Adresse.Trim(); entity.DomaineActivite = DomaineActivite.Trim(); entity.Pays = Pays; entity.Ville = Ville.Trim();
                entity.SiteWeb = SiteWeb.Trim(); entity.NCC = NCC.Trim(); entity.RCCM = RCCM.Trim(); entity.ConditionsPaiement = ConditionsPaiement;
                entity.DelaiLivraisonJours = DelaiLivraisonJours; entity.Notes = Notes.Trim(); entity.LogoBg = ColorFor(entity.Name); entity.LogoPath = LogoPath;
                // Saving before touching contacts ensures a newly added supplier has its
                // database-generated Id, which the contact query and the new contact's SupplierId
                // rely on.
                db.SaveChanges();
                // Only the principal contact is edited here, unlike the constructor, which falls
                // back to any contact.
                var contact = db.SupplierContacts.FirstOrDefault(c => c.SupplierId == entity.Id && c.EstPrincipal);
                if (string.IsNullOrWhiteSpace(ContactNom) && string.IsNullOrWhiteSpace(ContactTelephone) && string.IsNullOrWhiteSpace(ContactEmail))
                {
                    // The removal is saved before the next query so the deleted principal is not
                    // returned and re-promoted. Emptying name, phone and email is what triggers
                    // this branch; Fonction alone does not keep the contact.
                    if (contact != null) { db.SupplierContacts.Remove(contact); db.SaveChanges(); }
                    // Tous les contacts doivent rester supprimables : on promeut le plus ancien contact restant comme principal.
                    var next = db.SupplierContacts.Where(c => c.SupplierId == entity.Id).OrderBy(c => c.Id).FirstOrDefault();
                    // Becomes principal only in memory until the SaveChanges after this if/else.
                    if (next != null) next.EstPrincipal = true;
                }
                else
                {
                    // A freshly created contact keeps Id 0 until saved, which the check two lines
                    // down uses to decide whether to Add it.
                    contact ??= new SupplierContact { SupplierId = entity.Id, EstPrincipal = true };
                    contact.Nom = ContactNom.Trim(); contact.Fonction = ContactFonction.Trim(); contact.Telephone = ContactTelephone.Trim(); contact.Email = ContactEmail.Trim(); contact.EstPrincipal = true;
                    if (contact.Id == 0) db.SupplierContacts.Add(contact);
                }
                db.SaveChanges();
                // Runs only after both saves succeed, so a failed write does not request a
                // refresh.
                CloudSync.RequestSnapshotRefresh(new[] { "dashboard", "payables" }, null, false);
                LoggerService.LogInfo($"Fournisseur {(_editingId.HasValue ? "modifié" : "créé")}: {entity.Name} par {CurrentSession.CurrentUser?.Nom ?? "Utilisateur"}");
                // Clearing the dirty flag before raising RequestClose lets the window close
                // without an unsaved-changes prompt.
                HasUnsavedChanges = false;
                RequestClose?.Invoke(true);
            }
            catch (Exception ex) { ErrorMessage = ex.Message.Contains("UX_Suppliers_Name", StringComparison.OrdinalIgnoreCase) ? "Ce nom de fournisseur existe déjà." : $"Erreur d'enregistrement : {ex.Message}"; }
        }

        [RelayCommand]
        public void Cancel() => RequestClose?.Invoke(false);

        /// <summary>
        /// An empty or whitespace value counts as valid because both emails are optional. Otherwise
        /// the MailAddress constructor throwing on a malformed address decides the result.
        /// </summary>
        private static bool ValidEmail(string value) { if (string.IsNullOrWhiteSpace(value)) return true; try { _ = new MailAddress(value); return true; } catch { return false; } }
        /// <summary>
        /// No warning when Telephone or the dial code is blank. Otherwise it warns unless the
        /// trimmed-start number begins with the code under an exact ordinal comparison.
        /// </summary>
        private void UpdatePhoneWarning() { var code = CountryDialCode; PhoneCountryWarning = string.IsNullOrWhiteSpace(Telephone) || string.IsNullOrWhiteSpace(code) || Telephone.TrimStart().StartsWith(code, StringComparison.Ordinal) ? string.Empty : $"Le numéro ne commence pas par l'indicatif {code} du pays sélectionné."; }
        private static string DialCode(string country) => CountryDialPlan.CodeFor(country);
        /// <summary>
        /// Two or more words give the first letter of the first two ("Jean Dupont" gives "JD"). A
        /// single word gives its first two letters ("Acme" gives "AC"), and a one-character name is
        /// returned uppercased whole.
        /// </summary>
        private static string Initials(string value) { var parts = value.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries); return parts.Length <= 1 ? value.Trim().Length <= 1 ? value.ToUpperInvariant() : value.Trim()[..2].ToUpperInvariant() : $"{parts[0][0]}{parts[1][0]}".ToUpperInvariant(); }
        private static string ColorFor(string value) => SupplierAvatarColor.For(value);
        /// <summary>
        /// The colour follows the name only while no logo is shown. Save still stores the colour
        /// computed from the trimmed name.
        /// </summary>
        partial void OnNameChanged(string value) { OnPropertyChanged(nameof(InitialPreview)); if (!HasLogo) LogoBg = ColorFor(value); HasUnsavedChanges = true; }
        partial void OnEmailChanged(string value) => HasUnsavedChanges = true;
        partial void OnTelephoneChanged(string value) { HasUnsavedChanges = true; UpdatePhoneWarning(); }
        partial void OnAdresseChanged(string value) => HasUnsavedChanges = true;
        partial void OnDomaineActiviteChanged(string value) => HasUnsavedChanges = true;
        /// <summary>
        /// Prefills Telephone with the code and a space only when it is empty. That assignment
        /// fires OnTelephoneChanged, which updates the warning; because the setter fires only on a
        /// real change, the initializer default country does not prefill.
        /// </summary>
        partial void OnPaysChanged(string value) { HasUnsavedChanges = true; OnPropertyChanged(nameof(CountryDialCode)); var code = DialCode(value); if (string.IsNullOrWhiteSpace(Telephone)) Telephone = string.IsNullOrWhiteSpace(code) ? "" : $"{code} "; UpdatePhoneWarning(); }
        partial void OnVilleChanged(string value) => HasUnsavedChanges = true;
        partial void OnSiteWebChanged(string value) => HasUnsavedChanges = true;
        partial void OnNCCChanged(string value) => HasUnsavedChanges = true;
        partial void OnRCCMChanged(string value) => HasUnsavedChanges = true;
        partial void OnConditionsPaiementChanged(string value) => HasUnsavedChanges = true;
        partial void OnDelaiLivraisonJoursChanged(int? value) => HasUnsavedChanges = true;
        partial void OnNotesChanged(string value) => HasUnsavedChanges = true;
        partial void OnContactNomChanged(string value) => HasUnsavedChanges = true;
        partial void OnContactFonctionChanged(string value) => HasUnsavedChanges = true;
        partial void OnContactTelephoneChanged(string value) => HasUnsavedChanges = true;
        partial void OnContactEmailChanged(string value) => HasUnsavedChanges = true;
        /// <summary>
        /// Both logo flags are derived from LogoPath, so each needs its own notification for
        /// bindings to refresh.
        /// </summary>
        partial void OnLogoPathChanged(string value) { OnPropertyChanged(nameof(HasLogo)); OnPropertyChanged(nameof(HasNoLogo)); HasUnsavedChanges = true; }
    }
}
