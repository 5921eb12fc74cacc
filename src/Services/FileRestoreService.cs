/*
 * Restores a user-chosen database file in two phases. PreparerAsync copies the file into a private
 * temporary work folder, decrypts it if its header marks it as encrypted, and unpacks a zip
 * archive or accepts a raw SQLite file. It then opens the staged copy to check integrity, required
 * tables, schema version and user accounts, and folds it into a single journal-free file.
 * InstallerAsync takes the returned RestaurationPreparee and moves its base over the destination,
 * after copying any existing database and its journal files into the backups folder. Failures
 * surface as FileRestoreException codes, and each phase undoes its partial work when it fails.
 */
using System.Globalization;
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;

namespace Mon_Gestionnaire_Pro.Services;

public sealed class FileRestoreService
{
    /// <summary>
    /// _destination and _sauvegardes are made absolute at construction; _temporaires is used
    /// exactly as given.
    /// </summary>
    private readonly string _destination, _sauvegardes, _temporaires;
    /// <summary>
    /// Checked against the disk on every read, so InstallerAsync sees a database that appears
    /// between its checks.
    /// </summary>
    public bool BaseExistante => File.Exists(_destination);

    public FileRestoreService(string? destination = null, string? sauvegardes = null, string? temporaires = null)
    {
        _destination = Path.GetFullPath(destination ?? AppDbContext.DatabasePath);
        _sauvegardes = Path.GetFullPath(sauvegardes ?? AppConfig.AutoBackupDirectory);
        _temporaires = temporaires ?? Path.GetTempPath();
    }

