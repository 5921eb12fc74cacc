/*
 * Creates, verifies, rotates, tests and restores copies of the application's SQLite database. A
 * backup goes through these steps in order: a consistent snapshot (VACUUM INTO, or the online
 * backup API as a fallback), an integrity check, a single-entry ZIP, optional AES encryption under
 * a PBKDF2 key, a SHA-256 fingerprint, an optional external copy, a BackupRecord row and then GFS
 * pruning. Restoration runs the chain in reverse. ExtractDatabaseFromBackupAsync detects the
 * encrypted header, decrypts, and unzips or copies the .db. The result is checked for integrity
 * and schema version before it replaces the live file and its WAL/SHM sidecars. When no password
 * is passed, the stored secret from CloudSecretStore is used. The Window-based helpers wrap these
 * flows with file pickers and user messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Cloud;

namespace Mon_Gestionnaire_Pro.Services;

// En-têtes des sauvegardes chiffrées. Le nouveau format « MGPRO_ENC_12 » est produit par le code actuel,
// l'ancien « STOCKPRO_ENC » reste reconnu à la restauration.
public static class BackupService
{
    /// <summary>
    /// Both headers are 12 UTF-8 bytes, so one EncHeader.Length-sized read can be compared against
    /// either. An encrypted file is laid out as header, 16-byte salt, 16-byte IV, then the AES
    /// ciphertext of the ZIP.
    /// </summary>
    private static readonly byte[] EncHeader = Encoding.UTF8.GetBytes("MGPRO_ENC_12");
    /// <summary>
    /// Only ever matched when reading; EncryptFileAsync writes EncHeader exclusively.
    /// </summary>
    private static readonly byte[] LegacyEncHeader = Encoding.UTF8.GetBytes("STOCKPRO_ENC");

    // Sérialise la rotation des sauvegardes.
    private static readonly object _backupLock = new object();

    /// <summary>
    /// Vérifie l'espace disque disponible sur le lecteur où se trouve le dossier de sauvegardes.
    /// Renvoie (suffisant, critique, octets libres, libellé lisible).
    /// </summary>
    public static (bool IsSufficient, bool IsCritical, long FreeBytes, string FreeStr) CheckDiskSpace(string? path = null, long requiredBytes = 50 * 1024 * 1024)
    {
        // Any failure (invalid path, unavailable drive, access error) is logged and answered as
        // sufficient, non-critical, with long.MaxValue free bytes. A probing error therefore never
        // blocks a backup. The default requirement is 50 MiB.
        try
        {
            // A null or blank path falls back to the data directory. GetFullPath resolves relative
            // paths against the current directory before the root is taken.
            var targetPath = string.IsNullOrWhiteSpace(path) ? AppConfig.DataDirectory : path;
            var drive = Path.GetPathRoot(Path.GetFullPath(targetPath));
            // When no root can be derived, the same optimistic answer as the catch block is
            // returned, with a different label.
            if (string.IsNullOrEmpty(drive)) return (true, false, long.MaxValue, "Indéterminé");

            var driveInfo = new DriveInfo(drive);
            long freeBytes = driveInfo.AvailableFreeSpace;

            // Binary units with current-culture formatting: 3,221,225,472 bytes gives 3.00 Go,
            // 5,242,880 gives 5.0 Mo, and anything under 1 MiB is shown as a raw byte count.
            string freeStr = freeBytes >= 1024 * 1024 * 1024
                ? $"{freeBytes / (1024.0 * 1024 * 1024):F2} Go"
                : freeBytes >= 1024 * 1024
                    ? $"{freeBytes / (1024.0 * 1024):F1} Mo"
                    : $"{freeBytes} octets";

            // Sufficiency depends on the caller's requirement, while criticality uses a fixed 1
            // GiB threshold. A drive can therefore be both sufficient and critical, in which case
            // CreateBackupAsync only logs a warning and proceeds.
            bool isSufficient = freeBytes >= requiredBytes;
            bool isCritical = freeBytes < 1024 * 1024 * 1024; // Moins de 1 Go est critique

            return (isSufficient, isCritical, freeBytes, freeStr);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "BackupService.CheckDiskSpace");
            return (true, false, long.MaxValue, "Inconnu");
        }
    }

    /// <summary>
    /// Calcule l'espace total consommé par toutes les sauvegardes (.bak, .db) dans le dossier Backups/.
    /// </summary>
    public static (long TotalBytes, int FilesCount, string FormattedTotal) GetUsedBackupSpace(string? directory = null)
    {
        try
        {
            // Only a null argument falls back to the auto-backup directory. An empty or blank
            // string goes to the check below and returns zero usage.
            var targetDir = directory ?? AppConfig.AutoBackupDirectory;
            if (string.IsNullOrWhiteSpace(targetDir) || !Directory.Exists(targetDir))
                return (0L, 0, "0 Ko (0 sauvegarde)");

            // Lists every file at the top level only, then keeps .bak and .db case-insensitively,
            // so .BAK and .Db are counted. Raw .db copies in the folder add to the total and the
            // count.
            var files = Directory.GetFiles(targetDir, "*.*")
                                 .Where(f => f.EndsWith(".bak", StringComparison.OrdinalIgnoreCase) ||
                                             f.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
                                 .Select(f => new FileInfo(f))
                                 .ToList();
            long total = files.Sum(f => f.Length);
            int count = files.Count;

            // Adds a Ko tier that CheckDiskSpace lacks. Example: 2,048 bytes in one file gives "2
            // Ko (1 sauvegarde(s))", and 1,000 bytes stays "1000 octets (…)".
            string formatted = total >= 1024 * 1024 * 1024
                ? $"{total / (1024.0 * 1024 * 1024):F2} Go ({count} sauvegarde(s))"
                : total >= 1024 * 1024
                    ? $"{total / (1024.0 * 1024):F1} Mo ({count} sauvegarde(s))"
                    : total >= 1024
                        ? $"{total / 1024.0:F0} Ko ({count} sauvegarde(s))"
                        : $"{total} octets ({count} sauvegarde(s))";

            return (total, count, formatted);
        }
        catch
        {
            // Errors are swallowed without logging and reported as zero usage, with a shorter
            // label than the empty-directory case.
            return (0L, 0, "0 Ko");
        }
    }

    /// <summary>
    /// Crée une sauvegarde compressée et optionnellement chiffrée AES-256 de la base de données actuelle
    /// de manière asynchrone sur un thread d'arrière-plan.
    /// Génère également l'empreinte SHA-256, réalise un PRAGMA integrity_check et effectue une copie externe.
    /// </summary>
    public static async Task<BackupRecord> CreateBackupAsync(string type, string operation, string? customDestFolder = null, string? password = null, AppDbContext? sourceDb = null, string? customFileName = null,
        IProgress<string>? progress = null)
    {
        using var _perf = Services.Performance.SlowOperationLog.Measure("Sauvegarde de la base");
        // A supplied context's DataSource is used as the file path, so a backup can target a
        // database other than the default one. The same context is then passed to auditing,
        // settings persistence, record saving and pruning.
        string dbPath = sourceDb != null ? sourceDb.Database.GetDbConnection().DataSource! : AppDbContext.DatabasePath;
        if (string.IsNullOrWhiteSpace(dbPath) || !File.Exists(dbPath))
            throw new FileNotFoundException("Base de données introuvable pour la sauvegarde.", dbPath);

        // A null custom folder uses the configured auto-backup directory; if that is blank too, a
        // "backups" subfolder of the data directory is used.
        string targetDir = customDestFolder ?? AppConfig.AutoBackupDirectory;
        if (string.IsNullOrWhiteSpace(targetDir))
            targetDir = Path.Combine(AppConfig.DataDirectory, "backups");

        Directory.CreateDirectory(targetDir);

        // Contrôle d'espace disque avant l'opération
        var dbFileInfo = new FileInfo(dbPath);
        // Requires twice the live file size, with a floor of 50 MiB. Example: a 300 MiB database
        // needs 600 MiB free, and a 10 MiB one needs 50 MiB. Only the target drive is checked, not
        // the temp folder where the snapshot and ZIP are built.
        var (isSuffic, isCritical, _, freeStr) = CheckDiskSpace(targetDir, Math.Max(50 * 1024 * 1024L, dbFileInfo.Length * 2));
        // The refusal is logged, audited and thrown before the record exists, so no BackupRecord
        // row is written for this failure.
        if (!isSuffic)
        {
            string err = $"Espace disque insuffisant sur le lecteur cible ({freeStr} libres). La sauvegarde a été refusée.";
            LoggerService.LogError("Backup", err);
            AuditService.Log("Donnees", "BACKUP_FAILED", "Échec sauvegarde : " + err, null, null, null, null, sourceDb);
            throw new InvalidOperationException(err);
        }
        else if (isCritical)
            LoggerService.Log("BACKUP", $"Attention : espace disque faible ({freeStr} libres).");
        // Local time at second resolution. Two backups of the same type started in the same second
        // would get the same default name, which the collision loop below resolves.
        string timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        string baseFileName;
        if (string.IsNullOrWhiteSpace(customFileName))
        {
            // The default name joins the environment prefix, the timestamp and the type string, so
            // the type appears in the file name.
            baseFileName = $"{AppEnvironment.BackupPrefix}MonGestionnairePro-{timestamp}-{type}.bak";
        }
        else
        {
            // A custom name is used as given apart from appending .bak. Sanitising it is up to the
            // caller, as CreateNamedBackupAsync does.
            baseFileName = customFileName.EndsWith(".bak", StringComparison.OrdinalIgnoreCase) ? customFileName : customFileName + ".bak";
        }

        string finalDestPath = Path.Combine(targetDir, baseFileName);
        // Collision loop. If name.bak exists it tries name-2.bak, then name-3.bak, always
        // suffixing the original base name, until a free path is found. MoveToFreeName repeats
        // this search at move time in case a file appeared in the meantime.
        int counter = 2;
        while (File.Exists(finalDestPath))
        {
            finalDestPath = Path.Combine(targetDir, $"{Path.GetFileNameWithoutExtension(baseFileName)}-{counter}.bak");
            counter++;
        }
        // Si on a renommé, on met à jour le nom du fichier final
        baseFileName = Path.GetFileName(finalDestPath);
        // Both working files get GUID names in the system temp folder and are deleted in the
        // finally block whatever the outcome.
        string tempSnapshotDb = Path.Combine(Path.GetTempPath(), $"MonGestionnairePro_Snapshot_{Guid.NewGuid():N}.db");
        string tempZipPath = Path.Combine(Path.GetTempPath(), $"MonGestionnairePro_Zip_{Guid.NewGuid():N}.zip");

        // An explicit password always wins and encrypts even when BackupEncrypt is off. Otherwise
        // the stored secret is read only when encryption is enabled in the settings.
        if (string.IsNullOrEmpty(password) && AppConfig.BackupEncrypt)
            password = LoadEncryptionPassword();
        bool shouldEncrypt = !string.IsNullOrEmpty(password);

        if (!shouldEncrypt && AppConfig.BackupEncrypt)
        {
            // Le chiffrement est activé mais le mot de passe n'est pas disponible sur ce poste
            // (jamais saisi, ou secret du magasin de l'OS inaccessible) : on continue en clair
            // plutôt que de bloquer l'exploitation, mais la situation doit être visible.
            LoggerService.LogWarning("BACKUP", "Chiffrement activé mais aucun mot de passe n'est lisible sur ce poste : la sauvegarde n'est pas chiffrée.");
        }

        // VersionSchema is fixed at 50, the same ceiling RestoreDatabaseFromFileAsync enforces.
        // Statut starts as "Ok" and is overwritten on any failure. Date is taken before the work
        // starts, so it precedes the file's own write time.
        var record = new BackupRecord
        {
            Date = DateTime.Now,
            Type = type,
            Operation = operation,
            CheminLocal = finalDestPath,
            VersionApp = AppConfig.AppVersion,
            VersionSchema = 50,
            Chiffree = shouldEncrypt,
            Statut = "Ok"
        };

        try
        {
            // Snapshot, check, compression, encryption and hashing run on a thread-pool thread.
            // The lambda's writes to record, finalDestPath and baseFileName are visible to the
            // code after the await.
            await Task.Run(async () =>
            {
                // 1. Créer snapshot cohérent SQLite
                progress?.Report("Copie de la base de données…");
                // rebuilt is true when VACUUM INTO produced the copy. That freshly rebuilt file
                // gets the cheaper quick_check, while a copy made through the online backup API
                // gets the full integrity_check.
                bool rebuilt = await CreateSqliteSnapshotAsync(dbPath, tempSnapshotDb, sourceDb);

                // 2. Vérifier l'intégrité sur le snapshot
                progress?.Report("Contrôle d'intégrité de la copie…");
                using (var testConn = new SqliteConnection($"Data Source={tempSnapshotDb};Pooling=False"))
                {
                    await testConn.OpenAsync();
                    using var cmd = testConn.CreateCommand();
                    cmd.CommandText = rebuilt ? "PRAGMA quick_check;" : "PRAGMA integrity_check;";
                    var res = await cmd.ExecuteScalarAsync();
                    string ok = res?.ToString()!;
                    // A sound database returns the single row "ok". Otherwise the first reported
                    // problem is placed in the message, and the outer catch saves the record as
                    // failed.
                    if (ok == null || !ok.Equals("ok", StringComparison.OrdinalIgnoreCase))
                    {
                        record.IntegriteOk = false;
                        record.Statut = "Echec";
                        record.Message = "Contrôle d'intégrité SQLite en échec sur la copie : " + ok;
                        throw new InvalidOperationException(record.Message);
                    }
                    record.IntegriteOk = true;
                }

                // 3. Compresser avec Deflate optimisé
                progress?.Report("Compression…");
                // The archive holds exactly one entry, gestionnaire.db. The using blocks must
                // close before step 4 so that the ZIP's central directory is written and the file
                // is complete before it is encrypted or moved.
                using (var zipFile = new FileStream(tempZipPath, FileMode.Create, FileAccess.Write))
                using (var archive = new ZipArchive(zipFile, ZipArchiveMode.Create))
                {
                    var entry = archive.CreateEntry("gestionnaire.db", CompressionLevel.Optimal);
                    using var entryStream = entry.Open();
                    using var sourceStream = new FileStream(tempSnapshotDb, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    await sourceStream.CopyToAsync(entryStream);
                }

                // 4. Chiffrer ou déplacer
                progress?.Report(shouldEncrypt ? "Chiffrement…" : "Enregistrement du fichier…");
                // Both conditions are equivalent here, since shouldEncrypt was derived from the
                // password being non-empty.
                if (shouldEncrypt && !string.IsNullOrEmpty(password))
                {
                    // The ciphertext goes to a sibling temp file. After a successful move that
                    // file no longer exists, so the finally deletion only acts when encryption or
                    // the move failed.
                    string tempEncrypted = tempZipPath + ".enc";
                    try
                    {
                        await EncryptFileAsync(tempZipPath, tempEncrypted, password);
                        // Nommage libre : une sauvegarde automatique récente
                        // peut déjà occuper ce nom et ne doit jamais être écrasée silencieusement.
                        finalDestPath = MoveToFreeName(tempEncrypted, finalDestPath);
                    }
                    finally
                    {
                        if (File.Exists(tempEncrypted)) File.Delete(tempEncrypted);
                    }
                }
                else
                {
                    // Unencrypted, the ZIP itself becomes the .bak, so a plain backup is a
                    // standard ZIP archive that ExtractDatabaseFromBackupAsync opens directly.
                    finalDestPath = MoveToFreeName(tempZipPath, finalDestPath);
                }

                // The moved-to path may differ from the name chosen earlier, so the record and the
                // audit file name are refreshed from the path actually used.
                record.CheminLocal = finalDestPath;
                baseFileName = Path.GetFileName(finalDestPath);
                var finalFileInfo = new FileInfo(finalDestPath);
                record.Taille = finalFileInfo.Length;

                // 5. Empreinte SHA-256
                progress?.Report("Calcul de l'empreinte de contrôle…");
                // The hash covers the final bytes on disk (ciphertext when encrypted), which is
                // exactly what TestRestoreInIsolatedDbAsync recomputes and compares.
                record.Sha256 = ComputeFileSha256(finalDestPath);
            });

            // COPIE EXTERNE
            progress?.Report("Copie externe et enregistrement…");
            // Runs before the record is saved so that CheminExterne is stored with the row. Its
            // own failures are absorbed and only clear CheminExterne.
            await PerformExternalCopyAsync(record, finalDestPath);

            // 6. Enregistrer en base de données
            await SaveBackupRecordAsync(record, sourceDb);

            // 7. Mise à jour des paramètres persistés (LastBackupDateString & LastBackupStatus)
            AppConfig.LastBackupDateString = DateTime.Now.ToString("dd/MM/yyyy à HH:mm");
            // The date string saved here, "dd/MM/yyyy à HH:mm", is parsed back by
            // PerformAutoBackupIfNeeded, which keeps only the part before the first space.
            AppConfig.LastBackupStatus = "Réussie";
            // Persisted through sourceDb, so the settings land in the database the backup was
            // taken from.
            AppConfig.SaveKeys(sourceDb,
                ("LastBackupDateString", AppConfig.LastBackupDateString),
                ("LastBackupStatus", AppConfig.LastBackupStatus));

            // AUDIT LOG
            AuditService.Log("Donnees", "BACKUP_CREATED", $"Sauvegarde {type} créée ({record.FormattedTaille}, Intégrité: OK) : {baseFileName}",
                "BackupRecord", record.Id.ToString(), null, null, sourceDb);

            // ROTATION des sauvegardes
            PruneOldBackups(targetDir, sourceDb);

            // Pruning ran after step 6 saved the new record, so the backup just created is the
            // newest valid one and is protected from deletion.
            return record;
        }
        catch (Exception ex)
        {
            // The failure path is reached for errors in any step, including ones raised after the
            // thread-pool work.
            record.Statut = "Echec";
            record.Message = ex.Message;
            AppConfig.LastBackupStatus = "Échec";
            AppConfig.SaveKeys(sourceDb, ("LastBackupStatus", AppConfig.LastBackupStatus));
            // Failed backups are still registered for the history. A failure to save them is
            // swallowed so that the original exception is the one rethrown.
            try { await SaveBackupRecordAsync(record, sourceDb); } catch { }

            AuditService.Log("Donnees", "BACKUP_FAILED", $"Échec de la sauvegarde {type} ({operation}) : {ex.Message}",
                null, null, null, null, sourceDb);

            LoggerService.LogException(ex, "BackupService.CreateBackupAsync");
            throw;
        }
        finally
        {
            // Nettoyage temporaire
            try { if (File.Exists(tempSnapshotDb)) File.Delete(tempSnapshotDb); } catch { }
            // Both deletions are best-effort: a locked temp file is left in place rather than
            // replacing the backup's outcome with a cleanup error.
            try { if (File.Exists(tempZipPath)) File.Delete(tempZipPath); } catch { }
        }
    }

    /// <summary>
    /// Crée une copie SQLite parfaitement cohérente de la base active dans un fichier de destination,
    /// avec un contrôle d'intégrité avant de déclarer l'opération réussie.
    /// </summary>
    public static async Task CreateVerifiedSnapshotAsync(string destinationPath, AppDbContext? sourceDb = null)
    {
        // Uses the same source resolution as CreateBackupAsync, but writes the raw snapshot
        // straight to the caller's path. There is no compression, encryption, record or audit
        // entry, and the failure message refers to a cloud backup.
        string sourcePath = sourceDb != null
            ? sourceDb.Database.GetDbConnection().DataSource!
            : AppDbContext.DatabasePath;

        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            throw new FileNotFoundException("Base de données introuvable pour la sauvegarde.", sourcePath);

        // On an integrity failure the checked file stays at destinationPath; deleting it is left
        // to the caller.
        bool rebuilt = await CreateSqliteSnapshotAsync(sourcePath, destinationPath, sourceDb);

        // Pooling=False makes disposal close the file handle, so the caller can move or upload the
        // snapshot as soon as this method returns.
        await using var connection = new SqliteConnection($"Data Source={destinationPath};Pooling=False");
        await connection.OpenAsync();
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = rebuilt ? "PRAGMA quick_check;" : "PRAGMA integrity_check;";
        var res = await cmd.ExecuteScalarAsync();
        if (!string.Equals(res?.ToString(), "ok", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Contrôle d'intégrité SQLite en échec sur la copie de la base : la sauvegarde cloud est annulée.");
    }

    /// <summary>
    /// Produit une copie complète et cohérente de la base SQLite en tenant compte du mode WAL.
    /// </summary>
    private static async Task<bool> CreateSqliteSnapshotAsync(string sourcePath, string destSnapshotPath, AppDbContext? sourceDb)
    {
        // VACUUM INTO refuses an existing non-empty target, so any stale file is removed first;
        // this also gives the backup-API fallback an empty destination.
        if (File.Exists(destSnapshotPath)) File.Delete(destSnapshotPath);

        // Force un checkpoint passif pour limiter les écritures dans le fichier WAL
        try
        {
            // A PASSIVE checkpoint copies committed WAL frames into the main file without waiting
            // on readers or writers. Its errors are ignored because both copy methods below read
            // through SQLite, which includes WAL content.
            using var flushConn = new SqliteConnection($"Data Source={sourcePath};Pooling=False");
            await flushConn.OpenAsync();
            using var flushCmd = flushConn.CreateCommand();
            flushCmd.CommandText = "PRAGMA wal_checkpoint(PASSIVE);";
            await flushCmd.ExecuteNonQueryAsync();
        }
        catch { }

        bool vacuumSucceeded = false;
        try
        {
            using var flushConn = new SqliteConnection($"Data Source={sourcePath};Pooling=False");
            await flushConn.OpenAsync();
            using var flushCmd = flushConn.CreateCommand();
            // The destination is bound as a parameter, so paths containing quotes need no
            // escaping. VACUUM INTO writes a compacted copy from a single consistent read
            // transaction.
            flushCmd.CommandText = "VACUUM INTO $destination;";
            flushCmd.Parameters.AddWithValue("$destination", destSnapshotPath);
            await flushCmd.ExecuteNonQueryAsync();
            vacuumSucceeded = true;
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, $"BackupService - VACUUM INTO a échoué, repli sur BackupDatabase");
        }

        // The fallback uses SQLite's online backup API to copy all pages into dst. Unlike the
        // VACUUM attempt, its errors propagate to the caller.
        if (!vacuumSucceeded)
        {
            using (var flushConn = new SqliteConnection($"Data Source={sourcePath};Pooling=False"))
            {
                using var dst = new SqliteConnection($"Data Source={destSnapshotPath};Pooling=False");
                await flushConn.OpenAsync();
                await dst.OpenAsync();
                flushConn.BackupDatabase(dst);
            }
        }

        return vacuumSucceeded;
    }

    /// <summary>
    /// Écrit une copie supplémentaire de la sauvegarde locale dans le dossier de copie externe
    /// configuré, typiquement un disque/clé USB ou un dossier de synchronisation cloud. Un échec
    /// se contente d'invalider record.CheminExterne sans faire échouer la sauvegarde locale.
    /// </summary>
    private static async Task PerformExternalCopyAsync(BackupRecord record, string localBakPath)
    {
        string extDir = AppConfig.BackupExternalDirectory;
        // A blank setting means no external copy, and CheminExterne keeps whatever value it
        // already had.
        if (string.IsNullOrWhiteSpace(extDir)) return;

        try
        {
            if (!Directory.Exists(extDir))
            {
                // Configuré mais injoignable (lecteur non monté notamment) : on journalise plutôt que
                // de conserver silencieusement un chemin mensonger dans CheminExterne.
                record.CheminExterne = null;
                LoggerService.LogError("Backup", $"Le dossier de copie externe est injoignable : {extDir}");
                AuditService.Log("Donnees", "BACKUP_EXTERNAL_FAILED",
                    $"Dossier de copie externe injoignable : {extDir}");
                return;
            }
            // Keeps the local file name, and overwrite: true replaces an older copy of the same
            // name in the external folder. This differs from the local side, which never
            // overwrites.
            string destFile = Path.Combine(extDir, Path.GetFileName(localBakPath));
            // File.Copy is synchronous, so it runs on the thread pool to avoid holding the caller
            // during slow USB or network writes.
            await Task.Run(() => File.Copy(localBakPath, destFile, overwrite: true));
            record.CheminExterne = destFile;
        }
        catch (Exception ex)
        {
            record.CheminExterne = null;
            LoggerService.LogException(ex, "BackupService.PerformExternalCopyAsync");
            AuditService.Log("Donnees", "BACKUP_EXTERNAL_FAILED",
                $"Échec de la copie externe vers {extDir} : {ex.Message}");
        }
    }

    /// <summary>
    /// Looks up sqlite_master for the BackupRecords table, so that saving and pruning become no-ops
    /// on a database that lacks it. The alias Value is the column name SqlQueryRaw&lt;int&gt; reads
    /// a scalar from.
    /// </summary>
    private static bool RegisterExists(AppDbContext db)
    {
        return db.Database.SqlQueryRaw<int>(
            "SELECT COUNT(*) AS Value FROM sqlite_master WHERE type = 'table' AND name = 'BackupRecords'")
            .AsEnumerable().First() > 0;
    }

    /// <summary>
    /// Best-effort: every exception, including the one rethrown below, is logged and swallowed, so
    /// registration problems never fail a backup whose file is already written.
    /// </summary>
    private static async Task SaveBackupRecordAsync(BackupRecord record, AppDbContext? sourceDb)
    {
        try
        {
            // Avant création de la table cible, on n'enregistre rien.
            using var owned = sourceDb == null ? new AppDbContext() : null;
            var db = sourceDb ?? owned!;
            if (!RegisterExists(db)) return;
            db.BackupRecords.Add(record);
            try
            {
                // On a shared context, this call also flushes any other pending changes the caller
                // had tracked.
                await db.SaveChangesAsync();
            }
            catch
            {
                // Un ajout non enregistré ne doit pas rester pollué dans un DbContext partagé.
                db.Entry(record).State = EntityState.Detached;
                throw;
            }
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "BackupService.SaveBackupRecordAsync");
        }
    }

    /// <summary>
    /// Rotation multi-niveaux : GFS (Grand-Père, Père, Fils).
    /// </summary>
    public static void PruneOldBackups(string backupsDir, AppDbContext? context = null)
    {
        // The whole rotation is under the static lock, so two prunes cannot build keep-sets from
        // the same rows and delete overlapping files.
        lock (_backupLock)
        {
            try
        {
            // The folder is only tested for existence. Candidates come from the database, so a
            // pruned record's file is deleted wherever CheminLocal points, even outside this
            // folder.
            if (!Directory.Exists(backupsDir)) return;

            using var owned = context == null ? new AppDbContext() : null;
            var db = context ?? owned!;
            if (!RegisterExists(db)) return;

            // Only records with Statut "Ok" and a passed integrity check take part; failed records
            // are neither kept nor deleted here.
            var validBackups = db.BackupRecords
                .Where(r => r.Statut == "Ok" && r.IntegriteOk)
                .OrderByDescending(r => r.Date)
                .ToList();

            // With zero or one valid record there is nothing to rotate.
            if (validBackups.Count <= 1) return; // Protection ultime de la dernière sauvegarde

            // The newest valid record, of any type, is always kept.
            int newestId = validBackups.First().Id;
            var keptIds = new HashSet<int> { newestId };

            // Protection des types critiques
            var criticalTypes = new[] { "AvantOperation", "AvantMigration", "AvantRestauration" };
            var criticalRecords = validBackups.Where(r => criticalTypes.Contains(r.Type)).ToList();
            // Keeps the BackupKeepBeforeOp most recent critical backups in total across the three
            // types, not per type. Older critical ones, and valid records of any type other than
            // these and Auto/Manuelle, fall into toDelete unless they are the newest.
            foreach (var r in criticalRecords.Take(AppConfig.BackupKeepBeforeOp)) keptIds.Add(r.Id);

            // Niveaux GFS
            var routineRecords = validBackups.Where(r => r.Type is "Auto" or "Manuelle").ToList();

            // 1. Fils : Dernières N (dailies)
            var dailies = routineRecords.GroupBy(r => r.Date.Date)
                                       .OrderByDescending(g => g.Key)
                                       .Take(AppConfig.BackupKeepDaily)
                                       .Select(g => g.First().Id);
            // validBackups is sorted newest first, and GroupBy keeps source order inside each
            // group, so g.First() is that day's latest backup. Example: with BackupKeepDaily 3 and
            // backups on five distinct days, this tier keeps the last backup of each of the three
            // most recent days.
            foreach (var id in dailies) keptIds.Add(id);

            // 2. Père : Dernières M (semaines)
            var weeklies = routineRecords.GroupBy(r => $"{r.Date.Year}-W{ISOWeek.GetWeekOfYear(r.Date):D2}")
                                        .OrderByDescending(g => g.Key)
                                        .Take(AppConfig.BackupKeepWeekly)
                                        .Select(g => g.First().Id);
            // Keys are the calendar year plus a two-digit ISO week, so string order follows week
            // order within a year. The latest backup of each of the newest BackupKeepWeekly week
            // keys is kept.
            foreach (var id in weeklies) keptIds.Add(id);

            // 3. Grand-Père : Derniers P (mois)
            var monthlies = routineRecords.GroupBy(r => $"{r.Date.Year}-{r.Date.Month:D2}")
                                         .OrderByDescending(g => g.Key)
                                         .Take(AppConfig.BackupKeepMonthly)
                                         .Select(g => g.First().Id);
            // Month keys use a two-digit month, so string order is chronological. The tiers
            // overlap: one backup can satisfy the daily, weekly and monthly tiers at once, and the
            // HashSet absorbs the duplicates.
            foreach (var id in monthlies) keptIds.Add(id);

            // Suppression des reliquats
            var toDelete = validBackups.Where(r => !keptIds.Contains(r.Id)).ToList();

            // Rows are removed before files. If SaveChanges throws, no file is touched; a file
            // that then fails to delete stays on disk without a record and is only logged.
            db.BackupRecords.RemoveRange(toDelete);
            db.SaveChanges();

            foreach (var record in toDelete)
            {
                try
                {
                    if (File.Exists(record.CheminLocal)) File.Delete(record.CheminLocal);
                }
                catch (Exception ex) { LoggerService.LogException(ex, "BackupService.PruneOldBackups - suppression fichier"); }
            }
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "BackupService.PruneOldBackups");
        }
        }
    }

    /// <summary>
    /// Effectue un test à blanc (dry-run) de restauration dans une base SQLite temporaire isolée.
    /// </summary>
    public static async Task<RestoreTestReport> TestBackupAsync(int backupId, string? password = null, AppDbContext? context = null)
    {
        // Finds the record, tests its file in isolation against the stored SHA-256, and stores a
        // RestoreTest row holding the whole report as JSON. An unknown id or a missing file throws
        // instead of producing a report.
        using var owned = context == null ? new AppDbContext() : null;
        var db = context ?? owned!;
        var backup = await db.BackupRecords.FindAsync(backupId);
        if (backup == null) throw new InvalidOperationException($"Enregistrement de sauvegarde #{backupId} introuvable.");

        if (!File.Exists(backup.CheminLocal))
            throw new FileNotFoundException("Fichier de sauvegarde introuvable.", backup.CheminLocal);

        // A wrong or missing password makes extraction fail, and that comes back as a failed
        // report rather than an exception.
        var report = await TestRestoreInIsolatedDbAsync(backup.CheminLocal, password, backup.Sha256);

        // Sauvegarder l'enregistrement de test en base
        var record = new RestoreTest
        {
            Date = DateTime.Now,
            BackupId = backup.Id,
            Resultat = report.IsSuccess ? "Ok" : "Echec",
            DetailsJson = JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = false }),
            UserId = CurrentSession.CurrentUser?.Id
        };
        // The test row goes into the context used for the lookup and is saved whether the report
        // succeeded or not.
        db.RestoreTests.Add(record);
        await db.SaveChangesAsync();

        AuditService.Log("Donnees", "RESTORE_TEST", $"Test de restauration sur la sauvegarde #{backup.Id} : {(report.IsSuccess ? "Succès" : "Échec")}",
            "BackupRecord", backup.Id.ToString(), report);

        return report;
    }

    /// <summary>
    /// Crée une copie temporaire de la sauvegarde, l'extrait, vérifie l'intégrité SQLite, le schéma, les compteurs et l'équilibre comptable.
    /// </summary>
    public static async Task<RestoreTestReport> TestRestoreInIsolatedDbAsync(string backupFilePath, string? password = null, string? expectedSha256 = null)
    {
        // Every outcome is returned as a report. On the early-failure paths, the positional
        // arguments set every counter to zero and every check to false.
        if (!File.Exists(backupFilePath))
        {
            return new RestoreTestReport(false, DateTime.Now, Path.GetFileName(backupFilePath), string.Empty, false, 0, 0, 0, 0, 0, 0, 0, false, 0m, 0m, false, false, new List<string> { "Fichier de sauvegarde introuvable." }, "Échec : fichier de sauvegarde introuvable.");
        }

        // The backup is extracted to a GUID-named temp file that the finally block deletes, so the
        // live database is never opened here.
        string tempTestDb = Path.Combine(Path.GetTempPath(), $"MonGestionnairePro_TestRestore_{Guid.NewGuid():N}.db");

        try
        {
            // 1. Vérifier le SHA-256 du fichier source
            string actualSha = ComputeFileSha256(backupFilePath);
            // A null or empty expected hash counts as a match, so a file with no stored
            // fingerprint is judged on its contents alone.
            bool shaMatch = string.IsNullOrEmpty(expectedSha256) || string.Equals(actualSha, expectedSha256, StringComparison.OrdinalIgnoreCase);

            // 2. Extraire dans la base temporaire
            try
            {
                await ExtractDatabaseFromBackupAsync(backupFilePath, tempTestDb, password);
            }
            catch (Exception ex)
            {
                return new RestoreTestReport(false, DateTime.Now, Path.GetFileName(backupFilePath), actualSha, false, 0, 0, 0, 0, 0, 0, 0, false, 0m, 0m, false, false, new List<string> { $"Extraction impossible : {ex.Message}" }, $"Extraction échouée : {ex.Message}");
            }

            // 3. Vérifier PRAGMA integrity_check de SQLite
            bool sqliteOk = false;
            // Always the full integrity_check here, whichever way the backup was produced.
            using (var testConn = new SqliteConnection($"Data Source={tempTestDb};Pooling=False"))
            {
                await testConn.OpenAsync();
                using var cmd = testConn.CreateCommand();
                cmd.CommandText = "PRAGMA integrity_check;";
                var result = (await cmd.ExecuteScalarAsync())?.ToString();
                sqliteOk = result != null && result.Equals("ok", StringComparison.OrdinalIgnoreCase);
            }

            // 4. Ouvrir le contexte EF Core dessus et vérifier les compteurs + équilibre
            var options = new DbContextOptionsBuilder<AppDbContext>()
                .UseSqlite($"Data Source={tempTestDb};Pooling=False")
                .Options;

            // The context is built over the temp file. A backup lacking any of the queried tables
            // throws on its first query, which the outer catch turns into a failed report.
            using var testDb = new AppDbContext(options);

            int usersCount = await testDb.Users.CountAsync();
            int productsCount = await testDb.Products.CountAsync();
            int salesCount = await testDb.Sales.CountAsync();
            int customersCount = await testDb.Customers.CountAsync();
            int entriesCount = await testDb.JournalEntries.CountAsync();
            int movementsCount = await testDb.StockMovements.CountAsync();

            // FirstOrDefaultAsync yields 0 when SchemaVersions is empty.
            int schemaVersion = await testDb.SchemaVersions.OrderByDescending(v => v.Version).Select(v => v.Version).FirstOrDefaultAsync();

            // Équilibre comptable (Débit == Crédit à quelques centimes près)
            decimal totalDebit = await testDb.JournalLines.SumAsync(l => (decimal?)l.Debit) ?? 0m;
            // Both sums are cast to decimal?, so an empty JournalLines table gives null, turned
            // into 0, instead of failing.
            decimal totalCredit = await testDb.JournalLines.SumAsync(l => (decimal?)l.Credit) ?? 0m;
            // The gap must be strictly under 0.01. Example: debit 1000.005 against credit 1000.000
            // passes, while a gap of exactly 0.01 fails.
            bool accountingBalanced = Math.Abs(totalDebit - totalCredit) < 0.01m;

            // Contrôle des séries dupliquées
            var seriesInStock = await testDb.SerialNumbers.Where(s => s.Statut == "En stock").Select(s => s.Numero).ToListAsync();
            // Only serial numbers with status "En stock" are compared, case-insensitively; "SN1"
            // and "sn1" both in stock count as a duplicate.
            bool seriesConsistent = (seriesInStock.Count == seriesInStock.Distinct(StringComparer.OrdinalIgnoreCase).Count());

            bool relationsValid = true;
            var errors = new List<string>();

            // A hash mismatch is worded as a warning but still makes success false through the
            // condition below.
            if (!shaMatch)
                errors.Add("Avertissement : L'empreinte SHA-256 ne correspond pas à l'enregistrement.");
            if (!sqliteOk)
                errors.Add("Erreur : Le contrôle PRAGMA integrity_check SQLite a échoué.");
            if (!accountingBalanced)
                errors.Add($"Déséquilibre comptable : Débit = {totalDebit:N0}, Crédit = {totalCredit:N0}.");
            if (!seriesConsistent)
                errors.Add("Incohérence des numéros de série : doublons détectés.");

            bool success = sqliteOk && shaMatch && accountingBalanced && seriesConsistent;
            string message = success
                ? "Test de restauration réussi : intégrité SQLite, empreinte SHA-256 et cohérence métier validées à 100%."
                : "Test de restauration en échec : " + string.Join(" ; ", errors);

            return new RestoreTestReport(
                IsSuccess: success,
                Date: DateTime.Now,
                BackupName: Path.GetFileName(backupFilePath),
                Sha256: actualSha,
                SqliteIntegrityOk: sqliteOk,
                SchemaVersion: schemaVersion,
                UsersCount: usersCount,
                ProductsCount: productsCount,
                SalesCount: salesCount,
                CustomersCount: customersCount,
                JournalEntriesCount: entriesCount,
                MovementsCount: movementsCount,
                AccountingBalanced: accountingBalanced,
                TotalDebit: totalDebit,
                TotalCredit: totalCredit,
                RelationsValid: relationsValid,
                SeriesConsistent: seriesConsistent,
                Errors: errors,
                Message: message
            );
        }
        catch (Exception ex)
        {
            // Unlike the extraction-failure report, this one carries an empty hash even when the
            // hash had already been computed.
            return new RestoreTestReport(false, DateTime.Now, Path.GetFileName(backupFilePath), string.Empty, false, 0, 0, 0, 0, 0, 0, 0, false, 0m, 0m, false, false, new List<string> { ex.Message }, "Erreur : " + ex.Message);
        }
        finally
        {
            try { if (File.Exists(tempTestDb)) File.Delete(tempTestDb); } catch { }
        }
    }

    /// <summary>
    /// Compte le nombre d'opérations enregistrées après la date de réalisation de la sauvegarde.
    /// </summary>
    public static async Task<LostOperationsSummary> GetLostOperationsCountAsync(DateTime backupDate, AppDbContext? context = null)
    {
        // Counts rows dated strictly after backupDate in five tables; these are the operations a
        // restore to that point would discard.
        using var owned = context == null ? new AppDbContext() : null;
        var db = context ?? owned!;

        // Sales are loaded into memory and summed there, since the EF Core SQLite provider does
        // not translate Sum over decimal columns. The other tables are counted in the database.
        var sales = await db.Sales.Where(s => s.DateVente > backupDate).ToListAsync();
        int salesCount = sales.Count;
        decimal salesTotal = sales.Sum(s => s.Total);

        int paymentsCount = await db.Payments.CountAsync(p => p.Date > backupDate);
        int receptionsCount = await db.PurchaseReceptions.CountAsync(r => r.DateReception > backupDate);
        int expensesCount = await db.Expenses.CountAsync(e => e.Date > backupDate);
        int journalEntriesCount = await db.JournalEntries.CountAsync(j => j.Date > backupDate);

        return new LostOperationsSummary(salesCount, salesTotal, paymentsCount, receptionsCount, expensesCount, journalEntriesCount);
    }

    // Clé du mot de passe de chiffrement des sauvegardes, conservé via CloudSecretStore.
    private const string EncryptionPasswordSecret = "mot-de-passe-sauvegarde";

    /// <summary>Un mot de passe de chiffrement est-il disponible sur ce poste ?</summary>
    public static bool HasEncryptionPassword
        => !string.IsNullOrEmpty(LoadEncryptionPassword());

    /// <summary>
    /// Stores the value that CreateBackupAsync and ExtractDatabaseFromBackupAsync fall back to.
    /// Unlike loading, errors from the store propagate from here.
    /// </summary>
    public static void StoreEncryptionPassword(string password)
        => CloudSecretStore.SaveText(EncryptionPasswordSecret, password);

    /// <summary>
    /// Restaure la base active à partir du fichier de sauvegarde spécifié.
    /// Crée d'abord une sauvegarde automatique de l'état actuel.
    /// Remplace les données actuelles par celles de la sauvegarde.
    /// </summary>
    public static async Task RestoreDatabaseFromFileAsync(
        string backupFilePath,
        string? password = null,
        Action? onRestored = null,
        Services.Cloud.CloudRestoreRequest? cloudRestore = null,
        bool notifyCloud = true)
    {
        // Garde de permission en profondeur : la restauration écrase l'intégralité de la base,
        // elle ne doit jamais pouvoir être déclenchée par un non-administrateur (même si l'UI cachait déjà le bouton).
        var currentUser = CurrentSession.CurrentUser;
        // A null current user (no open session) passes the guard; only a signed-in
        // non-administrator is refused.
        if (currentUser is not null && !currentUser.IsAdmin)
            throw new UnauthorizedAccessException("Accès refusé : seul un administrateur peut restaurer une sauvegarde.");

        if (!File.Exists(backupFilePath))
            throw new FileNotFoundException("Fichier de sauvegarde introuvable.", backupFilePath);

        // Always the default database path, unlike the backup methods, which accept a context.
        string dbPath = AppDbContext.DatabasePath;

        // 1. Sauvegarde de sécurité de l'état actuel
        if (File.Exists(dbPath))
        {
            // Uses the default context and the stored password. If the safety backup fails, its
            // exception propagates and nothing has been replaced yet.
            await CreateBackupAsync("AvantRestauration",
                $"Sauvegarde de sécurité automatique avant restauration de {Path.GetFileName(backupFilePath)}");
        }

        // 2. Préparation de la cible temporaire en dehors du dossier de la base
        string tempRestoredDb = Path.Combine(
            Path.GetTempPath(),
            $"MonGestionnairePro_RestoreTarget_{Guid.NewGuid():N}.db");

        // Records whether cloud sync was stopped, so the finally block restarts it even when the
        // restore fails.
        bool restartCloud = false;
        try
        {
            // Extraction / Déchiffrement
            await ExtractDatabaseFromBackupAsync(backupFilePath, tempRestoredDb, password);

            // Garde de version de schéma : une base plus récente que ce logiciel n'est pas restaurée.
            int backupSchemaVersion = 0;
            // This connection uses default pooling, so its handle on the temp file is only
            // released by the ClearAllPools calls made later.
            using (var chkConn = new SqliteConnection($"Data Source={tempRestoredDb}"))
            {
                await chkConn.OpenAsync();
                using var cmd = chkConn.CreateCommand();
                cmd.CommandText = "SELECT MAX(Version) FROM SchemaVersions;";
                try
                {
                    var scalar = await cmd.ExecuteScalarAsync();
                    // A missing or empty SchemaVersions table leaves version 0, which is treated
                    // as older and allowed.
                    if (scalar is not null and not DBNull)
                        backupSchemaVersion = Convert.ToInt32(scalar);
                }
                catch { /* Table absente : base considérée comme ancienne */ }

                // Diagnostic d'intégrité : une base endommagée (tronquée, cohérence interne rompue)
                // ne doit jamais pouvoir remplacer la base active.
                cmd.CommandText = "PRAGMA integrity_check;";
                // Runs on the same command after the version query, even when that query failed.
                var integrity = Convert.ToString(await cmd.ExecuteScalarAsync());
                if (!string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"La sauvegarde est endommagée (contrôle d'intégrité : {integrity}) : la base actuelle n'a pas été remplacée.");
            }
            // The ceiling 50 matches VersionSchema in CreateBackupAsync. Because of the order of
            // checks, a damaged file is rejected before a file that is too new.
            if (backupSchemaVersion > 50)
                throw new InvalidOperationException($"Cette sauvegarde provient d'une version plus récente du logiciel (Schéma v{backupSchemaVersion}, actuel v50). Veuillez mettre à jour l'application avant de restaurer.");

            // 3. Remplacement : on bascule d'abord un fichier prêt sur la cible puis on retire les journaux liés.
            if (notifyCloud && !AppEnvironment.IsFormation
                && Services.Cloud.CloudInstallation.Current.IsPaired
                && !Services.Cloud.CloudInstallation.Current.Revoked)
            {
                // Sync is stopped only when notification is requested, the installation is paired
                // and not revoked, and the app is not in training mode.
                restartCloud = true;
                // On arrête la synchronisation cloud avant la copie.
                Services.Cloud.CloudSync.Stop();
            }

            // The capture is taken from the live file before it is replaced and handed to
            // ApplyAsync after migration.
            var cloudCapture = notifyCloud
                ? await Services.Cloud.CloudRestoreBridge.CaptureAsync(dbPath)
                : null;
            // Copying to a sibling name first puts the new database on the same volume as the live
            // file, so the final move is a rename.
            string dbReplacement = dbPath + ".restauration";
            File.Copy(tempRestoredDb, dbReplacement, overwrite: true);
            // Releases pooled SQLite handles so the live file and its sidecars can be moved.
            SqliteConnection.ClearAllPools();
            var parked = new List<(string original, string backup)>();
            try
            {
                // The old database's WAL and SHM files are moved aside under .avant-restauration
                // names before the swap, so they can be put back if the swap fails.
                foreach (var suffix in new[] { "-wal", "-shm" })
                {
                    string sidecar = dbPath + suffix;
                    if (!File.Exists(sidecar)) continue;
                    string temporaryBackup = sidecar + ".avant-restauration";
                    File.Move(sidecar, temporaryBackup, overwrite: true);
                    parked.Add((sidecar, temporaryBackup));
                }

                // overwrite: true replaces the live database in a single move.
                File.Move(dbReplacement, dbPath, overwrite: true);
            }
            catch
            {
                // Échec du remplacement : on replace les fichiers écartés.
                foreach (var item in parked)
                {
                    // The rollback restores a sidecar only when its original name is free, and it
                    // removes the prepared replacement. On this path the live database itself was
                    // never moved.
                    try { if (File.Exists(item.backup) && !File.Exists(item.original)) File.Move(item.backup, item.original, true); } catch { }
                }
                try { if (File.Exists(dbReplacement)) File.Delete(dbReplacement); } catch { }
                throw;
            }

            foreach (var item in parked)
            {
                // After a successful swap, the parked sidecars are discarded on a best-effort
                // basis.
                try { if (File.Exists(item.backup)) File.Delete(item.backup); } catch { }
            }

            // 4. Migration éventuelle du schéma de la base restaurée.
            AppDbContext.InitializeDatabase();
            // The restored file has just been migrated. Without an explicit request, ApplyAsync
            // receives a Local request built from the backup file's last write time.
            if (notifyCloud)
            {
                await Services.Cloud.CloudRestoreBridge.ApplyAsync(
                    dbPath,
                    cloudCapture,
                    cloudRestore ?? Services.Cloud.CloudRestoreRequest.Local(File.GetLastWriteTime(backupFilePath)));
            }

            // The audit entry and the onRestored callback only run after the swap, migration and
            // cloud step all succeeded.
            AuditService.Log("Donnees", "BACKUP_RESTORED", $"Restauration de la base effectuée avec succès depuis {Path.GetFileName(backupFilePath)}.");
            onRestored?.Invoke();
        }
        finally
        {
            // Drops any pooled connection opened during this method on the temp file or on the
            // restored file.
            SqliteConnection.ClearAllPools();
            if (restartCloud)
            {
                try { Services.Cloud.CloudSync.Start(); }
                catch { }
            }
            try { if (File.Exists(tempRestoredDb)) File.Delete(tempRestoredDb); } catch { }
        }
    }

    /// <summary>
    /// Any store failure is logged and turned into null, which callers read as "no password".
    /// Backups then go out unencrypted with a warning, and encrypted restores demand one.
    /// </summary>
    private static string? LoadEncryptionPassword()
    {
        try
        {
            return CloudSecretStore.LoadText(EncryptionPasswordSecret);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "BackupService.LoadEncryptionPassword");
            return null;
        }
    }

    /// <summary>
    /// Extrait le fichier de base de données (.db) depuis un fichier de sauvegarde (fichier .bak compressé, chiffré ou non).
    /// </summary>
    public static async Task ExtractDatabaseFromBackupAsync(string sourceBakPath, string targetDbPath, string? password = null)
    {
        if (File.Exists(targetDbPath)) File.Delete(targetDbPath);

        // This read stream stays open until the method returns. The later opens of the same path
        // are read-only, which the stream's default read sharing allows.
        using var fs = new FileStream(sourceBakPath, FileMode.Open, FileAccess.Read);
        // Vérifie l'en-tête magique (12 octets) du format chiffré actuel ou hérité
        byte[] header = new byte[EncHeader.Length];
        int read = await fs.ReadAsync(header, 0, header.Length);
        fs.Position = 0;

        // A file shorter than 12 bytes gives read below the header length and is treated as
        // unencrypted.
        bool isEncrypted = (read == EncHeader.Length && (header.SequenceEqual(EncHeader) || header.SequenceEqual(LegacyEncHeader)));

        if (isEncrypted)
        {
            // Fichier chiffré : on déchiffre d'abord vers un fichier ZIP temporaire
            if (string.IsNullOrEmpty(password))
                password = LoadEncryptionPassword();

            if (string.IsNullOrEmpty(password))
                throw new InvalidOperationException("Cette sauvegarde est protégée par un mot de passe. Veuillez saisir le mot de passe pour la restaurer.");

            string tempZip = Path.Combine(Path.GetTempPath(), $"MonGestionnairePro_Decrypted_{Guid.NewGuid():N}.zip");
            try
            {
                await DecryptFileAsync(sourceBakPath, tempZip, password);

                using var archive = ZipFile.OpenRead(tempZip);
                // Takes the first entry whose name ends in .db, otherwise the first entry of any
                // name, so a single-file archive from elsewhere still restores.
                var entry = archive.Entries.FirstOrDefault(e => e.Name.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
                            ?? archive.Entries.FirstOrDefault();
                if (entry == null) throw new InvalidOperationException("Aucun fichier de base trouvé dans l'archive de sauvegarde.");

                entry.ExtractToFile(targetDbPath, overwrite: true);
            }
            finally
            {
                try { if (File.Exists(tempZip)) File.Delete(tempZip); } catch { }
            }
        }
        else
        {
            // Fichier non chiffré : soit notre ZIP compressé, soit la copie brute de la base (ancienne version)
            bool isZip = false;
            try
            {
                // An unencrypted file is first tried as a ZIP. A raw SQLite file is not a valid
                // archive, so OpenRead throws and the catch routes it to a plain copy; an empty
                // archive also falls back to copying the file as is.
                using var archive = ZipFile.OpenRead(sourceBakPath);
                var entry = archive.Entries.FirstOrDefault(e => e.Name.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
                            ?? archive.Entries.FirstOrDefault();
                if (entry != null)
                {
                    entry.ExtractToFile(targetDbPath, overwrite: true);
                    isZip = true;
                }
            }
            catch
            {
                isZip = false;
            }

            if (!isZip)
            {
                // C'est une ancienne copie brute directe du fichier SQLite
                File.Copy(sourceBakPath, targetDbPath, overwrite: true);
            }
        }
    }

    /// <summary>
    /// Chiffre un fichier source en AES-256-CBC et l'écrit dans un fichier destination avec en-tête PBKDF2 embarqué.
    /// </summary>
    public static async Task EncryptFileAsync(string inputFile, string outputFile, string password)
    {
        // A fresh random salt and IV are generated for each file and stored in clear after the
        // header, so DecryptFileAsync can derive the same 32-byte key with 100,000 PBKDF2-SHA256
        // iterations. The size works out as 12 + 16 + 16 + padded ciphertext: a 1,000-byte ZIP
        // gives 1,008 bytes of ciphertext and a 1,052-byte file.
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] iv = RandomNumberGenerator.GetBytes(16);
        byte[] key = Rfc2898DeriveBytes.Pbkdf2(password, salt, 100000, HashAlgorithmName.SHA256, 32);

        using var inFs = new FileStream(inputFile, FileMode.Open, FileAccess.Read);
        using var outFs = new FileStream(outputFile, FileMode.Create, FileAccess.Write);

        await outFs.WriteAsync(EncHeader, 0, EncHeader.Length);
        await outFs.WriteAsync(salt, 0, salt.Length);
        await outFs.WriteAsync(iv, 0, iv.Length);

        // Aes.Create defaults to CBC with PKCS7 padding. The final padded block is written when
        // cryptoStream is disposed, which happens before outFs because using declarations dispose
        // in reverse order.
        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;
        using var cryptoStream = new CryptoStream(outFs, aes.CreateEncryptor(), CryptoStreamMode.Write);
        await inFs.CopyToAsync(cryptoStream);
    }

    /// <summary>
    /// Déchiffre un fichier chiffré en AES-256-CBC.
    /// </summary>
    public static async Task DecryptFileAsync(string inputFile, string outputFile, string password)
    {
        using var inFs = new FileStream(inputFile, FileMode.Open, FileAccess.Read);

        byte[] header = new byte[EncHeader.Length];
        // ReadExactlyAsync throws EndOfStreamException on a file shorter than header, salt and IV
        // combined; that exception is not turned into the password message.
        await inFs.ReadExactlyAsync(header, 0, header.Length);
        if (!header.SequenceEqual(EncHeader) && !header.SequenceEqual(LegacyEncHeader))
            throw new InvalidOperationException("Format de sauvegarde chiffrée non reconnu.");

        byte[] salt = new byte[16];
        await inFs.ReadExactlyAsync(salt, 0, salt.Length);

        byte[] iv = new byte[16];
        await inFs.ReadExactlyAsync(iv, 0, iv.Length);

        // Must match EncryptFileAsync exactly (salt size, iterations, hash and key length), and
        // this holds for legacy-header files too.
        byte[] key = Rfc2898DeriveBytes.Pbkdf2(password, salt, 100000, HashAlgorithmName.SHA256, 32);

        using var outFs = new FileStream(outputFile, FileMode.Create, FileAccess.Write);
        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;

        try
        {
            // A wrong password usually surfaces as a padding error on the last block, which is
            // rewritten into one message. Partially decrypted bytes may already be in outputFile
            // by then.
            using var cryptoStream = new CryptoStream(inFs, aes.CreateDecryptor(), CryptoStreamMode.Read);
            await cryptoStream.CopyToAsync(outFs);
        }
        catch (CryptographicException)
        {
            throw new InvalidOperationException("Mot de passe incorrect ou sauvegarde corrompue.");
        }
    }

    /// <summary>
    /// Calcule le SHA-256 d'un fichier sous forme de chaîne hexadécimale.
    /// </summary>
    public static string ComputeFileSha256(string filePath)
    {
        // Produces 64 lowercase hex characters; the comparisons in this class ignore case.
        using var sha256 = SHA256.Create();
        using var stream = File.OpenRead(filePath);
        var hash = sha256.ComputeHash(stream);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Lance la sauvegarde via l'interface et affiche le résultat.
    /// </summary>
    public static async Task BackupDatabaseAsync(Window window, Func<string, Task> showMessageAsync)
    {
        try
        {
            var file = await window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Sauvegarder la base de données",
                SuggestedFileName = $"{AppEnvironment.BackupPrefix}MonGestionnairePro-{DateTime.Now:yyyyMMdd-HHmmss}-Manuelle.bak",
                DefaultExtension = "bak",
                FileTypeChoices = new[]
                {
                    new FilePickerFileType("Sauvegarde Mon Gestionnaire PRO (*.bak)") { Patterns = new[] { "*.bak", "*.zip" } },
                    new FilePickerFileType("Base de données SQLite (*.db)") { Patterns = new[] { "*.db", "*.sqlite" } }
                }
            });

            // Cancelling the dialog returns null and ends silently.
            if (file == null) return;

            string destFolder = Path.GetDirectoryName(file.Path.LocalPath)!;
            // Only the chosen folder is used. The typed file name and the selected type are
            // ignored, and CreateBackupAsync picks the name and always writes a .bak.
            var record = await CreateBackupAsync("Manuelle", "Sauvegarde manuelle demandée par l'utilisateur", destFolder);

            // The integrity line is fixed text; reaching it means CreateBackupAsync returned,
            // which only happens after its integrity check passed.
            await showMessageAsync($"Base de données sauvegardée avec succès vers :\n\n{record.CheminLocal}\n\n" +
                                   $"Taille : {record.FormattedTaille}\n" +
                                   $"Intégrité : ✓ Valide");
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "BackupDatabaseAsync");
            await showMessageAsync("Erreur lors de la sauvegarde :\n\n" + ex.Message);
        }
    }

    /// <summary>
    /// Picks a file, estimates the work that would be lost, asks for confirmation, then restores
    /// without passing a password, so encrypted files rely on the stored secret.
    /// </summary>
    public static async Task RestoreDatabaseAsync(Window window, Func<string, Task<bool>> confirmAsync, Func<string, Task> showMessageAsync, Action onRestored)
    {
        try
        {
            var result = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Sélectionner la sauvegarde à restaurer",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Sauvegardes (*.bak, *.db, *.zip)") { Patterns = new[] { "*.bak", "*.db", "*.zip", "*.sqlite" } }
                }
            });

            if (result == null || result.Count == 0) return;

            string sourcePath = result[0].Path.LocalPath;
            if (!File.Exists(sourcePath))
            {
                await showMessageAsync("Le fichier sélectionné est introuvable.");
                return;
            }

            FileInfo fileInfo = new FileInfo(sourcePath);
            // The estimate uses the picked file's last write time, not the Date of any
            // BackupRecord.
            var oldSummary = await GetLostOperationsCountAsync(fileInfo.LastWriteTime);

            string desc = $"Voulez-vous vraiment restaurer cette sauvegarde ?\n\n" +
                          $"Fichier : {Path.GetFileName(sourcePath)}\n" +
                          $"Date du fichier : {fileInfo.LastWriteTime:dd/MM/yyyy à HH:mm}\n\n" +
                          $"ATTENTION : Les opérations suivantes enregistrées depuis cette date seront PERDUES :\n" +
                          $"• Ventes : {oldSummary.SalesCount} (Total : {oldSummary.SalesTotal:N0} FCFA)\n" +
                          $"• Règlements : {oldSummary.PaymentsCount}\n" +
                          $"• Réceptions fournisseurs : {oldSummary.ReceptionsCount}\n" +
                          $"• Dépenses : {oldSummary.ExpensesCount}\n" +
                          $"• Écritures comptables : {oldSummary.JournalEntriesCount}\n\n" +
                          $"Une sauvegarde de sécurité de l'état actuel sera automatiquement créée avant le remplacement.";

            bool confirm = await confirmAsync(desc);
            if (!confirm) return;

            // Restauration
            await RestoreDatabaseFromFileAsync(sourcePath, onRestored: onRestored);

            await showMessageAsync("Restauration effectuée avec succès !\nVos données ont été rechargées.");
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "RestoreDatabaseAsync");
            await showMessageAsync("Erreur lors de la restauration :\n\n" + ex.Message);
        }
    }

    /// <summary>
    /// Vérifie si une sauvegarde automatique est nécessaire au démarrage et l'exécute en tâche de fond.
    /// </summary>
    public static void PerformAutoBackupIfNeeded()
    {
        try
        {
            string freq = AppConfig.AutoBackupFrequency;
            if (string.Equals(freq, "Désactivée", StringComparison.OrdinalIgnoreCase))
                return;

            if (!File.Exists(AppDbContext.DatabasePath)) return;

            bool needed = false;
            if (string.IsNullOrWhiteSpace(AppConfig.LastBackupDateString))
            {
                needed = true;
            }
            else
            {
                // The stored string is "dd/MM/yyyy à HH:mm", and only the date part is parsed, so
                // whole calendar days are compared. Example: a backup at 23:50 and a start at
                // 00:05 the next day give daysDiff 1, which is enough for Quotidienne.
                var parts = AppConfig.LastBackupDateString.Split(' ');
                if (DateTime.TryParseExact(parts[0], "dd/MM/yyyy", null, System.Globalization.DateTimeStyles.None, out DateTime lastDate))
                {
                    double daysDiff = (DateTime.Now.Date - lastDate.Date).TotalDays;
                    // Any frequency other than Quotidienne, Hebdomadaire or Désactivée never
                    // triggers once a parseable date is stored; a missing or unparseable date
                    // always triggers.
                    if (string.Equals(freq, "Quotidienne", StringComparison.OrdinalIgnoreCase) && daysDiff >= 1)
                        needed = true;
                    else if (string.Equals(freq, "Hebdomadaire", StringComparison.OrdinalIgnoreCase) && daysDiff >= 7)
                        needed = true;
                }
                else
                {
                    needed = true;
                }
            }

            if (needed)
            {
                // The task is not awaited: startup continues, and errors only reach the log.
                Task.Run(async () =>
                {
                    try
                    {
                        await CreateBackupAsync("Auto", "Sauvegarde automatique au démarrage (" + freq + ")");
                    }
                    catch (Exception ex)
                    {
                        LoggerService.LogException(ex, "BackupService.PerformAutoBackupIfNeeded Task");
                    }
                });
            }
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "BackupService.PerformAutoBackupIfNeeded");
        }
    }

    /// <summary>
    /// Creates the data directory if it is missing, then hands it to FileService.OpenFile; errors
    /// are only logged.
    /// </summary>
    public static void OpenDataDirectory()
    {
        try
        {
            if (!Directory.Exists(AppConfig.DataDirectory))
                Directory.CreateDirectory(AppConfig.DataDirectory);

            FileService.OpenFile(AppConfig.DataDirectory);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "OpenDataDirectory");
        }
    }

    /// <summary>
    /// Déplace un fichier temporaire vers un nom libre dans le dossier cible, sans jamais écraser
    /// un fichier existant (une sauvegarde automatique récente peut déjà occuper le nom choisi).
    /// Renvoie le chemin effectivement utilisé (suffixé si collision).
    /// </summary>
    private static string MoveToFreeName(string source, string destination)
    {
        string targetDir = Path.GetDirectoryName(destination)!;
        string baseName = Path.GetFileNameWithoutExtension(destination);
        string candidate = destination;
        int suffix = 2;
        // Without overwrite, File.Move throws an IOException when the target exists. The filter
        // then retries name-2.bak up to name-99.bak before letting the exception propagate, and
        // other IOExceptions propagate at once. The .bak extension is used for every retry.
        while (true)
        {
            try
            {
                File.Move(source, candidate);
                return candidate;
            }
            catch (IOException) when (File.Exists(candidate) && suffix < 100)
            {
                candidate = Path.Combine(targetDir, $"{baseName}-{suffix}.bak");
                suffix++;
            }
        }
    }

    /// <summary>
    /// Takes an AvantOperation backup under a caller-given name, placed in a "backups" folder, and
    /// leaves a raw copy of the database beside it.
    /// </summary>
    public static async Task<string> CreateNamedBackupAsync(string backupName, AppDbContext? sourceDb = null)
    {
        string dbPath = sourceDb != null ? sourceDb.Database.GetDbConnection().DataSource! : AppDbContext.DatabasePath;

        // Calcul sécurisé et robuste du dossier de sauvegarde
        string backupsDir = !string.IsNullOrWhiteSpace(dbPath) && File.Exists(dbPath)
            ? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dbPath))!, "backups")
            : (AppConfig.AutoBackupDirectory ?? Path.Combine(AppConfig.DataDirectory, "backups"));

        // When the database file exists, the folder sits next to it; otherwise the configured
        // auto-backup folder is used, or data-directory/backups when that setting is null.
        if (!Directory.Exists(backupsDir)) Directory.CreateDirectory(backupsDir);

        // Each run of text between invalid file-name characters is joined with "_". Example:
        // "Import a/b" becomes "Import a_b" after the prefix.
        string cleanName = AppEnvironment.BackupPrefix + string.Join("_", backupName.Split(Path.GetInvalidFileNameChars()));

        // Sauvegarde sous le nom demandé (déjà assaini) dans le dossier calculé.
        var record = await CreateBackupAsync("AvantOperation", "Opération critique : " + backupName, customDestFolder: backupsDir, sourceDb: sourceDb, customFileName: cleanName);

        // Copie brute de la base sous le même nom, à côté du .bak, si elle n'existe pas encore.
        string copyPath = Path.Combine(backupsDir, cleanName + ".db");
        // The raw copy is taken straight from the live file, with no checkpoint or snapshot, only
        // when no copy of that name exists; errors are ignored. The .bak may have received a -N
        // suffix that this name lacks.
        if (!File.Exists(copyPath) && !string.IsNullOrWhiteSpace(dbPath) && File.Exists(dbPath))
        {
            try { File.Copy(dbPath, copyPath, overwrite: true); } catch { }
        }

        return record.CheminLocal;
    }

    public static async Task<List<BackupRecord>> GetBackupsAsync(AppDbContext? context = null)
    {
        // Returns failed records too, newest first.
        using var owned = context == null ? new AppDbContext() : null;
        return await (context ?? owned!).BackupRecords.OrderByDescending(b => b.Date).ToListAsync();
    }

    public static BackupRecord? GetLastValidBackup(AppDbContext? context = null)
    {
        try
        {
            using var owned = context == null ? new AppDbContext() : null;
            // Filtering and ordering run in the database, and file existence is checked in memory:
            // the newest valid record whose file is still on disk wins.
            return (context ?? owned!).BackupRecords
                .Where(b => b.IntegriteOk && b.Statut == "Ok")
                .OrderByDescending(b => b.Date)
                .ToList()
                .FirstOrDefault(b => File.Exists(b.CheminLocal));
        }
        catch
        {
            // Robustesse en cas de base verrouillée : recherche directe sur le disque dans le dossier Backups/
            try
            {
                // Fallback when the database cannot be read. It scans data-directory/backups for
                // backup_*.bak and builds an unsaved record from the newest match, marked Ok and
                // IntegriteOk without opening it.
                var backupsDir = Path.Combine(AppConfig.DataDirectory, "backups");
                if (Directory.Exists(backupsDir))
                {
                    var files = new DirectoryInfo(backupsDir).GetFiles("backup_*.bak")
                        .OrderByDescending(f => f.LastWriteTime)
                        .ToList();
                    if (files.Count > 0)
                    {
                        var f = files[0];
                        return new BackupRecord
                        {
                            CheminLocal = f.FullName,
                            Date = f.LastWriteTime,
                            Taille = f.Length,
                            Statut = "Ok",
                            IntegriteOk = true
                        };
                    }
                }
            }
            catch { }
            return null;
        }
    }

    /// <summary>
    /// Supprime une sauvegarde du disque et de la base de données. Refuse de supprimer la toute dernière sauvegarde valide.
    /// </summary>
    public static async Task<bool> DeleteBackupAsync(int backupId, AppDbContext? context = null, User? actingUser = null)
    {
        // Permission côté service, indépendamment de l'UI : on retombe sur la session si aucun acteur n'est fourni.
        var actor = actingUser ?? CurrentSession.CurrentUser;
        // A null actor passes; an inactive user, or one without CanManageBackups, is refused.
        if (actor != null && (!actor.Actif || !actor.CanManageBackups))
            throw new UnauthorizedAccessException("Seul un administrateur peut supprimer une sauvegarde.");

        using var owned = context == null ? new AppDbContext() : null;
        var db = context ?? owned!;

        var backup = await db.BackupRecords.FindAsync(backupId);
        if (backup == null) return false;

        var validBackups = await db.BackupRecords.Where(b => b.IntegriteOk && b.Statut == "Ok")
                                                .OrderByDescending(b => b.Date)
                                                .ToListAsync();

        // Blocks deletion only when the target is itself valid and is the sole valid record;
        // failed records, and valid ones while others exist, can be deleted.
        if (backup.IntegriteOk && backup.Statut == "Ok" && validBackups.Count <= 1)
            throw new InvalidOperationException("Impossible de supprimer la dernière sauvegarde valide du système.");

        // Supprimer le fichier physique
        try
        {
            // A file-deletion error is logged and the row is still removed, which leaves the file
            // on disk without a record.
            if (File.Exists(backup.CheminLocal))
                File.Delete(backup.CheminLocal);
        }
        catch (Exception ex) { LoggerService.LogException(ex, "BackupService.DeleteBackupAsync"); }

        db.BackupRecords.Remove(backup);
        await db.SaveChangesAsync();

        // Audited through the same context that saved the removal.
        AuditService.Log("Donnees", "BACKUP_DELETED", $"Suppression manuelle de la sauvegarde #{backupId} ({backup.Operation})", null, null, null, null, db);
        return true;
    }
}
