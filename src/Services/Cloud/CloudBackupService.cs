/*
 * Turns the local SQLite database into an encrypted backup file, uploads it in chunks that can
 * resume, and brings backups back down for a restore test or a real restore. Setup comes first:
 * Prepare derives two key-encryption keys in memory, one from the passphrase and one from a
 * generated recovery key, and Commit stores them with their salts. Slots reads those stored values
 * back at backup time. BackupNowAsync keeps a PendingUpload record in CloudInstallation so an
 * interrupted upload can resume, and IsDailyDue and DueReason read the same timestamps to decide
 * when to run. TestRestoreAsync and RestoreFromCloudAsync share DownloadAndDecryptAsync and are
 * serialized by the Gate semaphore.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Import;
using System.Security.Cryptography;
using System.Text.Json;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>
/// Sauvegardes chiffrées envoyées au cloud : fabrication locale d'un fichier
/// chiffré de bout en bout, planification (quotidienne + opportuniste),
/// envoi par blocs avec reprise, test de restauration joué pour de vrai
/// (jamais la base de production), restauration depuis le cloud et journal
/// lisible des opérations postérieures.
/// </summary>
public static class CloudBackupService
{
    /// <summary>
    /// Reason labels are sent to the server with the announcement and kept in the pending upload
    /// for the log line. DueReason only ever returns ReasonDaily or ReasonAutomatic.
    /// </summary>
    public const string ReasonDaily = "quotidienne";
    public const string ReasonBeforeUpdate = "avant-mise-a-jour";
    public const string ReasonManual = "manuelle";
    public const string ReasonAutomatic = "automatique";

    /// <summary>Envois préparés mais pas encore transmis.</summary>
    public static string UploadFolder => Path.Combine(CloudInstallation.Folder, "envois");

    /// <summary>
    /// Requires backup to be enabled, both salts to be present and the passphrase key to be in the
    /// secret store. Slots also requires the recovery key, so that check happens only when a backup
    /// is built.
    /// </summary>
    public static bool IsConfigured => CloudInstallation.Current.Backup is { Enabled: true } b
        && b.PassphraseSalt != null && b.RecoverySalt != null
        && CloudSecretStore.Current.Load("cle-phrase") != null;

    /// <summary>
    /// Returns a user-facing error message, or null when the input is acceptable. The length rule
    /// counts trimmed characters, so "   short words  " is measured without its outer spaces. The
    /// confirmation must match exactly, case and spaces included.
    /// </summary>
    public static string? ValidatePassphrase(string? passphrase, string? confirmation)
    {
        // A value of 11 visible characters padded with spaces still fails, because Trim runs
        // before the length check.
        if (string.IsNullOrEmpty(passphrase) || passphrase.Trim().Length < 12)
            return "La phrase secrète doit comporter au moins 12 caractères (une courte phrase facile à retenir).";
        if (passphrase != confirmation)
            return "Les deux saisies de la phrase secrète ne sont pas identiques.";
        return null;
    }

    /// <summary>
    /// Prépare les deux emplacements (phrase + récupération) sans rien
    /// enregistrer : c'est « Confirmer » qui rend la sauvegarde active, après
    /// la nouvelle saisie de contrôle de la clé de récupération.
    /// </summary>
    public static SetupDraft Prepare(string passphrase)
    {
        // Both slots share one set of KDF parameters but get separate random 16-byte salts. The
        // same passphrase therefore never yields the same key twice across setups.
        var kdf = MgpbFormat.PreferredKdf();
        var passSalt = RandomNumberGenerator.GetBytes(16);
        var recoverySalt = RandomNumberGenerator.GetBytes(16);
        // The recovery key is normalized before derivation, and Matches normalizes too. Any
        // formatting that NormalizeRecoveryKey removes therefore does not change the derived key
        // or the comparison.
        var recoveryKey = MgpbFormat.NewRecoveryKey();
        return new SetupDraft(
            recoveryKey,
            kdf,
            passSalt,
            MgpbFormat.DeriveKey(passphrase, passSalt, kdf),
            recoverySalt,
            MgpbFormat.DeriveKey(MgpbFormat.NormalizeRecoveryKey(recoveryKey), recoverySalt, kdf));
    }

    /// <summary>
    /// Holds every value from Prepare in memory only. Nothing reaches disk or the secret store
    /// until Commit receives it, so an abandoned draft leaves the current configuration as it was.
    /// </summary>
    public sealed class SetupDraft
    {
        /// <summary>
        /// The internal constructor keeps drafts from being built outside this assembly, so Prepare
        /// is the normal way to get one.
        /// </summary>
        internal SetupDraft(string recoveryKey, KdfParameters kdf, byte[] passphraseSalt, byte[] passphraseKek, byte[] recoverySalt, byte[] recoveryKek)
        {
            RecoveryKey = recoveryKey;
            Kdf = kdf;
            PassphraseSalt = passphraseSalt;
            PassphraseKek = passphraseKek;
            RecoverySalt = recoverySalt;
            RecoveryKek = recoveryKek;
        }

        /// <summary>Clé affichée UNE fois, sauvegardée par l'admin hors ligne.</summary>
        public string RecoveryKey { get; }
        /// <summary>
        /// The KEKs are the derived keys themselves, not the secrets. Commit stores them so later
        /// backups can be encrypted without asking for the passphrase.
        /// </summary>
        internal KdfParameters Kdf { get; }
        internal byte[] PassphraseSalt { get; }
        internal byte[] PassphraseKek { get; }
        internal byte[] RecoverySalt { get; }
        internal byte[] RecoveryKek { get; }

        /// <summary>
        /// Lets the confirmation screen check that the admin copied the recovery key before Commit
        /// is called. FixedTimeEquals returns false when the two byte arrays differ in length.
        /// </summary>
        public bool Matches(string typed)
            => CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.ASCII.GetBytes(MgpbFormat.NormalizeRecoveryKey(typed)),
                System.Text.Encoding.ASCII.GetBytes(MgpbFormat.NormalizeRecoveryKey(RecoveryKey)));
    }

    /// <summary>
    /// The secret-store writes come first, and the configuration update then sets Enabled together
    /// with the salts. A failure between the two leaves Enabled unchanged, and IsConfigured stays
    /// false while the salts are missing.
    /// </summary>
    public static void Commit(SetupDraft draft)
    {
        // The names "cle-phrase" and "cle-recuperation" are the keys that Slots and
        // DecryptToCompressedAsync read back.
        CloudSecretStore.Current.Save("cle-phrase", draft.PassphraseKek);
        CloudSecretStore.Current.Save("cle-recuperation", draft.RecoveryKek);
        CloudInstallation.Update(i =>
        {
            i.Backup.Enabled = true;
            i.Backup.KdfId = draft.Kdf.KdfId;
            i.Backup.KdfIterations = draft.Kdf.Iterations;
            i.Backup.KdfMemoryKiB = draft.Kdf.MemoryKiB;
            i.Backup.KdfParallelism = draft.Kdf.Parallelism;
            i.Backup.PassphraseSalt = Convert.ToBase64String(draft.PassphraseSalt);
            i.Backup.RecoverySalt = Convert.ToBase64String(draft.RecoverySalt);
        });
    }

    /// <summary>
    /// Only clears Enabled. The salts and the stored keys stay in place.
    /// </summary>
    public static void Disable() => CloudInstallation.Update(i => i.Backup.Enabled = false);

    /// <summary>
    /// Encapsule la clé fichier sous les deux emplacements (phrase → mot de
    /// passe, récupération → clé d'enveloppe) et l'ajoute en en-tête ; rien de
    /// la base n'est altéré. Le texte de base en clair n'existe que dans un
    /// fichier temporaire supprimé aussitôt.
    /// </summary>
    /// <summary>
    /// Résultat d'une fabrication chiffrée : chemin, taille et empreinte
    /// calculés une seule fois (le fichier peut faire des Mo — jamais
    /// relire/hasher deux fois).
    /// </summary>
    public static async Task<(string FilePath, long SizeBytes, string Sha256)> CreateEncryptedFileAsync(
        Func<AppDbContext> dbFactory,
        IProgress<string>? progress = null)
    {
        // The encrypted output goes into UploadFolder, not the temp folder, because BackupNowAsync
        // keeps its path in PendingUpload to resume a later upload.
        Directory.CreateDirectory(UploadFolder);
        // The invariant culture keeps the timestamp digits stable. The added GUID keeps two
        // backups made in the same second from colliding, which matters because FileMode.CreateNew
        // fails on an existing file.
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        // The unencrypted snapshot and its gzip copy live only in the temp folder, and the finally
        // block deletes both whether the method succeeds or fails.
        var snapshot = Path.Combine(Path.GetTempPath(), $"MGP_Cloud_{Guid.NewGuid():N}.db");
        var compressed = snapshot + ".gz";
        var output = Path.Combine(UploadFolder, $"sauvegarde-{stamp}-{Guid.NewGuid():N}.mgpb");
        try
        {
            progress?.Report("Copie de la base de données…");
            // The context from the factory is disposed as soon as the snapshot is written, so no
            // connection stays open during compression and encryption.
            await using (var db = dbFactory())
                await BackupService.CreateVerifiedSnapshotAsync(snapshot, db);

            progress?.Report("Compression…");
            await using (var input = File.OpenRead(snapshot))
            await using (var gz = new System.IO.Compression.GZipStream(File.Create(compressed), System.IO.Compression.CompressionLevel.Optimal))
                await input.CopyToAsync(gz);

            progress?.Report("Chiffrement…");
            // Slots throws CloudBackupException if setup is incomplete. That happens after the
            // snapshot is taken, and the finally block still removes it.
            var slots = Slots();
            await using (var input = File.OpenRead(compressed))
            await using (var output2 = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                MgpbFormat.Encrypt(input, input.Length, output2, slots, 1048576);
            // Clears the KEK byte arrays loaded from the secret store once encryption has used
            // them.
            foreach (var slot in slots)
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(slot.Kek);

            // Size and SHA-256 are computed once here and travel with the pending upload. The hash
            // is lower-cased so later case-insensitive comparisons with the server see the same
            // text.
            return (output, new FileInfo(output).Length,
                BackupService.ComputeFileSha256(output).ToLowerInvariant());
        }
        catch
        {
            // Removes a partial encrypted file before rethrowing, so UploadFolder does not keep an
            // unusable .mgpb.
            TryDelete(output);
            throw;
        }
        finally
        {
            TryDelete(snapshot);
            TryDelete(compressed);
        }
    }

    /// <summary>
    /// Builds the two slots in a fixed order: slot 1 holds the passphrase KEK and slot 2 the
    /// recovery KEK. DecryptToCompressedAsync relies on slot 1 when it unwraps with the stored key.
    /// </summary>
    private static List<KeySlotMaterial> Slots()
    {
        var backup = CloudInstallation.Current.Backup;
        var passClient = CloudSecretStore.Current.Load("cle-phrase");
        var recClient = CloudSecretStore.Current.Load("cle-recuperation");
        if (backup.PassphraseSalt == null || backup.RecoverySalt == null || passClient == null || recClient == null)
            throw new CloudBackupException("La sauvegarde cloud n'est pas configurée sur ce poste (phrase secrète à définir).");
        // The KDF settings are stored as plain integers in the configuration. The id and
        // parallelism are cast back to byte here to rebuild the parameters Prepare chose.
        var kdf = new KdfParameters((byte)backup.KdfId, backup.KdfIterations, backup.KdfMemoryKiB, (byte)backup.KdfParallelism);
        return
        [
            new KeySlotMaterial(1, kdf, Convert.FromBase64String(backup.PassphraseSalt), passClient),
            new KeySlotMaterial(2, kdf, Convert.FromBase64String(backup.RecoverySalt), recClient),
        ];
    }

    /// <summary>
    /// Sauvegarde cloud : reprend l'envoi en attente tant que son fichier existe et que le serveur le garde,
    /// sinon fabrique le fichier chiffré, l'annonce, l'envoie par blocs et le fait vérifier par le serveur.
    /// Rend l'identifiant de la sauvegarde ; un échec est noté et relancé à l'appelant.
    /// </summary>
    public static async Task<string> BackupNowAsync(Func<AppDbContext> dbFactory, CloudApiClient api, CloudSyncEngine engine,
        string reason, IProgress<string>? progress, CancellationToken ct = default)
    {
        // Recorded before any work, so a failed attempt still counts. IsDailyDue and DueReason use
        // it to space out retries.
        CloudInstallation.Update(i => i.Backup.LastAttemptAtUtc = DateTime.UtcNow);
        try
        {
            // An upload resumes only while its local file exists and the server's expiry has not
            // passed. Otherwise its file is deleted and a fresh backup is built.
            var pending = CloudInstallation.Current.Backup.PendingUpload;
            if (pending != null && File.Exists(pending.FilePath) && pending.ExpiresAtUtc > DateTime.UtcNow)
                return await FinishAsync(api, pending, progress, ct);
            if (pending != null)
            {
                TryDelete(pending.FilePath);
                CloudInstallation.Update(i => i.Backup.PendingUpload = null);
            }

            // Read before the snapshot and kept with the upload. After success it becomes
            // LastBackupDeviceSeq, which DueReason compares against.
            var lastSeq = await engine.LastAllocatedSeqAsync();
            int schemaVersion;
            await using (var db = dbFactory())
                schemaVersion = await db.SchemaVersions.OrderByDescending(v => v.Version).Select(v => v.Version).FirstOrDefaultAsync(ct);
            var (filePath, sizeBytes, sha256) = await CreateEncryptedFileAsync(dbFactory, progress);
            var createdAt = DateTime.UtcNow;
            progress?.Report("Annonce de la sauvegarde au serveur…");
            var announced = await api.AnnounceBackupAsync(sizeBytes, sha256, createdAt, AppConfig.AppVersion,
                schemaVersion, 1, lastSeq, reason, ct);
            // A null announcement means no server-side id exists. The freshly built file cannot be
            // resumed, so it is deleted.
            if (announced == null)
            {
                TryDelete(filePath);
                throw new CloudBackupException("Le serveur n'a pas accepté l'annonce de la sauvegarde.");
            }
            var upload = new PendingCloudUpload
            {
                BackupId = announced.BackupId,
                FilePath = filePath,
                Sha256 = sha256,
                SizeBytes = sizeBytes,
                Reason = reason,
                CreatedAtUtc = createdAt,
                LastDeviceSeq = lastSeq,
                ExpiresAtUtc = announced.ExpiresAt,
            };
            // Saved before the first chunk goes out, so a crash or cancellation during upload
            // leaves a record that the next call can resume.
            CloudInstallation.Update(i => i.Backup.PendingUpload = upload);
            return await FinishAsync(api, upload, progress, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter above, so a user cancel neither marks the
            // backup as failed nor logs a warning. In both cases the pending upload stays in
            // place.
            CloudInstallation.Update(i => i.Backup.LastBackupStatus = "Échec");
            LoggerService.LogWarning("CLOUD", "Sauvegarde cloud non aboutie : " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Called for both fresh and resumed uploads. The server's hash of the reassembled file must
    /// equal the local one before the backup counts as done.
    /// </summary>
    private static async Task<string> FinishAsync(CloudApiClient api, PendingCloudUpload pending, IProgress<string>? progress, CancellationToken ct)
    {
        await UploadChunksAsync(api, pending, progress, ct);
        progress?.Report("Vérification par le serveur…");
        // CompleteBackupAsync runs even when UploadChunksAsync returned early on "complete", so
        // the hash check always happens here.
        var serverSha = await api.CompleteBackupAsync(pending.BackupId, ct);
        if (!string.Equals(serverSha, pending.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new CloudBackupException("Le serveur n'a pas reçu un fichier identique à la sauvegarde : elle sera refaite.");

        CloudInstallation.Update(i =>
        {
            i.Backup.PendingUpload = null;
            i.Backup.LastBackupAtUtc = DateTime.UtcNow;
            i.Backup.LastBackupId = pending.BackupId;
            // Math.Max keeps the recorded sequence from moving backwards if an older pending
            // upload finishes after a newer one was recorded.
            i.Backup.LastBackupDeviceSeq = Math.Max(i.Backup.LastBackupDeviceSeq, pending.LastDeviceSeq);
            i.Backup.LastBackupStatus = "Réussie";
        });
        TryDelete(pending.FilePath);
        // The size in the message uses integer division: 5000 bytes shows as 4 Ko.
        LoggerService.Log("CLOUD", $"Sauvegarde cloud envoyée ({pending.SizeBytes / 1024} Ko, {pending.Reason}).");
        return pending.BackupId;
    }

    private static async Task UploadChunksAsync(CloudApiClient api, PendingCloudUpload pending, IProgress<string>? progress, CancellationToken ct)
    {
        // N'envoie que les blocs manquants (envoi interrompu) et rejoue un bloc
        // refusé pour empreinte invalide, panne réseau ou limitation de débit.
        var status = await api.GetBackupStatusAsync(pending.BackupId, ct);
        // If the server already has every chunk there is nothing to send, and FinishAsync goes
        // straight to completion.
        if (status.Status == "complete")
            return;
        // The chunk size and chunk count come from the server, not from local constants, so the
        // local slicing must follow them exactly.
        var received = status.ReceivedChunks.ToHashSet();
        var chunkSize = status.UploadChunkSize;
        // One buffer is reused for every chunk. The length passed to PutBackupChunkAsync tells it
        // how many bytes are valid.
        var buffer = new byte[chunkSize];
        await using var file = File.OpenRead(pending.FilePath);
        for (var index = 0; index < status.TotalChunks; index++)
        {
            if (received.Contains(index)) continue;
            ct.ThrowIfCancellationRequested();
            // The long cast avoids int overflow. With 1 MiB chunks, index 3000 gives an offset of
            // about 3.1 billion, which is beyond int.MaxValue.
            file.Position = (long)index * chunkSize;
            // Only the last chunk can be short. For a 2.5 MiB file with 1 MiB chunks, index 2
            // starts at 2 MiB and reads 0.5 MiB.
            var length = (int)Math.Min(chunkSize, pending.SizeBytes - file.Position);
            await file.ReadExactlyAsync(buffer.AsMemory(0, length), ct);
            // Each chunk carries its own lower-case hex SHA-256, so the server can reject a
            // corrupted chunk with EMPREINTE_INVALIDE and have it sent again.
            var sha = Convert.ToHexString(SHA256.HashData(buffer.AsSpan(0, length))).ToLowerInvariant();
            // The attempt counter advances only after a caught failure. Success breaks out first,
            // and a fourth failure no longer passes the filter and propagates, so a chunk gets at
            // most four tries.
            var attempt = 0;
            while (true)
            {
                try
                {
                    await api.PutBackupChunkAsync(pending.BackupId, index, buffer, length, sha, ct);
                    break;
                }
                catch (CloudApiException ex) when (attempt < 3 && (ex.Code == "EMPREINTE_INVALIDE" || ex.IsNetwork || ex.Status == 429))
                {
                    // A positive Retry-After from the server wins. Otherwise the wait doubles: 2,
                    // 4 and then 8 seconds for attempts 0, 1 and 2.
                    var wait = ex.RetryAfter is { } r && r > TimeSpan.Zero ? r : TimeSpan.FromSeconds(2 << attempt);
                    // Caps any wait, including a long Retry-After, at 60 seconds.
                    if (wait > TimeSpan.FromSeconds(60)) wait = TimeSpan.FromSeconds(60);
                    await Task.Delay(wait, ct);
                }
                attempt++;
            }
            // Integer percentage of the chunk index reached: with 3 chunks the reports read 33, 66
            // and 100.
            progress?.Report($"Envoi : {(index + 1) * 100 / status.TotalChunks} %");
        }
    }

    /// <summary>
    /// Faut-il tenter une sauvegarde quotidienne tout de suite ? Un envoi en
    /// attente est repris après 5 minutes ; sinon au plus une tentative par
    /// heure, passé l'heure quotidienne, 20 heures après la dernière sauvegarde.
    /// </summary>
    public static bool IsDailyDue(DateTime nowLocal)
    {
        // Every test uses UTC timestamps except the daily-hour check, which uses the local time
        // passed in by the caller.
        var cfg = CloudInstallation.Current.Backup;
        if (!cfg.Enabled) return false;
        // When a pending upload exists, the only rule is that five minutes have passed since the
        // last attempt. The hourly and daily rules are skipped.
        if (cfg.PendingUpload != null)
            return cfg.LastAttemptAtUtc == null || DateTime.UtcNow - cfg.LastAttemptAtUtc.Value >= TimeSpan.FromMinutes(5);
        // Limits new backups to one attempt per hour, even after a failure.
        if (cfg.LastAttemptAtUtc != null && DateTime.UtcNow - cfg.LastAttemptAtUtc.Value < TimeSpan.FromHours(1)) return false;
        // Before the daily hour, a run happens only if no backup exists yet. With DailyHour 9, a
        // check at 08:00 returns false unless this is the first backup.
        if (nowLocal.Hour < cfg.DailyHour && cfg.LastBackupAtUtc != null) return false;
        // Uses 20 hours rather than 24 so the daily run does not drift later each day. A backup at
        // 09:30 yesterday makes one due again from 05:30 today, once the hour is reached.
        return cfg.LastBackupAtUtc == null || DateTime.UtcNow - cfg.LastBackupAtUtc.Value > TimeSpan.FromHours(20);
    }

    /// <summary>
    /// Raison de déclenchement de la sauvegarde : quotidienne d'abord,
    /// puis « automatique » une fois le palier réglable (IntervalMinutes)
    /// écoulé en travaillant ET au moins une opération inconnue du cloud.
    /// </summary>
    public static string? DueReason(DateTime nowLocal, long lastAllocatedSeq)
    {
        // The daily rule takes priority, and it also covers resuming a pending upload.
        if (IsDailyDue(nowLocal))
            return ReasonDaily;

        var cfg = CloudInstallation.Current.Backup;
        // Automatic backups need a previous successful backup to measure from. Before the first
        // one, only the daily rule can trigger.
        if (!cfg.Enabled || cfg.LastBackupAtUtc is not { } lastBackup)
            return null;
        // After a failed automatic attempt, waits at least the interval before trying again. The
        // interval never drops below 5 minutes: IntervalMinutes 0 still means 5.
        if (cfg.LastAttemptAtUtc is { } lastAttempt && lastAttempt > lastBackup && DateTime.UtcNow - lastAttempt < TimeSpan.FromMinutes(Math.Max(5, cfg.IntervalMinutes)))
            return null;
        // Skips when no sequence number has been allocated since the last backup, meaning no new
        // operation exists to protect.
        if (lastAllocatedSeq <= cfg.LastBackupDeviceSeq)
            return null;
        // With IntervalMinutes 30, a backup finished 20 minutes ago blocks this rule for 10 more
        // minutes, even if new operations exist.
        if (DateTime.UtcNow - lastBackup < TimeSpan.FromMinutes(Math.Max(5, cfg.IntervalMinutes)))
            return null;
        return ReasonAutomatic;
    }

    /// <summary>Déchiffre vers un autre flux, en écartant la clé en fin de traitement.</summary>
    private static async Task DecryptToCompressedAsync(string encryptedPath, string compressedPath, string? secret, bool isRecoveryKey)
    {
        // The header is read from the same stream before the body, so DecryptBody continues from
        // the stream position that ReadHeader leaves.
        await using var input = File.OpenRead(encryptedPath);
        var header = MgpbFormat.ReadHeader(input);
        byte[]? key;
        // A typed secret is tried against the slot chosen by isRecoveryKey. A null secret falls
        // back to the passphrase KEK stored on this machine, which opens slot 1 only.
        if (secret != null)
        {
            key = MgpbFormat.UnwrapWithSecret(header, secret, isRecoveryKey);
            if (key == null)
                throw new CloudBackupException(isRecoveryKey ? "Clé de récupération incorrecte." : "Phrase secrète incorrecte.");
        }
        else
        {
            var kek = CloudSecretStore.Current.Load("cle-phrase")
                ?? throw new CloudBackupException("Clé de chiffrement introuvable sur ce poste : saisissez la phrase secrète.");
            // A null result means the stored key does not open slot 1, which is reported as a
            // different passphrase.
            key = MgpbFormat.UnwrapWithKek(header, 1, kek)
                ?? throw new CloudBackupException("Cette sauvegarde a été chiffrée avec une autre phrase secrète : saisissez-la pour la tester.");
        }
        try
        {
            await using var output = File.Create(compressedPath);
            MgpbFormat.DecryptBody(input, header, key, output);
        }
        finally
        {
            // Runs even if creating the output file or decrypting fails, so the file key is
            // cleared on every path once it has been unwrapped.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
        }
    }

    private static async Task<string> IntegrityAsync(string dbPath)
    {
        // Read-only mode keeps the check from changing the file. Pooling=False means closing this
        // connection releases the file handle.
        await using var connection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbPath};Pooling=False;Mode=ReadOnly");
        await connection.OpenAsync();
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "PRAGMA integrity_check;";
        // integrity_check returns the single row "ok" when the database is sound. A null result
        // becomes an empty string, which the caller treats as a failure.
        return (await cmd.ExecuteScalarAsync())?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Télécharge une sauvegarde (reprise possible), vérifie l'empreinte,
    /// déchiffre et remonte la base dans un dossier de travail dédié, puis
    /// joue le contrôle d'intégrité SQLite. Retourne le chemin de la base.
    /// </summary>
    public static async Task<string> DownloadAndDecryptAsync(
        CloudApiClient api,
        CloudBackupInfo backup,
        string workFolder,
        string? secret,
        bool isRecoveryKey,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        // Each intermediate file is named after the backup id inside workFolder. The caller owns
        // that folder and deletes it, including the returned .db file.
        Directory.CreateDirectory(workFolder);
        var encrypted = Path.Combine(workFolder, backup.BackupId + ".mgpb");
        var compressed = Path.Combine(workFolder, backup.BackupId + ".gz");
        var database = Path.Combine(workFolder, backup.BackupId + ".db");

        progress?.Report("Téléchargement de la sauvegarde…");
        await api.DownloadBackupAsync(backup.BackupId, encrypted, backup.SizeBytes, new Progress<double>(p => progress?.Report($"Téléchargement : {p:P0}")), ct);
        // The full file hash is checked against the listing before decryption, so a truncated or
        // altered download stops here with a clear message.
        if (!string.Equals(BackupService.ComputeFileSha256(encrypted), backup.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new CloudBackupException("Le fichier de sauvegarde a été modifié ou est incomplet : il ne peut pas être restauré.");

        progress?.Report("Déchiffrement…");
        await DecryptToCompressedAsync(encrypted, compressed, secret, isRecoveryKey);
        // Each intermediate file is removed once the next stage has consumed it, limiting how long
        // the encrypted and compressed copies sit on disk.
        TryDelete(encrypted);

        progress?.Report("Décompression…");
        await using (var input = File.OpenRead(compressed))
        await using (var gz = new System.IO.Compression.GZipStream(input, System.IO.Compression.CompressionMode.Decompress))
        await using (var output = File.Create(database))
            await gz.CopyToAsync(output, ct);
        TryDelete(compressed);

        progress?.Report("Contrôle d'intégrité…");
        var integrity = await IntegrityAsync(database);
        // Any result other than "ok", including a list of problems or an empty string, rejects the
        // backup.
        if (!string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase))
            throw new CloudBackupException("La base contenue dans la sauvegarde ne passe pas le contrôle d'intégrité SQLite.");
        return database;
    }

    /// <summary>
    /// Teste la DERNIÈRE sauvegarde sans jamais toucher la base de production :
    /// téléchargée, vérifiée, déchiffrée, intégrité SQLite — puis suppression.
    /// Le résultat (succès ou échec) est enregistré dans le journal local.
    /// </summary>
    public static async Task<CloudRestoreTestResult> TestRestoreAsync(
        CloudApiClient api,
        Func<AppDbContext> dbFactory,
        string? secret = null,
        bool isRecoveryKey = false,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        // Shares the Gate with RestoreFromCloudAsync, so a test and a real restore never use
        // SQLite and temp folders at the same time.
        await Gate.WaitAsync(ct);
        CloudRestoreTestResult result;
        CloudBackupInfo? latest = null;
        var work = Path.Combine(Path.GetTempPath(), $"MGP_TestCloud_{Guid.NewGuid():N}");
        try
        {
            var backups = await api.ListBackupsAsync(ct);
            // The test always takes the most recent backup by creation time, whatever backup was
            // last made from this machine.
            latest = backups.OrderByDescending(b => b.CreatedAt).FirstOrDefault();
            if (latest == null)
            {
                // With no backups, no journal entry is written below, because latest stays null.
                result = new CloudRestoreTestResult(false, "Aucune sauvegarde cloud à tester pour le moment.", null, null, 0);
            }
            else
            {
                var database = await DownloadAndDecryptAsync(api, latest, work, secret, isRecoveryKey, progress, ct);
                var size = new FileInfo(database).Length;
                result = new CloudRestoreTestResult(true,
                    $"Test réussi : la sauvegarde du {latest.CreatedAt.ToLocalTime():dd/MM/yyyy à HH:mm} se déchiffre et passe le contrôle d'intégrité.",
                    latest.BackupId, latest.CreatedAt, size);
            }
        }
        catch (Exception ex) when (ex is CloudBackupException or CloudApiException)
        {
            result = new CloudRestoreTestResult(false, "Test en échec : " + ex.Message, latest?.BackupId, latest?.CreatedAt, 0);
        }
        finally
        {
            // Libère les connexions SQLite avant de supprimer le dossier de travail.
            SqliteConnection.ClearAllPools();
            // Cleanup failures are swallowed so they do not replace the test result or the
            // original exception.
            try
            {
                if (Directory.Exists(work)) Directory.Delete(work, recursive: true);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            Gate.Release();
        }

        // The journal write happens after the Gate is released. It records failures as well as
        // successes, with the cloud backup id and message kept in DetailsJson.
        if (latest != null)
        {
            await using var db = dbFactory();
            db.RestoreTests.Add(new RestoreTest
            {
                Date = DateTime.Now,
                BackupId = 0,
                Resultat = result.Success ? "Ok" : "Echec",
                DetailsJson = JsonSerializer.Serialize(new { source = "cloud", latest.BackupId, latest.CreatedAt, message = result.Message }),
                UserId = Common.CurrentSession.CurrentUser?.Id,
            });
            await db.SaveChangesAsync();
            // Passes the same context so the audit entry uses the connection that just saved the
            // restore test.
            AuditService.Log("Donnees", "RESTORE_TEST", "Test de restauration de la sauvegarde cloud : " + (result.Success ? "Succès" : "Échec"), null, null, null, null, db);
            CloudInstallation.Update(i =>
            {
                i.Backup.LastRestoreTestAtUtc = DateTime.UtcNow;
                i.Backup.LastRestoreTestOk = result.Success;
            });
        }
        return result;
    }

    /// <summary>
    /// Restaure une sauvegarde cloud sur ce poste (téléchargée, vérifiée et
    /// déchiffrée d'abord), puis liste les opérations connues du cloud
    /// postérieures à cette sauvegarde.
    /// </summary>
    public static async Task<CloudRestoreOutcome> RestoreFromCloudAsync(
        CloudApiClient api,
        CloudBackupInfo backup,
        string? secret,
        bool isRecoveryKey,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        // Refused in the training environment before any download happens.
        if (Common.AppEnvironment.IsFormation)
            throw new CloudBackupException("Impossible de restaurer une sauvegarde cloud dans la base de formation.");

        // Téléchargement + déchiffrement D'ABORD : en cas d'échec (phrase
        // incorrecte, réseau), la base n'est pas touchée.
        await Gate.WaitAsync(ct);
        // A unique folder name keeps parallel processes from sharing working files.
        var work = Path.Combine(Path.GetTempPath(), $"MGP_RestoreCloud_{Guid.NewGuid():N}");
        try
        {
            var database = await DownloadAndDecryptAsync(api, backup, work, secret, isRecoveryKey, progress, ct);
            progress?.Report("Restauration de la base…");
            // The final true argument and the CloudRestoreRequest are handed to BackupService,
            // which performs the actual replacement.
            await BackupService.RestoreDatabaseFromFileAsync(
                database,
                null,
                null,
                new CloudRestoreRequest("cloud", backup.CreatedAt, backup.BackupId, backup.LastDeviceSeq),
                true);
        }
        finally
        {
            // Libère les connexions SQLite avant de supprimer le dossier de travail.
            SqliteConnection.ClearAllPools();
            try
            {
                if (Directory.Exists(work)) Directory.Delete(work, recursive: true);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            Gate.Release();
        }

        // This step runs after the restore has completed. A failure here is only logged, and the
        // outcome lists whatever events were gathered.
        progress?.Report("Comparaison avec les opérations connues du cloud…");
        var events = new List<RecentEventDto>();
        long after = 0;
        var truncated = false;
        try
        {
            // Fetches at most 10 pages. It stops early when a page is not truncated or has no next
            // id to continue from.
            for (var page = 0; page < 10; page++)
            {
                var summary = await api.GetRecentEventsAsync(backup.BackupId, after, ct);
                events.AddRange(summary.Events);
                if (!summary.Truncated) break;
                if (summary.NextAfterId is not { } next) break;
                after = next;
                // Set to true only when the tenth page is still truncated and offers a next id,
                // meaning more events exist than were fetched.
                truncated = page == 9;
            }
        }
        catch (CloudApiException ex)
        {
            LoggerService.LogWarning("CLOUD", "Liste des opérations plus récentes indisponible : " + ex.Message);
        }
        // Drops "baseline.created" and "restore.performed" events, so only business operations
        // newer than the backup are listed.
        return new CloudRestoreOutcome(backup, events.Where(e => e.Type is not ("baseline.created" or "restore.performed")).ToList(), truncated);
    }

    /// <summary>
    /// Export CSV (point-virgule) des opérations plus récentes : dates
    /// JJ/MM/AAAA HH:mm en heure locale, nombres sans séparateur de milliers ;
    /// toute valeur ressemblant à une formule est préfixée d'une apostrophe.
    /// </summary>
    public static string ToCsv(CloudRestoreOutcome outcome)
    {
        // Every field is quoted and inner quotes are doubled: say "hi" becomes "say ""hi""".
        // Formula-like text gains a leading apostrophe, so =SUM(A1) becomes "'=SUM(A1)". Null
        // becomes "".
        static string F(string? v) => "\"" + (ImportText.IsFormulaLike(v ?? string.Empty) ? "'" : string.Empty) + (v ?? string.Empty).Replace("\"", "\"\"") + "\"";
        var lines = new List<string> { "Date;Type;Numéro;Montant;Tiers;Poste;Séquence" };
        lines.AddRange(outcome.NewerEvents.Select(e =>
            string.Join(";",
                F(e.OccurredAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture)),
                F(CloudLabels.EventType(e.Type)),
                F(e.Numero),
                F(e.Montant?.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)),
                F(e.Tiers),
                F(e.DeviceId),
                e.DeviceSeq.ToString(System.Globalization.CultureInfo.InvariantCulture))));
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Used in cleanup paths, where a locked or vanished file must not hide the result or the
    /// original exception.
    /// </summary>
    private static void TryDelete(string? path)
    {
        try { if (path != null && File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// A single-slot semaphore shared by the restore test and the real restore, making the two run
    /// one at a time within the process.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
}
