/*
 * Carries a database's cloud attachment across a backup restore. CaptureAsync reads the
 * cloud_state row, the outbox events not yet acknowledged or obsolete, and the document counters
 * from a database file. ApplyAsync then rewrites the cloud_state row of a database file inside one
 * transaction. It reinserts the captured events, raises the document numbering marks and, when
 * cloud sync ends up enabled, records restore and baseline events. Both methods open the file
 * through Open with pooling disabled and clear the SQLite pools afterwards, so no connection stays
 * attached to the file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>Demande de restauration enregistrée dans l'historique local et dans le cloud.</summary>
public sealed record CloudRestoreRequest(string Source, DateTime BackupCreatedAt,
    string? CloudBackupId, long? LastDeviceSeqInBackup)
{
    public const string SourceLocal = "local";
    public const string SourceCloud = "cloud";

    /// <summary>
    /// A local restore has no cloud backup id and no known last sequence; ApplyAsync then derives
    /// the last sequence from the restored state.
    /// </summary>
    public static CloudRestoreRequest Local(DateTime backupCreatedAt) => new(SourceLocal, backupCreatedAt, null, null);
}

/// <summary>Rattachement cloud capturé dans une sauvegarde.</summary>
public sealed class CloudRestoreCapture
{
    public bool Enabled { get; init; }
    public string? DeviceId { get; init; }
    /// <summary>
    /// Defaults to 1, the same starting value ApplyAsync uses when no state row exists.
    /// </summary>
    public long NextDeviceSeq { get; init; } = 1;
    public List<OutboxEventRow> PendingEvents { get; init; } = new();
    public List<DocumentCounter> DocumentCounters { get; init; } = new();
}

/// <summary>Applique le rattachement cloud aux opérations de sauvegarde locale.</summary>
public static class CloudRestoreBridge
{
    /// <summary>
    /// Returns null in training mode, when the file is missing, when there is no cloud_state row
    /// with id 1, or on any SQLite error.
    /// </summary>
    public static async Task<CloudRestoreCapture?> CaptureAsync(string dbPath)
    {
        if (AppEnvironment.IsFormation || !System.IO.File.Exists(dbPath)) return null;
        try
        {
            await using var db = Open(dbPath);
            var state = await db.CloudStates.AsNoTracking().FirstOrDefaultAsync(s => s.Id == 1);
            if (state == null) return null;
            // Ordering by DeviceSeq makes ApplyAsync reinsert the events in their original order,
            // so renumbered events keep their relative sequence.
            var pending = await db.OutboxEvents.AsNoTracking()
                .Where(e => e.Status != CloudOutbox.StatusAcknowledged && e.Status != CloudOutbox.StatusObsolete)
                .OrderBy(e => e.DeviceSeq).ToListAsync();
            // Les compteurs existent depuis la migration cloud : une base plus ancienne peut ne
            // pas encore posséder la table, et la sauvegarde doit rester utilisable.
            var counters = new List<DocumentCounter>();
            try { counters = await db.DocumentCounters.AsNoTracking().ToListAsync(); }
            catch (SqliteException) { }
            return new CloudRestoreCapture
            {
                Enabled = state.Enabled,
                DeviceId = state.DeviceId,
                NextDeviceSeq = state.NextDeviceSeq,
                PendingEvents = pending,
                DocumentCounters = counters
            };
        }
        catch (SqliteException) { return null; }
        finally { SqliteConnection.ClearAllPools(); }
    }

    /// <summary>Restauration locale : conserve le rattachement de la sauvegarde ; restauration cloud : rattache le poste actuel.</summary>
    public static async Task ApplyAsync(string dbPath, CloudRestoreCapture? capture, CloudRestoreRequest request)
    {
        if (AppEnvironment.IsFormation) return;
        var cloudRestore = request.Source == CloudRestoreRequest.SourceCloud;
        var installation = CloudInstallation.Current;
        if (!cloudRestore && capture == null) return;

        await using (var db = Open(dbPath))
        {
            await using var tx = await db.Database.BeginTransactionAsync();
            var state = await db.CloudStates.FirstOrDefaultAsync(s => s.Id == 1);
            // Read before the row is overwritten: these are the values found in the restored file,
            // used below to keep sequence numbers from going backwards.
            var restoredNext = state?.NextDeviceSeq ?? 1;
            var restoredDevice = state?.DeviceId;
            if (state == null)
            {
                state = new CloudStateRow { Id = 1 };
                db.CloudStates.Add(state);
            }

            if (cloudRestore)
            {
                var device = installation.DeviceId
                    ?? throw new InvalidOperationException("Ce poste n'est pas connecté au cloud.");
                // Unacknowledged events of other devices could never be sent by this device, so
                // they are marked obsolete before it takes over the row.
                await db.OutboxEvents
                    .Where(e => e.DeviceId != device && e.Status != CloudOutbox.StatusAcknowledged)
                    .ExecuteUpdateAsync(s => s.SetProperty(e => e.Status, CloudOutbox.StatusObsolete));
                state.DeviceId = device;
                // La sauvegarde d'un même poste connaît le prochain numéro déjà réservé.
                state.NextDeviceSeq = Math.Max(Math.Max(1, restoredDevice == device ? restoredNext : 1),
                    capture?.DeviceId == device ? capture.NextDeviceSeq : 1);
                state.Enabled = true;
                state.BaselinePending = false;
            }
            else
            {
                state!.Enabled = capture!.Enabled;
                state.DeviceId = capture.DeviceId ?? restoredDevice;
                // If both belong to device X, with restored next 10 and captured next 7, the
                // result is 10; if the devices differ, the captured 7 is used.
                state.NextDeviceSeq = Math.Max(
                    restoredDevice == capture.DeviceId ? restoredNext : 1,
                    capture.NextDeviceSeq);
                state.BaselinePending = false;
            }
            state.UpdatedAt = CloudJson.Iso(DateTime.UtcNow);
            await db.SaveChangesAsync();
            if (capture != null)
            {
                // The raw commands reuse EF's connection and transaction so the reinserted events
                // commit or roll back together with the state change.
                var connection = (SqliteConnection)db.Database.GetDbConnection();
                var transaction = (SqliteTransaction?)db.Database.CurrentTransaction?.GetDbTransaction();
                foreach (var e in capture.PendingEvents)
                {
                    await using var insert = connection.CreateCommand();
                    insert.Transaction = transaction;
                    insert.CommandText = """
                                               INSERT OR IGNORE INTO outbox_events (id, device_id, device_seq, type, schema_version, occurred_at, payload, payload_hash, payload_bytes, status, attempts, last_error, created_at)
                                               VALUES ($id, $device, $seq, $type, $version, $occurred, $payload, $hash, $bytes, $status, $attempts, $error, $created);
                                               """;
                    insert.Parameters.AddWithValue("$id", e.Id);
                    insert.Parameters.AddWithValue("$device", (object?)e.DeviceId ?? DBNull.Value);
                    insert.Parameters.AddWithValue("$seq", e.DeviceSeq);
                    insert.Parameters.AddWithValue("$type", e.Type);
                    insert.Parameters.AddWithValue("$version", e.SchemaVersion);
                    insert.Parameters.AddWithValue("$occurred", e.OccurredAt);
                    insert.Parameters.AddWithValue("$payload", e.Payload);
                    insert.Parameters.AddWithValue("$hash", e.PayloadHash);
                    insert.Parameters.AddWithValue("$bytes", e.PayloadBytes);
                    // Every captured event comes back as pending, except during a cloud restore,
                    // where events of another device come back obsolete.
                    insert.Parameters.AddWithValue("$status", cloudRestore && e.DeviceId != state.DeviceId ? CloudOutbox.StatusObsolete : CloudOutbox.StatusPending);
                    insert.Parameters.AddWithValue("$attempts", e.Attempts);
                    insert.Parameters.AddWithValue("$error", (object?)e.LastError ?? DBNull.Value);
                    insert.Parameters.AddWithValue("$created", e.CreatedAt);
                    // INSERT OR IGNORE reports 0 rows both when the id already exists and when
                    // another constraint conflicts; the count query below tells these cases apart.
                    if (await insert.ExecuteNonQueryAsync() > 0) continue;
                    await using var exists = connection.CreateCommand();
                    exists.Transaction = transaction;
                    exists.CommandText = "SELECT COUNT(*) FROM outbox_events WHERE id = $id;";
                    exists.Parameters.AddWithValue("$id", e.Id);
                    if (Convert.ToInt64(await exists.ExecuteScalarAsync()) > 0) continue;
                    // Numéro de séquence déjà occupé : réinséré avec un numéro local libre.
                    insert.Parameters["$seq"].Value = state.NextDeviceSeq++;
                    insert.Parameters["$device"].Value = (object?)state.DeviceId ?? DBNull.Value;
                    await insert.ExecuteNonQueryAsync();
                }

                // The row was already saved before the loop, so the advanced counter is written
                // with SQL; MAX makes sure the stored value never decreases.
                await db.Database.ExecuteSqlRawAsync("""
                                                         UPDATE cloud_state
                                                         SET next_device_seq = MAX(next_device_seq, {0})
                                                         WHERE id = 1
                                                         """,
                    state.NextDeviceSeq);
                if (capture.DocumentCounters.Count > 0)
                {
                    try
                    {
                        // Each captured counter becomes a high-water mark, and a blank device code
                        // is passed as null.
                        var marks = capture.DocumentCounters.Select(c => new DocumentSeriesHighWaterMark(
                            c.SeriesKey,
                            c.DocType,
                            string.IsNullOrWhiteSpace(c.DeviceCode) ? null : c.DeviceCode,
                            c.Year,
                            c.LastValue,
                            null)).ToList();
                        await DocumentNumberingService.ApplyServerHighWaterMarksAsync(db, marks);
                    }
                    catch (SqliteException) { }
                }
            }

            if (state.Enabled)
            {
                var user = CurrentSession.CurrentUser;
                // Without a value in the request, and when the restored row belongs to the same
                // device, the last sequence is restoredNext minus one, e.g. 40 gives 39; otherwise
                // it stays null.
                var lastSeqInBackup = request.LastDeviceSeqInBackup
                    ?? (restoredDevice == state.DeviceId ? restoredNext - 1 : null);
                await CloudOutbox.RecordAsync(db, CloudOutbox.RestoreType, () =>
                    Task.FromResult<object>(CloudPayloads.RestorePerformed(request.Source, request.BackupCreatedAt,
                        request.CloudBackupId,
                        lastSeqInBackup,
                        user?.Id, user?.Nom)));
                await CloudOutbox.RecordAsync(db, CloudOutbox.BaselineType, seq => CloudPayloads.BaselineAsync(db, "restauration", seq));
                // Clears the stored company fingerprint after the restore and baseline events are
                // recorded, inside the same transaction.
                await db.Database.ExecuteSqlRawAsync(
                    "UPDATE cloud_state SET company_fingerprint = NULL WHERE id = 1");
            }
            await tx.CommitAsync();
        }
        // Runs after the context is disposed, so no connection to the restored file remains before
        // a full refresh is requested.
        SqliteConnection.ClearAllPools();
        CloudSync.RequestFullRefresh();
    }

    private static AppDbContext Open(string dbPath)
    {
        var options = new DbContextOptionsBuilder<AppDbContext>()
            .UseSqlite("Data Source=" + dbPath + ";Pooling=False").Options;
        return new AppDbContext(options);
    }
}
