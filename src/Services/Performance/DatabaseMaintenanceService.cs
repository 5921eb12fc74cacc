using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Performance;

/// <summary>Infra légère de paramétrage local (table AppSetting), sans service dédié côté projet.</summary>
public static class SettingsStore
{
    public const string UpdateAutoCheck = "UpdateAutoCheck";
    public const string UpdateAutoInstallOnStartup = "UpdateAutoInstallOnStartup";
    public const string LastUpdateCheck = "LastUpdateCheck";
    public const string LastRunVersion = "LastRunVersion";
    public const string PendingReleaseNotes = "PendingReleaseNotes";
    public const string LastOptimizeDate = "LastOptimizeDate";
    public const string LastAnalyzeDate = "LastAnalyzeDate";
    public const string OptimizeReminderDate = "OptimizeReminderDate";

    /// <summary>
    /// On any failure the fallback is returned, so callers never see an exception from a read. A
    /// stored value of null also yields the fallback.
    /// </summary>
    public static string Get(string key, string fallback = "", AppDbContext existingDb = null)
    {
        try
        {
            // The context is created and disposed here only when none is supplied; a supplied
            // context is never disposed.
            using var ownDb = existingDb == null ? new AppDbContext() : null;
            return (existingDb ?? ownDb)!.Settings.AsNoTracking()
                .Where(s => s.Key == key).Select(s => s.Value).FirstOrDefault() ?? fallback;
        }
        catch (Exception)
        {
            return fallback;
        }
    }

    /// <summary>
    /// Unlike Get, errors propagate. With a supplied context, SaveChanges also commits any other
    /// pending changes tracked by that context.
    /// </summary>
    public static void Set(string key, string value, AppDbContext existingDb = null)
    {
        using var ownDb = existingDb == null ? new AppDbContext() : null;
        var db = existingDb ?? ownDb!;

        var s = db.Settings.FirstOrDefault(x => x.Key == key);
        if (s == null)
        {
            db.Settings.Add(new AppSetting { Key = key, Value = value });
        }
        else
        {
            s.Value = value;
        }
        db.SaveChanges();
    }

    /// <summary>
    /// A missing or unparsable value gives null. The round-trip style keeps the DateTimeKind
    /// written by SetDate's "O" format.
    /// </summary>
    public static DateTime? GetDate(string key, AppDbContext existingDb = null)
        => DateTime.TryParse(Get(key, string.Empty, existingDb), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var parsed) ? parsed : null;

    public static void SetDate(string key, DateTime date, AppDbContext existingDb = null)
        => Set(key, date.ToString("O", System.Globalization.CultureInfo.InvariantCulture), existingDb);
}

/// <summary>Résultat d'une optimisation : tailles de la base avant/après, durée et sauvegarde de secours.</summary>
public sealed class OptimizationResult
{
    /// <summary>Chemin de la sauvegarde créée juste avant VACUUM (vide si aucun).</summary>
    public string BackupPath { get; set; } = string.Empty;
    public long SizeBefore { get; set; }
    public long SizeAfter { get; set; }
    public TimeSpan Duration { get; set; }

    public string Summary =>
        $"Base optimisée en {Duration.TotalSeconds:0.0} s : {DatabaseMaintenanceService.FormatSize(SizeBefore)} avant, {DatabaseMaintenanceService.FormatSize(SizeAfter)} après.";
}

/// <summary>
/// Maintenance physique de la base SQLite : optimisation manuelle (sauvegarde de secours d'abord, puis
/// VACUUM + ANALYZE) réservée aux administrateurs, ANALYZE hebdomadaire silencieux et
/// <c>PRAGMA optimize</c> discret à la fermeture.
/// </summary>
public static class DatabaseMaintenanceService
{
    /// <summary>L'optimisation est proposée au plus une fois tous les 30 jours.</summary>
    public const int ReminderDays = 30;
    /// <summary>ANALYZE tourne au maximum une fois par semaine, en silence.</summary>
    public const int AnalyzeDays = 7;

    public const string AdminOnlyMessage = "Accès refusé : seul un administrateur peut optimiser la base de données.";
    public const string CashSessionOpenMessage =
        "Une session de caisse est ouverte : clôturez-la avant d'optimiser la base. L'optimisation ne se fait jamais pendant une session de caisse.";

    public static bool CanOptimize(User user)
        => user != null && user.Actif && user.Role == "Administrateur";

    /// <summary>
    /// Units are binary powers of 1024. Example: 1,572,864 bytes gives "1.5 Mo", 2048 gives "2 Ko",
    /// and 900 gives "900 o". The decimal separator follows the current culture.
    /// </summary>
    public static string FormatSize(long bytes)
        => bytes >= (1024L * 1024 * 1024) ? $"{bytes / (1024.0 * 1024 * 1024):0.00} Go"
         : bytes >= (1024L * 1024)        ? $"{bytes / (1024.0 * 1024):0.0} Mo"
         : bytes >= 1024                  ? $"{bytes / 1024.0:0} Ko"
         : $"{bytes} o";

