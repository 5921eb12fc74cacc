using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Localization;

namespace Mon_Gestionnaire_Pro.Services.Distribution;

/// <summary>
/// Logique de progression du premier assistant de démarrage.
///
/// Centralise la validation et l'enregistrement des différentes sous-étapes
/// (informations de l'entreprise, compte Administrateur, sauvegardes
/// automatiques, paramètres régionaux) sans logique d'interface utilisateur.
///
/// Les méthodes qui écrivent en base reçoivent un AppDbContext déjà ouvert.
/// </summary>
public static class FirstRunService
{
    /// <summary>
    /// Fichier d'échange contenant une pré-acceptation des conditions
    /// (version et date d'acceptation). S'il est absent, l'installation
    /// standard reste inchangée.
    /// </summary>
    public static string TermsFilePath
        => Path.Combine(AppConfig.DataDirectory, "conditions-acceptees.json");

    public static bool TermsPreAccepted => File.Exists(TermsFilePath);

    /// <summary>
    /// Enregistre, dans le fichier d'échange, une acceptation des conditions
    /// (version de l'application et date d'acceptation).
    /// </summary>
    public static void RecordTermsAcceptance(DateTime? at = null)
    {
        // The data directory may not exist yet on the very first launch, and WriteAllText would
        // fail without it.
        Directory.CreateDirectory(AppConfig.DataDirectory);
        var payload = new
        {
            version = AppInfo.Version,
            acceptedAt = (at ?? DateTime.Now).ToString("o")
        };
        File.WriteAllText(TermsFilePath, JsonSerializer.Serialize(payload));
    }

    /// <summary>
    /// Applique, au premier lancement, une pré-acceptation déposée dans le
    /// fichier d'échange.
    ///
    /// Sans effet si l'utilisateur a déjà accepté les conditions, si aucun
    /// fichier n'est présent, ou si celui-ci est illisible/malformé.
    ///
    /// La date d'acceptation retenue est celle enregistrée dans le fichier.
    /// </summary>
    public static void ApplyPendingTermsAcceptance(AppDbContext? db = null)
    {
        // A user who has already accepted keeps their own recorded version and date. The file only
        // counts when nothing has been accepted yet.
        if (AppConfig.TermsAccepted || !TermsPreAccepted) return;

        try
        {
            // GetProperty throws KeyNotFoundException for a missing key, and GetString throws
            // InvalidOperationException for a non-string value. Both are caught below, like
            // unreadable files and malformed JSON.
            using var doc = JsonDocument.Parse(File.ReadAllText(TermsFilePath));
            AppConfig.TermsAcceptedVersion =
                doc.RootElement.GetProperty("version").GetString() ?? AppInfo.Version;
            AppConfig.TermsAcceptedDate =
                doc.RootElement.GetProperty("acceptedAt").GetString() ?? DateTime.Now.ToString("o");
        }
        catch (Exception ex) when (
            ex is IOException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return;   // Fichier illisible : repli silencieux sur l'écran des conditions.
        }

        // This is only reached after both values were read, so the acceptance flag is never saved
        // without a version and a date.
        AppConfig.TermsAccepted = true;
        AppConfig.SaveToDatabase(db);
        AuditService.Log(
            "Securite",
            "TERMS_ACCEPTED",
            $"Conditions d'utilisation et CLUF acceptés au premier lancement (version {AppConfig.TermsAcceptedVersion}, {AppConfig.TermsAcceptedDate}).",
            context: db);
    }

    /// <summary>
    /// Active ou désactive le lancement automatique au démarrage de Windows
    /// (registre, HKCU : aucun droit administrateur requis).
    ///
    /// Sans effet hors Windows.
    /// </summary>
    public static void SetLaunchWithWindows(bool enabled)
    {
        if (!OperatingSystem.IsWindows()) return;
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Run");
        // The path is quoted so that a folder containing spaces still launches correctly from the
        // Run key. With no process path, the entry is removed instead of being written empty.
        if (enabled && Environment.ProcessPath is { } exePath)
            key.SetValue(LaunchValueName, $"\"{exePath}\"");
        else
            key.DeleteValue(LaunchValueName, false);
    }

    private const string LaunchValueName = "MonGestionnairePro";

