/*
 * Keeps the application's settings as static properties shared by the whole process, each with its
 * default, and moves them to and from the key/value Settings table through an EF Core context.
 * LoadFromDatabase loads every settings row into the context, reads each key with a fallback,
 * checks or bounds many of the values and then applies the theme. SaveToDatabase and SaveKeys
 * write values back and report the outcome through the ConfigChanged and SaveFailed events. The
 * data directory comes from an override, then two environment variables, then the per-user
 * application data folder. The default paths for reports, backups, logs, the workstation theme
 * file and the auto-detected logo are built from it. Formatting helpers turn amounts and dates
 * into text according to the currency and date format settings, and the theme and font size are
 * pushed to the running Avalonia application on its UI thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Localization;

namespace Mon_Gestionnaire_Pro.Common
{
    /// <summary>
    /// Every member is static, so every window and service reads and writes the same values. A
    /// change made in one place is seen everywhere at once, before anything is saved.
    /// </summary>
    public static class AppConfig
    {
        /// <summary>
        /// EnvironmentDataDirectory reads this variable only once per process, so changing it after
        /// the first read has no effect until restart.
        /// </summary>
        public const string DataDirectoryVariable = "MONGESTIONNAIREPRO_DATA_DIR";
        /// <summary>
        /// Consulted only when the first variable is missing, empty or whitespace; when both are
        /// set, the first one wins.
        /// </summary>
        public const string LegacyDataDirectoryVariable = "STOCKPRO_DATA_DIR";

        /// <summary>
        /// Cached result of the environment lookup, already trimmed and made absolute; null means
        /// neither variable was set.
        /// </summary>
        private static string? _environmentDataDirectory;
        /// <summary>
        /// A separate flag is needed because null is a valid cached answer; testing the cached path
        /// for null alone would query the environment again on every read when no variable is set.
        /// </summary>
        private static bool _environmentDataDirectoryRead;

        /// <summary>
        /// Shown in WindowTitle together with the version.
        /// </summary>
        public static string AppName { get; set; } = "Mon Gestionnaire Pro";
        public static string AppVersion => AppInfo.Version;
        /// <summary>
        /// Null means no logo is known; HasLogo and LoadFromDatabase fill it in when they find
        /// company_logo.png in the data directory.
        /// </summary>
        public static string LogoPath { get; set; } = null!;
        /// <summary>
        /// Recomputed on every read, so it follows later changes to DataDirectory, unlike
        /// ReportsDirectory, which keeps the value it was given.
        /// </summary>
        public static string DefaultReportsDirectory => Path.Combine(DataDirectory, "rapports");

        /// <summary>
        /// Vrai si la valeur est un chemin exploitable dans cet environnement :
        /// le dossier existe déjà, ou son répertoire parent existe (le dossier
        /// pourra être créé). Permet de rejeter une base copiée d'un autre
        /// poste — typiquement un lecteur réseau mappé « X: » — avant de
        /// tenter de l'écrire.
        /// </summary>
        public static bool IsUsableBackupDirectory(string? path)
        {
            // Null, empty and whitespace-only values are rejected before any file-system call.
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }
            try
            {
                // A relative value is resolved against the process's current directory, so the
                // same stored text can point to different places depending on where the program
                // was started.
                var full = Path.GetFullPath(path);
                // Example: "D:\\Sauvegardes\\Pro" on a machine with a D: drive but no such folder
                // still passes, because its parent "D:\\Sauvegardes" exists. A drive root such as
                // "X:\\" on a machine without that drive fails: the folder is missing and
                // GetDirectoryName of a root returns null, for which Directory.Exists returns
                // false.
                return Directory.Exists(full)
                    || Directory.Exists(Path.GetDirectoryName(full));
            }
            catch (Exception)
            {
                // Any failure, such as a path format that GetFullPath rejects, counts as unusable
                // rather than escaping to LoadFromDatabase.
                return false;
            }
        }
        /// <summary>
        /// Built on every read from AppName and AppInfo.Version, e.g. "Mon Gestionnaire Pro v"
        /// followed by the version text.
        /// </summary>
        public static string WindowTitle => $"{AppName} v{AppVersion}";

        /// <remarks>
        /// Priorité : surcharge explicite, puis variable d'environnement,
        /// puis dossier par défaut de l'utilisateur.
        /// </remarks>
        public static string? DataDirectoryOverride { get; set; }

        /// <summary>
        /// Second step of the DataDirectory priority; evaluated lazily and only when
        /// DataDirectoryOverride is null.
        /// </summary>
        private static string? EnvironmentDataDirectory
        {
            get
            {
                // Once the environment has been read, later calls return the cached result,
                // including a cached null.
                if (_environmentDataDirectoryRead)
                {
                    return _environmentDataDirectory;
                }

                var configured = Environment.GetEnvironmentVariable(DataDirectoryVariable);
                // The second variable is tried only when the first is missing or blank; a blank
                // second variable also ends as null below.
                if (string.IsNullOrWhiteSpace(configured))
                {
                    configured = Environment.GetEnvironmentVariable(LegacyDataDirectoryVariable);
                }

                // Surrounding spaces are trimmed before GetFullPath, so " C:\\Data " becomes
                // "C:\\Data"; a relative value is resolved against the current directory at the
                // moment of this first read.
                _environmentDataDirectory = string.IsNullOrWhiteSpace(configured)
                    ? null
                    : Path.GetFullPath(configured.Trim());
                // The flag is set only after the value is stored; if GetFullPath throws, the flag
                // stays false and the next read tries again.
                _environmentDataDirectoryRead = true;
                return _environmentDataDirectory;
            }
        }

        // Dossier des données
        public static string DataDirectory => DataDirectoryOverride
            ?? EnvironmentDataDirectory
            ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MonGestionnairePro");
        /// <summary>
        /// Computed on each read, so logs follow any change to DataDirectoryOverride.
        /// </summary>
        public static string LogsDirectory => Path.Combine(DataDirectory, "logs");

        /// <summary>
        /// Reading this property has a side effect: when no usable LogoPath is set but
        /// company_logo.png exists in the data directory, LogoPath is set to that file.
        /// </summary>
        public static bool HasLogo
        {
            get
            {
                // A LogoPath pointing to a file that no longer exists is not cleared here; the
                // code just falls through to the standard file name.
                if (!string.IsNullOrWhiteSpace(LogoPath) && File.Exists(LogoPath))
                    return true;

                // Auto-détection du logo depuis DataDirectory
                try
                {
                    // The fixed name company_logo.png is the same one LoadFromDatabase looks for,
                    // so both places find the same file.
                    string standardPath = Path.Combine(DataDirectory, "company_logo.png");
                    if (File.Exists(standardPath))
                    {
                        LogoPath = standardPath;
                        return true;
                    }
                }
                catch { }
                // Reached when no file is found or when building or checking the path throws; such
                // errors are swallowed so a UI binding reading HasLogo never fails.
                return false;
            }
        }

        /// <summary>
        /// Raised after SaveToDatabase succeeds, and after SaveKeys succeeds when its caller asks
        /// for it; LoadFromDatabase and ResetToDefaults do not raise it.
        /// </summary>
        public static event Action? ConfigChanged;

        // Notifié quand l'enregistrement en base échoue (ex. poste sans
        // privilèges sur un lecteur réseau « en lecture seule »), pour que
        // l'interface puisse l'expliquer au lieu d'enregistrer silencieusement.
        public static event Action<Exception>? SaveFailed;

        /// <summary>
        /// Remet toutes les préférences à leurs valeurs d'origine. Ne touche
        /// pas aux données déjà en base : l'effet s'applique à la sauvegarde
        /// suivante (base vide ⇒ valeurs par défaut, comme au premier
        /// démarrage).
        /// </summary>
        public static void ResetToDefaults()
        {
            // Only the in-memory values change; nothing is written until SaveToDatabase runs, and
            // ConfigChanged is not raised here.
            CompanyName = string.Empty;
            FormeJuridique = string.Empty;
            SecteurActivite = string.Empty;
            Adresse = string.Empty;
            Telephone = string.Empty;
            Email = string.Empty;
            Rccm = string.Empty;
            Ncc = string.Empty;
            SiteWeb = string.Empty;
            CapitalSocial = string.Empty;
            RegimeImposition = string.Empty;
            CentreImpots = string.Empty;
            // Clearing the path lets a later HasLogo read auto-detect company_logo.png again.
            LogoPath = null!;
            CloudTenantId = string.Empty;
            // Theme is reset but not applied; the visible theme stays as it is until ApplyTheme or
            // LoadFromDatabase runs.
            Theme = "Clair";
            FontSizeOption = "Normale";
            Currency = "FCFA";
            // Goes through the DateFormat setter, so the current culture's short date pattern is
            // switched back to day/month/year at once.
            DateFormat = "DD/MM/YYYY";
            MaxSellerDiscountPercentage = 10;
            DefaultCustomerPaymentDays = 30;
            BlockCreditWhenOverdue = false;
            OverdueToleranceDays = 0;
            ReminderPaymentInfo = string.Empty;
            AllowSellersToCollectPayments = false;
            RequireOpenSessionToSell = true;
            DefaultCashFloat = 0;
            AutoPrintReceipt = false;
            PrintPreparationTicket = false;
            ExpiryAlertDays = 30;
            ExpiredLotPolicy = "Bloquer";
            CashModeFullScreen = false;
            CashRegisterCode = "CAISSE-1";
            CashRegisterName = "Caisse principale";
            CustomerDisplayEnabled = false;
            ScaleBarcodeEnabled = true;
            PosRequireSupervisorOnCartClear = false;
            PosSupervisorRemovalThreshold = 0m;
            CashDrawerLimitThreshold = 0m;
            SafeTreasuryAccountNumber = "572";
            PosCashRoundingStep = 0;
            PosCashRoundingMode = "Nearest";
            PosTouchModeEnabled = false;
            LoyaltyEnabled = false;
            LoyaltyAmountPerPoint = 1000m;
            LoyaltyPointValueFcfa = 25m;
            LoyaltyMinRedeemPoints = 10m;
            DefaultPhoneCountryCode = "225";
            ForeignCurrencyRatesJson = string.Empty;
            ReturnDeadlineDays = 30;
            MaxRefundWithoutAuth = 50000m;
            MaxAdjustmentWithoutAuth = 100000m;
            MaxEntryPriceGapPercent = 30m;
            InventoryGapToJustify = 50000m;
            // Recomputed from the current DataDirectory, so a reset picks up an override set after
            // startup, unlike the property initialisers.
            ReportsDirectory = DefaultReportsDirectory;
            ReportsRetentionDays = 90;
            AutoLogoutMinutes = 0;
            AutoBackupFrequency = "Quotidienne";
            // Same folder that LoadFromDatabase falls back to when a stored backup folder is
            // unusable.
            AutoBackupDirectory = Path.Combine(DataDirectory, "backups");
            LastBackupDateString = string.Empty;
            LastBackupStatus = string.Empty;
            BackupKeepDaily = 14;
            BackupKeepWeekly = 8;
            BackupKeepMonthly = 12;
            BackupKeepBeforeOp = 10;
            BackupExternalDirectory = string.Empty;
            BackupRequireExternal = false;
            BackupOnExit = true;
            BackupOnCashClose = true;
            BackupEncrypt = false;
            PasswordExpirationDays = 0;
            RestoreTestReminderDays = 30;
            AutoWeeklyHealthCheck = true;
            LastSystemCheckDate = string.Empty;
            LastSystemCheckStatus = string.Empty;
            TermsAccepted = false;
            TermsAcceptedDate = string.Empty;
            TermsAcceptedVersion = string.Empty;
        }

        // Préférences régionales
        public static string Currency { get; set; } = "FCFA";
        /// <summary>Taux de TVA par défaut (%), celui des lignes sans taux propre.</summary>
        public static decimal TvaRateDefault { get; set; } = 18m;
        /// <summary>
        /// Setting the format also gives the culture of the calling thread, and the default one of the
        /// other threads, the matching short date pattern, which the date pickers read; the rest of
        /// the culture, its date separator included, is kept. A copy already made is changed in place,
        /// so a setting made in a task or the first-run wizard's await also reaches the window's thread.
        /// </summary>
        public static string DateFormat
        {
            // Holds the raw setting text, even an unrecognised one; only the culture pattern falls
            // back to day/month/year.
            get;
            set
            {
                field = value;
                // Cultures returned by the framework are often read-only, and changing their
                // DateTimeFormat would throw InvalidOperationException, so a writable clone is
                // made first; an already writable culture is edited directly.
                var culture = CultureInfo.CurrentCulture.IsReadOnly ? (CultureInfo)CultureInfo.CurrentCulture.Clone() : CultureInfo.CurrentCulture;
                culture.DateTimeFormat.ShortDatePattern = value switch
                {
                    "MM/DD/YYYY" => "MM/dd/yyyy",
                    "YYYY-MM-DD" => "yyyy-MM-dd",
                    _ => "dd/MM/yyyy"
                };
                // The same instance becomes both the current culture and the default culture for
                // new threads, so later writable edits reach both.
                CultureInfo.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture = culture;
            }
        } = "DD/MM/YYYY";

        /// <summary>Libellé court de la devise configurée (FCFA, €, $).</summary>
        public static string CurrencyLabel => Currency switch
        {
            "EUR" => "€",
            "USD" => "$",
            _ => "FCFA"
        };

        /// <summary>Partie chiffrée seule, selon la configuration.</summary>
        public static string FormatNumber(decimal amount) => Currency switch
        {
            "EUR" or "USD" => $"{amount:N2}",
            _ => $"{amount:N0}"
        };

        /// <summary>Montant complet « 1 234 567 FCFA ».</summary>
        public static string FormatAmount(decimal amount) => Currency switch
        {
            "EUR" => $"{amount:N2} €",
            "USD" => $"${amount:N2}",
            _ => $"{amount:N0} FCFA"
        };

        /// <summary>
        /// An unrecognised format falls back to day/month/year. The separators are the ones the
        /// setting shows, whatever the culture of the computer.
        /// </summary>
        public static string FormatDate(DateTime dt) => DateFormat switch
        {
            "MM/DD/YYYY" => dt.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture),
            "YYYY-MM-DD" => dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            _ => dt.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
        };

        /// <summary>
        /// The date part goes through FormatDate with the invariant culture, but the time part is
        /// formatted with the current culture, so the ':' there is the culture's time separator and
        /// HH gives a 24-hour clock.
        /// </summary>
        public static string FormatDateTime(DateTime dt)
        {
            // Any non-English interface language gets the French connector "à"; only English gets
            // "at".
            if (!LocalizationService.Instance.IsEnglish)
            {
                return $"{FormatDate(dt)} à {dt:HH:mm}";
            }
            return $"{FormatDate(dt)} at {dt:HH:mm}";
        }

        /// <summary>
        /// Per-machine file, kept outside the database so each workstation can keep its own theme
        /// while sharing one database.
        /// </summary>
        private static string WorkstationThemeFile => Path.Combine(DataDirectory, "workstation.theme");

        /// <summary>
        /// Maps free text to one of the three stored keys, ignoring case and surrounding spaces.
        /// Examples: " DARK " gives "Sombre", "système" gives "Automatique", and null, empty or
        /// unknown text gives "Clair".
        /// </summary>
        public static string NormalizeThemeKey(string? theme)
        {
            return theme?.Trim().ToLowerInvariant() switch
            {
                "sombre" or "dark" => "Sombre",
                "clair" or "light" => "Clair",
                "system" or "automatique" or "système" or "systeme" or "default" => "Automatique",
                _ => "Clair"
            };
        }

        /// <summary>
        /// Reads the per-machine theme file and applies it for this session without rewriting the
        /// file; a missing or blank file leaves Theme unchanged.
        /// </summary>
        public static void LoadWorkstationTheme()
        {
            try
            {
                if (File.Exists(WorkstationThemeFile))
                {
                    var saved = File.ReadAllText(WorkstationThemeFile).Trim();
                    if (!string.IsNullOrWhiteSpace(saved))
                    {
                        // The text is normalised before use, so a hand-edited file with "dark"
                        // still becomes "Sombre".
                        Theme = NormalizeThemeKey(saved);
                        ApplyThemeVariant(Theme);
                    }
                }
            }
            catch (Exception ex)
            {
                // A read failure is logged and the current theme simply stays in effect.
                LoggerService.LogException(ex, "AppConfig.LoadWorkstationTheme");
            }
        }

        /// <summary>
        /// Sets Theme and also writes it to the workstation file. LoadFromDatabase calls this with
        /// the database value, so loading settings overwrites the per-machine file with the shared
        /// value.
        /// </summary>
        public static void ApplyTheme(string theme)
        {
            Theme = NormalizeThemeKey(theme);
            ApplyThemeVariant(Theme, persistWorkstation: true);
        }

        /// <summary>
        /// Writes the workstation file only when persistWorkstation is true, then pushes the theme
        /// to the running Avalonia application if there is one.
        /// </summary>
        public static void ApplyThemeVariant(string theme, bool persistWorkstation = false)
        {
            // Normalised again here because callers may pass raw text directly.
            var normalized = NormalizeThemeKey(theme);
            if (persistWorkstation)
            {
                try
                {
                    // The data directory may not exist yet on a first run, so it is created before
                    // the file is written.
                    Directory.CreateDirectory(DataDirectory);
                    File.WriteAllText(WorkstationThemeFile, normalized);
                }
                catch
                {
                    // Le thème reste actif pour la session même si le fichier ne peut être écrit.
                }
            }

            // Without a running Avalonia application, as in code that runs with no window, only
            // the file write above takes effect.
            if (Avalonia.Application.Current is not { } app)
            {
                return;
            }

            // "Automatique" maps to ThemeVariant.Default, leaving the choice to Avalonia instead
            // of forcing light or dark.
            var variant = normalized switch
            {
                "Sombre" => Avalonia.Styling.ThemeVariant.Dark,
                "Clair" => Avalonia.Styling.ThemeVariant.Light,
                _ => Avalonia.Styling.ThemeVariant.Default
            };

            // On the UI thread the variant is applied immediately; from any other thread it is
            // posted, so the change appears only after this method has returned.
            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            {
                app.RequestedThemeVariant = variant;
            }
            else
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() => app.RequestedThemeVariant = variant);
            }
        }

        /// <summary>Taille de police des fenêtres : « Petit(e) », « Normal(e) », « Grand(e) » ou « Très grand » (taille de base des contrôles du thème).</summary>
        public static void ApplyFontSize(string option)
        {
            // Does nothing when no Avalonia application is running.
            if (Avalonia.Application.Current is not { } app) return;
            // "Petit" or "Petite" gives 12, "Grand" or "Grande" gives 16, "Très grand" gives 18;
            // anything else, including "Normale" and "Très grande", gives 14.
            double size = option switch { "Petit" or "Petite" => 12d, "Grand" or "Grande" => 16d, "Très grand" => 18d, _ => 14d };
            // Always posted, even from the UI thread, so the new size is applied on a later
            // dispatcher pass rather than during this call.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => app.Resources["ControlContentThemeFontSize"] = size);
        }

        // Sécurité commerciale et impression
        public static decimal MaxSellerDiscountPercentage { get; set; } = 10;
        /// <summary>
        /// No bounds here; LoadFromDatabase clamps the stored value to 0–365 and uses 30 when it
        /// cannot be parsed.
        /// </summary>
        public static int DefaultCustomerPaymentDays { get; set; } = 30;
        public static bool BlockCreditWhenOverdue { get; set; } = false;
        /// <summary>
        /// LoadFromDatabase clamps this to 0–365 and uses 0 when the stored text does not parse.
        /// </summary>
        public static int OverdueToleranceDays { get; set; } = 0;
        public static string ReminderPaymentInfo { get; set; } = string.Empty;
        public static bool AllowSellersToCollectPayments { get; set; } = false;
        public static bool RequireOpenSessionToSell { get; set; } = true;
        /// <summary>
        /// Plain backing field; neither the setter nor LoadFromDatabase rejects a negative float.
        /// </summary>
        private static decimal _defaultCashFloat = 0m;
        public static decimal DefaultCashFloat
        {
            get => _defaultCashFloat;
            set => _defaultCashFloat = value;
        }
        public static bool AutoPrintReceipt { get; set; } = false;
        public static bool PrintPreparationTicket { get; set; } = false;

        // Alerte d'expiration des lots (péremption) — en jours
        public static int ExpiryAlertDays { get; set; } = 30;

        // Politique de vente d'un lot périmé
        public static string ExpiredLotPolicy { get; set; } = "Bloquer";

        // PDV et Caisse
        public static bool CashModeFullScreen { get; set; } = false;
        /// <summary>
        /// LoadFromDatabase keeps the current value when the key is missing, so this default
        /// applies only to a database that has never stored it.
        /// </summary>
        public static string CashRegisterCode { get; set; } = "CAISSE-1";
        public static string CashRegisterName { get; set; } = "Caisse principale";
        public static bool CustomerDisplayEnabled { get; set; } = false;
        /// <summary>
        /// A missing row reads as true, but any stored text other than exactly "True" reads as
        /// false.
        /// </summary>
        public static bool ScaleBarcodeEnabled { get; set; } = true;
        public static bool PosRequireSupervisorOnCartClear { get; set; } = false;
        /// <summary>
        /// The setter accepts any value; LoadFromDatabase raises negative stored values to 0 with
        /// Math.Max.
        /// </summary>
        private static decimal _posSupervisorRemovalThreshold = 0m;
        public static decimal PosSupervisorRemovalThreshold
        {
            get => _posSupervisorRemovalThreshold;
            set => _posSupervisorRemovalThreshold = value;
        }

        /// <summary>
        /// The setter accepts any value; LoadFromDatabase raises negative stored values to 0, as it
        /// does for the supervisor threshold.
        /// </summary>
        private static decimal _cashDrawerLimitThreshold = 0m;
        public static decimal CashDrawerLimitThreshold
        {
            get => _cashDrawerLimitThreshold;
            set => _cashDrawerLimitThreshold = value;
        }

        /// <summary>
        /// LoadFromDatabase replaces a blank stored value with "572" and trims others.
        /// </summary>
        public static string SafeTreasuryAccountNumber { get; set; } = "572";
        /// <summary>
        /// On load the parsed value is passed through CashRoundingHelper.NormalizeStep; unparsable
        /// text keeps the current step.
        /// </summary>
        public static int PosCashRoundingStep { get; set; } = 0;
        /// <summary>
        /// On load the stored text is passed through CashRoundingHelper.NormalizeMode before it is
        /// kept.
        /// </summary>
        public static string PosCashRoundingMode { get; set; } = "Nearest";
        public static bool PosTouchModeEnabled { get; set; } = false;

        // Fidélité client
        public static bool LoyaltyEnabled { get; set; } = false;
        /// <summary>
        /// LoadFromDatabase accepts only a strictly positive stored value; zero, negative or
        /// unparsable text keeps the current value.
        /// </summary>
        public static decimal LoyaltyAmountPerPoint { get; set; } = 1000m; // FCFA dépensés pour 1 point
        public static decimal LoyaltyPointValueFcfa { get; set; } = 25m; // FCFA de remise par point utilisé
        public static decimal LoyaltyMinRedeemPoints { get; set; } = 10m; // Seuil mini pour pouvoir utiliser des points
        /// <summary>
        /// Loaded as stored, without trimming or checking.
        /// </summary>
        public static string DefaultPhoneCountryCode { get; set; } = "225";

        // Devises étrangères
        public static string ForeignCurrencyRatesJson { get; set; } = string.Empty;

        // Retours et remboursements
        public static int ReturnDeadlineDays { get; set; } = 30;
        /// <summary>
        /// Stored with the invariant culture, so the round trip uses '.' as the decimal point;
        /// unparsable stored text keeps the current value on load.
        /// </summary>
        public static decimal MaxRefundWithoutAuth { get; set; } = 50000m;
        public static decimal MaxAdjustmentWithoutAuth { get; set; } = 100000m;

        // Achats, prix et réceptions
        public static decimal MaxEntryPriceGapPercent { get; set; } = 30m;
        /// <summary>
        /// Unparsable stored text keeps the current value on load; no sign or range check is made.
        /// </summary>
        public static decimal InventoryGapToJustify { get; set; } = 50000m;

        // Exportations Excel et PDF
        public static string ReportsDirectory { get; set; } = DefaultReportsDirectory;
        /// <summary>
        /// Negative stored values become 0 on load via Math.Max.
        /// </summary>
        public static int ReportsRetentionDays { get; set; } = 90;

        // Sécurité et déconnexion
        public static int AutoLogoutMinutes { get; set; } = 0;
        /// <summary>
        /// Unlike the fields below, the database value replaces this one as stored, with no check
        /// against a list of frequencies.
        /// </summary>
        public static string AutoBackupFrequency { get; set; } = "Quotidienne";
        /// <summary>
        /// The initialiser runs when the class is first initialised, before DataDirectoryOverride
        /// can hold a value, so this default follows the environment variable or the per-user
        /// folder; ResetToDefaults recomputes it from the current DataDirectory.
        /// </summary>
        public static string AutoBackupDirectory { get; set; } = Path.Combine(DataDirectory, "backups");
        public static string LastBackupDateString { get; set; } = string.Empty;
        public static string LastBackupStatus { get; set; } = string.Empty;

        // Sauvegarde renforcée : règle de rotation et cibles multiples.
        public static int BackupKeepDaily { get; set; } = 14;
        public static int BackupKeepWeekly { get; set; } = 8;
        public static int BackupKeepMonthly { get; set; } = 12;
        public static int BackupKeepBeforeOp { get; set; } = 10;
        public static string BackupExternalDirectory { get; set; } = string.Empty;
        public static bool BackupRequireExternal { get; set; } = false;
        public static bool BackupOnExit { get; set; } = true;
        public static bool BackupOnCashClose { get; set; } = true;
        public static bool BackupEncrypt { get; set; } = false;

        // Délai avant expiration du mot de passe (0 = jamais).
        public static int PasswordExpirationDays { get; set; } = 0;
        // Rappel périodique de test de restauration (0 = désactivé).
        public static int RestoreTestReminderDays { get; set; } = 30;
        /// <summary>
        /// A missing row reads as true; any stored text other than exactly "True" reads as false.
        /// </summary>
        public static bool AutoWeeklyHealthCheck { get; set; } = true;

        public static string CloudTenantId { get; set; } = string.Empty;

        // Entreprise (identité légale)
        public static string CompanyName { get; set; } = string.Empty;
        public static string FormeJuridique { get; set; } = string.Empty;
        public static string SecteurActivite { get; set; } = string.Empty;
        public static string Adresse { get; set; } = string.Empty;
        public static string Telephone { get; set; } = string.Empty;
        public static string Email { get; set; } = string.Empty;
        public static string Rccm { get; set; } = string.Empty;
        public static string Ncc { get; set; } = string.Empty;
        public static string SiteWeb { get; set; } = string.Empty;
        public static string CapitalSocial { get; set; } = string.Empty;
        public static string RegimeImposition { get; set; } = string.Empty;
        public static string CentreImpots { get; set; } = string.Empty;

        // Apparence
        public static string Theme { get; set; } = "Clair";
        /// <summary>
        /// Saved and loaded under the database key "FontSize", not "FontSizeOption".
        /// </summary>
        public static string FontSizeOption { get; set; } = "Normale";

        // Audit / Sessions et Système
        public static string LastSystemCheckDate { get; set; } = string.Empty;
        public static string LastSystemCheckStatus { get; set; } = string.Empty;

        // Conditions d'utilisation
        public static bool TermsAccepted { get; set; } = false;
        /// <summary>
        /// Stored and loaded as free text; nothing here parses it as a date.
        /// </summary>
        public static string TermsAcceptedDate { get; set; } = string.Empty;
        public static string TermsAcceptedVersion { get; set; } = string.Empty;

        /// <summary>
        /// Creates and disposes its own context when none is given; a caller's context is used and
        /// left open. Every failure is caught and logged, so a failure partway through leaves
        /// earlier properties updated and later ones unchanged, and SaveFailed is not raised.
        /// </summary>
        public static void LoadFromDatabase(AppDbContext? existingDb = null)
        {
            try
            {
                // A null owned context is allowed by using var and simply not disposed, so only a
                // context created here is disposed.
                using var ownedDb = existingDb == null ? new AppDbContext() : null;
                var db = existingDb ?? ownedDb!;
                // All settings rows are loaded into the context's Local view because GetVal
                // searches only Local; without this step every key would fall back to its default.
                db.Settings.Load();
                // Text settings use the current property value as the fallback, so a missing row
                // leaves that value as it was.
                CompanyName = GetVal(db, "CompanyName", CompanyName);
                FormeJuridique = GetVal(db, "FormeJuridique", FormeJuridique);
                SecteurActivite = GetVal(db, "SecteurActivite", SecteurActivite);
                Adresse = GetVal(db, "Adresse", Adresse);
                Telephone = GetVal(db, "Telephone", Telephone);
                Email = GetVal(db, "Email", Email);
                Rccm = GetVal(db, "Rccm", Rccm);
                Ncc = GetVal(db, "Ncc", Ncc);
                SiteWeb = GetVal(db, "SiteWeb", SiteWeb);
                CapitalSocial = GetVal(db, "CapitalSocial", CapitalSocial);
                RegimeImposition = GetVal(db, "RegimeImposition", RegimeImposition);
                CentreImpots = GetVal(db, "CentreImpots", CentreImpots);
                CloudTenantId = GetVal(db, "CloudTenantId", CloudTenantId);

                // The stored logo path is kept only if the file exists on this machine; otherwise
                // LogoPath becomes null and the standard file is tried next.
                string rawLogoPath = GetVal(db, "LogoPath", LogoPath ?? string.Empty);
                LogoPath = !string.IsNullOrWhiteSpace(rawLogoPath) && File.Exists(rawLogoPath) ? rawLogoPath : null!;

                if (string.IsNullOrWhiteSpace(LogoPath))
                {
                    string standardPath = Path.Combine(DataDirectory, "company_logo.png");
                    if (File.Exists(standardPath))
                    {
                        LogoPath = standardPath;
                    }
                }

                // Set from the database here and applied by ApplyTheme at the end of the method,
                // which also rewrites the workstation theme file.
                Theme = GetVal(db, "Theme", Theme);
                FontSizeOption = GetVal(db, "FontSize", FontSizeOption);
                Currency = GetVal(db, "Currency", Currency);
                // Goes through the DateFormat setter, so loading also updates the current
                // culture's short date pattern.
                DateFormat = GetVal(db, "DateFormat", DateFormat);
                // Unlike most settings, the fallback here is the literal default "10", so a
                // missing row resets the value to 10; unparsable text keeps the current value.
                if (decimal.TryParse(GetVal(db, "MaxSellerDiscountPercentage", "10"), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal discount))
                MaxSellerDiscountPercentage = discount;
                // Example: "400" becomes 365, "-5" becomes 0, and "abc" or a missing row gives 30.
                DefaultCustomerPaymentDays = int.TryParse(
                    GetVal(db, "DefaultCustomerPaymentDays", "30"),
                    out int paymentDays) ? Math.Clamp(paymentDays, 0, 365) : 30;
                // Booleans are compared with the exact text "True" that SaveToDatabase writes;
                // "true" or "1" read as false.
                BlockCreditWhenOverdue = GetVal(db, "BlockCreditWhenOverdue", "False") == "True";
                OverdueToleranceDays = int.TryParse(
                    GetVal(db, "OverdueToleranceDays", "0"),
                    out int overdueTolerance) ? Math.Clamp(overdueTolerance, 0, 365) : 0;
                ReminderPaymentInfo = GetVal(db, "ReminderPaymentInfo", string.Empty);
                AllowSellersToCollectPayments = GetVal(db, "AllowSellersToCollectPayments", "False") == "True";
                // The fallback is "True", so a missing row turns the check on, while any stored
                // text other than "True" turns it off.
                RequireOpenSessionToSell = GetVal(db, "RequireOpenSessionToSell", "True") == "True";
                if (decimal.TryParse(GetVal(db, "DefaultCashFloat", "0"), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal defaultCashFloat))
                DefaultCashFloat = defaultCashFloat;
                AutoPrintReceipt = GetVal(db, "AutoPrintReceipt", "False") == "True";
                PrintPreparationTicket = GetVal(db, "PrintPreparationTicket", "False") == "True";
                // A negative or unparsable stored value gives 30, while 0 is accepted.
                ExpiryAlertDays = int.TryParse(GetVal(db, "ExpiryAlertDays", "30"), out int expiryDays) && expiryDays >= 0
                    ? expiryDays : 30;
                string lotPolicy = GetVal(db, "ExpiredLotPolicy", "Bloquer");
                // A value that is not in ExpiredLotPolicy.All is replaced by "Bloquer".
                ExpiredLotPolicy = Models.ExpiredLotPolicy.All.Contains(lotPolicy) ? lotPolicy : "Bloquer";
                CashModeFullScreen = GetVal(db, "CashModeFullScreen", "False") == "True";
                CashRegisterCode = GetVal(db, "CashRegisterCode", CashRegisterCode);
                CashRegisterName = GetVal(db, "CashRegisterName", CashRegisterName);
                CustomerDisplayEnabled = GetVal(db, "CustomerDisplayEnabled", "False") == "True";
                ScaleBarcodeEnabled = GetVal(db, "ScaleBarcodeEnabled", "True") == "True";
                PosRequireSupervisorOnCartClear = GetVal(db, "PosRequireSupervisorOnCartClear", "False") == "True";
                // Parsing failure keeps the current value; negative values become 0.
                if (decimal.TryParse(GetVal(db, "PosSupervisorRemovalThreshold", "0"), NumberStyles.Any, CultureInfo.InvariantCulture, out var posSupThr))
                    PosSupervisorRemovalThreshold = Math.Max(0m, posSupThr);
                if (decimal.TryParse(GetVal(db, "CashDrawerLimitThreshold", "0"), NumberStyles.Any, CultureInfo.InvariantCulture, out var drawerLimit))
                    CashDrawerLimitThreshold = Math.Max(0m, drawerLimit);
                // Whitespace-only text is treated as missing and replaced by "572"; other text is
                // trimmed.
                var safeAccount = GetVal(db, "SafeTreasuryAccountNumber", "572");
                SafeTreasuryAccountNumber = string.IsNullOrWhiteSpace(safeAccount) ? "572" : safeAccount.Trim();

                // The step is changed only when the stored text parses; it then goes through
                // NormalizeStep.
                if (int.TryParse(GetVal(db, "PosCashRoundingStep", "0"), out int roundingStep))
                {
                    PosCashRoundingStep = Services.Pos.CashRoundingHelper.NormalizeStep(roundingStep);
                }
                PosCashRoundingMode = Services.Pos.CashRoundingHelper.NormalizeMode(
                    GetVal(db, "PosCashRoundingMode", "Nearest"));

                PosTouchModeEnabled = GetVal(db, "PosTouchModeEnabled", "False") == "True";

                LoyaltyEnabled = GetVal(db, "LoyaltyEnabled", "False") == "True";
                // Only a strictly positive amount is taken; for the point value and the minimum
                // below, 0 is also accepted.
                if (decimal.TryParse(GetVal(db, "LoyaltyAmountPerPoint", "1000"), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal lAmt) && lAmt > 0)
                    LoyaltyAmountPerPoint = lAmt;
                if (decimal.TryParse(GetVal(db, "LoyaltyPointValueFcfa", "25"), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal lVal) && lVal >= 0)
                    LoyaltyPointValueFcfa = lVal;
                if (decimal.TryParse(GetVal(db, "LoyaltyMinRedeemPoints", "10"), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal lMin) && lMin >= 0)
                    LoyaltyMinRedeemPoints = lMin;
                DefaultPhoneCountryCode = GetVal(db, "DefaultPhoneCountryCode", "225");
                ForeignCurrencyRatesJson = GetVal(db, "ForeignCurrencyRatesJson", string.Empty);

                // No bounds here, so a stored negative number is kept as is.
                if (int.TryParse(GetVal(db, "ReturnDeadlineDays", "30"), out int retDays))
                    ReturnDeadlineDays = retDays;
                if (decimal.TryParse(GetVal(db, "MaxRefundWithoutAuth", "50000"), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal maxRef))
                    MaxRefundWithoutAuth = maxRef;
                if (decimal.TryParse(GetVal(db, "MaxAdjustmentWithoutAuth", "100000"), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal maxAdj))
                    MaxAdjustmentWithoutAuth = maxAdj;
                if (decimal.TryParse(GetVal(db, "MaxEntryPriceGapPercent", "30"), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal maxEntryGap))
                    MaxEntryPriceGapPercent = maxEntryGap;
                if (decimal.TryParse(GetVal(db, "InventoryGapToJustify", "50000"), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal invGap))
                    InventoryGapToJustify = invGap;

                // A blank stored folder falls back to DefaultReportsDirectory under the current
                // data directory.
                string repDir = GetVal(db, "ReportsDirectory", ReportsDirectory);
                ReportsDirectory = string.IsNullOrWhiteSpace(repDir) ? DefaultReportsDirectory : repDir;
                if (int.TryParse(GetVal(db, "ReportsRetentionDays", "90"), out int retDaysVal))
                    ReportsRetentionDays = Math.Max(0, retDaysVal);

                if (int.TryParse(GetVal(db, "AutoLogoutMinutes", "0"), out int autoLog))
                    AutoLogoutMinutes = autoLog;
                AutoBackupFrequency = GetVal(db, "AutoBackupFrequency", AutoBackupFrequency);
                // Checked right after loading; a folder stored by another machine, such as one on
                // a mapped drive missing here, is replaced below.
                AutoBackupDirectory = GetVal(db, "AutoBackupDirectory", AutoBackupDirectory);

                // Dossier stocké sur un autre poste (lecteur réseau mappé non
                // disponible ici) : retour au dossier par défaut, avec trace.
                if (!IsUsableBackupDirectory(AutoBackupDirectory))
                {
                    // The warning is logged, but the replaced folder is not saved back to the
                    // database until the next SaveToDatabase.
                    LoggerService.LogWarning("SAUVEGARDE",
                        $"Dossier de sauvegarde « {AutoBackupDirectory} » introuvable sur cet ordinateur : dossier par défaut utilisé.");
                    AutoBackupDirectory = Path.Combine(DataDirectory, "backups");
                }

                LastBackupDateString = GetVal(db, "LastBackupDateString", LastBackupDateString);
                LastBackupStatus = GetVal(db, "LastBackupStatus", LastBackupStatus);

                // Rotation counts change only when the stored text parses, with no lower bound.
                if (int.TryParse(GetVal(db, "BackupKeepDaily", "14"), out int kd))
                    BackupKeepDaily = kd;
                if (int.TryParse(GetVal(db, "BackupKeepWeekly", "8"), out int kw))
                    BackupKeepWeekly = kw;
                if (int.TryParse(GetVal(db, "BackupKeepMonthly", "12"), out int km))
                    BackupKeepMonthly = km;
                if (int.TryParse(GetVal(db, "BackupKeepBeforeOp", "10"), out int kb))
                    BackupKeepBeforeOp = kb;
                BackupExternalDirectory = GetVal(db, "BackupExternalDirectory", BackupExternalDirectory);
                BackupRequireExternal = GetVal(db, "BackupRequireExternal", "False") == "True";
                BackupOnExit = GetVal(db, "BackupOnExit", "True") == "True";
                BackupOnCashClose = GetVal(db, "BackupOnCashClose", "True") == "True";
                BackupEncrypt = GetVal(db, "BackupEncrypt", "False") == "True";
                if (int.TryParse(GetVal(db, "PasswordExpirationDays", "0"), out int pwd))
                    PasswordExpirationDays = pwd;
                if (int.TryParse(GetVal(db, "RestoreTestReminderDays", "30"), out int rt))
                    RestoreTestReminderDays = rt;
                AutoWeeklyHealthCheck = GetVal(db, "AutoWeeklyHealthCheck", "True") == "True";

                LastSystemCheckDate = GetVal(db, "LastSystemCheckDate", LastSystemCheckDate);
                LastSystemCheckStatus = GetVal(db, "LastSystemCheckStatus", LastSystemCheckStatus);

                // Exact "True" is needed, so any other stored text means the terms are treated as
                // not accepted.
                TermsAccepted = GetVal(db, "TermsAccepted", "False") == "True";
                TermsAcceptedDate = GetVal(db, "TermsAcceptedDate", TermsAcceptedDate);
                TermsAcceptedVersion = GetVal(db, "TermsAcceptedVersion", TermsAcceptedVersion);

                // These two loaders get the same context, still open here, before it is disposed
                // at the end of the method.
                Services.Fiscal.FiscalConfig.Load(db);
                Services.Stock.WarehouseContext.LoadStation(db);

                // Applied last so that a failure in any earlier step skips both applying the theme
                // and rewriting the workstation file.
                ApplyTheme(Theme);
            }
            catch (Exception ex)
            {
                // Loading errors never reach the caller; the caller cannot tell a failed load from
                // a successful one.
                LoggerService.LogException(ex, "AppConfig.LoadFromDatabase");
            }
        }

        /// <summary>
        /// A null user skips the permission check and saves directly, so only callers that pass a
        /// user are checked.
        /// </summary>
        public static bool SaveSettingsAs(User? user, AppDbContext? existingDb = null)
        {
            // Seule la gestion des paramètres est réservée aux administrateurs.
            if (user != null && !user.CanAccessSettings)
            {
                // Before refusing, the in-memory settings are reloaded from the database, which
                // discards the unauthorised user's unsaved edits for every other reader too.
                LoadFromDatabase(existingDb);
                // Unlike save failures, this exception is not caught here and reaches the caller.
                throw new UnauthorizedAccessException("Accès refusé : seul un administrateur peut modifier les paramètres.");
            }
            // Returns SaveToDatabase's result: true on success, false after the failure has been
            // logged and reported through SaveFailed.
            return SaveToDatabase(existingDb);
        }

        /// <summary>
        /// Writes only the given keys, without loading or saving the other settings and without
        /// changing any AppConfig property; all pairs go out in one SaveChanges call.
        /// </summary>
        public static bool SaveKeys(AppDbContext? existingDb, bool notifyConfigChanged, params (string key, string value)[] pairs)
        {
            // A null or empty list returns true without creating or touching any context.
            if (pairs == null || pairs.Length == 0) return true;
            try
            {
                // Same ownership rule as LoadFromDatabase: only a context created here is
                // disposed.
                using var ownedDb = existingDb == null ? new AppDbContext() : null;
                var db = existingDb ?? ownedDb!;
                foreach (var (key, value) in pairs)
                {
                    // Blank keys are skipped silently and do not make the call fail.
                    if (string.IsNullOrWhiteSpace(key)) continue;

                    // Local is checked first so that a key already added or loaded in this context
                    // is found even though it is not yet in the database. This way a key repeated
                    // in pairs updates one row, and the last value wins.
                    var existing =
                        db.Settings.Local.FirstOrDefault(x => x.Key == key)
                        ?? db.Settings.FirstOrDefault(x => x.Key == key);

                    if (existing == null)
                    {
                        db.Settings.Add(new AppSetting { Key = key, Value = value });
                    }
                    else
                    {
                        existing.Value = value;
                    }

                    // Changing the logo through this path also passes the new value to
                    // CompanyFilesService.StageLogo on the same context, as SaveToDatabase does.
                    if (key == "LogoPath")
                    {
                        Services.CompanyFilesService.StageLogo(db, value);
                    }
                }
                db.SaveChanges();
                // Listeners are told only when the caller asks, so small targeted writes can avoid
                // a full refresh.
                if (notifyConfigChanged)
                {
                    ConfigChanged?.Invoke();
                }
                return true;
            }
            catch (Exception ex)
            {
                // The failure is logged and then reported through SaveFailed before false is
                // returned; the exception itself does not reach the caller.
                LoggerService.LogException(ex, "AppConfig.SaveKeys");
                // Notified via event so the UI layer can surface the failure.
                SaveFailed?.Invoke(ex);
                return false;
            }
        }

        /// <summary>
        /// Shorthand that never raises ConfigChanged.
        /// </summary>
        public static bool SaveKeys(AppDbContext? existingDb, params (string key, string value)[] pairs) =>
            SaveKeys(existingDb, notifyConfigChanged: false, pairs);

        /// <summary>
        /// Writes every setting listed below from the in-memory properties, adding rows for missing
        /// keys, then saves in one call and raises ConfigChanged on success.
        /// </summary>
        public static bool SaveToDatabase(AppDbContext? existingDb = null)
        {
            try
            {
                // Only a context created here is disposed; a caller's context stays open.
                using var ownedDb = existingDb == null ? new AppDbContext() : null;
                var db = existingDb ?? ownedDb!;
                // Existing rows must be loaded first because SetVal looks only in Local; without
                // this step every key would be added again instead of updated.
                db.Settings.Load();
                SetVal(db, "CompanyName", CompanyName);
                SetVal(db, "FormeJuridique", FormeJuridique);
                SetVal(db, "SecteurActivite", SecteurActivite);
                SetVal(db, "Adresse", Adresse);
                SetVal(db, "Telephone", Telephone);
                SetVal(db, "Email", Email);
                SetVal(db, "Rccm", Rccm);
                SetVal(db, "Ncc", Ncc);
                SetVal(db, "SiteWeb", SiteWeb);
                SetVal(db, "CapitalSocial", CapitalSocial);
                SetVal(db, "RegimeImposition", RegimeImposition);
                SetVal(db, "CentreImpots", CentreImpots);
                SetVal(db, "CloudTenantId", CloudTenantId);
                // LogoPath may be null when no logo is known, and the value is passed through as
                // is.
                SetVal(db, "LogoPath", LogoPath);
                // Called right after the path is written, on the same context, so it takes part in
                // the same SaveChanges.
                Services.CompanyFilesService.StageLogo(db, LogoPath);
                
                SetVal(db, "Theme", Theme);
                SetVal(db, "FontSize", FontSizeOption);
                SetVal(db, "Currency", Currency);
                SetVal(db, "DateFormat", DateFormat);
                // Decimals and most integers are written with the invariant culture, so
                // LoadFromDatabase can parse them back with the same culture.
                SetVal(db, "MaxSellerDiscountPercentage", MaxSellerDiscountPercentage.ToString(CultureInfo.InvariantCulture));
                SetVal(db, "DefaultCustomerPaymentDays", DefaultCustomerPaymentDays.ToString(CultureInfo.InvariantCulture));
                // Booleans are written as exactly "True" or "False", the only forms
                // LoadFromDatabase compares against.
                SetVal(db, "BlockCreditWhenOverdue", BlockCreditWhenOverdue ? "True" : "False");
                SetVal(db, "OverdueToleranceDays", OverdueToleranceDays.ToString(CultureInfo.InvariantCulture));
                SetVal(db, "ReminderPaymentInfo", ReminderPaymentInfo ?? string.Empty);
                SetVal(db, "AllowSellersToCollectPayments", AllowSellersToCollectPayments ? "True" : "False");
                SetVal(db, "RequireOpenSessionToSell", RequireOpenSessionToSell ? "True" : "False");
                SetVal(db, "DefaultCashFloat", DefaultCashFloat.ToString(CultureInfo.InvariantCulture));
                SetVal(db, "AutoPrintReceipt", AutoPrintReceipt ? "True" : "False");
                SetVal(db, "PrintPreparationTicket", PrintPreparationTicket ? "True" : "False");
                SetVal(db, "ExpiryAlertDays", ExpiryAlertDays.ToString(CultureInfo.InvariantCulture));
                SetVal(db, "ExpiredLotPolicy", ExpiredLotPolicy);
                SetVal(db, "CashModeFullScreen", CashModeFullScreen ? "True" : "False");
                SetVal(db, "CashRegisterCode", CashRegisterCode);
                SetVal(db, "CashRegisterName", CashRegisterName);
                SetVal(db, "CustomerDisplayEnabled", CustomerDisplayEnabled ? "True" : "False");
                SetVal(db, "ScaleBarcodeEnabled", ScaleBarcodeEnabled ? "True" : "False");
                SetVal(db, "PosRequireSupervisorOnCartClear", PosRequireSupervisorOnCartClear ? "True" : "False");
                SetVal(db, "PosSupervisorRemovalThreshold", PosSupervisorRemovalThreshold.ToString(CultureInfo.InvariantCulture));
                SetVal(db, "CashDrawerLimitThreshold", CashDrawerLimitThreshold.ToString(CultureInfo.InvariantCulture));
                SetVal(db, "SafeTreasuryAccountNumber", SafeTreasuryAccountNumber);
                SetVal(db, "PosCashRoundingStep", PosCashRoundingStep.ToString(CultureInfo.InvariantCulture));
                SetVal(db, "PosCashRoundingMode", PosCashRoundingMode);
                SetVal(db, "PosTouchModeEnabled", PosTouchModeEnabled ? "True" : "False");
                SetVal(db, "LoyaltyEnabled", LoyaltyEnabled ? "True" : "False");
                SetVal(db, "LoyaltyAmountPerPoint", LoyaltyAmountPerPoint.ToString(CultureInfo.InvariantCulture));
                SetVal(db, "LoyaltyPointValueFcfa", LoyaltyPointValueFcfa.ToString(CultureInfo.InvariantCulture));
                SetVal(db, "LoyaltyMinRedeemPoints", LoyaltyMinRedeemPoints.ToString(CultureInfo.InvariantCulture));
                SetVal(db, "DefaultPhoneCountryCode", DefaultPhoneCountryCode);
                SetVal(db, "ForeignCurrencyRatesJson", ForeignCurrencyRatesJson);
                // Horodatage de la dernière modification des réglages.
                SetVal(db, "PosSettingsLastModifiedUtc", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));

                // This group of integers is written with the current culture's default formatting,
                // not the invariant culture used above.
                SetVal(db, "ReturnDeadlineDays", ReturnDeadlineDays.ToString());
                SetVal(db, "ReportsDirectory", ReportsDirectory);
                SetVal(db, "ReportsRetentionDays", ReportsRetentionDays.ToString());
                SetVal(db, "MaxRefundWithoutAuth", MaxRefundWithoutAuth.ToString(CultureInfo.InvariantCulture));
                SetVal(db, "MaxAdjustmentWithoutAuth", MaxAdjustmentWithoutAuth.ToString(CultureInfo.InvariantCulture));
                SetVal(db, "MaxEntryPriceGapPercent", MaxEntryPriceGapPercent.ToString(CultureInfo.InvariantCulture));
                SetVal(db, "InventoryGapToJustify", InventoryGapToJustify.ToString(CultureInfo.InvariantCulture));
                SetVal(db, "AutoLogoutMinutes", AutoLogoutMinutes.ToString());
                SetVal(db, "AutoBackupFrequency", AutoBackupFrequency);
                SetVal(db, "AutoBackupDirectory", AutoBackupDirectory);
                SetVal(db, "LastBackupDateString", LastBackupDateString);
                SetVal(db, "LastBackupStatus", LastBackupStatus);

                SetVal(db, "BackupKeepDaily", BackupKeepDaily.ToString());
                SetVal(db, "BackupKeepWeekly", BackupKeepWeekly.ToString());
                SetVal(db, "BackupKeepMonthly", BackupKeepMonthly.ToString());
                SetVal(db, "BackupKeepBeforeOp", BackupKeepBeforeOp.ToString());
                SetVal(db, "BackupExternalDirectory", BackupExternalDirectory);
                SetVal(db, "BackupRequireExternal", BackupRequireExternal ? "True" : "False");
                SetVal(db, "BackupOnExit", BackupOnExit ? "True" : "False");
                SetVal(db, "BackupOnCashClose", BackupOnCashClose ? "True" : "False");
                SetVal(db, "BackupEncrypt", BackupEncrypt ? "True" : "False");
                SetVal(db, "PasswordExpirationDays", PasswordExpirationDays.ToString());
                SetVal(db, "RestoreTestReminderDays", RestoreTestReminderDays.ToString());
                SetVal(db, "AutoWeeklyHealthCheck", AutoWeeklyHealthCheck ? "True" : "False");

                SetVal(db, "LastSystemCheckDate", LastSystemCheckDate);
                SetVal(db, "LastSystemCheckStatus", LastSystemCheckStatus);

                SetVal(db, "TermsAccepted", TermsAccepted ? "True" : "False");
                SetVal(db, "TermsAcceptedDate", TermsAcceptedDate);
                SetVal(db, "TermsAcceptedVersion", TermsAcceptedVersion);

                // Every change above is still only tracked in the context until this call; if it
                // throws, nothing is reported as saved.
                db.SaveChanges();
                // Raised only after the save has succeeded.
                ConfigChanged?.Invoke();
                return true;
            }
            catch (Exception ex)
            {
                // The failure is logged and then reported through SaveFailed before false is
                // returned, so callers must check the result or listen to the event.
                LoggerService.LogException(ex, "AppConfig.SaveToDatabase");
                // Notified via event so the UI layer can surface the failure.
                SaveFailed?.Invoke(ex);
                return false;
            }
        }

        /// <summary>
        /// Searches only the context's Local view, so the caller must have loaded the settings
        /// first. A missing row, or a row whose Value is null, yields the fallback.
        /// </summary>
        private static string GetVal(AppDbContext db, string key, string fallback)
        {
            return db.Settings.Local.FirstOrDefault(x => x.Key == key)?.Value ?? fallback;
        }

        /// <summary>
        /// Updates a tracked row or adds a new one in the context only; nothing reaches the
        /// database until the caller runs SaveChanges.
        /// </summary>
        private static void SetVal(AppDbContext db, string key, string value)
        {
            // Searches only Local, so without a prior Load this would add a second row for a key
            // that already exists in the database.
            var setting = db.Settings.Local.FirstOrDefault(x => x.Key == key);

            if (setting == null)
            {
                db.Settings.Add(new AppSetting { Key = key, Value = value });
            }
            else
            {
                setting.Value = value;
            }
        }
    }
}