    private static long FileSize(string path)
        => File.Exists(path) ? new FileInfo(path).Length : 0;

    /// <summary>
    /// Optimisation manuelle (Administrateur) : sauvegarde de secours AVANT VACUUM, libération du fichier
    /// WAL, puis VACUUM et ANALYZE. Refus net (message friendly) si l'utilisateur n'est pas administrateur
    /// ou si une session de caisse est ouverte.
    /// </summary>
    public static async Task<OptimizationResult> OptimizeAsync(AppDbContext db, User user)
    {
        if (!CanOptimize(user))
            throw new UnauthorizedAccessException(AdminOnlyMessage);

        // Pas d'opération système pendant une session de caisse.
        if (await db.CashSessions.AnyAsync(s => s.Statut == "Ouverte"))
            throw new InvalidOperationException(CashSessionOpenMessage);

        // The backup's path and the sizes come from the context's own connection, so they always
        // refer to the same file being vacuumed.
        string path = db.Database.GetDbConnection().DataSource;
        DateTime started = DateTime.Now;
        // SizeBefore counts only the main file and not the -wal file, so before and after are
        // compared on the same basis.
        long before = FileSize(path);

        // Sauvegarde de secours AVANT toute modif système : en cas d'échec, rien n'est modifié.
        BackupRecord backup = await BackupService.CreateBackupAsync(type: "AvantOperation",
            operation: "Sauvegarde avant optimisation de la base", sourceDb: db);

        // Vide le suivi des entités, puis reporte le WAL dans la base.
        db.ChangeTracker.Clear();
        // Clearing the tracker first means no stale entities are saved against the rewritten file.
        // TRUNCATE empties the WAL file before VACUUM copies the database.
        await db.Database.ExecuteSqlRawAsync("PRAGMA wal_checkpoint(TRUNCATE);");

        await db.Database.ExecuteSqlRawAsync("VACUUM;");
        await db.Database.ExecuteSqlRawAsync("ANALYZE;");
        // VACUUM writes through the WAL; this second checkpoint folds those writes back so
        // SizeAfter reflects the compacted main file.
        await db.Database.ExecuteSqlRawAsync("PRAGMA wal_checkpoint(TRUNCATE);");

        var result = new OptimizationResult
        {
            BackupPath = backup.CheminLocal ?? string.Empty,
            SizeBefore = before,
            SizeAfter = FileSize(path),
            Duration = DateTime.Now - started,
        };
        // Writing the analyze date too resets the weekly ANALYZE, since ANALYZE was just run.
        SettingsStore.SetDate(SettingsStore.LastOptimizeDate, DateTime.Now, db);
        SettingsStore.SetDate(SettingsStore.LastAnalyzeDate, DateTime.Now, db);

        AuditService.Log("Donnees", "DATABASE_OPTIMIZE", "Optimisation de la base (VACUUM et ANALYZE) : " + result.Summary,
            null,
            details: new
            {
                result.SizeBefore,
                result.SizeAfter,
                DurationMs = (long)result.Duration.TotalMilliseconds,
            },
            user: user,
            context: db);
        LoggerService.Log("MAINTENANCE", $"Optimisation de la base par {user.Nom} (#{user.Id}). {result.Summary}");
        return result;
    }

    public static DateTime? LastOptimization(AppDbContext db = null)
        => SettingsStore.GetDate(SettingsStore.LastOptimizeDate, db);

    /// <summary>
    /// Vrai si l'optimisation est proposée : plus de <see cref="ReminderDays"/> jours depuis la plus récente
    /// des dates de dernière optimisation et de rappel (amorçage silencieux si aucune n'existe).
    /// </summary>
    public static bool IsReminderDue(AppDbContext db = null, DateTime? now = null)
    {
        DateTime at = now ?? DateTime.Now;
        DateTime? last = LastOptimization(db);
        DateTime? snooze = SettingsStore.GetDate(SettingsStore.OptimizeReminderDate, db);
        // The later of the two dates is the reference, so a snooze after an optimization delays
        // the reminder, and vice versa.
        DateTime? reference = (last, snooze) switch
        {
            (null, null) => null,
            (null, _) => snooze,
            (_, null) => last,
            _ => last!.Value > snooze!.Value ? last : snooze,
        };
        if (reference == null)
        {
            // Première utilisation : amorçage silencieux du compteur, aucune proposition.
            SettingsStore.SetDate(SettingsStore.OptimizeReminderDate, at, db);
            return false;
        }
        // The threshold is inclusive: exactly 30.0 days counts as due.
        return (at - reference.Value).TotalDays >= ReminderDays;
    }

    /// <summary>« Plus tard » : repousse la prochaine proposition de 30 jours, sans optimiser.</summary>
    public static void SnoozeReminder(AppDbContext db = null, DateTime? now = null)
        => SettingsStore.SetDate(SettingsStore.OptimizeReminderDate, now ?? DateTime.Now, db);