    /// <summary>
    /// True s'il n'existe encore aucun utilisateur en base – c'est-à-dire qu'aucun
    /// Administrateur (ni quiconque) n'a été créé.
    /// </summary>
    public static bool IsFirstRun(AppDbContext db) => !db.Users.Any();

    /// <summary>
    /// Réinitialise entièrement une base en vue de l'installation d'une nouvelle
    /// entreprise, sans SQL externe à exécuter.
    ///
    /// La base existante est d'abord copiée dans archives\gestionnaire_AAAAmmjj_HHmmss.db
    /// (avec ses fichiers -wal/-shm) avant d'effacer les données ; un échec de copie
    /// est journalisé. Les tables techniques EF Core (__EFMigrations, etc.) sont
    /// préservées.
    /// </summary>
    public static void ResetForNewCompany(AppDbContext db)
    {
        // 1. Copier la base actuelle vers archives\ avant toute modification.
        try
        {
            var dbPath = db.Database.GetDbConnection().DataSource;
            if (!string.IsNullOrWhiteSpace(dbPath) && File.Exists(dbPath))
            {
                // The checkpoint folds the write-ahead log into the main file, so the archived .db
                // alone holds the latest data. If it fails, the -wal and -shm copies below still
                // carry the pending pages.
                try { db.Database.ExecuteSqlRaw("PRAGMA wal_checkpoint(TRUNCATE);"); }
                catch { /* Checkpoint impossible : la copie inclut aussi -wal/-shm */ }

                var directory = Path.GetDirectoryName(dbPath);
                if (!string.IsNullOrEmpty(directory))
                {
                    var archiveDirectory = Path.Combine(directory, "archives");
                    Directory.CreateDirectory(archiveDirectory);
                    var archivePath = Path.Combine(archiveDirectory,
                        $"gestionnaire_{DateTime.Now:yyyyMMdd_HHmmss}.db");
                    // The empty suffix copies the main database file first, then its companion
                    // files under the same archive name, so SQLite can reopen the archive as one
                    // set.
                    foreach (var suffix in new[] { "", "-wal", "-shm" })
                    {
                        var source = dbPath + suffix;
                        var target = archivePath + suffix;
                        // An existing archive target is never overwritten, even though overwrite
                        // is requested. Two resets within the same second therefore keep the first
                        // copy rather than replacing it.
                        if (File.Exists(source) && !File.Exists(target))
                            File.Copy(source, target, overwrite: true);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, $"{nameof(FirstRunService)}.{nameof(ResetForNewCompany)} - ArchiveCopy");
        }

        // 2. Vider toutes les tables applicatives sans toucher aux tables
        //    techniques EF Core. Les triggers fiscaux et d'audit sont retirés
        //    avant l'effacement puis restaurés par MigrateSchema plus bas.
        db.ChangeTracker.Clear();
        db.Database.ExecuteSqlRaw("PRAGMA foreign_keys = OFF;");
        try
        {
            using var transaction = db.Database.BeginTransaction();
            // Triggers are dropped inside the transaction, so a failed delete rolls them back
            // along with the data. Otherwise the fiscal and audit triggers would reject the DELETE
            // statements.
            AppDbContext.DropFiscalTriggers(db);
            db.Database.ExecuteSqlRaw("DROP TRIGGER IF EXISTS trg_audit_no_delete;");
            db.Database.ExecuteSqlRaw("DROP TRIGGER IF EXISTS trg_audit_no_update;");

            // The alias Value is the column name SqlQueryRaw expects when it maps a query to a
            // plain string. Internal sqlite_ tables and EF migration history are kept, so
            // MigrateSchema still sees the schema as current.
            var tables = db.Database.SqlQueryRaw<string>(
                "SELECT name AS Value FROM sqlite_master WHERE type = 'table' "
                + "AND name NOT LIKE 'sqlite_%' AND name NOT LIKE '__EFMigrations%';").ToList();
            foreach (var table in tables)
            {
                // Table names come from sqlite_master, not from user input. Doubling quotes keeps
                // a name that contains a quote valid as a quoted identifier.
                var safe = table.Replace("\"", "\"\"");
                db.Database.ExecuteSqlRaw($"DELETE FROM \"{safe}\";");
            }
            // Clearing sqlite_sequence restarts AUTOINCREMENT ids at 1 for the new company. This
            // table only exists once some table uses AUTOINCREMENT, hence the ignored failure.
            try { db.Database.ExecuteSqlRaw("DELETE FROM sqlite_sequence;"); }
            catch { /* Table absente selon le provider/les migrations : ignorable */ }
            transaction.Commit();
        }
        finally
        {
            // This runs in finally, so foreign keys are always turned back on for the shared
            // connection, even when a delete throws.
            db.Database.ExecuteSqlRaw("PRAGMA foreign_keys = ON;");
        }

        // 3. Relit le schéma pour restaurer les triggers supprimés à l'étape
        //    précédente.
        db.ChangeTracker.Clear();
        // This must come after the commit. It recreates the triggers dropped above on the
        // now-empty tables.
        AppDbContext.MigrateSchema(db);

        // 4. Réinitialiser le cache à ses valeurs par défaut (sans rien écrire en base
        //    puisqu'elle vient d'être vidée).
        AppConfig.ResetToDefaults();
        // Clears any entities MigrateSchema may have tracked, so later saves on this context do
        // not write stale rows into the empty database.
        db.ChangeTracker.Clear();
    }

    #region Validations

    /// <summary>Valide les informations de l'entreprise. Retourne null si tout est valide.</summary>
    public static string? ValidateCompany(CompanyInfo company)
    {
        if (string.IsNullOrWhiteSpace(company.Nom))
            return LocalizationService.Instance.Get("FirstRun.Nom_entreprise");

        if (!string.IsNullOrWhiteSpace(company.Email)
            && !EmailPattern.IsMatch(company.Email.Trim()))
            return LocalizationService.Instance.Get("FirstRun.Email_entreprise_invalide");

        if (!string.IsNullOrWhiteSpace(company.LogoSourcePath)
            && !File.Exists(company.LogoSourcePath))
            return LocalizationService.Instance.Get("FirstRun.Logo_introuvable");

        return null;
    }

    /// <summary>Valide les informations du compte Administrateur. Retourne null si tout est valide.</summary>
    public static string? ValidateAdministrator(string nom, string email,
        string password, string confirmation)
    {
        if (string.IsNullOrWhiteSpace(nom))
            return LocalizationService.Instance.Get("FirstRun.Nom_administrateur");

        if (string.IsNullOrWhiteSpace(email)
            || !EmailPattern.IsMatch(email.Trim()))
            return LocalizationService.Instance.Get("FirstRun.Email_administrateur");

        if (!PasswordHelper.ValidatePassword(password, out string? pwdError))
            return pwdError ?? LocalizationService.Instance.Get("FirstRun.Mot_de_passe_regles");

        if (password != confirmation)
            return LocalizationService.Instance.Get("FirstRun.Mots_de_passe_differents");

        return null;
    }

    #endregion

    #region Application

    /// <summary>
    /// Applique les informations de l'entreprise dans le cache et en base.
    /// Si un logo a été choisi, il est copié dans le dossier de la base.
    /// </summary>
    public static void ApplyCompany(CompanyInfo company, AppDbContext db)
    {
        var error = ValidateCompany(company);
        if (error != null)
            throw new InvalidOperationException(error);

        AppConfig.CompanyName = company.Nom.Trim();
        // Trim is called without a null check, so every CompanyInfo field except Nom must be
        // non-null here. Email and LogoSourcePath may be empty.
        AppConfig.FormeJuridique = company.FormeJuridique.Trim();
        AppConfig.SecteurActivite = company.Secteur.Trim();
        AppConfig.Adresse = company.Adresse.Trim();
        AppConfig.Telephone = company.Telephone.Trim();
        AppConfig.Email = company.Email.Trim();
        AppConfig.Ncc = company.Ncc.Trim();
        AppConfig.Rccm = company.Rccm.Trim();
        AppConfig.SiteWeb = company.SiteWeb.Trim();
        AppConfig.CapitalSocial = company.CapitalSocial.Trim();
        AppConfig.RegimeImposition = company.RegimeImposition.Trim();
        AppConfig.CentreImpots = company.CentreImpots.Trim();

        if (!string.IsNullOrWhiteSpace(company.LogoSourcePath))
        {
            // Copie le logo à côté de la base pour qu'il soit conservé indépendamment
            // de l'emplacement d'origine du fichier choisi par l'utilisateur.
            var extension = Path.GetExtension(company.LogoSourcePath).ToLowerInvariant();
            // The logo goes next to the database actually open in this context. The data directory
            // is used only when the data source has no folder part.
            var dataDir = Path.GetDirectoryName(db.Database.GetDbConnection().DataSource)
                          ?? AppConfig.DataDirectory;
            var destPath = Path.Combine(dataDir,
                "company_logo" + (extension == ".jpg" || extension == ".jpeg" ? ".jpg" : ".png"));
            File.Copy(company.LogoSourcePath, destPath, overwrite: true);
            AppConfig.LogoPath = destPath;
        }

        AppConfig.SaveToDatabase(db);
    }

    /// <summary>
    /// Crée le compte Administrateur principal et sa clé de récupération.
    /// Retourne l'utilisateur créé et la clé de récupération AFFICHÉE À CET INSTANT –
    /// elle n'est jamais conservée en clair : seul son hash est enregistré.
    /// Refusé s'il existe déjà un compte.
    /// </summary>
    public static (User admin, string recoveryKey) CreateAdministrator(AppDbContext db,
        string nom, string email, string password, string confirmation)
    {
        // Checks that no account exists before validating, so a second call after the first
        // administrator is created always throws, whatever the input.
        if (!IsFirstRun(db))
            throw new InvalidOperationException(
                "Un compte existe déjà : l'assistant de premier lancement ne crée que le tout premier administrateur.");

        var error = ValidateAdministrator(nom, email, password, confirmation);
        if (error != null)
            throw new InvalidOperationException(error);

        string recoveryKey = PasswordHelper.GenerateRecoveryKey();
        var admin = new User
        {
            Nom = nom.Trim(),
            Email = email.Trim(),
            MotDePasseHash = PasswordHelper.HashPassword(password),
            Role = "Administrateur",
            Actif = true,
            DateCreation = DateTime.Now,
            PasswordChangedAt = DateTime.Now,
            RecoveryKeyHash = PasswordHelper.HashRecoveryKey(recoveryKey),
            MustChangePassword = false
        };

        db.Users.Add(admin);
        // Saving first gives admin.Id its database value. The audit entries below need that Id.
        db.SaveChanges();

        AuditService.Log("Securite", "USER_CREATED",
            "Premier lancement : création du compte administrateur " + admin.Email,
            entityType: "User", entityId: admin.Id.ToString(), context: db);
        // Jamais la clé elle-même dans les détails d'audit.
        AuditService.Log("Securite", "RECOVERY_KEY_GENERATED",
            "Génération de la clé de récupération initiale pour " + admin.Email,
            entityType: "User", entityId: admin.Id.ToString(), context: db);

        // This is the only moment the clear recovery key exists. Callers must show it now, because
        // only its hash is stored.
        return (admin, recoveryKey);
    }

    /// <summary>
    /// Enregistre les paramètres de sauvegarde choisis en fin d'assistant (copie
    /// secondaire vers une clé USB/disque externe + fréquence automatique).
    /// Ne crée pas de copie immédiate.
    /// </summary>
    /// <param name="externalDirectory">Dossier de copie secondaire, ou vide pour ne pas en configurer.</param>
    /// <param name="frequency">Quotidienne, Hebdomadaire ou Désactivée.</param>
    public static void ApplyBackupSettings(string externalDirectory, string frequency,
        AppDbContext db)
    {
        // A null or blank directory becomes an empty string, which means no external copy. Only a
        // non-empty path is checked for existence.
        var trimmedDirectory = (externalDirectory ?? string.Empty).Trim();
        if (trimmedDirectory.Length > 0 && !Directory.Exists(trimmedDirectory))
            throw new InvalidOperationException(LocalizationService.Instance.Get("FirstRun.Dossier_copie_introuvable"));

        AppConfig.BackupExternalDirectory = trimmedDirectory;
        // An unknown frequency falls back to the first entry, "Quotidienne", rather than raising
        // an error.
        AppConfig.AutoBackupFrequency = BackupFrequencies.Contains(frequency)
            ? frequency
            : BackupFrequencies[0];
        AppConfig.SaveToDatabase(db);
    }

    /// <summary>
    /// Enregistre devise et format de date choisis au premier démarrage. Une valeur
    /// non reconnue retombe sur la première entrée des listes autorisées
    /// (FCFA / DD/MM/YYYY).
    /// </summary>
    public static void ApplyRegional(string currency, string dateFormat, AppDbContext db)
    {
        AppConfig.Currency = Currencies.Contains(currency) ? currency : Currencies[0];
        AppConfig.DateFormat = DateFormats.Contains(dateFormat) ? dateFormat : DateFormats[0];
        AppConfig.SaveToDatabase(db);
    }

    /// <summary>
    /// Exemple d'affichage de la date du jour pour un format choisi sur l'écran
    /// de premier démarrage.
    /// </summary>
    public static string DateFormatExample(string format)
    {
        // Unknown formats are shown as DD/MM/YYYY, matching the fallback in ApplyRegional.
        return format switch
        {
            "MM/DD/YYYY" => DateTime.Today.ToString("MM/dd/yyyy"),
            "YYYY-MM-DD" => DateTime.Today.ToString("yyyy-MM-dd"),
            _ => DateTime.Today.ToString("dd/MM/yyyy")
        };
    }

    /// <summary>
    /// Titre affiché pour le mode de démarrage choisi.
    /// </summary>
    public static string ChoiceTitle(StartChoice choice)
    {
        return choice switch
        {
            StartChoice.EntrepriseExistante => LocalizationService.Instance.Get("FirstRun.Choix_existante"),
            StartChoice.ModeFormation => LocalizationService.Instance.Get("FirstRun.Choix_formation"),
            _ => LocalizationService.Instance.Get("FirstRun.Choix_nouvelle")
        };
    }

    /// <summary>
    /// Description affichée pour le mode de démarrage choisi.
    /// </summary>
    public static string ChoiceDescription(StartChoice choice)
    {
        return choice switch
        {
            StartChoice.EntrepriseExistante => LocalizationService.Instance.Get("FirstRun.Description_existante"),
            StartChoice.ModeFormation => LocalizationService.Instance.Get("FirstRun.Description_formation"),
            _ => LocalizationService.Instance.Get("FirstRun.Description_nouvelle")
        };
    }

    /// <summary>
    /// Actions concrètes proposées par la vue après le choix (sans exécution
    /// automatique ici : ce sont des raccourcis de navigation pour l'utilisateur).
    /// </summary>
    public static IReadOnlyList<string> AdvisedActions(StartChoice choice)
    {
        return choice switch
        {
            StartChoice.EntrepriseExistante =>
            [
                LocalizationService.Instance.Get("FirstRun.Action_existante_1"),
                LocalizationService.Instance.Get("FirstRun.Action_existante_2"),
                LocalizationService.Instance.Get("FirstRun.Action_existante_3")
            ],
            StartChoice.ModeFormation =>
            [
                LocalizationService.Instance.Get("FirstRun.Action_formation_1"),
                LocalizationService.Instance.Get("FirstRun.Action_formation_2"),
                LocalizationService.Instance.Get("FirstRun.Action_formation_3")
            ],
            _ =>
            [
                LocalizationService.Instance.Get("FirstRun.Action_nouvelle_1"),
                LocalizationService.Instance.Get("FirstRun.Action_nouvelle_2"),
                LocalizationService.Instance.Get("FirstRun.Action_nouvelle_3")
            ]
        };
    }

    #endregion

    #region Valeurs autorisées

    public static readonly string[] Languages = { "Français" };

    public static readonly string[] LegalForms =
    {
        "Entreprise individuelle", "SARL", "SARLU", "SA", "SAS", "SNC", "GIE", "Association", "Autre"
    };

    /// <summary>FCFA / EUR / USD uniquement.</summary>
    public static readonly string[] Currencies = { "FCFA", "EUR", "USD" };

    public static readonly string[] DateFormats =
    {
        "DD/MM/YYYY", "MM/DD/YYYY", "YYYY-MM-DD"
    };

    public static readonly string[] BackupFrequencies =
    {
        "Quotidienne",
        "Hebdomadaire",
        "Désactivée",
    };

    #endregion

    private static readonly Regex EmailPattern = new(
        @"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);
}
