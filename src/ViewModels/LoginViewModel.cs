/*
 * Drives the login screen: it builds branding from the formation flag and the stored company
 * identity, reports database, backup, disk and cloud health, and runs every sign-in path up to the
 * moment the host opens the main window. SubmitAsync tries the local account first through
 * LoginService.CheckLocal and optionally refreshes it from the cloud. When there is no valid local
 * account, it falls back to a cloud login, resolving a company conflict and running the cloud
 * bootstrap before CompleteLogin. CompleteLogin either opens the session or switches to forced
 * password-change mode, and the _pending fields carry the login password, tenant and bootstrap
 * need over to SaveForcedPassword. Lockout is shown through StartLock and Tick, and recovery-key
 * reset runs in ExecuteRecovery. Every database access opens its own context from the injected
 * factory, usually inside Task.Run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Security;
using Microsoft.EntityFrameworkCore;
using Cloud = Mon_Gestionnaire_Pro.Services.Cloud;
using Commissioning = Mon_Gestionnaire_Pro.Services.Commissioning;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    /// <summary>
    /// Identité visuelle, actions et sécurité de l'écran de connexion. Logique séparée de
    /// l'affichage, testable sans interface réelle.
    /// </summary>
    public partial class LoginViewModel : ViewModelBase
    {
        /// <summary>
        /// Appended after the version number in VersionText.
        /// </summary>
        public const string Publisher = "ZENLELIO TECH SARL";
        /// <summary>
        /// Accent picks the formation color when the view model was built in formation mode and the
        /// normal one otherwise.
        /// </summary>
        public const string AccentNormal = "#1F5BD6";
        public const string AccentFormation = "#7C3AED";
        /// <summary>
        /// Used by DatabaseStatusColor: green for a healthy system, orange when SystemWarning is
        /// set or the database is damaged.
        /// </summary>
        public const string StatusGreen = "#22C55E";
        public const string StatusOrange = "#F59E0B";

        /// <summary>
        /// Compared in LoadStatusAsync with local now minus the newest verified backup; a backup 49
        /// hours old exceeds it and sets a warning, while one exactly 48 hours old does not,
        /// because the test is strictly greater.
        /// </summary>
        public static readonly TimeSpan BackupMaxAge = TimeSpan.FromHours(48);

        /// <summary>
        /// Each call opens and disposes a fresh context, mostly inside Task.Run, so no context is
        /// shared between threads or between steps of a login.
        /// </summary>
        private readonly Func<AppDbContext> _contextFactory;
        /// <summary>
        /// Written only after a successful login (Remember or Forget), and cleared when the user
        /// unchecks RememberEmail.
        /// </summary>
        private readonly LoginPreferences _preferences;
        /// <summary>
        /// Single clock for lock countdowns, backup age, cloud contact recency and the timestamps
        /// handed to LoginService, so tests can fix time.
        /// </summary>
        private readonly Func<DateTime> _utcNow;
        /// <summary>
        /// Fixed at construction; it selects the training branding and skips the system checks and
        /// every cloud step.
        /// </summary>
        private readonly bool _formation;
        /// <summary>
        /// True only when no cloudLogin delegate was given; it is one of the conditions that let
        /// the cloud refresh and bootstrap run.
        /// </summary>
        private readonly bool _usesDefaultCloudLogin;
        /// <summary>
        /// Used both to refresh a valid local account from the cloud and as the fallback when no
        /// local account matches.
        /// </summary>
        private readonly Func<string, string, Task<Mon_Gestionnaire_Pro.Services.Cloud.CloudLoginResponse>> _cloudLogin;
        /// <summary>
        /// Set by CompleteLogin when a password change is required; SaveForcedPassword reads its Id
        /// and Email and reports an expired session when it is null.
        /// </summary>
        private Mon_Gestionnaire_Pro.Models.User? _pendingUser;
        /// <summary>
        /// The password typed at login, kept so SaveForcedPassword can present the old password to
        /// the cloud; it is cleared only after a fully successful change.
        /// </summary>
        private string? _pendingPreviousPassword;
        /// <summary>
        /// Captured when a provisional password delays the cloud bootstrap, so SaveForcedPassword
        /// can run it against the right tenant after the change.
        /// </summary>
        private string? _pendingCloudTenantId;
        private string? _pendingCloudCompanyName;
        /// <summary>
        /// True when the delayed bootstrap must be a full one, either because the company was
        /// switched or because the station is not paired to the target tenant.
        /// </summary>
        private bool _pendingNeedsBootstrap;
        /// <summary>
        /// True only while the constructor restores RememberEmail and Email, so
        /// OnRememberEmailChanged does not wipe the stored email during setup.
        /// </summary>
        private bool _initializing;

        // Greffes vers l'hôte de la fenêtre. L'affichage les branche ; en leur absence,
        // leurs actions ne font rien.
        // Ouverture de la session : l'hôte bascule de la connexion au logiciel.
        public Action? RequestOpenMainWindowAction { get; set; }
        // Ouverture de la fenêtre de consultation Cloud.
        public Action? RequestOpenConsultationAction { get; set; }

        // Connexion à une autre entreprise ; à défaut, la consultation Cloud est ouverte.
        public Action? RequestOpenCompanySignInAction { get; set; }

        // Archivage de la base actuelle puis ouverture du formulaire d'installation
        // (Créer une nouvelle entreprise) pour un administrateur authentifié.
        public Action? RequestNewInstallationAction { get; set; }

        // Archivage de la base locale avant l'ouverture d'une autre entreprise ; faux en cas d'échec.
        public Func<bool>? ResetDatabaseForCompanySwitch { get; set; }

        // Rattachement et téléchargement Cloud à la connexion (remplaçable pour les tests).
        public Func<string, string, string, bool, Action<string>, Task<Cloud.CloudLoginBootstrapResult>>? CloudBootstrapAsync { get; set; }

        // Changement de mot de passe côté Cloud (remplaçable pour les tests).
        public Func<string, string, string, Task<(bool Success, string? Error, string? Code, bool IsNetworkError)>>? CloudChangePasswordAsync { get; set; }

        /// <summary>
        /// When null, every confirmation here is skipped and the action proceeds as if accepted:
        /// new installation, company switch and leaving training.
        /// </summary>
        public Func<string, Task<bool>>? ConfirmAsync { get; set; }
        /// <summary>
        /// Only LeaveTraining uses it, to report a failed return to the real database.
        /// </summary>
        public Func<string, Task>? ShowMessageAsync { get; set; }
        /// <summary>
        /// Receives a help topic key, or null for the general help.
        /// </summary>
        public Action<string?>? OpenHelpAction { get; set; }

        // Relance du logiciel après le retour de la formation à la base réelle.
        public Action? RestartApplication { get; set; }

        /// <summary>
        /// Raised so the view can move keyboard focus after an error, a lock ending or a validation
        /// failure.
        /// </summary>
        public event Action? FocusPasswordRequested;
        public event Action? FocusEmailRequested;

        // Email mémorisé : le focus va directement au mot de passe.
        public bool FocusPasswordFirst => RememberEmail && !string.IsNullOrWhiteSpace(Email);

        /// <summary>
        /// All parameters are optional; hasLocalDatabase is only stored for the view, and the
        /// remaining ones replace the database, preferences, clock, mode and cloud login for tests.
        /// </summary>
        public LoginViewModel(
            Func<AppDbContext>? contextFactory = null,
            LoginPreferences? preferences = null,
            Func<DateTime>? utcNow = null,
            bool? formation = null,
            bool hasLocalDatabase = true,
            Func<string, string, Task<Mon_Gestionnaire_Pro.Services.Cloud.CloudLoginResponse>>? cloudLogin = null)
        {
            // Each missing dependency falls back to its production default, so a test can replace
            // only what it needs.
            _contextFactory = contextFactory ?? (() => new AppDbContext());
            _preferences = preferences ?? new LoginPreferences();
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
            // Without an explicit flag the process-wide formation environment decides.
            _formation = formation ?? (AppEnvironment.IsFormation);
            HasLocalDatabase = hasLocalDatabase;
            // Tested before the fallback replaces null, so later checks know whether the
            // production cloud client is in use.
            _usesDefaultCloudLogin = cloudLogin is null;
            _cloudLogin = cloudLogin ?? DefaultCloudLogin;

            // Guard raised around the two assignments so the RememberEmail change handler does not
            // call Forget while restoring state.
            _initializing = true;
            var remembered = _preferences.RememberedEmail;
            // The box starts checked whenever a remembered email is stored.
            RememberEmail = remembered is not null;
            Email = remembered ?? string.Empty;
            _initializing = false;

            // The company name comes from AppConfig; a blank name hides the identity block and
            // leaves CompanyDisplayName empty.
            HasCompanyIdentity = !string.IsNullOrWhiteSpace(AppConfig.CompanyName);
            CompanyDisplayName = HasCompanyIdentity ? AppConfig.CompanyName!.Trim() : string.Empty;
            // Computed even without a name, in which case Initials returns its default pair.
            CompanyInitials = Initials(CompanyDisplayName);
            // A logo that fails to load is only logged, leaving CompanyLogo null and
            // HasCompanyLogo false; the constructor still completes.
            try
            {
                if (HasCompanyIdentity && AppConfig.HasLogo)
                {
                    // Loaded only when there is a company identity and AppConfig reports a logo.
                    CompanyLogo = new Bitmap(AppConfig.LogoPath!);
                }
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "LoginViewModel - logo de l'entreprise");
            }

            // En mode formation les contrôles système (intégrité, sauvegarde, disque) portent
            // sur la base réelle, jamais sur la base fictive : on affiche directement l'état
            // sain de la formation, sans les lancer.
            DatabaseState = _formation ? LoginDatabaseState.Formation : LoginDatabaseState.Verification;

            // Must follow the Email assignment: a remembered email whose account is still locked
            // brings the countdown back when the screen opens.
            RefreshLockState();
            // Sets the initial badge from local files only; later updates come from the
            // StatusChanged handler below.
            RefreshCloudState();
            // The badge follows the loop, whose first cycle ends after the login has opened.
            Cloud.CloudSync.StatusChanged += _ =>
            {
                // StatusChanged can fire from a background sync thread, so the refresh is posted
                // to the UI dispatcher; without a running Avalonia application, as in tests, it
                // runs inline.
                if (Avalonia.Application.Current is not null)
                    Avalonia.Threading.Dispatcher.UIThread.Post(RefreshCloudState);
                else
                    RefreshCloudState();
            };
        }

        // ---- Identité visuelle -----------------------------------------

        public bool IsFormationMode => _formation;
        /// <summary>
        /// Every branding property switches on _formation, which never changes after construction,
        /// so none of them needs change notifications.
        /// </summary>
        public string Accent => _formation ? AccentFormation : AccentNormal;
        public string CheckColor => _formation ? "#A78BFA" : "#60A5FA";
        public string TaglineColor => _formation ? "#A78BFA" : "#94A3B8";
        public string CompanySubtitleColor => _formation ? AccentFormation : "#64748B";
        public string ProductName => "Mon Gestionnaire Pro";
        public string Tagline => _formation ? "Espace d'apprentissage" : "Votre gestion, notre priorité";
        public string Subtitle => _formation
            ? "Connectez-vous à la base de formation pour vous entraîner."
            : "Connectez-vous pour accéder à votre espace de gestion.";
        public string CompanySubtitle => _formation ? "Formation · données fictives" : "Espace de gestion";
        public string LoginButtonText => _formation ? "Entrer en mode formation" : "Se connecter";
        public string FormationBannerTitle => "MODE FORMATION";
        public string FormationBannerText => "Données fictives : rien n'est enregistré dans votre vraie base.";
        /// <summary>
        /// Combines the application version with the publisher constant.
        /// </summary>
        public string VersionText => "Version " + AppInfo.Version + " • " + Publisher;
        /// <summary>
        /// The lock length is read from LoginService.LockDuration and printed as whole minutes.
        /// </summary>
        public string SecurityNote => $"Pour votre sécurité, l'accès est bloqué {LoginService.LockDuration.TotalMinutes:0} minutes après 5 échecs de connexion.";
        public string LockHelpText => "Le déblocage est automatique à la fin du compte à rebours. Pour entrer tout de suite, utilisez la clé de récupération.";
        public string PasswordRuleMessage => "8 caractères minimum avec au moins une lettre et un chiffre.";

        /// <summary>Les usages du logiciel (affichage « ce que permet Mon Gestionnaire »).</summary>
        public IReadOnlyList<LoginGuarantee> Guarantees => _formation
            ? new[]
            {
                new LoginGuarantee("Essayez sans risque", "Créez des ventes, des achats et des écritures pour vous entraîner.", "IconCheck"),
                new LoginGuarantee("Mêmes écrans, mêmes rôles", "Formez chaque utilisateur avec son propre profil.", "IconCustomers"),
                new LoginGuarantee("Aucun impact sur la vraie base", "Les documents imprimés portent le filigrane FORMATION.", "IconShield"),
            }
            : new[]
            {
                new LoginGuarantee("Accès par rôle", "Chaque utilisateur ne voit que ce qui le concerne.", "IconCustomers"),
                new LoginGuarantee("Fonctionne sans internet", "Votre base reste sur cet ordinateur et fonctionne hors ligne.", "IconLaptop"),
                new LoginGuarantee("Cloud en option", "Sauvegarde et consultation à distance, si vous l'activez.", "IconCloud"),
            };

        /// <summary>Identité de l'entreprise enregistrée (nom, initiales, logo), affichée sur
        /// l'écran de connexion.</summary>
        public bool HasCompanyIdentity { get; }
        /// <summary>
        /// The trimmed company name, or empty when there is no identity.
        /// </summary>
        public string CompanyDisplayName { get; }
        public string CompanyInitials { get; }
        /// <summary>
        /// Null when there is no identity, no logo, or the file failed to load.
        /// </summary>
        public Bitmap? CompanyLogo { get; }
        public bool HasCompanyLogo => CompanyLogo != null;

        /// <summary>Indique à l'affichage si une base locale existe sur ce poste.</summary>
        public bool HasLocalDatabase { get; }

        /// <summary>
        /// ShowBusyAnimation depends on this, so it is notified whenever the setting changes.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowBusyAnimation))]
        private bool _reduceMotion;

        /// <summary>
        /// The spinner shows only while busy and when reduced motion is off.
        /// </summary>
        public bool ShowBusyAnimation => IsBusy && !ReduceMotion;

        /// <summary>
        /// Translates a French source string through the shared localization service; used for
        /// progress steps, tooltips and composed warnings.
        /// </summary>
        private static string Tr(string french) => Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.TranslateText(french);

        /// <summary>Initiales du logo dérivé : première lettre des deux premiers mots.</summary>
        public static string Initials(string name)
        {
            // Splits on spaces, hyphens and apostrophes and keeps only words starting with a
            // letter or digit; "Atelier du Port" gives Atelier and du, so the result is "AD",
            // while a lone "&" is dropped.
            var words = name.Split(new[] { ' ', '-', '\'' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(w => w.Length > 0 && char.IsLetterOrDigit(w[0])).ToArray();
            // No usable word, including an empty name, gives the default pair.
            if (words.Length == 0) return "MG";
            // A single word gives its first two letters uppercased ("Boulangerie" gives "BO"); a
            // one-letter word is returned alone.
            if (words.Length == 1) return words[0].Length < 2 ? words[0].ToUpperInvariant() : words[0][..2].ToUpperInvariant();
            // Two or more words: the first letter of each of the first two words.
            return $"{char.ToUpperInvariant(words[0][0])}{char.ToUpperInvariant(words[1][0])}";
        }

        // ---- État système et base de données ---------------------------

        public bool HasClockWarning => ClockWarning.Length > 0;

        /// <summary>État de la pastille d'intégrité de la base de données.</summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(DatabaseStatusText)), NotifyPropertyChangedFor(nameof(DatabaseStatusColor)), NotifyPropertyChangedFor(nameof(IsDatabaseDamaged))]
        private LoginDatabaseState _databaseState;

        /// <summary>
        /// Also read by CompleteLogin to send an administrator to the backup settings after
        /// sign-in.
        /// </summary>
        public bool IsDatabaseDamaged => DatabaseState == LoginDatabaseState.Endommagee;
        /// <summary>Dernière sauvegarde, mot pour mot la même lecture que le tableau de bord.</summary>
        [ObservableProperty] private string _backupText = "Dernière sauvegarde : …";
        /// <summary>
        /// True when no successful verified backup was found or the backup query failed.
        /// </summary>
        [ObservableProperty] private bool _backupNever;
        /// <summary>
        /// Copied from DataProtectionService after a successful integrity check; empty means no
        /// clock warning.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(HasClockWarning))] private string _clockWarning = string.Empty;
        /// <summary>
        /// When not empty and the database is healthy, it replaces "Système opérationnel" in the
        /// status text and turns the pill orange.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(DatabaseStatusText)), NotifyPropertyChangedFor(nameof(DatabaseStatusColor))] private string _systemWarning = string.Empty;
        /// <summary>
        /// Set through ApplyCloudStatus; its three dependent display properties are notified on
        /// each change.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(CloudStatusText)), NotifyPropertyChangedFor(nameof(CloudStatusColor)), NotifyPropertyChangedFor(nameof(CloudStatusTooltip))] private LoginCloudState _cloudState = LoginCloudState.NonActive;
        /// <summary>
        /// A plain field, so any change must be followed by a manual CloudStatusTooltip
        /// notification, as ApplyCloudStatus does.
        /// </summary>
        private string _cloudDetail = string.Empty;

        /// <summary>
        /// The default arm covers LoginDatabaseState.Formation, the fixed state in training mode.
        /// </summary>
        public string DatabaseStatusText => DatabaseState switch
        {
            LoginDatabaseState.Verification => "Vérification du système…",
            LoginDatabaseState.BonEtat => SystemWarning.Length > 0 ? SystemWarning : "Système opérationnel",
            LoginDatabaseState.Endommagee => "Base de données inaccessible ou endommagée",
            _ => "Base de formation séparée de vos vraies données",
        };

        /// <summary>
        /// The colors follow the same state arms as DatabaseStatusText, with the default arm again
        /// serving formation.
        /// </summary>
        public string DatabaseStatusColor => DatabaseState switch
        {
            LoginDatabaseState.Verification => "#94A3B8",
            LoginDatabaseState.BonEtat => SystemWarning.Length > 0 ? StatusOrange : StatusGreen,
            LoginDatabaseState.Endommagee => StatusOrange,
            _ => "#A78BFA",
        };

        /// <summary>
        /// Vérifications d'état système (intégrité, dernière sauvegarde, espace disque), hors
        /// du thread d'affichage. <paramref name="integrityCheck"/> et <paramref name="lowDiskCheck"/>
        /// permettent de tester ces vérifications sans toucher la vraie base ni le vrai disque.
        /// </summary>
        public async Task LoadStatusAsync(Func<Task<bool>>? integrityCheck = null,
            Func<bool>? lowDiskCheck = null)
        {
            // The training database is never checked: DatabaseState keeps its Formation value and
            // only the backup line changes.
            if (_formation)
            {
                // Base fictive : rien à vérifier, l'état initial (sain/formation) tient.
                BackupText = "Réinitialisable à tout moment";
                BackupNever = false;
                return;
            }

            // Each of the three checks has its own try, so a failure in one still lets the others
            // update the screen.
            try
            {
                // The default check waits for the startup protection check rather than running a
                // new one.
                var healthy = integrityCheck is null
                    ? await DefaultIntegrityCheck()
                    : await integrityCheck();
                // An unhealthy result, or an exception in the catch below, marks the database
                // damaged.
                DatabaseState = healthy ? LoginDatabaseState.BonEtat : LoginDatabaseState.Endommagee;
                // Read only when the integrity check returned; it stays empty if that check threw.
                ClockWarning = DataProtectionService.ClockWarning ?? string.Empty;
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "LoginViewModel.LoadStatusAsync - intégrité");
                // An integrity check that throws is shown as a damaged database, not as still
                // verifying.
                DatabaseState = LoginDatabaseState.Endommagee;
            }

            try
            {
                // Loads every backup record into memory, keeps those with Statut "Ok" and a passed
                // integrity flag, and takes the latest date; casting to nullable makes Max return
                // null when none qualify.
                var latest = await Task.Run(() =>
                {
                    using var context = _contextFactory();
                    return context.BackupRecords.AsEnumerable()
                        .Where(b => b.Statut == "Ok" && b.IntegriteOk)
                        .Select(b => (DateTime?)b.Date).Max();
                });
                // Null drives the "never" wording both here and in the warning below.
                BackupNever = latest is null;
                // Formatted against local now, matching the local dates stored on backup records.
                BackupText = $"Dernière sauvegarde : {FormatBackupDate(latest, DateTime.Now)}";
                // L'âge se mesure en heure locale, comme la date enregistrée de la sauvegarde.
                if (latest is null)
                    SystemWarning = "Aucune sauvegarde réussie";
                else if (_utcNow().ToLocalTime() - latest.Value > BackupMaxAge)
                    SystemWarning = "Dernière sauvegarde de plus de 48 heures";
            }
            catch (Exception ex)
            {
                // A failed backup query is reported exactly like having no successful backup.
                LoggerService.LogException(ex, "LoginViewModel.LoadStatusAsync - sauvegardes");
                BackupNever = true;
                BackupText = "Dernière sauvegarde : jamais";
                SystemWarning = "Aucune sauvegarde réussie";
            }

            try
            {
                // By default, checks the folder holding the database file against a 50 MiB
                // threshold; a low disk is the negation of IsSufficient.
                var lowDisk = lowDiskCheck is null
                    ? await Task.Run(() => !BackupService.CheckDiskSpace(Path.GetDirectoryName(AppDbContext.DatabasePath)!, 50L * 1024 * 1024).IsSufficient)
                    : lowDiskCheck();
                // A low disk is added after any backup warning, with both parts translated and
                // joined by a middle dot, such as "Aucune sauvegarde réussie · Espace disque
                // faible".
                if (lowDisk)
                    SystemWarning = SystemWarning.Length > 0
                        ? Tr(SystemWarning) + " · " + Tr("Espace disque faible")
                        : "Espace disque faible";
            }
            catch (Exception ex)
            {
                // A failed disk check is only logged, and any backup warning already set stays in
                // place.
                LoggerService.LogException(ex, "LoginViewModel.LoadStatusAsync - disque");
            }
        }

        /// <summary>
        /// Traduit l'appairage et l'état de synchronisation en état affiché. Une installation
        /// jamais appairée reste « non activée » ; en attente, le poste reste « synchronisé »
        /// tant que le dernier contact est récent.
        /// </summary>
        public static LoginCloudState MapCloudState(bool paired, bool revoked, Cloud.CloudSyncState state, bool recentContact = true)
        {
            // Revocation wins over everything, even an unpaired installation, for example paired
            // false with state AccesRevoque gives AccesRevoque.
            if (revoked || state == Cloud.CloudSyncState.AccesRevoque) return LoginCloudState.AccesRevoque;
            // Apart from revocation, an unpaired station is "non activée" whatever the sync loop
            // reports.
            if (!paired) return LoginCloudState.NonActive;
            // A paired station in EnAttente shows synchronized only with recent contact; with
            // recentContact false it shows offline, and an unknown state shows as not activated.
            return state switch
            {
                Cloud.CloudSyncState.Connecte or Cloud.CloudSyncState.Synchronisation => LoginCloudState.Synchronise,
                Cloud.CloudSyncState.EnAttente => recentContact ? LoginCloudState.Synchronise : LoginCloudState.HorsLigne,
                Cloud.CloudSyncState.HorsLigne or Cloud.CloudSyncState.Erreur => LoginCloudState.HorsLigne,
                _ => LoginCloudState.NonActive,
            };
        }

        /// <summary>
        /// Each badge text matches a LoginCloudState; the default arm is NonActive.
        /// </summary>
        public string CloudStatusText => CloudState switch
        {
            LoginCloudState.Synchronise => "Cloud : synchronisé",
            LoginCloudState.HorsLigne => "Cloud : hors ligne",
            LoginCloudState.AccesRevoque => "Cloud : accès révoqué",
            _ => "Cloud : non activé",
        };

        /// <summary>
        /// Badge color per state, with the grey default for NonActive.
        /// </summary>
        public string CloudStatusColor => CloudState switch
        {
            LoginCloudState.Synchronise => "#16A34A",
            LoginCloudState.HorsLigne => "#D97706",
            LoginCloudState.AccesRevoque => "#DC2626",
            _ => "#94A3B8",
        };
        /// <summary>
        /// The state sentence comes first; the detail follows only for states other than NonActive,
        /// and the final sentence about local sign-in is always added.
        /// </summary>
        public string CloudStatusTooltip => Tr(CloudState switch
        {
            LoginCloudState.Synchronise => "Les opérations de ce poste sont envoyées au cloud.",
            LoginCloudState.HorsLigne => "Le cloud n'est pas joignable : les opérations attendent sur ce poste et partiront au retour de la connexion.",
            LoginCloudState.AccesRevoque => "L'accès de ce poste au cloud a été retiré : plus rien n'est envoyé. Voir Paramètres › Cloud après la connexion.",
            _ => "La sauvegarde et la consultation à distance ne sont pas activées sur ce poste.",
        }) + (_cloudDetail.Length > 0 && CloudState != LoginCloudState.NonActive ? " " + Tr(_cloudDetail) : string.Empty)
            + " " + Tr("La connexion se fait toujours sur cet ordinateur.");

        /// <summary>
        /// Feeds MapCloudState from a sync status and records a detail for the tooltip; the tooltip
        /// is notified by hand because _cloudDetail is not observable and CloudState may not
        /// change.
        /// </summary>
        public void ApplyCloudStatus(bool paired, bool revoked, Cloud.CloudStatus status)
        {
            // Only waiting or error states carry a detail; others clear it so a stale reason never
            // shows.
            _cloudDetail = status.State is Cloud.CloudSyncState.EnAttente or Cloud.CloudSyncState.Erreur
                ? status.Detail : string.Empty;
            // Contact is recent when the last sync is less than one HeavyInterval before now; a
            // status with no last sync is never recent.
            var recent = status.LastSyncUtc is { } sync && _utcNow() - sync < Cloud.CloudSync.HeavyInterval;
            CloudState = MapCloudState(paired, revoked, status.State, recent);
            OnPropertyChanged(nameof(CloudStatusTooltip));
        }

        /// <summary>Lit l'appairage et l'état de synchronisation du poste pour l'écran de
        /// connexion, sans aucun échange réseau.</summary>
        public void RefreshCloudState()
        {
            // Reads local state only: in formation, or without an installation file, pairing and
            // revocation stay false, so the badge is NonActive unless the sync loop itself reports
            // revocation.
            try
            {
                var paired = false;
                var revoked = false;
                if (!_formation && File.Exists(Cloud.CloudInstallation.FilePath))
                {
                    var installation = Cloud.CloudInstallation.Current;
                    paired = installation.IsPaired;
                    revoked = installation.Revoked;
                }
                ApplyCloudStatus(paired, revoked, Cloud.CloudSync.Status);
            }
            catch (Exception ex)
            {
                // Any read failure falls back to the disabled status, which shows "non activé".
                LoggerService.LogException(ex, "LoginViewModel.RefreshCloudState");
                ApplyCloudStatus(false, false, Cloud.CloudStatus.Disabled);
            }
        }

        /// <summary>Pastille d'intégrité : attend le contrôle de démarrage
        /// (DataProtectionService.StartupCheck) et renvoie vrai si la base est saine. Rien
        /// n'est réparé depuis cette vue.</summary>
        private static async Task<bool> DefaultIntegrityCheck()
        {
            // Awaits the shared startup check task, so the pill waits for that check to end
            // instead of repeating it.
            await DataProtectionService.StartupCheck;
            return !DataProtectionService.IsDatabaseCorrupted;
        }

        /// <summary>Même formulation que le tableau de bord : « aujourd'hui à 07:30 » /
        /// « hier à 18:15 » / « le 26/05/2026 à 07:30 », et « jamais » sans sauvegarde réussie.</summary>
        public static string FormatBackupDate(DateTime? when, DateTime now)
        {
            // The examples use local times, so a backup at 18:15 on the day before now gives "hier
            // à 18:15" and anything older gives the full date.
            if (when is not { } value) return "jamais";
            if (value.Date == now.Date) return $"aujourd'hui à {value:HH:mm}";
            if (value.Date == now.Date.AddDays(-1)) return $"hier à {value:HH:mm}";
            return $"le {value:dd/MM/yyyy} à {value:HH:mm}";
        }

        // ---- Formulaire de connexion -----------------------------------

        // Bloqué comme le formulaire quand le compte est verrouillé : aucun des deux chemins
        // (connexion, création d'entreprise) ne doit lancer une requête pendant le blocage.
        public bool CanEditForm => !IsBusy && !IsLocked;
        /// <summary>
        /// Same rule as CanEditForm: nothing can be submitted while busy or locked.
        /// </summary>
        public bool CanSubmit => CanEditForm;
        /// <summary>
        /// Hidden during a lock, when the password field is not usable.
        /// </summary>
        public bool ShowCapsLockWarning => CapsLockOn && !IsLocked;

        /// <summary>
        /// Trim drops the trailing space when the detail is empty, as for the field-missing errors
        /// in SubmitAsync.
        /// </summary>
        public string ErrorAnnouncement => HasError ? (ErrorTitle + " " + ErrorDetail).Trim() : string.Empty;

        /// <summary>
        /// Changing it does not save anything; the email is stored or forgotten only after a
        /// successful login.
        /// </summary>
        [ObservableProperty] private bool _rememberEmail;

        /// <summary>
        /// Label follows the visibility state for the toggle button.
        /// </summary>
        public string PasswordToggleLabel => IsPasswordVisible ? "Masquer le mot de passe" : "Afficher le mot de passe";

        [ObservableProperty, NotifyPropertyChangedFor(nameof(PasswordToggleLabel))]
        private bool _isPasswordVisible;

        [ObservableProperty] private bool _capsLockOn;

        /// <summary>
        /// Gates the form and the busy animation; every exit path of SubmitAsync resets it before
        /// returning.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(CanEditForm)), NotifyPropertyChangedFor(nameof(CanSubmit)), NotifyPropertyChangedFor(nameof(ShowCapsLockWarning)), NotifyPropertyChangedFor(nameof(ShowBusyAnimation))]
        private bool _isBusy;

        /// <summary>
        /// Updated step by step through SetBusyProgress during long logins.
        /// </summary>
        [ObservableProperty] private string _busyMessage = "Vérification…";
        [ObservableProperty, NotifyPropertyChangedFor(nameof(ErrorAnnouncement))] private bool _hasError;
        [ObservableProperty, NotifyPropertyChangedFor(nameof(ErrorAnnouncement))] private string _errorTitle = string.Empty;
        [ObservableProperty, NotifyPropertyChangedFor(nameof(ErrorAnnouncement))] private string _errorDetail = string.Empty;
        /// <summary>
        /// Raised after a failed attempt and cleared as soon as a non-empty password is typed.
        /// </summary>
        [ObservableProperty] private bool _passwordInvalid;

        /// <summary>
        /// Set by StartLock and cleared by Tick at expiry, by UseOtherEmail, or by a successful
        /// recovery for the same email.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(CanEditForm)), NotifyPropertyChangedFor(nameof(CanSubmit)), NotifyPropertyChangedFor(nameof(ShowCapsLockWarning))]
        private bool _isLocked;

        /// <summary>
        /// The end of the lock in UTC; Tick compares it with the injected clock.
        /// </summary>
        [ObservableProperty] private DateTime? _lockedUntilUtc;
        /// <summary>
        /// Text produced by LoginService.FormatRemaining on each tick; empty when unlocked.
        /// </summary>
        [ObservableProperty] private string _lockCountdownText = string.Empty;
        /// <summary>
        /// Spoken announcement, changed at most once per remaining minute.
        /// </summary>
        [ObservableProperty] private string _lockAnnouncement = string.Empty;

        // Demande d'inscription au cloud : la connexion admin locale qui suit positionne
        // MainViewModel.OpenSignupAfterLogin.
        private bool _signupRequested;

        /// <summary>
        /// Changing the email notifies CanEditForm and CanSubmit for bindings.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(CanEditForm)), NotifyPropertyChangedFor(nameof(CanSubmit))] private string _email = string.Empty;
        /// <summary>
        /// Only unchecking forgets the stored email; checking stores nothing until a login
        /// succeeds.
        /// </summary>
        partial void OnRememberEmailChanged(bool value)
        {
            // Décocher efface la mémoire, sauf pendant l'initialisation.
            if (!_initializing && !value) _preferences.Forget();
        }

        [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSubmit))] private string _password = string.Empty;
        /// <summary>
        /// Typing a new password removes the invalid-password marker left by the previous failure.
        /// </summary>
        partial void OnPasswordChanged(string value) { if (!string.IsNullOrEmpty(value)) PasswordInvalid = false; }

        /// <summary>
        /// -1 matches no real minute, so the first Tick after StartLock always announces.
        /// </summary>
        private int _lastAnnouncedMinute = -1;

        partial void OnCapsLockOnChanged(bool value) => OnPropertyChanged(nameof(ShowCapsLockWarning));

        /// <summary>
        /// Lets an authenticated local administrator archive this company and start a fresh
        /// installation; the host action does the archiving and opens the setup form.
        /// </summary>
        [RelayCommand]
        private async Task StartNewInstallation()
        {
            // Both fields are required because the same credentials prove administrator rights.
            if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrEmpty(Password))
            {
                ShowError("Créer une nouvelle entreprise", "Saisissez l'email et le mot de passe d'un administrateur de cet ordinateur, puis cliquez de nouveau sur « Créer une nouvelle entreprise ».");
                FocusEmailRequested?.Invoke();
                return;
            }
            var email = Email.Trim();
            var passwordText = Password;
            var now = _utcNow();
            // Only an authenticated "Administrateur" passes; a password or credential mismatch
            // counts toward lockout under its own reason code, while other statuses such as Locked
            // are refused without recording anything.
            var allowed = await Task.Run(() =>
            {
                using var context = _contextFactory();
                var check = LoginService.CheckLocal(context, email, passwordText, now);
                if (check.Status == LocalCheckStatus.Authenticated && check.User?.Role == "Administrateur")
                    return true;
                if (check.Status is LocalCheckStatus.PasswordMismatch or LocalCheckStatus.CredentialsMismatch)
                    LoginService.RecordFailure(context, email, now, "NOUVELLE_ENTREPRISE_REFUSEE");
                return false;
            });
            // Cleared whatever the outcome, after the check has used its captured copy.
            Password = string.Empty;

            if (!allowed)
            {
                ShowError("Créer une nouvelle entreprise", "Seul un administrateur de cet ordinateur peut repartir de zéro. Vérifiez l'email et le mot de passe saisis.");
                FocusPasswordRequested?.Invoke();
                return;
            }

            // A declined confirmation stops here, before the host archives anything.
            if (ConfirmAsync is not null && !await ConfirmAsync(
                "Créer une nouvelle entreprise archivera la base actuelle sur cet ordinateur pour lancer une nouvelle installation.\n\nSouhaitez-vous continuer ?"))
                return;

            // Does nothing when the host has not supplied the action.
            RequestNewInstallationAction?.Invoke();
        }

        [RelayCommand]
        private void TogglePasswordVisibility() => IsPasswordVisible = !IsPasswordVisible;

        [RelayCommand]
        private void OpenHelp() => OpenHelpAction?.Invoke(null);

        [RelayCommand]
        private void OpenConsultation() => RequestOpenConsultationAction?.Invoke();

        /// <summary>
        /// Falls back to the consultation window when the host has no dedicated company sign-in.
        /// </summary>
        [RelayCommand]
        private void OpenCompanySignIn() => (RequestOpenCompanySignInAction ?? RequestOpenConsultationAction)?.Invoke();
        public Action? OpenSupportAction { get; set; }

        [RelayCommand]
        private void OpenSupport() => OpenSupportAction?.Invoke();
        /// <summary>
        /// Opens help on the backup and security topic key.
        /// </summary>
        [RelayCommand]
        private void OpenRestoreHelp() => OpenHelpAction?.Invoke("09-sauvegardes-securite");

        // ---- Connexion -------------------------------------------------

        private void ClearError()
        {
            // Resets all three error fields, which also empties ErrorAnnouncement.
            HasError = false;
            ErrorTitle = string.Empty;
            ErrorDetail = string.Empty;
        }

        /// <summary>
        /// HasError is set last, so by the time the error becomes visible the title and detail are
        /// already filled.
        /// </summary>
        private void ShowError(string title, string detail)
        {
            ErrorTitle = title;
            ErrorDetail = detail;
            HasError = true;
        }

        /// <summary>
        /// Builds a new API client for the stored server URL with the sync handler factory when one
        /// is set, and disposes it after the call.
        /// </summary>
        private static async Task<Cloud.CloudLoginResponse> DefaultCloudLogin(string email, string password)
        {
            try
            {
                using var client = new Cloud.CloudApiClient(Cloud.CloudInstallation.Current.ServerUrl, Cloud.CloudSync.HandlerFactory?.Invoke());
                return await client.LoginAsync(email, password);
            }
            catch (Exception ex)
            {
                // Any exception, such as an unreachable server, is turned into a failed
                // NETWORK_ERROR response, so SubmitAsync never sees it throw.
                LoggerService.LogException(ex, "DefaultCloudLogin");
                return new Cloud.CloudLoginResponse(false, null, null, null, "Serveur Cloud injoignable.", "NETWORK_ERROR", true);
            }
        }

        /// <summary>
        /// Both the login button and the signup command go through SubmitAsync.
        /// </summary>
        [RelayCommand]
        private Task Login() => SubmitAsync();

        /// <summary>
        /// Evaluated on each read from the current installation; no change notification is raised
        /// for it here.
        /// </summary>
        public bool CanRegisterCompany => !IsFormationMode && !Cloud.CloudInstallation.Current.IsPaired;

        [RelayCommand]
        private Task RegisterCompany()
        {
            // Set before the field check and never reset in this class; it disables every cloud
            // step in SubmitAsync and ends up in MainViewModel.OpenSignupAfterLogin.
            _signupRequested = true;
            // Signup needs the local administrator's credentials, so empty fields stop before any
            // check runs.
            if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrEmpty(Password))
            {
                ShowError("Inscription d'une nouvelle entreprise", "Saisissez l'email et le mot de passe de l'administrateur de cet ordinateur, puis cliquez de nouveau sur « Inscrire mon entreprise au cloud ».");
                FocusEmailRequested?.Invoke();
                return Task.CompletedTask;
            }
            return SubmitAsync();
        }

        /// <summary>Étape affichée sous le bouton : chaque palier visible change le message.</summary>
        private void SetBusyProgress(string message)
        {
            // Can be called from bootstrap code running on a background thread, so when an
            // Avalonia application is running the update is posted to the UI thread.
            var text = Tr(message);
            if (Avalonia.Application.Current is not null)
                Avalonia.Threading.Dispatcher.UIThread.Post(() => BusyMessage = text);
            else
                BusyMessage = text;
        }

        /// <summary>
        /// Bootstrap is possible only outside formation and signup, and only when some cloud path
        /// exists: an injected bootstrap, the default login client, or a sync handler factory.
        /// </summary>
        private bool ShouldRunCloudBootstrap()
            => !_formation && !_signupRequested
               && (CloudBootstrapAsync is not null || _usesDefaultCloudLogin
                   || Cloud.CloudSync.HandlerFactory is not null);

        /// <summary>Vrai quand ce poste est déjà appairé au tenant visé et encore en service :
        /// le rattachement complet peut alors se limiter à une synchronisation rapide.</summary>
        private static bool IsPairedToTenant(string? tenantId)
        {
            // Without an installation file the station counts as unpaired.
            if (!File.Exists(Cloud.CloudInstallation.FilePath)) return false;
            var installation = Cloud.CloudInstallation.Current;
            if (!installation.IsPaired || installation.Revoked) return false;
            // A blank tenant matches any paired tenant; otherwise the stored tenant must match the
            // trimmed id, ignoring case.
            if (!string.IsNullOrWhiteSpace(tenantId)
                && !string.Equals(installation.TenantId, tenantId.Trim(), StringComparison.OrdinalIgnoreCase))
                return false;
            // The station secret must also be readable from a supported secret store, or a quick
            // sync would not be possible.
            return Cloud.CloudSecretStore.Current.IsSupported
                && !string.IsNullOrWhiteSpace(Cloud.CloudSecretStore.LoadText("secret-poste"));
        }

        /// <summary>
        /// Avant toute écriture locale, repère une autre entreprise dans la base du poste.
        /// Si la confirmation est refusée, rien n'est importé ni effacé : la base reste celle
        /// de l'entreprise précédente. Si l'archivage échoue, la connexion s'arrête aussi
        /// avant création, rapatriement ou ouverture de session.
        /// </summary>
        private async Task<(bool Continue, bool SwitchedCompany)> ResolveCompanyConflictIfAnyAsync(
            Cloud.CloudCompanyDto targetCompany,
            string? loginEmail)
        {
            // The comparison reads the local database, so it runs off the UI thread with its own
            // context.
            var conflict = await Task.Run(() =>
            {
                using var context = _contextFactory();
                return LoginService.DetectCompanyConflict(context, targetCompany, loginEmail);
            });
            // No other company is present: continue without any switch.
            if (conflict is null) return (true, false);
            // Used in messages only; an unnamed target is called "cette entreprise".
            var targetName = string.IsNullOrWhiteSpace(targetCompany.Name) ? "cette entreprise" : targetCompany.Name.Trim();
            // Without a confirmation delegate, the archive step runs directly.
            if (ConfirmAsync is not null)
            {
                var accepted = await ConfirmAsync(
                    $"Cet ordinateur contient actuellement les données locales d'une autre entreprise (« {conflict.LocalCompanyName} »).\n\n" +
                    $"Pour ouvrir « {targetName} » sans mélanger les données, l'ancienne base va être archivée en sécurité (dans le dossier archives) " +
                    $"puis les données de « {targetName} » seront téléchargées depuis le Cloud.\n\n" +
                    $"Souhaitez-vous continuer ?");
                if (!accepted)
                {
                    ShowError("Connexion annulée", "Les données locales actuelles ont été conservées intactes.");
                    return (false, false);
                }
            }
            // Without an archive delegate the login stops, so two companies' data are never mixed.
            if (ResetDatabaseForCompanySwitch is null)
            {
                ShowError("Autre entreprise détectée sur cet ordinateur",
                    $"Cette base locale appartient à « {conflict.LocalCompanyName} ». Archivez ou réinitialisez la base avant de vous connecter à « {targetName} » afin d'éviter tout mélange de données.");
                return (false, false);
            }
            SetBusyProgress("Archivage sécurisé de l'ancienne base locale…");
            // The host archive runs on a worker thread; false means the old base is still in place
            // and login stops.
            var removed = await Task.Run(() => ResetDatabaseForCompanySwitch());
            if (!removed)
            {
                ShowError("Changement d'entreprise impossible", "L'ancienne base locale n'a pas pu être archivée. Rien n'a été modifié afin d'éviter tout mélange de données.");
                return (false, false);
            }
            // SwitchedCompany true makes the following bootstrap a full download.
            return (true, true);
        }

        /// <summary>
        /// À la connexion (déjà authentifié au Cloud, sans double saisie), rattache le poste
        /// au tenant de l'utilisateur et télécharge ses données avant l'ouverture de la session.
        /// </summary>
        private async Task<(bool Continue, User User)> RunCloudBootstrapAtLoginAsync(
            User currentUser, string email, string password, string? tenantId, bool forceBootstrap)
        {
            // When no cloud path applies, the current user is returned unchanged and login
            // continues.
            if (!ShouldRunCloudBootstrap())
                return (true, currentUser);

            // A missing tenant from the caller falls back to the one stored in AppConfig.
            var targetTenant = string.IsNullOrWhiteSpace(tenantId) ? AppConfig.CloudTenantId : tenantId.Trim();
            // A full download is needed when forced or when the station is not yet paired to this
            // tenant; otherwise a quick sync is enough.
            var needsFull = forceBootstrap || !IsPairedToTenant(targetTenant);
            SetBusyProgress(needsFull
                ? "Connexion au Cloud et téléchargement des données de l'entreprise…"
                : "Synchronisation rapide des données…");

            Cloud.CloudLoginBootstrapResult bootstrapResult;
            // An injected bootstrap is awaited directly; the default one runs on a worker thread
            // and reports its steps through SetBusyProgress.
            if (CloudBootstrapAsync is not null)
            {
                bootstrapResult = await CloudBootstrapAsync(email, password, targetTenant, needsFull, SetBusyProgress);
            }
            else
            {
                bootstrapResult = await Task.Run(() => Cloud.CloudSync.EnsurePairedAndBootstrapAtLoginAsync(
                    email, password, targetTenant, needsFull, SetBusyProgress));
            }
            // Only an explicit refusal counts as failure here; a network error, or a failure
            // without a message, lets the login go on with local data.
            if (!bootstrapResult.Paired && !bootstrapResult.IsNetworkError
                && !string.IsNullOrWhiteSpace(bootstrapResult.ErrorMessage))
            {
                // Products, sales or purchase orders count as existing local data.
                var localDataExists = await Task.Run(() =>
                {
                    using var ctx = _contextFactory();
                    return ctx.Products.Any() || ctx.Sales.Any() || ctx.PurchaseOrders.Any();
                });
                // Rattachement complet requis ou base locale vide : arrêt.
                if (needsFull || !localDataExists)
                {
                    ShowError("Impossible de charger les données Cloud", bootstrapResult.ErrorMessage);
                    return (false, currentUser);
                }
                LoggerService.LogWarning("CLOUD",
                    "Rattachement Cloud refusé à la connexion : " + bootstrapResult.ErrorMessage);
            }

            // Configuration et compte relus depuis la base, éventuellement mise à jour par le
            // téléchargement des données.
            var refreshed = await Task.Run(() =>
            {
                using var ctx = _contextFactory();
                // The download may have changed company settings and the user's role, so both are
                // read again before the session opens.
                AppConfig.LoadFromDatabase(ctx);
                var normalized = LoginService.NormalizeEmail(email);
                return ctx.Users.FirstOrDefault(u => u.Email.ToLower() == normalized);
            });
            // Pairing may have changed during the bootstrap, so the badge is refreshed.
            RefreshCloudState();
            // If the account cannot be found again, the user known before the bootstrap is kept.
            return (true, refreshed ?? currentUser);
        }

        /// <summary>Vérification de connexion, étape par étape. Le message affiché sous le
        /// bouton suit les étapes — logique locale, puis Cloud en retour seulement s'il n'y a
        /// pas de compte local : aucun spinner figé sans indication.</summary>
        private async Task SubmitAsync()
        {
            // Ignores submissions while busy or locked, including double clicks.
            if (!CanSubmit) return;
            ClearError();
            PasswordInvalid = false;

            // The email is trimmed but the password is used exactly as typed.
            var email = Email?.Trim() ?? string.Empty;
            var password = Password ?? string.Empty;
            // Empty fields stop before any database or cloud call and move focus to the missing
            // field.
            if (email.Length == 0) { ShowError("Saisissez votre adresse email.", string.Empty); FocusEmailRequested?.Invoke(); return; }
            if (password.Length == 0) { ShowError("Saisissez votre mot de passe.", string.Empty); FocusPasswordRequested?.Invoke(); return; }

            // Set directly rather than through SetBusyProgress because this part runs on the UI
            // thread.
            BusyMessage = Tr("Vérification…");
            IsBusy = true;
            try
            {
                // One timestamp is used for the whole attempt, so failure records and lock times
                // are consistent.
                var now = _utcNow();
                var localCheck = await Task.Run(() =>
                {
                    using var context = _contextFactory();
                    return LoginService.CheckLocal(context, email, password, now);
                });

                // An account already locked goes straight to the countdown, using
                // LoginService.LockDuration from now when no end time is returned.
                if (localCheck.Status == LocalCheckStatus.Locked)
                {
                    IsBusy = false;
                    Password = string.Empty;
                    StartLock(localCheck.LockedUntilUtc ?? (now + LoginService.LockDuration));
                    return;
                }

                // Compte local valide : rafraîchissement éventuel depuis le Cloud, puis ouverture de session.
                if (localCheck.Status == LocalCheckStatus.Authenticated && localCheck.User is not null)
                {
                    // Replaced by the cloud-updated user when the refresh below succeeds.
                    var effectiveUser = localCheck.User;
                    // A blank stored tenant becomes null, meaning no known tenant.
                    var targetTenantId = string.IsNullOrWhiteSpace(AppConfig.CloudTenantId) ? null : AppConfig.CloudTenantId;
                    // Rafraîchit le rôle depuis le Cloud (suspension, révocation).
                    var switchedCompany = false;
                    // Read once here; the refresh runs when the station is paired, not stopped and
                    // not revoked, or when a tenant is configured, and some cloud path is
                    // available.
                    var installation = Cloud.CloudInstallation.Current;
                    if (!_formation && !_signupRequested
                        && ((installation.IsPaired && installation.StoppedAtUtc is null && !installation.Revoked)
                            || !string.IsNullOrWhiteSpace(targetTenantId))
                        && (CloudBootstrapAsync is not null || _usesDefaultCloudLogin
                            || Cloud.CloudSync.HandlerFactory is not null
                            || installation.IsPaired))
                    {
                        try
                        {
                            // Races the cloud login against 4 seconds; when the delay wins, the
                            // login goes on with the local account and the late cloud result is
                            // never used.
                            var loginTask = _cloudLogin(email, password);
                            var completed = await Task.WhenAny(loginTask, Task.Delay(TimeSpan.FromSeconds(4)));
                            if (completed == loginTask)
                            {
                                var refresh = await loginTask;
                                // A full success updates the tenant, checks for another company on
                                // this station, and lets ApplyCloudLogin update the local account
                                // from the cloud data.
                                if (refresh.Success && refresh.User is not null && refresh.Company is not null)
                                {
                                    targetTenantId = refresh.Company.TenantId;
                                    var conflictCheck = await ResolveCompanyConflictIfAnyAsync(refresh.Company, email);
                                    // A refused or failed company switch ends the attempt with the
                                    // local database unchanged.
                                    if (!conflictCheck.Continue)
                                    {
                                        IsBusy = false;
                                        Password = string.Empty;
                                        return;
                                    }
                                    switchedCompany = conflictCheck.SwitchedCompany;
                                    var user = await Task.Run(() =>
                                    {
                                        using var context = _contextFactory();
                                        return LoginService.ApplyCloudLogin(context, email, password,
                                            refresh.User, refresh.Company, now);
                                    });
                                    effectiveUser = user;
                                }
                                else if (refresh.Code is "COMPTE_SUSPENDU" or "ACCES_REVOQUE")
                                {
                                    // A suspended or revoked cloud account blocks the login even
                                    // though the local password is valid; any other cloud failure
                                    // is ignored.
                                    IsBusy = false;
                                    Password = string.Empty;
                                    ShowError("Accès suspendu ou révoqué.", refresh.Error ?? "Votre accès au cloud a été suspendu ou révoqué par un administrateur.");
                                    return;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A thrown cloud error is treated as being offline and the local login
                            // continues.
                            LoggerService.LogWarning("CLOUD",
                                "Rafraîchissement du rôle à la connexion ignoré (hors ligne) : " + ex.Message);
                        }
                    }
                    // Succès local enregistré seulement quand le Cloud n'a pas déjà mis à jour le compte.
                    if (ReferenceEquals(effectiveUser, localCheck.User))
                    {
                        // Reference identity shows whether the cloud path replaced the user; when
                        // it did not, the local success is recorded here.
                        await Task.Run(() =>
                        {
                            using var context = _contextFactory();
                            LoginService.RecordLocalSuccess(context, effectiveUser);
                        });
                    }

                    // Mot de passe provisoire : le rattachement Cloud attend le changement de mot
                    // de passe, qui active aussi le compte sur le Cloud.
                    if (effectiveUser.MustChangePassword)
                    {
                        // With a provisional password the bootstrap is delayed: the pending fields
                        // tell SaveForcedPassword which tenant to use and whether a full download
                        // is needed.
                        _pendingPreviousPassword = password;
                        _pendingCloudTenantId = targetTenantId;
                        _pendingCloudCompanyName = AppConfig.CompanyName;
                        _pendingNeedsBootstrap = switchedCompany || !IsPairedToTenant(targetTenantId);
                        IsBusy = false;
                        Password = string.Empty;
                        // The email is remembered or forgotten now, before the password change
                        // finishes.
                        if (RememberEmail) _preferences.Remember(email); else _preferences.Forget();
                        // Because MustChangePassword is set, CompleteLogin switches to
                        // forced-change mode instead of opening the main window.
                        CompleteLogin(effectiveUser);
                        return;
                    }

                    // Bootstrap runs outside formation and signup, while the installation is not
                    // stopped, and only when there is a reason: a switched company, a known
                    // tenant, or an existing pairing.
                    if (!_formation && !_signupRequested
                        && Cloud.CloudInstallation.Current.StoppedAtUtc is null
                        && (switchedCompany || !string.IsNullOrWhiteSpace(targetTenantId) || IsPairedToTenant(null))
                        && ShouldRunCloudBootstrap())
                    {
                        // A company switch or a missing pairing to the tenant forces a full
                        // download.
                        var bootstrap = await RunCloudBootstrapAtLoginAsync(
                            effectiveUser, email, password, targetTenantId,
                            switchedCompany || !IsPairedToTenant(targetTenantId));
                        // A refused bootstrap leaves the user on the login screen with the error
                        // already shown.
                        if (!bootstrap.Continue)
                        {
                            IsBusy = false;
                            Password = string.Empty;
                            return;
                        }
                        effectiveUser = bootstrap.User;
                    }
                    else if (!_formation && !_signupRequested
                             && Cloud.CloudInstallation.Current.StoppedAtUtc is null
                             && !ShouldRunCloudBootstrap() && !IsPairedToTenant(targetTenantId))
                    {
                        // Copies are captured for the background task, which tries to pair or
                        // register automatically while the login goes on without waiting for it.
                        var verifiedEmail = email;
                        var verifiedPassword = password;
                        var expectedTenant = targetTenantId;
                        _ = Task.Run(() => Cloud.CloudSync.TryAutoPairOrRegisterAsync(
                            verifiedEmail, verifiedPassword, default, expectedTenant));
                    }

                    // Garde le mot de passe pour un éventuel changement obligatoire (expiration).
                    _pendingPreviousPassword = password;
                    // Kept in _pendingPreviousPassword above so an expired password can still be
                    // changed on the cloud later.
                    IsBusy = false;
                    Password = string.Empty;
                    // The email is remembered only on this success path and the other completed
                    // logins.
                    if (RememberEmail) _preferences.Remember(email); else _preferences.Forget();
                    CompleteLogin(effectiveUser);
                    return;
                }

                // Inscription demandée sans compte local valide : l'inscription exige
                // l'administrateur local.
                if (_signupRequested)
                {
                    // Signup requires the local administrator, so there is no cloud fallback and
                    // the failure is not counted toward lockout.
                    IsBusy = false; Password = string.Empty; PasswordInvalid = true;
                    ShowError("Compte administrateur local introuvable",
                        "Pour inscrire cette entreprise au cloud, vous devez vous connecter avec le compte administrateur local existant de cet ordinateur.");
                    FocusEmailRequested?.Invoke();
                    return;
                }

                // In training there is no cloud fallback, so any local failure ends with the
                // generic message and nothing is recorded.
                if (_formation)
                {
                    IsBusy = false; Password = string.Empty; PasswordInvalid = true;
                    ShowError("Adresse email ou mot de passe incorrect.", "Vérifiez vos informations puis réessayez.");
                    FocusPasswordRequested?.Invoke();
                    return;
                }

                // Pas de compte local valide : vérification auprès du Cloud.
                SetBusyProgress("Vérification du compte sur le Cloud…");
                // Reached only for a non-formation login with no valid local account.
                Cloud.CloudLoginResponse cloudResult;
                try
                {
                    // A thrown exception from an injected delegate becomes the same failed
                    // NETWORK_ERROR response as the default client returns.
                    cloudResult = await _cloudLogin(email, password);
                }
                catch (Exception ex)
                {
                    LoggerService.LogException(ex, "LoginViewModel.Login - Cloud fallback");
                    cloudResult = new Cloud.CloudLoginResponse(false, null, null, null, "Serveur Cloud injoignable.", "NETWORK_ERROR", true);
                }

                // A cloud account with no valid local account: after the conflict check,
                // ApplyCloudLogin writes the user into the local database.
                if (cloudResult.Success && cloudResult.User is not null && cloudResult.Company is not null)
                {
                    var conflictCheck = await ResolveCompanyConflictIfAnyAsync(cloudResult.Company, email);
                    if (!conflictCheck.Continue)
                    {
                        IsBusy = false;
                        Password = string.Empty;
                        return;
                    }
                    var switchedCompany = conflictCheck.SwitchedCompany;

                    // Runs on a worker thread with its own context, as every database step in this
                    // method does.
                    var user = await Task.Run(() =>
                    {
                        using var context = _contextFactory();
                        return LoginService.ApplyCloudLogin(context, email, password, cloudResult.User, cloudResult.Company, now);
                    });

                    // Same provisional-password handling as the local path, with the tenant and
                    // company name taken from the cloud response.
                    if (user.MustChangePassword)
                    {
                        _pendingPreviousPassword = password;
                        _pendingCloudTenantId = cloudResult.Company.TenantId;
                        _pendingCloudCompanyName = cloudResult.Company.Name;
                        _pendingNeedsBootstrap = switchedCompany || !IsPairedToTenant(cloudResult.Company.TenantId);
                        IsBusy = false;
                        Password = string.Empty;
                        if (RememberEmail) _preferences.Remember(email); else _preferences.Forget();
                        CompleteLogin(user);
                        return;
                    }

                    // Unlike the local path, this only needs ShouldRunCloudBootstrap, because the
                    // cloud response always supplies the tenant.
                    if (ShouldRunCloudBootstrap())
                    {
                        var bootstrap = await RunCloudBootstrapAtLoginAsync(
                            user, email, password, cloudResult.Company.TenantId,
                            switchedCompany || !IsPairedToTenant(cloudResult.Company.TenantId));
                        if (!bootstrap.Continue)
                        {
                            IsBusy = false;
                            Password = string.Empty;
                            return;
                        }
                        user = bootstrap.User;
                    }

                    // Kept so an expired password can be changed on the cloud after CompleteLogin.
                    _pendingPreviousPassword = password;
                    IsBusy = false;
                    Password = string.Empty;
                    if (RememberEmail) _preferences.Remember(email); else _preferences.Forget();
                    CompleteLogin(user);
                    return;
                }

                // Échec final : l'échec est compté pour le verrouillage.
                DateTime? lockedUntilUtc = null;
                // Every final failure counts toward lockout, under the cloud code or a generic
                // reason; a non-null result means this failure started a lock.
                await Task.Run(() =>
                {
                    using var context = _contextFactory();
                    lockedUntilUtc = LoginService.RecordFailure(context, email, now, cloudResult.Code ?? "ECHEC_CONNEXION");
                });
                IsBusy = false;
                Password = string.Empty;
                PasswordInvalid = true;
                if (lockedUntilUtc is not null)
                {
                    // A new lock replaces the error message with the countdown.
                    StartLock(lockedUntilUtc.Value);
                    return;
                }
                // Messages are chosen from the cloud code, or from the error text compared
                // case-insensitively.
                if (cloudResult.Code == "MOT_DE_PASSE_INCORRECT" || (cloudResult.Error?.Contains("Mot de passe incorrect", StringComparison.OrdinalIgnoreCase) ?? false))
                {
                    ShowError("Mot de passe incorrect.", "Vérifiez votre mot de passe puis réessayez.");
                    FocusPasswordRequested?.Invoke();
                }
                else if (cloudResult.Code == "COMPTE_INEXISTANT" || (cloudResult.Error?.Contains("Compte inexistant", StringComparison.OrdinalIgnoreCase) ?? false))
                {
                    // The cloud has no such account but a local one exists with another password,
                    // so it is not reported as nonexistent.
                    if (localCheck.Status == LocalCheckStatus.PasswordMismatch)
                    {
                        ShowError("Adresse email ou mot de passe incorrect.", "Vérifiez vos informations puis réessayez.");
                        FocusPasswordRequested?.Invoke();
                    }
                    else
                    {
                        ShowError("Compte inexistant.", "Aucun compte n'est associé à cette adresse email.");
                        FocusEmailRequested?.Invoke();
                    }
                }
                else if (cloudResult.IsNetworkError)
                {
                    // Cloud injoignable : même message, sans révéler si le compte existe.
                    if (localCheck.Status == LocalCheckStatus.PasswordMismatch)
                        ShowError("Adresse email ou mot de passe incorrect.", "Vérifiez vos informations puis réessayez.");
                    else
                        ShowError("Adresse email ou mot de passe incorrect.", "Vérifiez vos informations puis réessayez.");
                    // Both branches show the same wording, and the focus goes to the password.
                    FocusPasswordRequested?.Invoke();
                }
                else
                {
                    // Any other cloud error text becomes the title, with the generic message as
                    // fallback.
                    ShowError(cloudResult.Error ?? "Adresse email ou mot de passe incorrect.", "Vérifiez vos informations puis réessayez.");
                    FocusPasswordRequested?.Invoke();
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // Shows the exception message as the detail without logging it.
                IsBusy = false; Password = string.Empty;
                ShowError("Adresse email ou mot de passe incorrect.", ex.Message);
            }
            catch (Exception ex)
            {
                // Unexpected errors are logged and shown with the CNX support code.
                LoggerService.LogException(ex, "LoginViewModel.Login");
                IsBusy = false; Password = string.Empty;
                ShowError("La connexion n'a pas pu être vérifiée.", UserError.WithCode("Réessayez ; si le problème continue, redémarrez le logiciel.", "CNX"));
                FocusPasswordRequested?.Invoke();
            }
        }

        // Session ouverte, au bon endroit selon la sécurité réelle : changement de mot de
        // passe d'abord (première connexion avec un mot de passe provisoire, ou expiration
        // par délai d'AppConfig.PasswordExpirationDays — 0 = jamais).
        private void CompleteLogin(User user)
        {
            // The session user is set before the password check, so it is already set while the
            // forced change is shown.
            CurrentSession.CurrentUser = user;
            // Compares local calendar days: with 90 configured and the last change, or the
            // creation date if none, 90 days ago, 90 >= 90 means expired; 0 turns expiration off.
            var expired = AppConfig.PasswordExpirationDays > 0
                && (DateTime.Now.Date - (user.PasswordChangedAt ?? user.DateCreation).Date).TotalDays >= AppConfig.PasswordExpirationDays;
            if (user.MustChangePassword || expired)
            {
                // Kept for SaveForcedPassword, which updates this account by Id.
                _pendingUser = user;
                ForcedReasonMessage = user.MustChangePassword
                    ? "Vous devez obligatoirement modifier votre mot de passe provisoire avant de continuer."
                    : $"Votre mot de passe a expiré (délai de {AppConfig.PasswordExpirationDays} jours dépassé). Veuillez en choisir un nouveau.";
                // Switching this on shows the forced-change form; the main window is not opened
                // yet.
                IsMustChangePasswordMode = true;
                return;
            }
            // Base endommagée : l'administrateur est conduit aux paramètres de sauvegarde
            // après la connexion.
            if (IsDatabaseDamaged && user.IsAdmin)
                DataProtectionService.OpenBackupSettingsAfterLogin = true;
            // Inscription au cloud demandée : l'écran d'inscription s'ouvre après la connexion.
            MainViewModel.OpenSignupAfterLogin = _signupRequested;
            // The static flags set just above are read by the main window after it opens; without
            // a host action, nothing opens.
            RequestOpenMainWindowAction?.Invoke();
        }

        // ---- Verrouillage ----------------------------------------------

        /// <summary>Repère un compte encore verrouillé à l'ouverture de l'écran (email
        /// mémorisé). Une erreur de lecture laisse l'écran utilisable.</summary>
        public void RefreshLockState()
        {
            // Runs on the calling thread with its own context; any error is logged and leaves the
            // form usable.
            try
            {
                if (string.IsNullOrWhiteSpace(Email)) return;
                using var context = _contextFactory();
                // A non-null result means the typed email is still locked, and its countdown
                // restarts.
                var until = LoginService.LockedUntil(context, Email, _utcNow());
                if (until is not null) StartLock(until.Value);
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "LoginViewModel.RefreshLockState");
            }
        }

        /// <summary>
        /// Clears any error so the lock panel is the only message, then ticks once so the countdown
        /// text is filled at once.
        /// </summary>
        private void StartLock(DateTime untilUtc)
        {
            ClearError();
            PasswordInvalid = false;
            LockedUntilUtc = untilUtc;
            IsLocked = true;
            _lastAnnouncedMinute = -1;
            Tick();
        }

        /// <summary>Actualise le compte à rebours ; appelé par la minuterie de l'affichage et
        /// testable directement. En fin de blocage, l'écran revient au formulaire.</summary>
        public void Tick()
        {
            // Does nothing when there is no lock, so a timer can keep calling it.
            if (!IsLocked || LockedUntilUtc is not { } until) return;
            var remaining = until - _utcNow();
            // At expiry the lock fields reset, the screen announces that login is possible again,
            // and the focus returns to the password.
            if (remaining <= TimeSpan.Zero)
            {
                IsLocked = false;
                LockedUntilUtc = null;
                LockCountdownText = string.Empty;
                LockAnnouncement = "La connexion est de nouveau possible.";
                FocusPasswordRequested?.Invoke();
                return;
            }
            // Refreshed on every tick, while the announcement below changes only once a minute.
            LockCountdownText = LoginService.FormatRemaining(remaining);
            // Annonce : un seul énoncé par minute restante.
            var minute = (int)Math.Ceiling(remaining.TotalMinutes);
            // Minutes round up: 4 min 10 s gives 5 ("5 minutes"), exactly 4 min gives 4, and 30 s
            // gives 1, with the singular "minute".
            if (minute != _lastAnnouncedMinute)
            {
                _lastAnnouncedMinute = minute;
                LockAnnouncement = $"Connexion temporairement bloquée. Réessayez dans {minute} minute{(minute > 1 ? "s" : string.Empty)}.";
            }
        }

        /// <summary>
        /// Clears only the on-screen lock so another email can be typed; if CheckLocal later
        /// reports the same account as Locked, StartLock shows the countdown again.
        /// </summary>
        [RelayCommand]
        private void UseOtherEmail()
        {
            IsLocked = false;
            LockedUntilUtc = null;
            LockCountdownText = string.Empty;
            Email = string.Empty;
            Password = string.Empty;
            ClearError();
            FocusEmailRequested?.Invoke();
        }

        // ---- Retour de la base de formation à la base réelle -----------

        [RelayCommand]
        private async Task LeaveTraining()
        {
            // Only available in training mode.
            if (!_formation) return;
            // A declined confirmation leaves training untouched.
            if (ConfirmAsync is not null && !await ConfirmAsync(
                "Revenir à la base réelle ?\n\nLe logiciel va redémarrer sur votre vraie base. La base de formation est conservée pour une prochaine séance."))
                return;
            try
            {
                // The restart is asked for only after Leave has returned without throwing.
                Commissioning.TrainingModeService.Leave(CurrentSession.CurrentUser);
                RestartApplication?.Invoke();
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "LoginViewModel.LeaveTraining");
                // A failure is logged and shown only when the host supplied a message delegate.
                if (ShowMessageAsync is not null)
                    await ShowMessageAsync(UserError.WithCode("Le retour à la base réelle n'a pas pu se faire. Redémarrez le logiciel.", "CNX"));
            }
        }

        // ---- Changement obligatoire du mot de passe ---------------------

        [ObservableProperty] private bool _isMustChangePasswordMode;
        /// <summary>
        /// Both fields are cleared after a successful change.
        /// </summary>
        [ObservableProperty] private string _forcedNewPassword = string.Empty;
        [ObservableProperty] private string _forcedConfirmPassword = string.Empty;
        /// <summary>
        /// Default text that CompleteLogin replaces with the provisional or expiry reason.
        /// </summary>
        [ObservableProperty] private string _forcedReasonMessage = "Vous devez modifier votre mot de passe provisoire avant d'accéder au logiciel.";

        // Hachage et écriture sur un thread de fond, comme SubmitAsync.
        [RelayCommand]
        private async Task SaveForcedPassword()
        {
            // Validates first, then changes the password on the cloud, then locally, then runs the
            // delayed bootstrap, and only at the end opens the main window.
            ClearError();
            var pass = ForcedNewPassword ?? string.Empty;
            // The password rules come first, then the confirmation match, then the pending user,
            // so the shown error is the first rule that fails.
            if (!PasswordHelper.ValidatePassword(pass, out var pwdError))
            {
                ShowError(pwdError ?? "Mot de passe non conforme.", string.Empty);
                return;
            }
            if (pass != (ForcedConfirmPassword ?? string.Empty))
            {
                ShowError("Les deux mots de passe ne correspondent pas.", string.Empty);
                return;
            }
            // Without a pending user from CompleteLogin, nothing can be saved.
            if (_pendingUser is null)
            {
                ShowError("La session a expiré.", "Reconnectez-vous.");
                return;
            }

            // The step message is set before IsBusy, and the finally block clears IsBusy on every
            // exit.
            SetBusyProgress("Enregistrement du nouveau mot de passe…");
            IsBusy = true;
            try
            {
                // Id and email are copied so the background work does not read the field.
                var userId = _pendingUser.Id;
                var pendingEmail = _pendingUser.Email;

                // Le changement de mot de passe se fait d'abord sur le Cloud — c'est lui qui
                // crée et active le compte.
                if (!string.IsNullOrWhiteSpace(_pendingPreviousPassword) && !_formation && ShouldRunCloudBootstrap())
                {
                    // Runs only when an old password is known and a cloud path exists.
                    SetBusyProgress("Activation du compte sur le Cloud…");
                    (bool Success, string? Error, string? Code, bool IsNetworkError) result;
                    // An injected delegate is awaited directly; the default sync call runs on a
                    // worker thread.
                    if (CloudChangePasswordAsync is not null)
                    {
                        result = await CloudChangePasswordAsync(pendingEmail, _pendingPreviousPassword, pass);
                    }
                    else
                    {
                        result = await Task.Run(() => Cloud.CloudSync.TrySyncPasswordChangeWithDetailAsync(
                            pendingEmail, _pendingPreviousPassword, pass));
                    }
                    // Refus explicite du Cloud : rien n'est modifié sur ce poste. Cloud
                    // injoignable ou compte absent du Cloud : le changement local se fait quand même.
                    if (!result.Success && !result.IsNetworkError
                        && !string.Equals(result.Code, "COMPTE_INEXISTANT", StringComparison.OrdinalIgnoreCase))
                    {
                        // An explicit cloud refusal stops before any local write; an unreachable
                        // cloud or an account missing on the cloud lets the local change go ahead.
                        ShowError("Changement de mot de passe refusé", result.Error ?? "Choisissez un autre mot de passe puis réessayez.");
                        return;
                    }
                }

                // Looks the user up again by Id in a new context; null means the account was
                // deleted after login.
                var updated = await Task.Run(() =>
                {
                    using var context = _contextFactory();
                    var u = context.Users.Find(userId);
                    if (u is null) return null;
                    // Stores the new hash, clears the provisional flag and stamps the change time
                    // in local time, which the expiry rule in CompleteLogin reads.
                    u.MotDePasseHash = PasswordHelper.HashPassword(pass);
                    u.MustChangePassword = false;
                    u.PasswordChangedAt = DateTime.Now;
                    context.SaveChanges();
                    // The audit entry is written after SaveChanges, with the same context.
                    AuditService.Log("Securite", "PASSWORD_CHANGED", "Modification obligatoire du mot de passe effectuée pour " + u.Email, "User", u.Id.ToString(), null, u, context);
                    return u;
                });
                // The account is gone, so the user stays in change mode with an error.
                if (updated is null)
                {
                    ShowError("Ce compte n'existe plus.", "Contactez votre Administrateur.");
                    return;
                }

                // Without a bootstrap path the cloud password sync runs in the background, and its
                // result is not awaited.
                if (!string.IsNullOrWhiteSpace(_pendingPreviousPassword) && !_formation && !ShouldRunCloudBootstrap())
                {
                    // Pas de rattachement Cloud disponible : synchronisation du mot de passe
                    // en arrière-plan uniquement.
                    var previousPassword = _pendingPreviousPassword;
                    var newPassword = pass;
                    var userEmail = updated.Email;
                    _ = Task.Run(() => Cloud.CloudSync.TrySyncPasswordChangeAsync(
                        userEmail, previousPassword, newPassword));
                }

                // This bootstrap uses the new password, so it can only run after the local change.
                if (!_formation && ShouldRunCloudBootstrap())
                {
                    // The bootstrap runs after the local change because the cloud account is only
                    // usable with the new password. As at sign-in, it runs only when a tenant is set
                    // or the station is already paired.
                    if (!string.IsNullOrWhiteSpace(_pendingCloudTenantId) || IsPairedToTenant(null))
                    {
                        // Forced when the login found a switched company or no pairing, or when
                        // the station is still not paired to the tenant.
                        var bootstrap = await RunCloudBootstrapAtLoginAsync(
                            updated, updated.Email, pass, _pendingCloudTenantId,
                            _pendingNeedsBootstrap || !IsPairedToTenant(_pendingCloudTenantId));
                        if (!bootstrap.Continue)
                        {
                            // Le mot de passe local est déjà modifié : un nouvel essai part du
                            // nouveau mot de passe.
                            _pendingPreviousPassword = pass;
                            // Returns while still in change mode; RunCloudBootstrapAtLoginAsync
                            // has already shown the error, and the next try sends the new password
                            // as the old one.
                            return;
                        }
                        // The user re-read after the bootstrap may carry an updated role.
                        updated = bootstrap.User;
                    }
                }

                // Pending data is cleared only on full success, so a failed attempt can be retried
                // with the same context.
                _pendingPreviousPassword = null;
                _pendingCloudTenantId = null;
                _pendingCloudCompanyName = null;
                _pendingNeedsBootstrap = false;
                ForcedNewPassword = string.Empty;
                ForcedConfirmPassword = string.Empty;
                // The updated user replaces the one stored in the session by CompleteLogin.
                CurrentSession.CurrentUser = updated;
                IsMustChangePasswordMode = false;
                // Carries the signup request into the main window, as CompleteLogin does.
                MainViewModel.OpenSignupAfterLogin = _signupRequested;
                // Opens the session now that the password is compliant.
                RequestOpenMainWindowAction?.Invoke();
            }
            catch (Exception ex)
            {
                // Any unexpected error keeps the form open with the CNX support code.
                LoggerService.LogException(ex, "LoginViewModel.SaveForcedPassword");
                ShowError("Le mot de passe n'a pas pu être enregistré.", UserError.WithCode("Réessayez.", "CNX"));
            }
            finally { IsBusy = false; }
        }

        // ---- Récupération du mot de passe administrateur par clé de secours (24 caractères)
        [ObservableProperty] private bool _isRecoveryMode;
        /// <summary>
        /// Starts true, so the key form shows unless OpenForgotPassword finds no stored key.
        /// </summary>
        [ObservableProperty] private bool _hasRecoveryKey = true;
        [ObservableProperty] private string _recoveryEmail = string.Empty;
        [ObservableProperty] private string _recoveryKey = string.Empty;
        [ObservableProperty] private string _recoveryNewPassword = string.Empty;
        [ObservableProperty] private string _recoveryConfirmPassword = string.Empty;
        /// <summary>
        /// Switches the recovery panel to show the new key.
        /// </summary>
        [ObservableProperty] private bool _isRecoverySuccess;
        /// <summary>
        /// Holds the new key only until BackToLogin clears it.
        /// </summary>
        [ObservableProperty] private string _newGeneratedRecoveryKey = string.Empty;

        public string NoRecoveryKeyMessage =>
            "Contactez votre Administrateur ou utilisez la clé de récupération remise lors de l'installation.";

        /// <summary>
        /// Opens the recovery form prefilled with the login email, with all secret fields empty.
        /// </summary>
        [RelayCommand]
        private void OpenForgotPassword()
        {
            ClearError();
            IsRecoverySuccess = false;
            RecoveryEmail = Email?.Trim() ?? string.Empty;
            RecoveryKey = string.Empty;
            RecoveryNewPassword = string.Empty;
            RecoveryConfirmPassword = string.Empty;
            try
            {
                using var context = _contextFactory();
                // A read error assumes a key exists, so the key form stays available.
                HasRecoveryKey = LoginService.AnyRecoveryKey(context);
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "LoginViewModel.OpenForgotPassword");
                HasRecoveryKey = true;
            }
            IsRecoveryMode = true;
        }

        [RelayCommand]
        private void BackToLogin()
        {
            // Leaves both recovery and forced-change modes and discards any displayed key.
            ClearError();
            IsRecoveryMode = false;
            IsRecoverySuccess = false;
            NewGeneratedRecoveryKey = string.Empty;
            IsMustChangePasswordMode = false;
            // The lock state is read again, since a recovery may have cleared it or it may still
            // apply to the email in the field.
            RefreshLockState();
        }

        /// <summary>
        /// Resets an administrator password with a recovery key and issues a new key in the same
        /// step.
        /// </summary>
        [RelayCommand]
        private async Task ExecuteRecovery()
        {
            ClearError();
            var email = RecoveryEmail?.Trim() ?? string.Empty;
            var key = RecoveryKey?.Trim() ?? string.Empty;
            var newPass = RecoveryNewPassword ?? string.Empty;
            // Checks run in order: email, key, password rules, then confirmation; the first
            // failure is shown.
            if (email.Length == 0) { ShowError("Saisissez l'adresse email de l'administrateur.", string.Empty); return; }
            if (key.Length == 0) { ShowError("Saisissez votre clé de récupération (24 caractères).", string.Empty); return; }
            if (!PasswordHelper.ValidatePassword(newPass, out var pwdError))
            {
                ShowError(pwdError ?? "Mot de passe non conforme.", string.Empty);
                return;
            }
            if (newPass != (RecoveryConfirmPassword ?? string.Empty))
            {
                ShowError("Les deux mots de passe ne correspondent pas.", string.Empty);
                return;
            }

            // IsBusy is raised without a new step message; the finally block lowers it on every
            // exit.
            IsBusy = true;
            try
            {
                var newKey = await Task.Run(() =>
                {
                    using var context = _contextFactory();
                    var normalized = LoginService.NormalizeEmail(email);
                    // Looks the account up by normalized email, comparing it with the lowercased
                    // stored email.
                    var user = context.Users.FirstOrDefault(u => u.Email.ToLower() == normalized);
                    // A missing user, a non-administrator, a missing key hash or a wrong key all
                    // give the same null result and the same generic message; the audit masks the
                    // email when no user matched.
                    if (user is null || user.Role != "Administrateur" || string.IsNullOrEmpty(user.RecoveryKeyHash) || !PasswordHelper.VerifyRecoveryKey(key, user.RecoveryKeyHash))
                    {
                        AuditService.Log("Securite", "RECOVERY_KEY_FAILED", "Tentative de récupération par clé échouée : " + (user is null ? LoginService.MaskEmail(email) : user.Email), null, null, null, user, context);
                        return null;
                    }

                    // Nouvelle clé à chaque récupération : l'ancienne cesse de fonctionner.
                    var generatedKey = PasswordHelper.GenerateRecoveryKey();
                    // Sets the new password hash, replaces the key hash, stamps the change time
                    // and clears the provisional flag.
                    user.MotDePasseHash = PasswordHelper.HashPassword(newPass);
                    user.RecoveryKeyHash = PasswordHelper.HashRecoveryKey(generatedKey);
                    user.PasswordChangedAt = DateTime.Now;
                    user.MustChangePassword = false;
                    // Clears the failed-attempt lock so the administrator can sign in at once.
                    LoginService.ClearLock(context, user);
                    AuditService.Log("Securite", "RECOVERY_KEY_USED", "Récupération du mot de passe administrateur par clé de secours réussie pour " + user.Email + ". Nouvelle clé émise.", "User", user.Id.ToString(), null, user, context);
                    return generatedKey;
                });

                // Null covers every refusal, so the screen never says which part was wrong.
                if (newKey is null)
                {
                    ShowError("Adresse email ou clé de récupération incorrecte.", "Vérifiez vos informations puis réessayez.");
                    return;
                }

                // Clé et mots de passe effacés de l'interface dès la réussite.
                RecoveryKey = string.Empty;
                // The typed key and passwords are cleared as soon as the reset succeeds.
                RecoveryNewPassword = string.Empty;
                RecoveryConfirmPassword = string.Empty;
                // The new key is shown only in this property, since the database keeps just its
                // hash.
                NewGeneratedRecoveryKey = newKey;
                IsRecoverySuccess = true;
                // Le compte redevient accessible tout de suite, sans attendre la fin du blocage.
                if (LoginService.NormalizeEmail(Email) == LoginService.NormalizeEmail(email))
                {
                    // The on-screen lock is lifted only when the login field holds the same
                    // account, compared after normalization.
                    IsLocked = false;
                    LockedUntilUtc = null;
                }
            }
            catch (Exception ex)
            {
                // Logged and shown with the CNX support code; the finally block still lowers
                // IsBusy.
                LoggerService.LogException(ex, "LoginViewModel.ExecuteRecovery");
                ShowError("La réinitialisation n'a pas pu se faire.", UserError.WithCode("Réessayez ; si le problème continue, redémarrez le logiciel.", "CNX"));
            }
            finally { IsBusy = false; }
        }
    }
}
