/*
 * Runs one pass of the cloud sync loop and returns how long to wait before the next. Training
 * mode, an unpaired or revoked installation, or a stopped or disabled engine each publish a
 * matching state and wait ProbeInterval without contacting the server. Otherwise, unless a backoff
 * deadline is still ahead, it realigns if needed, checks the clock, sends pending events, pushes a
 * due catalog and pulls other devices' operations, then handles company data, snapshots,
 * configuration, members and a daily purge. Push and pull errors other than network, revocation
 * and 429 are recorded and the pass continues; those three reach the outer handlers.
 */
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

public static partial class CloudSync
{
    /// <summary>Un passage de la boucle : réalignement, envoi de la boîte d'envoi, tirage des autres
    /// postes, indicateurs, configuration et membres, purge. Rend l'attente avant le suivant.</summary>
    private static async Task<TimeSpan> CycleAsync()
    {
        var installation = CloudInstallation.Current;
        if (AppEnvironment.IsFormation)
        {
            await PublishAsync(CloudSyncState.Formation);
            return ProbeInterval;
        }
        if (!installation.IsPaired)
        {
            await PublishAsync(CloudSyncState.NonJumele);
            return ProbeInterval;
        }
        var engine = new CloudSyncEngine(DbFactory);
        if (installation.Revoked)
        {
            await PublishAsync(CloudSyncState.AccesRevoque, engine);
            return ProbeInterval;
        }
        // A null state is treated like a disabled engine.
        var state = await engine.GetStateAsync();
        if (installation.StoppedAtUtc is not null || state is null || !state.Enabled)
        {
            await PublishAsync(CloudSyncState.Desactive, engine);
            return ProbeInterval;
        }
        var now = DateTime.UtcNow;
        // Backoff set by the failure handler: for example, a deadline 30 s ahead returns 30 s
        // without calling the server.
        if (now < _nextAttemptUtc)
            return _nextAttemptUtc - now;

        // The client is disposed at the end of the pass, on the success and catch paths alike.
        using var api = CreateClient(installation);
        try
        {
            if (_needRealign)
            {
                await engine.RealignAsync(api);
                // Cleared only after a successful realignment; every network-level failure sets it
                // again, so the next pass realigns first.
                _needRealign = false;
            }
            if (now - _lastClockCheckUtc >= ProbeInterval)
                await CheckClockAsync(api);
            await engine.EnsureBaselineAndCompanyAsync();

            _activity = null;
            await PublishAsync(CloudSyncState.Synchronisation, engine);
            try
            {
                await engine.SendPendingAsync(api);
                _lastPushOk = true;
                _lastPushUtc = DateTime.UtcNow;
                _lastPushError = null;
            }
            catch (CloudApiException ex) when (!ex.IsNetwork && !ex.IsAccessRevoked && ex.Status != 429)
            {
                _lastPushOk = false;
                _lastPushError = ex.DisplayMessage;
            }

            // Catalogue, ventes, documents et modules demandés par RequestCatalogSync ou une
            // opération enregistrée : publiés avant le tirage, qui reconnaît le lot de stock envoyé.
            bool catalogDue, catalogForce;
            lock (Lock)
            {
                // Due only when a time is set and reached; both flags are cleared only after a
                // successful push, so a failed push is retried on a later pass.
                catalogDue = _catalogDueUtc is { } catalogAt && catalogAt <= now;
                catalogForce = _catalogForce;
            }
            if (catalogDue)
            {
                _activity = "Publication du catalogue…";
                try
                {
                    await CloudPullService.PushAsync(api, DbFactory, catalogForce, CancellationToken.None);
                    lock (Lock)
                    {
                        _catalogDueUtc = null;
                        _catalogForce = false;
                    }
                }
                catch (CloudApiException ex) when (!ex.IsNetwork && !ex.IsAccessRevoked && ex.Status != 429)
                {
                    _lastPushOk = false;
                    _lastPushError = ex.DisplayMessage;
                }
            }

            bool forcePull;
            lock (Lock) forcePull = _forceBootstrapPull;
            // The attempt time is stamped before pulling, so a failed pull waits a full
            // PullInterval unless forced; the force flag is cleared only on success.
            if (forcePull || now - _lastPullAttemptUtc >= PullInterval)
            {
                _lastPullAttemptUtc = now;
                _activity = "Réception des opérations des autres postes…";
                try
                {
                    var outcome = await CloudPullService.PullFromCloudAsync(api, DbFactory, null, CancellationToken.None, forcePull);
                    lock (Lock) _forceBootstrapPull = false;
                    _lastPullOk = true;
                    _lastPullUtc = DateTime.UtcNow;
                    _lastPullError = null;
                    DataPulled?.Invoke(outcome);
                }
                catch (CloudApiException ex) when (!ex.IsNetwork && !ex.IsAccessRevoked && ex.Status != 429)
                {
                    _lastPullOk = false;
                    _lastPullError = ex.DisplayMessage;
                }
            }

            await HydrateCompanyIfNeededAsync(api);
            await PublishSnapshotsAsync(api, now);
            var configError = await ConfigurationAndMembersAsync(api, now);
            if (now - _lastPurgeUtc >= TimeSpan.FromDays(1))
            {
                await engine.PurgeAcknowledgedAsync();
                _lastPurgeUtc = now;
            }

            _activity = null;
            _failures = 0;
            _lastFailure = null;
            // Only the configuration error lands here; push and pull errors stay in their own
            // fields.
            _lastError = configError;
            SetOffline(false);
            // _lastPullOk may come from an earlier pass when this one skipped the pull.
            if (_lastPushOk && _lastPullOk)
                LastSyncUtc = DateTime.UtcNow;
            var stats = await engine.GetQueueStatsAsync();
            await PublishAsync(EvaluateFinalState(_lastPushOk, _lastPullOk, _lastPullUtc, stats.PendingCount, _lastPullError), engine);
            // Pending events bring the next pass closer with LightDelay; otherwise the shorter of
            // the two intervals applies.
            return stats.PendingCount > 0 ? LightDelay : Min(PullInterval, ProbeInterval);
        }
        catch (CloudApiException ex) when (ex.IsAccessRevoked)
        {
            // Accès coupé par le serveur : l'envoi s'arrête jusqu'à un nouvel appairage.
            CloudInstallation.Update(i =>
            {
                // Persisted, so later passes stop at the revoked branch before creating a client.
                i.Revoked = true;
                i.RevokedMessage = ex.Message;
            });
            await engine.DisableAsync();
            _activity = null;
            AddDiagnostic($"{DateTime.Now:HH:mm:ss} Accès cloud retiré : {ex.Code}");
            await PublishAsync(CloudSyncState.AccesRevoque, engine);
            return ProbeInterval;
        }
        catch (CloudApiException ex)
        {
            // The failure count feeds RetryPlanAfterFailure and is reset to zero by the next
            // successful pass.
            _failures++;
            _lastFailure = ex;
            _activity = null;
            var (wait, offline) = RetryPlanAfterFailure(ex, _failures);
            // Read by the backoff check near the start of the next pass.
            _nextAttemptUtc = DateTime.UtcNow + wait;
            SetOffline(offline);
            _needRealign = true;
            AddDiagnostic($"{DateTime.Now:HH:mm:ss} {ex.Message}");
            await PublishAsync(offline ? CloudSyncState.HorsLigne : CloudSyncState.EnAttente, engine);
            return wait;
        }
    }
}