    /// <summary>
    /// Runs a cleanup step and only logs IO or access errors, so a failing cleanup inside a finally
    /// does not replace the exception already in flight; any other exception still propagates.
    /// </summary>
    private static void Nettoyer(Action action)
    {
        try { action(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { LoggerService.LogWarning("RESTAURATION", "Nettoyage incomplet : " + e.Message); }
    }

    /// <summary>
    /// Reads at most 16 bytes, which is exactly the length of "SQLite format 3\0"; a shorter file
    /// yields a shorter string, so the prefix tests simply fail.
    /// </summary>
    private static async Task<string> EnteteAsync(string fichier, CancellationToken ct)
    {
        await using var flux = new FileStream(fichier, FileMode.Open, FileAccess.Read, FileShare.Read);
        var octets = new byte[16];
        int lus = await flux.ReadAsync(octets, ct);
        return System.Text.Encoding.ASCII.GetString(octets, 0, lus);
    }

    /// <summary>
    /// Uses the same two header prefixes as PreparerAsync, so the two checks must be kept in step.
    /// </summary>
    public async Task<bool> EstChiffreAsync(string fichier, CancellationToken ct = default)
    {
        try
        {
            string entete = await EnteteAsync(fichier, ct);
            return entete.StartsWith("MGPRO_ENC_12", StringComparison.Ordinal) || entete.StartsWith("STOCKPRO_ENC", StringComparison.Ordinal);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { throw new FileRestoreException("Illisible"); }
    }

    /// <summary>
    /// CreateNew makes the copy fail with an IOException if the target already exists, and
    /// Flush(true) pushes the data to disk before returning.
    /// </summary>
    private static async Task CopierAsync(string source, string cible, CancellationToken ct)
    {
        await using var entree = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
        await using var sortie = new FileStream(cible, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        await entree.CopyToAsync(sortie, ct);
        sortie.Flush(true);
    }

    public async Task<RestaurationPreparee> PreparerAsync(string fichier, string? motDePasse = null, CancellationToken ct = default)
    {
        // A fresh GUID per call keeps concurrent preparations from sharing a work folder.
        string travail = Path.Combine(_temporaires, "mgp-restauration-" + Guid.NewGuid().ToString("N"));
        try
        {
            ct.ThrowIfCancellationRequested();
            string entete = await EnteteAsync(fichier, ct);
            bool chiffre = entete.StartsWith("MGPRO_ENC_12", StringComparison.Ordinal) || entete.StartsWith("STOCKPRO_ENC", StringComparison.Ordinal);
            // An encrypted file without a password is rejected before anything is copied.
            if (chiffre && string.IsNullOrEmpty(motDePasse)) throw new FileRestoreException("MotDePasseRequis");

            Directory.CreateDirectory(travail);
            string source = Path.Combine(travail, "source");
            await CopierAsync(fichier, source, ct);
            string staged = Path.Combine(travail, "gestionnaire.db");
            // Default date for raw files; archives replace it with the entry's timestamp.
            DateTime dateFichier = File.GetLastWriteTime(fichier);

            if (chiffre)
            {
                string dechiffre = Path.Combine(travail, "dechiffree.zip");
                try { await BackupService.DecryptFileAsync(source, dechiffre, motDePasse!); }
                catch (InvalidOperationException) { throw new FileRestoreException("MotDePasseIncorrect"); }
                source = dechiffre;
                entete = await EnteteAsync(source, ct);
                // If decryption succeeds but does not yield a zip, the password is still reported
                // as incorrect.
                if (!entete.StartsWith("PK", StringComparison.Ordinal)) throw new FileRestoreException("MotDePasseIncorrect");
            }

            if (entete.StartsWith("PK", StringComparison.Ordinal))
            {
                using var archive = ZipFile.OpenRead(source);
                // The archive must hold an entry named exactly "gestionnaire.db".
                var db = archive.GetEntry("gestionnaire.db") ?? throw new FileRestoreException("NonSauvegarde");
                dateFichier = db.LastWriteTime.LocalDateTime;
                await using (var entree = db.Open())
                await using (var sortie = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    await entree.CopyToAsync(sortie, ct);
                // An optional WAL entry is written beside the staged base so SQLite picks it up
                // when the file is opened.
                var wal = archive.GetEntry("gestionnaire.db-wal");
                if (wal != null)
                {
                    await using var entree = wal.Open();
                    await using var sortie = new FileStream(staged + "-wal", FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    await entree.CopyToAsync(sortie, ct);
                }
            }
            else if (entete.StartsWith("SQLite format 3\0", StringComparison.Ordinal))
            {
                // For a raw file, the copy itself becomes the staged base, and any -wal or -shm
                // files are taken from beside the user's original.
                File.Move(source, staged);
                foreach (string extension in new[] { "-wal", "-shm" })
                    if (File.Exists(fichier + extension)) await CopierAsync(fichier + extension, staged + extension, ct);
            }
            else throw new FileRestoreException("NonSauvegarde");

            // ReadWrite mode will not create a missing file, and disabling pooling lets the file
            // be released once the connection is disposed.
            var builder = new SqliteConnectionStringBuilder { DataSource = staged, Mode = SqliteOpenMode.ReadWrite, Pooling = false };
            await using var connexion = new SqliteConnection(builder.ToString());
            await connexion.OpenAsync(ct);
            async Task<object?> ScalarAsync(string sql)
            {
                using var commande = connexion.CreateCommand();
                commande.CommandText = sql;
                return await commande.ExecuteScalarAsync(ct);
            }
            // A healthy database returns "ok" as its first row; any other text or null counts as
            // damaged.
            if (!string.Equals(await ScalarAsync("PRAGMA integrity_check") as string, "ok", StringComparison.OrdinalIgnoreCase))
                throw new FileRestoreException("Endommagee");
            var tables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var commande = connexion.CreateCommand())
            {
                commande.CommandText = "SELECT name FROM sqlite_master WHERE type='table'";
                await using var lecteur = await commande.ExecuteReaderAsync(ct);
                while (await lecteur.ReadAsync(ct)) tables.Add(lecteur.GetString(0));
            }
            // All three tables must be present, compared case-insensitively.
            if (!new[] { "Users", "Products", "Sales" }.All(tables.Contains)) throw new FileRestoreException("NonSauvegarde");
            // A missing SchemaVersions table or an empty one both give 0; a maximum of 51 fails
            // the next check and carries 51 in the exception.
            int version = tables.Contains("SchemaVersions")
                ? Convert.ToInt32(await ScalarAsync("SELECT COALESCE(MAX(Version),0) FROM SchemaVersions"), CultureInfo.InvariantCulture) : 0;
            if (version > 50) throw new FileRestoreException("VersionRecente", version);
            long comptes = Convert.ToInt64(await ScalarAsync("SELECT COUNT(*) FROM Users"), CultureInfo.InvariantCulture);
            if (comptes == 0) throw new FileRestoreException("AucunCompte");
            string? entreprise = tables.Contains("Settings") ? await ScalarAsync("SELECT Value FROM Settings WHERE Key='CompanyName' LIMIT 1") as string : null;
            // The scalar helper doubles as an executor here; the update's result is ignored.
            if (tables.Contains("cloud_state"))
                await ScalarAsync("UPDATE cloud_state SET enabled = 0 WHERE id = 1");
            // Every event not already 'acquitte' or 'ancien_poste' is relabelled 'ancien_poste'.
            if (tables.Contains("outbox_events"))
                await ScalarAsync("UPDATE outbox_events SET status = 'ancien_poste' WHERE status NOT IN ('acquitte', 'ancien_poste')");
            // The checkpoint folds the WAL into the main file, and switching to DELETE mode leaves
            // a single self-contained file, which is all InstallerAsync copies.
            await ScalarAsync("PRAGMA wal_checkpoint(TRUNCATE)");
            await ScalarAsync("PRAGMA journal_mode=DELETE");
            ct.ThrowIfCancellationRequested();
            // On success the work folder stays on disk and belongs to the returned object.
            RestaurationPreparee resultat = new(travail)
            {
                Entreprise = string.IsNullOrWhiteSpace(entreprise) ? Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("FileRestore.EntrepriseInconnue") : entreprise,
                DateFichier = dateFichier,
                NombreComptes = comptes,
                Version = version
            };
            return resultat;
        }
        catch (Exception e)
        {
            // Any failure, including cancellation, deletes the work folder recursively.
            if (Directory.Exists(travail)) Directory.Delete(travail, true);
            // SQLite errors and invalid zip data become Endommagee, and IO or access errors become
            // Illisible. Anything else, including FileRestoreException and cancellation, is
            // rethrown unchanged.
            throw e is SqliteException
                ? new FileRestoreException("Endommagee")
                : e is InvalidDataException
                    ? new FileRestoreException("Endommagee")
                    : e is IOException or UnauthorizedAccessException ? new FileRestoreException("Illisible") : e;
        }
    }

    public async Task<string?> InstallerAsync(RestaurationPreparee preparation, bool confirmer, bool confirmerEcrasement = false, CancellationToken ct = default)
    {
        // confirmer is always required, while confirmerEcrasement is required only when a
        // destination already exists; the check is repeated after the copy in case a destination
        // has appeared.
        if (!confirmer || (BaseExistante && !confirmerEcrasement)) throw new FileRestoreException("ConfirmationRequise");
        if (preparation.Liberee) throw new ObjectDisposedException(nameof(preparation));
        ct.ThrowIfCancellationRequested();

        string dossier = Path.GetDirectoryName(_destination)!;
        // Records which folders already existed, so rollback removes only folders created here and
        // only if they are empty.
        bool dossierCree = !Directory.Exists(dossier), sauvegardesCreees = !Directory.Exists(_sauvegardes);
        // The temporary file sits in the destination folder so the final move stays on the same
        // volume.
        string temporaire = Path.Combine(dossier, ".restauration-" + Guid.NewGuid().ToString("N"));
        string? sauvegarde = null;
        var copies = new List<string>();
        var journaux = new List<(string Original, string Sauvegarde)>();
        var verrous = new List<FileStream>();
        bool installee = false;
        try
        {
            Directory.CreateDirectory(dossier);
            await CopierAsync(preparation.Base, temporaire, ct);
            if (BaseExistante && !confirmerEcrasement) throw new FileRestoreException("ConfirmationRequise");
            if (BaseExistante)
            {
                Directory.CreateDirectory(_sauvegardes);
                // The timestamp plus a GUID keeps backup names unique even within the same
                // millisecond.
                sauvegarde = Path.Combine(_sauvegardes, $"AvantRestaurationFichier-{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}.db");
                foreach (string extension in new[] { "", "-wal", "-shm" })
                {
                    string original = _destination + extension;
                    if (!File.Exists(original)) continue;
                    // Sharing only Read and Delete prevents other processes from writing to each
                    // file while it is being copied.
                    verrous.Add(new FileStream(original, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete));
                    copies.Add(sauvegarde + extension);
                    await CopierAsync(original, sauvegarde + extension, ct);
                }
            }
            ct.ThrowIfCancellationRequested();
            // The locks must be released before the originals can be moved.
            foreach (FileStream verrou in verrous) verrou.Dispose();
            verrous.Clear();
            // Pooled connections would keep reading the old file after the swap.
            SqliteConnection.ClearAllPools();
            // Old journal files are moved aside next to the temporary name, so no stale -wal or
            // -shm is left beside the new base.
            foreach (string extension in new[] { "-wal", "-shm" })
            {
                string original = _destination + extension;
                if (!File.Exists(original)) continue;
                string temporaireDuJournal = temporaire + extension;
                File.Move(original, temporaireDuJournal);
                journaux.Add((original, temporaireDuJournal));
            }
            // Overwrite is allowed only when a backup was made; otherwise the move fails if a file
            // has appeared in the meantime.
            File.Move(temporaire, _destination, sauvegarde is not null);
            installee = true;
            return sauvegarde;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { throw new FileRestoreException("InstallationImpossible"); }
        finally
        {
            foreach (FileStream verrou in verrous) verrou.Dispose();
            // After a successful install the set-aside journals are deleted; on failure they are
            // moved back to their original names.
            foreach (var journal in journaux) Nettoyer(() => { if (installee) File.Delete(journal.Sauvegarde); else File.Move(journal.Sauvegarde, journal.Original); });
            Nettoyer(() => { if (File.Exists(temporaire)) File.Delete(temporaire); });
            // On failure, partial backup copies and any now-empty folders created here are
            // removed. On success, the backup path is returned, or null when no database existed.
            if (!installee)
            {
                foreach (string copie in copies) Nettoyer(() => { if (File.Exists(copie)) File.Delete(copie); });
                if (sauvegardesCreees && Directory.Exists(_sauvegardes) && !Directory.EnumerateFileSystemEntries(_sauvegardes).Any()) Directory.Delete(_sauvegardes);
                if (dossierCree && Directory.Exists(dossier) && !Directory.EnumerateFileSystemEntries(dossier).Any()) Directory.Delete(dossier);
            }
        }
    }
}
