using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Microsoft.Data.Sqlite;

namespace Mon_Gestionnaire_Pro.Services;

public static class DataProtectionService
{
    /// <summary>
    /// Vrai lorsque la base a été récupérée d'un arrêt brutal (courant coupé, système figé) :
    /// le WAL a été rejoué puis validé par un contrôle complet (PRAGMA integrity_check).
    /// </summary>
    public static bool WasDirtyExitRecovered { get; private set; }

    /// <summary>
    /// Vrai lorsque le contrôle d'intégrité du démarrage a détecté une corruption ou n'a pas pu lire la base.
    /// </summary>
    public static bool IsDatabaseCorrupted { get; private set; }

    public static string? CorruptionErrorMessage { get; private set; }

    /// <summary>
    /// Lorsqu'il vaut vrai, la fenêtre des paramètres de sauvegarde doit s'ouvrir automatiquement
    /// juste après la connexion : c'est ainsi qu'une restauration initiée depuis le bloc d'alerte
    /// au démarrage enchaîne directement sur le choix du fichier de sauvegarde.
    /// </summary>
    public static bool OpenBackupSettingsAfterLogin { get; set; }

    public static Task StartupCheck { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Lance les vérifications au démarrage (intégrité + contrôle d'horloge) en tâche de fond.
    /// </summary>
    public static void StartStartupCheck(string dbPath)
    {
        // Integrity runs before the clock check on purpose: both open the database, and the clock
        // query reads tables the integrity check has just validated. Callers that need the results
        // must await StartupCheck.
        StartupCheck = Task.Run(() =>
        {
            CheckDatabaseIntegrityAtStartup(dbPath);
            CheckSystemClock(dbPath);
        });
    }

    /// <summary>
    /// Message d'avertissement lorsque l'horloge Windows est manifestement en retard sur les
    /// données : les pièces émises seraient datées dans le passé et la numérotation
    /// deviendrait incohérente. Null si l'horloge est saine.
    /// </summary>
    public static string? ClockWarning { get; private set; }

    private static readonly object _lock = new object();

    /// <summary>
    /// Compare l'horloge de la machine à la date la plus récente enregistrée dans les écritures.
    ///
    /// Tolérance d'une heure : l'écart minimal qui permet d'ignorer deux postes dont l'horloge
    /// serait simplement un peu en avance sur l'autre.
    /// </summary>
    public static void CheckSystemClock(string dbPath, DateTime? now = null)
    {
        // Reset on every call so a warning from an earlier run never survives a later check that
        // finds a correct clock.
        ClockWarning = null;

        try
        {
            if (!File.Exists(dbPath))
            {
                return;
            }

            // Read-only mode: this check must never create the file or write to it; a missing file
            // has already returned above.
            using var connection = new SqliteConnection($"Data Source={dbPath};Mode=ReadOnly");
            connection.Open();

            // On ne croise que des horodatages posés par l'application elle-même :
            // jamais d'entrée saisie par l'utilisateur, qui pourrait légitimement dater dans le futur.
            using var tablesCommand = connection.CreateCommand();
            tablesCommand.CommandText =
                "SELECT name FROM sqlite_master WHERE type = 'table' AND name IN ('JournalEntries', 'Sales', 'AuditLogs')";
            var tables = new List<string>();
            using (var reader = tablesCommand.ExecuteReader())
            {
                while (reader.Read()) tables.Add(reader.GetString(0));
            }

            var summands = new List<string>();
            // Only the first branch names its column d; in a UNION ALL the column names of the
            // first SELECT apply to the whole compound, so the outer MAX(d) covers all three
            // tables whichever of them exist. If JournalEntries is absent the column has no alias
            // d and the query fails, which the catch only logs.
            if (tables.Contains("JournalEntries")) summands.Add("SELECT MAX(DateCreation) AS d FROM JournalEntries");
            if (tables.Contains("Sales")) summands.Add("SELECT MAX(DateVente) FROM Sales");
            if (tables.Contains("AuditLogs")) summands.Add("SELECT MAX(DateLocale) FROM AuditLogs");

            if (summands.Count == 0)
            {
                return;
            }

            using var command = connection.CreateCommand();
            command.CommandText = "SELECT MAX(d) FROM (" + string.Join(" UNION ALL ", summands) + ")";
            // Any non-text result, for instance dates stored as numbers, or a NULL when all tables
            // are empty, falls out here and is treated as "no warning".
            var rawValue = command.ExecuteScalar() as string;
            if (rawValue == null ||
                !DateTime.TryParse(rawValue, CultureInfo.InvariantCulture, DateTimeStyles.None, out var lastActivity))
            {
                return;
            }

            var currentTime = now ?? DateTime.Now;
            // Warns only when the last recorded activity is more than one hour ahead of the clock.
            // For example, last activity at 10:30 with a clock reading 09:15 is 75 minutes ahead
            // and warns; 10:00 against 09:15 does not.
            if (lastActivity > currentTime.AddHours(1))
            {
                ClockWarning =
                    $"La date de l'ordinateur ({currentTime:dd/MM/yyyy HH:mm}) est antérieure à la dernière opération enregistrée ({lastActivity:dd/MM/yyyy HH:mm}). " +
                    "Corrigez la date et l'heure de Windows avant de travailler : les pièces seraient datées et numérotées dans le passé.";
                LoggerService.LogWarning("HORLOGE", ClockWarning);
            }
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "CheckSystemClock");
        }
    }

    /// <summary>
    /// Fichier de verrou de la session active, à côté de la base (vrai dossier de données).
    /// </summary>
    public static string LockFilePath => Path.Combine(
        Path.GetDirectoryName(Path.GetFullPath(AppDbContext.DatabasePath)) ?? AppConfig.DataDirectory,
        "gestionnaire.lock");

    /// <summary>
    /// Fichier jeton indiquant si l'application a été fermée proprement. Si la session précédente
    /// a été coupée brutalement (arrêt d'urgence, panne de courant, alimentation du site instable),
    /// le fichier n'existe pas : le mode WAL est alors rejoué par SQLite à la prochaine connexion.
    /// À côté de la base (vrai dossier de données), jamais dans le dossier de l'application.
    /// </summary>
    public static string CleanExitFilePath => Path.Combine(
        Path.GetDirectoryName(Path.GetFullPath(AppDbContext.DatabasePath)) ?? AppConfig.DataDirectory,
        ".clean_exit");

    /// <summary>
    /// Vérifie si le chemin est sur un lecteur réseau (UNC / DriveType.Network)
    /// Vérifie si le chemin contient un dossier synchronisé en temps réel (OneDrive, Dropbox, Google Drive, etc.)
    /// Ces actions sont extrêmement dangereuses et peuvent corrompre les bases SQLite.
    /// </summary>
    public static bool IsPathOnNetworkOrCloudSync(string dbPath, out string? warningMessage)
    {
        warningMessage = string.Empty;
        try
        {
            // 1. Chemin UNC (\\Serveur\Partage)
            var fullPath = Path.GetFullPath(dbPath);
            // Matches both \\Server\Share and \\?\ device paths, since both begin with two
            // backslashes.
            if (fullPath.StartsWith("\\\\"))
            {
                warningMessage = "Ce dossier peut corrompre vos données. La base de données se trouve sur un partage réseau (chemin UNC). SQLite n'est pas conçu pour fonctionner sur un lecteur réseau et des corruptions irréversibles peuvent survenir.";
                return true;
            }

            // 2. Lecteur réseau mappé (ex: Z:\)
            var root = Path.GetPathRoot(fullPath);
            if (!string.IsNullOrEmpty(root))
            {
                // Given a path root, DriveInfo reports a mapped letter such as Z:\ as
                // DriveType.Network, which the UNC test above cannot see.
                var drive = new DriveInfo(root);
                if (drive.DriveType == DriveType.Network)
                {
                    warningMessage = "Ce dossier peut corrompre vos données. La base de données se trouve sur un lecteur réseau mappé. SQLite n'est pas fiable sur les disques distants.";
                    return true;
                }
            }

            // 3. Vérification des dossiers Cloud/Sync connus dans le chemin complet
            var cloudKeywords = new[] { "onedrive", "dropbox", "google drive", "googledrive", "icloud", "iclouddrive", "nextcloud", "owncloud", "synologydrive", "pcloud", "mega" };
            var lowerPath = fullPath.ToLowerInvariant();
            foreach (var keyword in cloudKeywords)
            {
                // This is a plain substring test on the lowercased full path, so any folder whose
                // name merely contains a keyword (for example "mega" inside a longer word) also
                // triggers the warning. The first match in list order is the one named in the
                // message.
                if (lowerPath.Contains(keyword))
                {
                    warningMessage = $"Ce dossier peut corrompre vos données. La base de données se trouve dans un dossier synchronisé en temps réel ({keyword}). Les synchronisations concurrentes risquent d'altérer vos fichiers.";
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "IsPathOnNetworkOrCloudSync");
        }

        // Any exception while inspecting the path counts as "not network", so an unreadable path
        // never blocks startup on this check alone.
        return false;
    }

    private static System.Threading.Mutex? _instanceMutex;
    private static bool _ownsMutex;

    /// <summary>
    /// Empêche l'ouverture de plusieurs instances pointant vers une même base SQLite.
    ///
    /// Scénario dangereux couvert : un client a deux raccourcis vers le même dossier. Une
    /// restauration en cours (qui remplace le fichier en place) pendant qu'une seconde
    /// session tourne provoquerait une corruption quasi-certaine.
    ///
    /// Un mutex nommé du processus est fiable ; le fichier de verrou n'est qu'un diagnostic.
    /// Le nom du mutex dérive du chemin de la base : deux copies dans des dossiers différents
    /// coexistent normalement, deux raccourcis vers le même dossier se détectent.
    /// </summary>
    /// <returns>Vrai si l'instance a été acquise</returns>
    public static bool TryAcquireSingleInstance(string dbPath, out string? errorMessage)
    {
        errorMessage = string.Empty;
        lock (_lock)
        {
            try
            {
                // Le mutex suit le CHEMIN de la base : il est donc global à la machine,
                // indépendemment de l'utilisateur Windows connecté. Deux raccourcis pointant vers
                // le même fichier ne doivent jamais pouvoir ouvrir deux sessions.
                var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                    System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(dbPath).ToLowerInvariant())))[..16];
                // The Global\ prefix makes the mutex visible across all Windows sessions on the
                // machine, whereas the activation event uses Local\ and is seen only within the
                // current session.
                var name = @"Global\MonGestionnairePro_Instance_" + hash;

                // The mutex is created already owned: when created comes back true this thread
                // holds it, and ReleaseSingleInstance must later release it from the same thread
                // that acquired it.
                _instanceMutex = new System.Threading.Mutex(initiallyOwned: true, name, out var created);
                if (!created)
                {
                    // Un verrou orphelin (dernière instance fermée brutalement) ne doit pas bloquer.
                    if (IsLockFileStale())
                    {
                        // Reached only when another process created the mutex but the lock file
                        // looks orphaned. Waiting 100 ms gives a live owner the chance to keep it;
                        // an AbandonedMutexException means the owner died without releasing, and
                        // ownership then passes to this thread.
                        try { created = _instanceMutex.WaitOne(100, exitContext: false); }
                        catch (System.Threading.AbandonedMutexException) { created = true; }
                    }
                }

                if (!created)
                {
                    errorMessage = "Le logiciel est déjà ouvert sur ces données. Une seule session active est autorisée pour garantir l'intégrité de la base.";
                    _instanceMutex.Dispose();
                    _instanceMutex = null;
                    _ownsMutex = false;
                    return false;
                }

                _ownsMutex = true;
                // Started only after ownership is certain, so a second instance that finds the
                // event can rely on a live owner.
                ListenForActivation(hash);

                try
                {
                    var dir = Path.GetDirectoryName(LockFilePath);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    var lockInfo = new { ProcessId = Environment.ProcessId, Machine = Environment.MachineName, StartedAtUtc = DateTime.UtcNow };
                    File.WriteAllText(LockFilePath, JsonSerializer.Serialize(lockInfo));
                }
                catch { }

                return true;
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "TryAcquireSingleInstance");
                // Returning true here means any failure in the mutex setup lets the application
                // start without single-instance protection.
                return true; // En cas d'erreur système, on laisse démarrer.
            }
        }
    }

    /// <summary>
    /// Nom de l'événement système par lequel une seconde instance appelle l'instance en place.
    /// </summary>
    private static string ActivationEventName(string hash) => @"Local\MonGestionnairePro_Activer_" + hash;

    private static string InstanceHash(string dbPath) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(dbPath).ToLowerInvariant())))[..16];

    private static EventWaitHandle? _activationEvent;
    private static Thread? _activationThread;

    /// <summary>
    /// Levé lorsqu'une seconde instance demande de remonter la fenêtre de l'instance déjà ouverte.
    /// L'événement nommé Local\ est propre à la session Windows, où tournent les deux processus :
    /// un raccourci cliqué à nouveau ramène la fenêtre au premier plan.
    /// </summary>
    public static event Action? ActivationRequested;

    private static void ListenForActivation(string hash)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            _activationEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivationEventName(hash));
            var handle = _activationEvent;
            _activationThread = new Thread(() =>
            {
                try
                {
                    // The handle captured before the loop is compared with the current field, so a
                    // Set issued by ReleaseSingleInstance after it clears the field ends the loop
                    // instead of raising ActivationRequested.
                    while (handle.WaitOne() && handle == _activationEvent)
                    {
                        // Runs on the background listener thread, not the UI thread; handlers must
                        // marshal to the UI themselves before touching windows.
                        ActivationRequested?.Invoke();
                    }
                }
                catch (ObjectDisposedException) { }
            })
            {
                IsBackground = true,
                Name = "Activation de l'instance"
            };
            _activationThread.Start();
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "ListenForActivation");
        }
    }

    /// <summary>
    /// Vrai s'il existe déjà une session active pour cette base (celle qui détient le mutex,
    /// ou à défaut un verrou non orphelin).
    /// </summary>
    public static bool IsAnotherInstanceRunning(string dbPath)
    {
        try
        {
            // The activation event exists only while an owning instance on this machine and
            // session listens, so its presence is a direct sign of a live session.
            if (OperatingSystem.IsWindows() &&
                EventWaitHandle.TryOpenExisting(ActivationEventName(InstanceHash(dbPath)), out var remote))
            {
                remote.Dispose();
                return true;
            }

            // Autre poste du réseau local : seul le fichier de verrou fait foi
            return !IsLockFileStale();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Demande à la session en place de remonter sa fenêtre au premier plan.
    /// </summary>
    public static bool SignalExistingInstance(string dbPath)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            if (!EventWaitHandle.TryOpenExisting(ActivationEventName(InstanceHash(dbPath)), out var handle))
            {
                return false;
            }

            using (handle)
            {
                handle.Set();
            }

            return true;
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "SignalExistingInstance");
            return false;
        }
    }

    private static bool IsLockFileStale()
    {
        try
        {
            // With no lock file there is nothing to contradict, so the mutex alone governs.
            if (!File.Exists(LockFilePath)) return true;

            using var doc = JsonDocument.Parse(File.ReadAllText(LockFilePath));
            // Le verrou est posé par la session active : il associe son processus et son poste.
            if (doc.RootElement.TryGetProperty("ProcessId", out var pidEl) &&
                doc.RootElement.TryGetProperty("Machine", out var machineEl))
            {
                int pid = pidEl.GetInt32();

                // Poste local : le verrou est orphelin si son processus n'existe plus.
                if (string.Equals(machineEl.GetString(), Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        var process = Process.GetProcessById(pid);
                        // A recycled PID held by an unrelated live process would make an orphaned
                        // lock look active.
                        return process == null || process.HasExited;
                    }
                    catch (ArgumentException)
                    {
                        return true;
                    }
                }
            }
        }
        catch
        {
            // An unreadable or malformed lock file is treated as orphaned so it cannot block
            // startup forever.
            return true;
        }

        // Also reached when the file lacks either property, or names another machine: such locks
        // are kept as active.
        return false;
    }

    public static void ReleaseSingleInstance()
    {
        lock (_lock)
        {
            try
            {
                if (File.Exists(LockFilePath))
                {
                    File.Delete(LockFilePath);
                }
            }
            catch { }

            try
            {
                var evt = _activationEvent;
                var thread = _activationThread;
                _activationEvent = null;
                _activationThread = null;
                // Order matters: the field is cleared first, then the event is set to wake the
                // listener so it sees the mismatch and exits, then the thread is joined (up to one
                // second) before the handle is disposed. Disposing first would leave the thread
                // blocked on a dead handle.
                evt?.Set();
                // Joining the current thread would deadlock, so the join is skipped when release
                // is triggered from the listener itself.
                if (thread != null && thread != Thread.CurrentThread) thread.Join(1000);
                evt?.Dispose();

                if (_ownsMutex && _instanceMutex is not null)
                {
                    // Only the thread that acquired the mutex may release it; a call from another
                    // thread throws, the empty catch swallows it, and the mutex stays held until
                    // the process exits.
                    _instanceMutex.ReleaseMutex();
                    _instanceMutex.Dispose();
                    _instanceMutex = null;
                    _ownsMutex = false;
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Applique les paramètres de sécurité (PRAGMAs) sur une connexion SQLite.
    /// </summary>
    public static void ConfigureSqlitePragmas(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            PRAGMA journal_mode = WAL;
            PRAGMA synchronous = FULL;
            PRAGMA foreign_keys = ON;
            PRAGMA busy_timeout = 5000;
        """;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Vérifie au démarrage l'intégrité de la base de données SQLite
    /// </summary>
    public static void CheckDatabaseIntegrityAtStartup(string dbPath)
    {
        // Lu avant la suite : le contrôle consomme le marqueur de sortie propre.
        var hadCleanExit = File.Exists(CleanExitFilePath);

        // Un diagnostic échoué sur une erreur transitoire de lecture n'est pas une corruption
        // avérée : on reprend le contrôle une fois ou deux avant de conclure.
        const int Attempts = 3;
        // At most three runs: the loop stops on success, after the third attempt, or as soon as
        // the error is not one of the transient messages. With two retries and 300 ms pauses, the
        // worst case adds about 0.6 s of waiting.
        for (var attempt = 1; ; attempt++)
        {
            CheckDatabaseIntegrityCore(dbPath, hadCleanExit);
            // Each core run resets the three status properties first, so only the outcome of the
            // final attempt is kept.
            if (!IsDatabaseCorrupted || attempt >= Attempts || !IsTransientAccessError(CorruptionErrorMessage))
            {
                return;
            }

            Thread.Sleep(300);
        }
    }

    /// <summary>
    /// Erreurs renvoyées par Windows ou par un poste occupé sur un fichier qu'il vaut mieux
    /// relire : elles ne signifient pas que les données sont atteintes.
    /// </summary>
    private static bool IsTransientAccessError(string? message)
        => message != null
           && (message.Contains("disk I/O error", StringComparison.OrdinalIgnoreCase)
               || message.Contains("database is locked", StringComparison.OrdinalIgnoreCase)
               || message.Contains("unable to open database file", StringComparison.OrdinalIgnoreCase));

    private static void CheckDatabaseIntegrityCore(string dbPath, bool hadCleanExit)
    {
        WasDirtyExitRecovered = false;
        IsDatabaseCorrupted = false;
        CorruptionErrorMessage = null;

        if (!File.Exists(dbPath))
        {
            return;
        }

        try
        {
            using var connection = new SqliteConnection($"Data Source={dbPath}");
            connection.Open();

            // On applique les paramètres de sécurité de SQLite
            ConfigureSqlitePragmas(connection);

            using var command = connection.CreateCommand();

            // Déterminer dynamiquement la meilleure valeur mmap_size selon l'architecture de la machine
            var mmapTarget = Environment.Is64BitProcess ? 1024L * 1024 * 1024 : 256L * 1024 * 1024; // 1 Go en 64bit, 256 Mo en 32bit

            // The negative cache_size is in KiB, so -65536 means 64 MiB. These settings apply only
            // to this diagnostic connection.
            command.CommandText = $"PRAGMA temp_store = MEMORY; PRAGMA cache_size = -65536; PRAGMA mmap_size = {mmapTarget};";
            command.ExecuteNonQuery();

            try
            {
                if (!hadCleanExit)
                {
                    // Extinction brutale (courant coupé, alimentation instable) :
                    // contrôle complet par integrity_check.
                    command.CommandText = "PRAGMA integrity_check;";
                    // On a healthy database integrity_check returns the single row "ok"; otherwise
                    // its first row describes the first problem found, and that text becomes the
                    // stored message.
                    var result = command.ExecuteScalar()?.ToString();
                    if (result != null && result.Equals("ok", StringComparison.OrdinalIgnoreCase))
                    {
                        WasDirtyExitRecovered = true;
                        LoggerService.LogInfo("Démarrage après fermeture inattendue : PRAGMA integrity_check validé (données intactes).");
                    }
                    else
                    {
                        IsDatabaseCorrupted = true;
                        CorruptionErrorMessage = result ?? "Échec du contrôle d'intégrité.";
                        LoggerService.LogError("DataProtection", "Base corrompue après fermeture brutale : " + CorruptionErrorMessage);
                    }
                }
                else
                {
                    // Sortie propre à la session précédente : un contrôle rapide suffit.
                    command.CommandText = "PRAGMA quick_check;";
                    var result = command.ExecuteScalar()?.ToString();
                    if (result == null || !result.Equals("ok", StringComparison.OrdinalIgnoreCase))
                    {
                        IsDatabaseCorrupted = true;
                        CorruptionErrorMessage = result ?? "Échec du quick_check.";
                        LoggerService.LogError(
                            "DataProtection",
                            "Échec quick_check au démarrage : " + CorruptionErrorMessage);
                    }
                }
            }
            finally
            {
                try
                {
                    // Restauration par défaut pour ne pas polluer l'exécution de l'application
                    command.CommandText = "PRAGMA mmap_size = 0;";
                    command.ExecuteNonQuery();
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            IsDatabaseCorrupted = true;
            CorruptionErrorMessage = ex.Message;
            LoggerService.LogException(ex, "CheckDatabaseIntegrityAtStartup");
        }
        
        try
        {
            // Le marqueur sert une seule fois : on le consomme pour qu'au prochain démarrage,
            // une fermeture non mémorisée entraîne le contrôle complet, plus sûr mais plus lent.
            if (File.Exists(CleanExitFilePath))
            {
                File.Delete(CleanExitFilePath);
            }
        }
        catch { }
    }

    /// <summary>
    /// Reporte le WAL dans la base puis pose le marqueur de sortie propre : au prochain démarrage,
    /// un contrôle rapide suffira. Libère ensuite l'instance unique.
    /// </summary>
    public static void MarkCleanExitAtShutdown(string dbPath)
    {
        try
        {
            if (File.Exists(dbPath))
            {
                using var connection = new SqliteConnection($"Data Source={dbPath}");
                connection.Open();
                using var command = connection.CreateCommand();
                // TRUNCATE folds the whole WAL into the main file and empties it, so the file left
                // on disk is complete on its own before the marker is written.
                command.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                command.ExecuteNonQuery();
            }

            // The marker is written only after the checkpoint succeeds; if it throws, no marker
            // exists and the next startup runs the full check.
            File.WriteAllText(CleanExitFilePath, DateTime.UtcNow.ToString("o"));
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "MarkCleanExitAtShutdown");
        }
        finally
        {
            // Runs even when the checkpoint or the marker fails, so the lock file and mutex are
            // always given up at shutdown.
            ReleaseSingleInstance();
        }
    }
}
