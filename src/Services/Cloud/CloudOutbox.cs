/*
 * Appends numbered outbox events for the cloud. Each call reads the single cloud_state row (Id 1)
 * and writes nothing if sync is off or no device id is set. Otherwise it takes NextDeviceSeq as
 * the event's number, advances the column by raw SQL, builds the payload with that number and
 * saves an OutboxEventRow in pending status. RecordAsync opens no transaction, so it shares
 * whatever the caller has open on db; RecordStandaloneSync wraps the number and the row in its
 * own. Both time themselves into Overhead or DisabledOverhead and raise EventRecorded after
 * saving.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>Boîte d'envoi du cloud : chaque opération synchronisée y inscrit un événement, dans la
/// transaction de l'opération, sous le prochain numéro de séquence du poste. Sans rattachement
/// cloud actif, rien n'est écrit.</summary>
public static class CloudOutbox
{
    public const string StatusPending = OutboxStatus.EnAttente;
    public const string StatusAcknowledged = OutboxStatus.Acquitte;
    public const string StatusObsolete = OutboxStatus.AncienPoste;
    public const string RestoreType = "restore.performed";
    public const string BaselineType = CloudEventTypes.Baseline;

    /// <summary>Levé après l'inscription d'un événement, avec son type.</summary>
    public static event Action<string>? EventRecorded;

    /// <summary>Coût d'écriture d'un événement dans la transaction appelante.</summary>
    public static OverheadStats Overhead { get; } = new();
    /// <summary>Coût du contrôle « cloud actif ? » quand la synchronisation est désactivée.</summary>
    public static OverheadStats DisabledOverhead { get; } = new();

    /// <summary>
    /// Overload for payloads that do not need the sequence number: the discard lambda drops it and
    /// forwards to the numbered version.
    /// </summary>
    public static Task RecordAsync(AppDbContext db, string type, Func<Task<object>> payload,
        DateTime? aggregateDate = null)
        => RecordAsync(db, type, _ => payload(), aggregateDate);

    public static async Task RecordAsync(AppDbContext db, string type, Func<long, Task<object>> payload,
        DateTime? aggregateDate = null)
    {
        var watch = Stopwatch.StartNew();
        // Read without tracking so the check adds nothing to the caller's change tracker; a
        // missing row, Enabled false or a blank DeviceId all mean nothing is written.
        var state = await db.CloudStates.AsNoTracking().FirstOrDefaultAsync(s => s.Id == 1);
        if (state == null || !state.Enabled || string.IsNullOrWhiteSpace(state.DeviceId))
        {
            DisabledOverhead.Add(watch.Elapsed);
            return;
        }
        // The number is read again from the row just before it is advanced; for example,
        // NextDeviceSeq 41 gives this event 41 and leaves 42 in the column.
        var seq = await db.CloudStates.Where(s => s.Id == 1).Select(s => s.NextDeviceSeq).FirstAsync();
        // Raw SQL updates the column without loading a tracked entity, so the untracked state read
        // above never reaches SaveChanges.
        await db.Database.ExecuteSqlRawAsync("UPDATE cloud_state SET next_device_seq = {0} WHERE id = 1", seq + 1);
        // Built only after the number is reserved, so the payload can embed it.
        var body = await payload(seq);
        db.OutboxEvents.Add(NewRow(state.DeviceId, seq, type, body, aggregateDate));
        // Saves every pending change tracked on db, not only the new outbox row.
        await db.SaveChangesAsync();
        Overhead.Add(watch.Elapsed);
        // Raised only after the save succeeds; an exception above skips both the timing and the
        // event.
        EventRecorded?.Invoke(type);
    }

    /// <summary>Variante synchrone, hors transaction de l'appelant (opération déjà validée) : le
    /// numéro et la ligne sont écrits dans une transaction propre.</summary>
    public static void RecordStandaloneSync(AppDbContext db, string type, Func<long, object> payload,
        DateTime? aggregateDate = null)
    {
        var watch = Stopwatch.StartNew();
        var state = db.CloudStates.AsNoTracking().FirstOrDefault(s => s.Id == 1);
        if (state == null || !state.Enabled || string.IsNullOrWhiteSpace(state.DeviceId))
        {
            DisabledOverhead.Add(watch.Elapsed);
            return;
        }
        // The number update and the row insert commit together; an exception disposes the
        // transaction without committing either.
        using (var tx = db.Database.BeginTransaction())
        {
            var seq = db.CloudStates.Where(s => s.Id == 1).Select(s => s.NextDeviceSeq).First();
            db.Database.ExecuteSqlRaw("UPDATE cloud_state SET next_device_seq = {0} WHERE id = 1", seq + 1);
            db.OutboxEvents.Add(NewRow(state.DeviceId, seq, type, payload(seq), aggregateDate));
            db.SaveChanges();
            tx.Commit();
        }
        Overhead.Add(watch.Elapsed);
        EventRecorded?.Invoke(type);
    }

    /// <summary>
    /// Serializes once so Payload, PayloadHash and PayloadBytes all describe the same string;
    /// OccurredAt falls back to the current UTC time, and CloudJson.Iso converts a local
    /// aggregateDate to UTC.
    /// </summary>
    private static OutboxEventRow NewRow(string deviceId, long seq, string type, object body, DateTime? aggregateDate)
    {
        var payload = CloudJson.Serialize(body);
        var now = DateTime.UtcNow;
        return new OutboxEventRow
        {
            Id = Guid.NewGuid().ToString("D"),
            DeviceId = deviceId,
            DeviceSeq = seq,
            Type = type,
            SchemaVersion = 1,
            OccurredAt = CloudJson.Iso(aggregateDate ?? now),
            Payload = payload,
            PayloadHash = CloudJson.Sha256Hex(payload),
            PayloadBytes = Encoding.UTF8.GetByteCount(payload),
            Status = StatusPending,
            CreatedAt = CloudJson.Iso(now),
        };
    }

    /// <summary>Durées mesurées depuis le démarrage (moyenne, maximum, nombre).</summary>
    public sealed class OverheadStats
    {
        /// <summary>
        /// Guards the running total, count and maximum, since Add can be called from concurrent
        /// operations.
        /// </summary>
        private readonly object _lock = new();
        private double _totalMs;

        public long Count { get; private set; }
        public double MaxMs { get; private set; }
        /// <summary>
        /// Returns zero before the first sample instead of dividing by zero.
        /// </summary>
        public double AverageMs { get { lock (_lock) return Count == 0 ? 0 : _totalMs / Count; } }

        public void Add(TimeSpan elapsed)
        {
            lock (_lock)
            {
                Count++;
                _totalMs += elapsed.TotalMilliseconds;
                if (elapsed.TotalMilliseconds > MaxMs) MaxMs = elapsed.TotalMilliseconds;
            }
        }
    }
}
