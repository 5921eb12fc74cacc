using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>Moteur de synchronisation éventuelle : pousse la file des notifications vers le serveur,
/// à son rythme (catch-up), en lot borné, sans jamais bloquer l'appelant. Activation, désactivation,
/// traitement de l'ack.</summary>
public sealed class CloudSyncEngine
{
    public const int MaxBatchEvents = 200;
    public const long MaxBatchBytes = 1024 * 1024; // 1 Mio
    private const long EnvelopeOverheadBytes = 320; // enveloppe device/seq/occurred/hash/sep
    public static readonly TimeSpan AcknowledgedRetention = TimeSpan.FromDays(30);

    private readonly Func<AppDbContext> _dbFactory;
    private int _batchLimit = MaxBatchEvents;

    /// <summary>Plages encore jugées manquantes par le serveur, mémorisées du dernier échange.
    /// Chaque envoi commence par elles (lacunes reçues après l'échange des suivants) — §4.4.</summary>
    public List<SeqRangeDto> KnownMissing { get; private set; } = new();

    public CloudSyncEngine(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    public async Task<CloudStateRow?> GetStateAsync()
    {
        await using var db = _dbFactory();
        return await db.CloudStates.AsNoTracking().FirstOrDefaultAsync(s => s.Id == 1);
    }

    public async Task<OutboxQueueStats> GetQueueStatsAsync()
    {
        await using var db = _dbFactory();
        var open = db.OutboxEvents.AsNoTracking()
            .Where(e => e.Status == OutboxStatus.EnAttente || e.Status == OutboxStatus.Envoye || e.Status == OutboxStatus.EnEchec);
        long count = await open.LongCountAsync();
        // With an empty set the sum is skipped and 0 is returned directly.
        long bytes = count == 0 ? 0 : await open.SumAsync(e => e.PayloadBytes);
        long failed = await db.OutboxEvents.AsNoTracking().LongCountAsync(e => e.Status == OutboxStatus.EnEchec);
        long acked = await db.OutboxEvents.AsNoTracking().LongCountAsync(e => e.Status == OutboxStatus.Acquitte);
        long? oldest = count == 0 ? null : await open.MinAsync(e => (long?)e.DeviceSeq);
        return new OutboxQueueStats(count, bytes, failed, acked, oldest);
    }

    // ---------- realign ----------

    /// <summary>Après /events/state : mémorise les lacunes signalées, relève la séquence locale
    /// au-dessus de celle du serveur, adopte le code de poste du serveur et remonte les compteurs
    /// de numérotation communs.</summary>
    public async Task RealignAsync(CloudApiClient api, CancellationToken ct = default)
    {
        var state = await api.GetEventsStateAsync(ct);
        KnownMissing = state.Missing;
        await EnsureSequenceAboveAsync(state.HighestSeq);
        var serverCode = DocumentNumberingService.NormalizeDeviceCode(state.DeviceCode);
        if (!string.IsNullOrWhiteSpace(serverCode)
            && !string.Equals(CloudInstallation.Current.DeviceCode, serverCode, StringComparison.OrdinalIgnoreCase))
            CloudInstallation.Update(i => i.DeviceCode = serverCode); // le code fait foi
        if (state.SeriesHighWaterMarks is { Count: > 0 })
        {
            // Remonte les compteurs communs au-dessus de ce que le serveur
            // a vu pour ce poste (réinstallation avant envoi des documents).
            await using var db = _dbFactory();
            await DocumentNumberingService.ApplyServerHighWaterMarksAsync(db, state.SeriesHighWaterMarks);
        }
    }

    // ---------- envoi ----------

    /// <summary>Envoie les événements en attente, du plus ancien au plus récent, par lots bornés.
    /// Retourne le rapport de la passe (lots, envoyés, acquittés, rejetés).</summary>
    public async Task<SendReport> SendPendingAsync(CloudApiClient api, CancellationToken ct = default, int maxBatches = int.MaxValue)
    {
        var report = new SendReport();
        while (report.Batches < maxBatches && !ct.IsCancellationRequested)
        {
            var batch = await NextBatchAsync();
            if (batch.Count == 0)
                break;
            // Rows are marked sent and their attempt count raised before the call, so an
            // interrupted post leaves a trace in the attempt count.
            await MarkSentAsync(batch);

            EventsAckDto ack;
            try
            {
                ack = await api.PostEventsAsync(batch.Select(ToEnvelope).ToList(), ct);
            }
            catch (CloudApiException ex) when (ex.Status == 413 && _batchLimit > 1)
            {
                _batchLimit = Math.Max(1, _batchLimit / 2);
                await ResetToPendingAsync(batch);
                continue;
            }
            catch (CloudApiException ex) when (ex.Status == 400 && ex.Code == CloudErrorCodes.RequeteInvalide)
            {
                // A malformed request puts the whole batch off for an hour, so a bad batch is not
                // resent in a tight loop, then the error still reaches the caller.
                await MarkFailedAsync(batch.Select(e => e.Id), ex.Code, TimeSpan.FromHours(1));
                throw;
            }
            catch
            {
                // Any other failure, cancellation included, puts the rows back to pending with no
                // failure mark, so they are sent again on the next pass.
                await ResetToPendingAsync(batch);
                throw;
            }

            report.Batches++;
            report.Sent += batch.Count;
            report.AckedUpTo = ack.AckedUpTo;
            report.Missing = ack.Missing;
            KnownMissing = ack.Missing;

            var outcome = await ApplyAckAsync(batch, ack);
            report.Acknowledged += outcome.Acknowledged;
            report.Rejected += outcome.Rejected;
            // Renumbering runs after the ack transaction has committed, as the conflicting rows
            // must first be marked failed.
            if (outcome.SequenceConflict)
                await RenumberConflictsAsync(outcome.ConflictIds, ack.HighestSeq);
            // When no row of the batch is acknowledged, another pass would pick the same rows up,
            // so the loop stops.
            if (outcome.Acknowledged == 0)
                break; // le serveur n'avance pas : inutile de boucler
        }
        return report;
    }

    private static EventEnvelopeDto ToEnvelope(OutboxEventRow e)
        => new(e.Id, e.DeviceSeq, e.Type, e.SchemaVersion, e.OccurredAt, e.Payload, e.PayloadHash);

    private async Task<List<OutboxEventRow>> NextBatchAsync()
    {
        await using var db = _dbFactory();
        var state = await db.CloudStates.AsNoTracking().FirstOrDefaultAsync(s => s.Id == 1);
        // With no state row or syncing turned off, the batch is empty and the send loop ends.
        if (state == null || !state.Enabled)
            return new List<OutboxEventRow>();
        var deviceId = state.DeviceId;
        var now = CloudJson.Iso(DateTime.UtcNow);

        IQueryable<OutboxEventRow> pending() => db.OutboxEvents.AsNoTracking()
            .Where(e => e.DeviceId == deviceId
                        && (e.Status == OutboxStatus.EnAttente || e.Status == OutboxStatus.Envoye
                            || (e.Status == OutboxStatus.EnEchec && (e.NextAttemptAt == null || string.Compare(e.NextAttemptAt, now) <= 0))));

        var candidates = new List<OutboxEventRow>();
        // 1) d'abord les trous rapportés par le serveur (priorité au comblement, §4.4)
        foreach (var range in KnownMissing.Take(20))
        {
            if (candidates.Count >= _batchLimit) break;
            var from = range.From;
            var to = range.To;
            candidates.AddRange(await pending().Where(e => e.DeviceSeq >= from && e.DeviceSeq <= to)
                .OrderBy(e => e.DeviceSeq).Take(_batchLimit - candidates.Count).ToListAsync());
        }
        // 2) compléter en suivant l'ordre nominal
        if (candidates.Count < _batchLimit)
        {
            var taken = candidates.Select(c => c.Id).ToHashSet();
            // Up to _batchLimit rows are read because rows already taken from gaps may appear
            // again here and are filtered out.
            var rest = await pending().OrderBy(e => e.DeviceSeq).Take(_batchLimit).ToListAsync();
            candidates.AddRange(rest.Where(r => !taken.Contains(r.Id)).Take(_batchLimit - candidates.Count));
        }

        // borne de taille en octets (1 Mio) : au moins un événement pour progresser
        var batch = new List<OutboxEventRow>();
        long bytes = 0;
        // Ordering by sequence gives gap rows and nominal rows a single rising order.
        foreach (var candidate in candidates.OrderBy(c => c.DeviceSeq))
        {
            long cost = candidate.PayloadBytes + EnvelopeOverheadBytes;
            // The first event is always taken even if it alone exceeds 1 MiB, so the queue can
            // still progress; the cost per event is payload plus 320 bytes of envelope, e.g. 2 000
            // events of 500 bytes would stop after 1 275.
            if (batch.Count > 0 && bytes + cost > MaxBatchBytes)
                break;
            batch.Add(candidate);
            bytes += cost;
        }
        return batch;
    }

    private async Task MarkSentAsync(List<OutboxEventRow> batch)
    {
        var ids = batch.Select(b => b.Id).ToList();
        var now = CloudJson.Iso(DateTime.UtcNow);
        await using var db = _dbFactory();
        await db.OutboxEvents.Where(e => ids.Contains(e.Id) && e.Status != OutboxStatus.Acquitte)
            .ExecuteUpdateAsync(s => s
                .SetProperty(e => e.Status, OutboxStatus.Envoye)
                .SetProperty(e => e.SentAt, now)
                .SetProperty(e => e.Attempts, e => e.Attempts + 1));
    }

    private async Task ResetToPendingAsync(List<OutboxEventRow> batch)
    {
        var ids = batch.Select(b => b.Id).ToList();
        await using var db = _dbFactory();
        await db.OutboxEvents.Where(e => ids.Contains(e.Id) && e.Status == OutboxStatus.Envoye)
            .ExecuteUpdateAsync(s => s.SetProperty(e => e.Status, OutboxStatus.EnAttente));
    }

    private async Task MarkFailedAsync(IEnumerable<string> ids, string code, TimeSpan retryIn)
    {
        var list = ids.ToList();
        var next = CloudJson.Iso(DateTime.UtcNow + retryIn);
        await using var db = _dbFactory();
        await db.OutboxEvents.Where(e => list.Contains(e.Id) && e.Status != OutboxStatus.Acquitte)
            .ExecuteUpdateAsync(s => s
                .SetProperty(e => e.Status, OutboxStatus.EnEchec)
                .SetProperty(e => e.LastError, code)
                .SetProperty(e => e.NextAttemptAt, next));
    }

    private sealed class AckOutcome
    {
        public int Acknowledged;
        public int Rejected;
        public bool SequenceConflict;
        public List<string> ConflictIds = new();
    }

    /// <summary>Applique le détail de l'ack : ligne de chaque événement retrouvée par sa position
    /// (device_seq), jamais par une insertion différée ; transaction courte ; toute ligne non
    /// répondue (413 partiel, incident mi-lot) revient en attente sans compteur d'échec.</summary>
    private async Task<AckOutcome> ApplyAckAsync(List<OutboxEventRow> batch, EventsAckDto ack)
    {
        var outcome = new AckOutcome();
        var bySeq = batch.ToDictionary(b => b.DeviceSeq);
        var now = CloudJson.Iso(DateTime.UtcNow);
        await using var db = _dbFactory();
        await using var tx = await db.Database.BeginTransactionAsync();

        var answered = new HashSet<string>();
        foreach (var result in ack.Results)
        {
            // A result counts only when both its sequence and its id match a row of this batch;
            // anything else is skipped and that row is treated as unanswered.
            if (!bySeq.TryGetValue(result.DeviceSeq, out var row) || !string.Equals(row.Id, result.EventId, StringComparison.OrdinalIgnoreCase))
                continue;
            answered.Add(row.Id);
            switch (result.Status)
            {
                case "stored":
                case "duplicate":
                case "quarantined":
                    await db.OutboxEvents.Where(e => e.Id == row.Id).ExecuteUpdateAsync(s => s
                        .SetProperty(e => e.Status, OutboxStatus.Acquitte)
                        .SetProperty(e => e.AckedAt, now)
                        .SetProperty(e => e.LastError, result.Status == EventStatuses.Quarantined ? "quarantaine : " + result.Code : null));
                    outcome.Acknowledged++;
                    continue;
                case "rejected" when result.Code == CloudErrorCodes.EvenementConflit:
                    // déjà reçu sous un poste précédent : acquittement, sans bruit
                    await db.OutboxEvents.Where(e => e.Id == row.Id).ExecuteUpdateAsync(s => s
                        .SetProperty(e => e.Status, OutboxStatus.Acquitte)
                        .SetProperty(e => e.AckedAt, now)
                        .SetProperty(e => e.LastError, "déjà reçu sous un poste précédent"));
                    outcome.Acknowledged++;
                    continue;
            }

            // tout autre statut : échec, nouvelle tentative différée
            outcome.Rejected++;
            // The attempt count comes from the batch snapshot, read before MarkSentAsync added one
            // for this send.
            var retry = CloudJson.Iso(DateTime.UtcNow + Backoff(row.Attempts));
            await db.OutboxEvents.Where(e => e.Id == row.Id).ExecuteUpdateAsync(s => s
                .SetProperty(e => e.Status, OutboxStatus.EnEchec)
                .SetProperty(e => e.LastError, result.Code)
                .SetProperty(e => e.NextAttemptAt, retry));
            if (result.Code == CloudErrorCodes.SequenceConflit)
            {
                outcome.SequenceConflict = true;
                outcome.ConflictIds.Add(row.Id);
            }
        }

        // événements du lot non répondus par la réponse : retour en attente sans compteur d'échec
        var unanswered = batch.Where(b => !answered.Contains(b.Id)).Select(b => b.Id).ToList();
        // Only rows still marked sent are reset, so a row this ack already settled is never
        // overwritten.
        if (unanswered.Count > 0)
            await db.OutboxEvents.Where(e => unanswered.Contains(e.Id) && e.Status == OutboxStatus.Envoye)
                .ExecuteUpdateAsync(s => s.SetProperty(e => e.Status, OutboxStatus.EnAttente));

        await tx.CommitAsync();
        return outcome;
    }

    public static TimeSpan Backoff(int attempts)
        => TimeSpan.FromSeconds(Math.Min(3600, 30 * Math.Pow(2, Math.Clamp(attempts, 0, 10))));

    /// <summary>Relève la séquence locale au-dessus de la plus haute séquence connue du serveur,
    /// pour que les événements à venir n'entrent pas en collision.</summary>
    private async Task EnsureSequenceAboveAsync(long serverHighest)
    {
        await using var db = _dbFactory();
        await db.Database.ExecuteSqlRawAsync(
            "UPDATE cloud_state SET next_device_seq = MAX(next_device_seq, {0}) WHERE id = 1", serverHighest + 1);
    }

    /// <summary>Renumérote les événements rejetés sous SEQUENCE_CONFLIT au-dessus de la séquence du
    /// serveur.</summary>
    private async Task RenumberConflictsAsync(List<string> ids, long serverHighest)
    {
        await using var db = _dbFactory();
        await using var tx = await db.Database.BeginTransactionAsync();
        await db.Database.ExecuteSqlRawAsync(
            "UPDATE cloud_state SET next_device_seq = MAX(next_device_seq, {0}) WHERE id = 1", serverHighest + 1);
        foreach (var id in ids)
        {
            // The counter is read and bumped once per event inside one transaction, so each
            // renumbered event gets its own value above the server's highest, e.g. server 57 gives
            // 58, 59, ...
            var next = await db.CloudStates.Where(s => s.Id == 1).Select(s => s.NextDeviceSeq).FirstAsync();
            await db.Database.ExecuteSqlRawAsync(
                "UPDATE cloud_state SET next_device_seq = next_device_seq + 1 WHERE id = 1");
            // Acknowledged rows keep their number; renumbered rows return to pending with no retry
            // delay so the next batch picks them up.
            await db.Database.ExecuteSqlRawAsync(
                "UPDATE outbox_events SET device_seq = {0}, status = {1}, next_attempt_at = NULL, last_error = 'renuméroté après un conflit de séquence' WHERE id = {2} AND status <> {3}",
                next, OutboxStatus.EnAttente, id, OutboxStatus.Acquitte);
        }
        await tx.CommitAsync();
        LoggerService.LogWarning("CLOUD", $"{ids.Count} événement(s) renuméroté(s) après un conflit de séquence avec le serveur.");
    }

    // ---------- purge ----------

    public async Task<int> PurgeAcknowledgedAsync(DateTime? nowUtc = null)
    {
        // Rows acknowledged more than 30 days before nowUtc are deleted; rows with no ack time are
        // kept.
        var limit = CloudJson.Iso((nowUtc ?? DateTime.UtcNow) - AcknowledgedRetention);
        await using var db = _dbFactory();
        return await db.OutboxEvents
            .Where(e => e.Status == OutboxStatus.Acquitte && e.AckedAt != null && string.Compare(e.AckedAt, limit) < 0)
            .ExecuteDeleteAsync();
    }

    // ---------- activation / désactivation ----------

    /// <summary>Crée l'événement de référence (baseline) et la déclaration de l'entreprise quand
    /// ils manquent. Idempotent.</summary>
    public async Task<bool> EnsureBaselineAndCompanyAsync()
    {
        await using var db = _dbFactory();
        var state = await db.CloudStates.AsNoTracking().FirstOrDefaultAsync(s => s.Id == 1);
        if (state == null || !state.Enabled) return false;
        var baseline = false;
        await using var tx = await db.Database.BeginTransactionAsync();
        if (state.BaselinePending)
        {
            await CloudOutbox.RecordAsync(db, CloudEventTypes.Baseline,
                seq => CloudPayloads.BaselineAsync(db, "activation", seq));
            // Clearing the flag in the same transaction as the recorded event means a failed
            // commit leaves the baseline still pending.
            await db.Database.ExecuteSqlRawAsync("UPDATE cloud_state SET baseline_pending = 0 WHERE id = 1");
            baseline = true;
        }
        if (!string.IsNullOrWhiteSpace(AppConfig.CompanyName))
        {
            var fingerprint = CloudPayloads.CompanyFingerprint();
            // The company event is recorded only when the fingerprint has changed, which makes
            // repeated calls produce no duplicates.
            if (fingerprint != state.CompanyFingerprint)
            {
                await CloudOutbox.RecordAsync(db, CloudEventTypes.CompanyDeclared, () => Task.FromResult<object?>(CloudPayloads.Company()));
                await db.Database.ExecuteSqlRawAsync("UPDATE cloud_state SET company_fingerprint = {0} WHERE id = 1", fingerprint);
            }
        }
        await tx.CommitAsync();
        return baseline;
    }

    public async Task ActivateAsync(string deviceId)
    {
        await using var db = _dbFactory();
        await using var tx = await db.Database.BeginTransactionAsync();
        var state = await db.CloudStates.FirstOrDefaultAsync(s => s.Id == 1);
        var now = CloudJson.Iso(DateTime.UtcNow);
        if (state == null)
        {
            state = new CloudStateRow { Id = 1, NextDeviceSeq = 1 };
            db.CloudStates.Add(state);
        }
        if (state.DeviceId != deviceId)
        {
            // séquençage local rejoué sous l'identité du nouvel appareil (§4.7) : temporaires
            // négatifs disjoints pour éviter la collision de l'index unique (device_id, device_seq)
            var pending = await db.OutboxEvents
                .Where(e => e.Status != OutboxStatus.Acquitte && e.Status != OutboxStatus.AncienPoste)
                .OrderBy(e => e.DeviceSeq).ToListAsync();
            long seq = 1;
            // Pending rows are first moved to distinct negative sequences (-2, -3, ...) and saved,
            // so the renumbering below never briefly duplicates a (device_id, device_seq) pair
            // already on disk.
            foreach (var e in pending) { e.DeviceId = deviceId; e.DeviceSeq = -(++seq); }
            await db.SaveChangesAsync();
            // Second pass numbers the same rows 1, 2, 3... in their old order; after three rows,
            // NextDeviceSeq ends at 4.
            seq = 1;
            foreach (var e in pending)
            {
                e.DeviceSeq = seq++;
                e.Status = OutboxStatus.EnAttente;
                e.NextAttemptAt = null;
            }
            state.DeviceId = deviceId;
            state.NextDeviceSeq = seq;
        }
        state.Enabled = true;
        state.ActivatedAt = now;
        state.UpdatedAt = now;
        // The baseline and company events are recorded right below in the same transaction, so
        // nothing is left pending for EnsureBaselineAndCompanyAsync.
        state.BaselinePending = false;
        var hasCompany = !string.IsNullOrWhiteSpace(AppConfig.CompanyName);
        state.CompanyFingerprint = hasCompany ? CloudPayloads.CompanyFingerprint() : null;
        await db.SaveChangesAsync();
        await CloudOutbox.RecordAsync(db, CloudEventTypes.Baseline,
            seq => CloudPayloads.BaselineAsync(db, "activation", seq));
        if (hasCompany)
            await CloudOutbox.RecordAsync(db, CloudEventTypes.CompanyDeclared, () => Task.FromResult<object?>(CloudPayloads.Company()));
        await tx.CommitAsync();
    }

    public async Task DisableAsync()
    {
        await using var db = _dbFactory();
        await db.Database.ExecuteSqlRawAsync(
            "UPDATE cloud_state SET enabled = 0, updated_at = {0} WHERE id = 1", CloudJson.Iso(DateTime.UtcNow));
    }

    /// <summary>Plus haute position de séquence allouée par ce poste dans son cycle courant —
    /// référence pour conclure qu'une notification vient d'ailleurs (restauration) (§4.9).
    /// 0 si aucune.</summary>
    public async Task<long> LastAllocatedSeqAsync()
    {
        await using var db = _dbFactory();
        // Borne par la séquence allouée par ce poste dans son cycle courant (couvre aussi les
        // événements sortis de l'outbox locale : retention 30 j) ; une restauration d'une version
        // plus ancienne ou d'un autre poste fait ressortir l'écart (§4.9).
        var next = await db.CloudStates.AsNoTracking().Where(s => s.Id == 1).Select(s => (long?)s.NextDeviceSeq).FirstOrDefaultAsync();
        // With no state row this returns 0; a counter of n means n-1 sequences were handed out.
        return Math.Max(0, (next ?? 1) - 1);
    }

    public async Task<bool> IsReadyAsync()
    {
        try
        {
            await using var db = _dbFactory();
            await db.CloudStates.AsNoTracking().AnyAsync();
            return true;
        }
        catch (SqliteException)
        {
            // Only SQLite errors count as not ready; other exceptions still reach the caller.
            return false;
        }
    }
}