    /// <summary>
    /// ANALYZE silencieux, au plus une fois par semaine (<see cref="AnalyzeDays"/>). Pas un VACUUM :
    /// ne libère pas d'espace, met juste à jour les statistiques du plan de requête.
    /// </summary>
    public static bool AnalyzeIfDue(AppDbContext existingDb = null, DateTime? now = null)
    {
        try
        {
            // This context is owned here only when the caller passed none. Exceptions are logged
            // and give false, so a failed run is retried on the next call.
            using var ownDb = existingDb == null ? new AppDbContext() : null;
            var db = existingDb ?? ownDb!;
            DateTime at = now ?? DateTime.Now;
            DateTime? last = SettingsStore.GetDate(SettingsStore.LastAnalyzeDate, db);
            if (last.HasValue && (at - last.Value).TotalDays < AnalyzeDays)
                return false;

            // A limit of 400 makes ANALYZE sample rows and keeps its running time bounded on large
            // tables.
            db.Database.ExecuteSqlRaw("PRAGMA analysis_limit=400;");
            db.Database.ExecuteSqlRaw("ANALYZE;");
            // The date is written only after ANALYZE succeeds.
            SettingsStore.SetDate(SettingsStore.LastAnalyzeDate, at, db);
            return true;
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, nameof(DatabaseMaintenanceService) + "." + nameof(AnalyzeIfDue));
            return false;
        }
    }

    /// <summary>
    /// Optimisation discrète à la fermeture : <c>PRAGMA optimize</c>, sans VACUUM, sans message.
    /// Connexion directe fraîche ; toute erreur est absorbée (jamais de crash).
    /// </summary>
    public static void OptimizeOnExit(string? databasePath = null)
    {
        try
        {
            string path = databasePath ?? AppDbContext.DatabasePath;
            // Returning early avoids opening a connection, which would create an empty database
            // file at a missing path.
            if (!File.Exists(path))
                return;

            using var cx = new SqliteConnection("Data Source=" + path);
            cx.Open();
            using var cmd = cx.CreateCommand();
            cmd.CommandText = "PRAGMA analysis_limit=400; PRAGMA optimize;";
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, nameof(DatabaseMaintenanceService) + "." + nameof(OptimizeOnExit));
        }
    }
}

/// <summary>
/// Version monotone des données : incrémentée à chaque commande SQL non-requête et à chaque commit de
/// transaction. Sert à ne recalculer un aperçu que s'il est périmé.
/// </summary>
public static class DataChangeVersion
{
    private static long _version;

    /// <summary>Version courante des données (0 tant qu'aucune modification n'a eu lieu).</summary>
    public static long Current => System.Threading.Interlocked.Read(ref _version);

    /// <summary>
    /// Interlocked keeps increments atomic across threads; readers compare only for change, never
    /// for exact counts.
    /// </summary>
    public static void Bump() => System.Threading.Interlocked.Increment(ref _version);
}

/// <summary>
/// Intercepteur des commandes SQL non-requête : chaque exécution incrémente la version des données.
/// </summary>
public sealed class DataChangeCommandInterceptor : Microsoft.EntityFrameworkCore.Diagnostics.DbCommandInterceptor
{
    public static readonly DataChangeCommandInterceptor Instance = new();

    public override int NonQueryExecuted(
        System.Data.Common.DbCommand command,
        Microsoft.EntityFrameworkCore.Diagnostics.CommandExecutedEventData eventData,
        int result)
    {
        DataChangeVersion.Bump();
        return result;
    }

    public override System.Threading.Tasks.ValueTask<int> NonQueryExecutedAsync(
        System.Data.Common.DbCommand command,
        Microsoft.EntityFrameworkCore.Diagnostics.CommandExecutedEventData eventData,
        int result,
        System.Threading.CancellationToken cancellationToken = default)
    {
        DataChangeVersion.Bump();
        return new System.Threading.Tasks.ValueTask<int>(result);
    }
}

/// <summary>Incrémente la version des données à chaque transaction confirmée.</summary>
public sealed class DataChangeTransactionInterceptor : Microsoft.EntityFrameworkCore.Diagnostics.DbTransactionInterceptor
{
    public static readonly DataChangeTransactionInterceptor Instance = new();

    public override void TransactionCommitted(
        System.Data.Common.DbTransaction transaction,
        Microsoft.EntityFrameworkCore.Diagnostics.TransactionEndEventData eventData)
    {
        // Commits bump in addition to their statements, so one transaction can advance the version
        // several times; only the change matters.
        DataChangeVersion.Bump();
    }

    public override System.Threading.Tasks.Task TransactionCommittedAsync(
        System.Data.Common.DbTransaction transaction,
        Microsoft.EntityFrameworkCore.Diagnostics.TransactionEndEventData eventData,
        System.Threading.CancellationToken cancellationToken = default)
    {
        DataChangeVersion.Bump();
        return System.Threading.Tasks.Task.CompletedTask;
    }
}
