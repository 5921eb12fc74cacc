/*
 * Runs the cloud synchronisation of this workstation on one background thread, and provides the
 * entry points that pair, register, activate and stop the post. Recording code, settings screens
 * and network events call the Request methods or raise events. These mark snapshot kinds dirty and
 * set due times under Lock, then arm a one-shot wake timer that signals the loop. Each loop pass
 * awaits CycleAsync for the next wait and blocks on Signal until that wait ends or a wake arrives.
 * The pairing paths store the device secret and installation metadata through SavePairing before
 * ActivateAsync prepares the local queue and starts the loop.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Documents;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>
/// Boucle de synchronisation en arrière-plan : ne gêne jamais le POS
/// (priorité basse, attentes longues).
/// </summary>
public static partial class CloudSync
{
    /// <summary>
    /// Optional source of the HTTP handler given to every CloudApiClient built in this class. When
    /// the property is null, or the factory returns null, the client receives null as its handler.
    /// </summary>
    public static Func<HttpMessageHandler?>? HandlerFactory { get; set; }
    /// <summary>
    /// Message of the last failed automatic pairing or activation. SavePairing and
    /// ClearStalePairingForTenantSwitch set it back to null.
    /// </summary>
    public static string? LastAutoPairError { get; private set; }
    /// <summary>
    /// Creates a new database context on each call. Every caller here disposes the context it gets,
    /// and the same factory is passed to the engine and services so they all open the same
    /// database.
    /// </summary>
    public static Func<AppDbContext> DbFactory { get; set; } = static () => new AppDbContext();

    public static event Action<CloudStatus>? StatusChanged;
    public static event Action<CloudPullOutcome>? DataPulled;
    /// <summary>
    /// Stays Disabled until the first PublishAsync or SetStatus call replaces it.
    /// </summary>
    public static CloudStatus Status { get; private set; } = CloudStatus.Disabled;

    public static readonly TimeSpan ProbeInterval = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan PullInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Grouping window for immediate snapshots, catalog and configuration. The first request of a
    /// burst fixes the due time at now plus two seconds, and later requests in that burst do not
    /// push it back, so a long burst still publishes within about two seconds.
    /// </summary>
    public static readonly TimeSpan LightDelay = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Longer grouping window for accounting snapshots, which are heavier to rebuild. It follows
    /// the same first-request-wins rule as LightDelay.
    /// </summary>
    public static readonly TimeSpan AccountingDelay = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Period after which every snapshot kind is republished and the member list is synchronised
    /// again, even if nothing was marked dirty.
    /// </summary>
    public static readonly TimeSpan HeavyInterval = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Maximum gap between the local and server clocks before ClockWarningFor produces a warning.
    /// </summary>
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Ceiling on the retry wait used while the cloud is unreachable, applied before the random
    /// jitter.
    /// </summary>
    public static readonly TimeSpan OfflineRetryMax = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Quiet period a burst of network change events must respect before a single Wake is issued.
    /// </summary>
    public static readonly TimeSpan NetworkChangeDebounce = TimeSpan.FromMilliseconds(1500);

    /// <summary>
    /// Guards the dirty sets, all due times, the wake target and the timers. ScheduleWakeLocked and
    /// the methods ending in Locked expect the caller to already hold it.
    /// </summary>
    private static readonly object Lock = new();
    private static Thread? _thread;
    /// <summary>
    /// Volatile because the loop thread reads it without taking Lock.
    /// </summary>
    private static volatile bool _stopping;
    /// <summary>
    /// Auto-reset, so each Set releases one wait. A Set that arrives while the loop is busy stays
    /// pending, and the next WaitOne returns at once instead of being lost.
    /// </summary>
    private static readonly AutoResetEvent Signal = new(false);
    /// <summary>
    /// Earliest time for the next network attempt. Wake resets it to MinValue, and OnEventRecorded
    /// pulls it forward while offline.
    /// </summary>
    private static DateTime _nextAttemptUtc = DateTime.MinValue;
    private static bool _needRealign = true;
    private static DateTime _lastPullAttemptUtc = DateTime.MinValue;
    private static bool _lastPushOk = true;
    /// <summary>
    /// Snapshot kinds waiting for the light publish. A set, so a kind marked many times in a burst
    /// is published once.
    /// </summary>
    private static readonly HashSet<string> DirtySnapshots = new(StringComparer.Ordinal);
    private static readonly HashSet<string> DirtyAccountingSnapshots = new(StringComparer.Ordinal);
    /// <summary>
    /// One-shot timer created by Start and kept for the life of the process. Before Start it is
    /// null, and scheduling a wake does nothing.
    /// </summary>
    private static Timer? _wakeTimer;
    /// <summary>
    /// Time the wake timer is armed for. Null means it is not armed, so the next ScheduleWakeLocked
    /// call may arm it for any time.
    /// </summary>
    private static DateTime? _wakeTargetUtc;
    /// <summary>
    /// Due time of the light publish. Null means no burst is waiting.
    /// </summary>
    private static DateTime? _lightDueUtc;
    private static DateTime? _accountingDueUtc;
    private static DateTime _lastHeavyUtc = DateTime.MinValue;
    private static DateTime _lastPurgeUtc = DateTime.MinValue;
    private static DateTime _lastClockCheckUtc = DateTime.MinValue;
    private static int _failures;
    private static bool _fullRefresh;
    private static bool _forceBootstrapPull;
    private static DateTime? _catalogDueUtc;
    private static bool _catalogForce;
    /// <summary>
    /// Volatile because IsOffline is read from other threads without the lock.
    /// </summary>
    private static volatile bool _offline;
    private static bool _networkWatchAttached;
    private static Timer? _networkDebounceTimer;
    private static bool _lastPullOk;
    private static DateTime? _lastPushUtc;
    private static DateTime? _lastPullUtc;
    private static string? _lastPushError;
    private static string? _lastPullError;
    private static string? _lastError;
    private static CloudApiException? _lastFailure;
    private static string? _clockWarning;
    private static string? _activity;
    /// <summary>
    /// Recent diagnostic lines shown to the user. AddDiagnostic keeps it at about fifty entries.
    /// </summary>
    private static readonly ConcurrentQueue<string> Diagnostics = new();

    /// <summary>Dernière synchronisation réussie (UTC).</summary>
    public static DateTime? LastSyncUtc { get; private set; }

    /// <summary>
    /// Empty until the first double-payment report has been built.
    /// </summary>
    public static string DoublePaymentSummary { get; private set; } = string.Empty;

    /// <summary>
    /// Builds the double-payment report on its own context. A diagnostic line is added only when
    /// the summary is non-empty and differs from the previous one, so a report repeated every cycle
    /// is logged once.
    /// </summary>
    private static async Task RefreshDoublePaymentSummaryAsync()
    {
        try
        {
            await using var db = DbFactory();
            var report = await DoublePaymentDetectionService.BuildReportAsync(db);
            if (!string.IsNullOrEmpty(report.Summary) && report.Summary != DoublePaymentSummary)
                AddDiagnostic($"{DateTime.Now:HH:mm:ss} Règlement en double détecté : {report.Summary}");
            DoublePaymentSummary = report.Summary;
        }
        catch (Exception ex)
        {
            // A failed report is only logged; the previous summary is kept and the caller never
            // sees the exception.
            LoggerService.LogException(ex, "CloudSync.DoublePayments");
        }
    }

    /// <summary>
    /// Canonical publish order of all snapshot kinds. PublishSnapshotsAsync sorts the requested
    /// kinds in this order and drops any kind not listed here.
    /// </summary>
    private static readonly string[] SnapshotOrder = SnapshotKinds.All.ToArray();
    private static DateTime? _configDueUtc;
    private static bool _configForce;
    /// <summary>
    /// MinValue makes the first configuration pass after start or Stop also run the members sync.
    /// </summary>
    private static DateTime _lastMembersSyncUtc = DateTime.MinValue;
    /// <summary>
    /// Set once hydration has been tried or found unnecessary, so HydrateCompanyIfNeededAsync does
    /// not call the server on every cycle. ActivateAsync and Stop clear it.
    /// </summary>
    private static bool _companyHydrationChecked;

    /// <summary>
    /// Subscribes once for the life of the process and never unsubscribes. Any change to
    /// application or document settings asks for both a configuration publish and a catalog push,
    /// grouped by LightDelay.
    /// </summary>
    static CloudSync()
    {
        CloudOutbox.EventRecorded += OnEventRecorded;
        AppConfig.ConfigChanged += () =>
        {
            RequestConfigurationPublish(false);
            RequestCatalogSync(false);
        };
        DocumentSettingsManager.SettingsChanged += () =>
        {
            RequestConfigurationPublish(false);
            RequestCatalogSync(false);
        };
    }

    /// <summary>
    /// Decides the final state after a cycle. Example: push ok, pull ok, a pull time set and three
    /// operations pending gives EnAttente. The same case with zero pending gives Connecte. A failed
    /// push gives Erreur whatever the other values are.
    /// </summary>
    public static CloudSyncState EvaluateFinalState(bool lastPushOk, bool lastPullOk,
        DateTime? lastPullUtc, long pendingCount, string? lastPullError = null)
    {
        // A pull failure counts as an error only once a pull has succeeded before, or when an
        // error message was recorded. A first pull that has simply not run yet is not an error.
        if (!lastPushOk ||
            (lastPullUtc is not null && !lastPullOk) ||
            (!lastPullOk && !string.IsNullOrEmpty(lastPullError)))
            return CloudSyncState.Erreur;
        // Nothing pending and no error is still not Connecte until at least one successful pull
        // has happened.
        if (pendingCount > 0 || lastPullUtc is null || !lastPullOk)
            return CloudSyncState.EnAttente;
        return CloudSyncState.Connecte;
    }

    /// <summary>
    /// Maps an outbox event type to the snapshot kinds it makes stale. The first array is published
    /// after LightDelay and the second after AccountingDelay. Only a restore asks for a full
    /// refresh, and an unknown type marks nothing.
    /// </summary>
    public static (string[] Immediate, string[] Accounting, bool FullRefresh) SnapshotKindsForEvent(
        string type)
        => type switch
        {
            "sale.completed" or "sale.cancelled" or
            "credit_note.issued" => ([
                "dashboard", "sales_daily", "cash_sessions_recent", "stock",
                "receivables", "treasury"
            ], [
                "income_statement_monthly", "trial_balance_monthly"
            ], false),
            "customer_payment.received" => ([
                "dashboard", "cash_sessions_recent", "receivables", "treasury"
            ], [
                "trial_balance_monthly"
            ], false),
            "supplier_payment.made" => ([
                "dashboard", "cash_sessions_recent", "payables", "treasury"
            ], [
                "trial_balance_monthly"
            ], false),
            "purchase.received" => ([
                "dashboard", "stock", "payables", "treasury"
            ], [
                "income_statement_monthly", "trial_balance_monthly", "expenses_by_nature"
            ], false),
            "stock.adjusted" or "inventory.validated" => ([
                "dashboard", "stock"
            ], [
                "income_statement_monthly", "trial_balance_monthly"
            ], false),
            "cash_session.opened" or "cash_session.closed" or
            "cash_movement.recorded" => ([
                "dashboard", "cash_sessions_recent", "treasury"
            ], [
                "trial_balance_monthly"
            ], false),
            "misc_operation.validated" or "misc_operation.cancelled" => ([
                "dashboard", "cash_sessions_recent", "treasury", "payables",
                "expenses_by_nature"
            ], [
                "income_statement_monthly", "trial_balance_monthly"
            ], false),
            "restore.performed" => ([], [], true),
            _ => ([], [], false),
        };

    /// <summary>
    /// Arms the wake timer only when the new target is earlier than the one already armed. A later
    /// request is left to the earlier wake, whose cycle reads the due times again.
    /// </summary>
    private static void ScheduleWakeLocked(DateTime targetUtc)
    {
        if (_wakeTimer is null) return;
        if (_wakeTargetUtc is { } existing && existing <= targetUtc) return;
        _wakeTargetUtc = targetUtc;
        // The 100 ms floor means a target already in the past still fires shortly instead of
        // getting a negative or zero period.
        var wait = Max(targetUtc - DateTime.UtcNow, TimeSpan.FromMilliseconds(100));
        _wakeTimer.Change(wait, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Runs on whichever thread recorded the event. It only updates scheduling state under the lock
    /// and does no network work.
    /// </summary>
    private static void OnEventRecorded(string type)
    {
        var (immediate, accounting, fullRefresh) = SnapshotKindsForEvent(type);
        var now = DateTime.UtcNow;
        lock (Lock)
        {
            if (fullRefresh)
                _fullRefresh = true;
            foreach (var kind in immediate)
                DirtySnapshots.Add(kind);
            foreach (var kind in accounting)
                DirtyAccountingSnapshots.Add(kind);
            // Due times are set only when they are still null. Example: events at t, t+1 s and
            // t+1.5 s all publish at t+2 s, not at t+3.5 s.
            if (DirtySnapshots.Count > 0 && _lightDueUtc is null)
                _lightDueUtc = now + LightDelay;
            if (DirtyAccountingSnapshots.Count > 0 && _accountingDueUtc is null)
                _accountingDueUtc = now + AccountingDelay;

            // Every event also schedules a catalog push, keeping the earliest target if one is
            // already pending.
            var targetCatalog = now + LightDelay;

            // Le catalogue (articles/clients/fournisseurs/stock) est rejoué hors
            // ligne : la publication diffère donc la boucle au lieu d'attendre la
            // prochaine sonde.
            if (_catalogDueUtc is null || targetCatalog < _catalogDueUtc)
                _catalogDueUtc = targetCatalog;
            // While offline, the loop may be waiting for a long retry. Pulling the next attempt
            // forward makes the new operation be tried within LightDelay.
            if (_offline && _nextAttemptUtc > targetCatalog)
                _nextAttemptUtc = targetCatalog;

            // The extra 250 ms lets the wake land just after the due time, so the cycle finds the
            // snapshots already due.
            ScheduleWakeLocked((_lightDueUtc ?? now + LightDelay) +
                               TimeSpan.FromMilliseconds(250));
        }
    }

    /// <summary>Démarre la boucle pour toute la durée de vie de l'application.</summary>
    public static void Start()
    {
        lock (Lock)
        {
            // Calling Start while the loop runs does nothing, so activation paths can call it
            // without checking.
            if (_thread is not null) return;
            _stopping = false;
            _needRealign = true;
            // The timer callback clears the armed target before signalling, so a request made
            // during the resulting cycle can arm the timer again.
            _wakeTimer ??= new Timer(_ =>
            {
                lock (Lock)
                    _wakeTargetUtc = null;
                Signal.Set();
            });
            // A background thread does not keep the process alive at exit. Below-normal priority
            // keeps snapshot building from competing with the POS.
            _thread = new Thread(Run)
            {
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal,
                Name = "Synchronisation cloud"
            };
            _thread.Start();
            // Network watching is attached under the same lock, so Stop can detach it
            // consistently.
            AttachNetworkWatchLocked();
        }
    }

    /// <summary>Arrête la boucle proprement (fin de l'application).</summary>
    public static void Stop()
    {
        // Resets every scheduling and result field, so a later Start behaves like a first start,
        // including a first heavy publish and a members sync.
        Thread? thread;
        lock (Lock)
        {
            thread = _thread;
            _thread = null;
            _stopping = true;
            _wakeTargetUtc = null;
            _wakeTimer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            DirtySnapshots.Clear();
            DirtyAccountingSnapshots.Clear();
            _lightDueUtc = null;
            _accountingDueUtc = null;
            _configDueUtc = null;
            _configForce = false;
            _catalogDueUtc = null;
            _catalogForce = false;
            _forceBootstrapPull = false;
            _lastPullAttemptUtc = DateTime.MinValue;
            _lastPushOk = true;
            _lastPullOk = false;
            _lastPushUtc = null;
            _lastPullUtc = null;
            _lastPushError = null;
            _lastPullError = null;
            _fullRefresh = false;
            _lastHeavyUtc = DateTime.MinValue;
            _lastMembersSyncUtc = DateTime.MinValue;
            _companyHydrationChecked = false;
            _failures = 0;
            _nextAttemptUtc = DateTime.MinValue;
            _offline = false;
            DetachNetworkWatchLocked();
        }
        // Signalled after the lock is released, so the loop wakes, sees _stopping and leaves its
        // while loop.
        Signal.Set();
        // Waits at most five seconds for the loop to finish. A cycle stuck in a network call does
        // not block application exit.
        thread?.Join(TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Programme, sur la boucle de publication elle-même, un nouveau cycle après
    /// un changement réseau. Aucun travail réseau n'est fait dans l'événement.
    /// </summary>
    public static void NotifyNetworkChanged()
    {
        lock (Lock)
        {
            // Ignored when the loop is not running, so network events after Stop schedule nothing.
            if (_thread is null) return;
            _networkDebounceTimer ??= new Timer(_ => Wake());
            // Restarting the one-shot timer on each event makes it fire 1.5 s after the last event
            // of a burst, producing a single Wake.
            _networkDebounceTimer.Change(NetworkChangeDebounce,
                Timeout.InfiniteTimeSpan);
        }
    }

    private static void OnNetworkAddressChanged(object? sender, EventArgs e)
        => NotifyNetworkChanged();

    private static void OnNetworkAvailabilityChanged(
        object? sender,
        System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
        => NotifyNetworkChanged();

    /// <summary>
    /// Subscribes to the system network events once. A failure to subscribe is logged, and the loop
    /// still works on its own timers.
    /// </summary>
    private static void AttachNetworkWatchLocked()
    {
        if (_networkWatchAttached) return;
        try
        {
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged +=
                OnNetworkAddressChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged +=
                OnNetworkAvailabilityChanged;
            _networkWatchAttached = true;
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "CloudSync.NetworkWatch");
        }
    }

    private static void DetachNetworkWatchLocked()
    {
        // The debounce timer is stopped even if the subscription never succeeded, so a pending
        // Wake cannot fire after Stop.
        _networkDebounceTimer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        if (!_networkWatchAttached) return;
        try
        {
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -=
                OnNetworkAddressChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -=
                OnNetworkAvailabilityChanged;
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "CloudSync.NetworkWatch");
        }
        // Marked detached even if unsubscribing threw, so a later Start tries to subscribe again.
        _networkWatchAttached = false;
    }

    /// <summary>
    /// Vrai pendant une panne réseau vers le cloud. L'application reste
    /// entièrement fonctionnelle : la file locale rattrape dès le retour du réseau.
    /// </summary>
    public static bool IsOffline => _offline;
    public static event Action<bool>? ConnectivityChanged;

    /// <summary>
    /// Acts only on a real change. Each transition adds one diagnostic line and raises
    /// ConnectivityChanged once.
    /// </summary>
    private static void SetOffline(bool offline)
    {
        if (_offline == offline) return;
        _offline = offline;
        AddDiagnostic(
            $"{DateTime.Now:HH:mm:ss} " + (offline
            ? "Connexion au cloud perdue : nouvel essai automatique."
            : "Connexion au cloud rétablie."));
        // The event carries true when the connection is back, which is the inverse of the offline
        // flag. Handler errors are logged so they cannot break the loop.
        try { ConnectivityChanged?.Invoke(!offline); }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "CloudSync.ConnectivityChanged");
        }
    }

    /// <summary>Déclenche un cycle sans attendre la prochaine échéance.</summary>
    public static void Wake()
    {
        // Clearing the armed target lets the next ScheduleWakeLocked arm the timer again.
        // Resetting the next attempt time lets the woken cycle try the network at once.
        lock (Lock)
            _wakeTargetUtc = null;
        _nextAttemptUtc = DateTime.MinValue;
        Signal.Set();
    }

    /// <summary>
    /// Force une reconstruction et une retransmission complètes des indicateurs.
    /// Utilisé après une restauration de base locale.
    /// </summary>
    public static void RequestFullRefresh()
    {
        // Sets a full snapshot rebuild, a forced catalog push due now, and a bootstrap pull, then
        // wakes the loop without waiting for any grouping delay.
        lock (Lock)
        {
            _fullRefresh = true;
            _catalogForce = true;
            _forceBootstrapPull = true;
            _catalogDueUtc = DateTime.UtcNow;
        }
        Wake();
    }

    /// <summary>
    /// Publie une modification du catalogue (articles, clients, fournisseurs,
    /// stock initial) quelques secondes après la dernière saisie. Une modification
    /// faite hors ligne patiente donc en attente et est publiée au retour du réseau.
    /// </summary>
    /// <param name="force">Publie immédiatement, sans l’attente de rafale.</param>
    public static void RequestCatalogSync(bool force = false)
    {
        // A training database never publishes, so the request is dropped.
        if (AppEnvironment.IsFormation) return;
        var now = DateTime.UtcNow;
        lock (Lock)
        {
            // A forced request is due now. Otherwise the earliest of the existing and new targets
            // is kept.
            var target = now + (force ? TimeSpan.Zero : LightDelay);
            if (_catalogDueUtc is null || target < _catalogDueUtc)
                _catalogDueUtc = target;
            // The force flag is OR-ed in, so a forced request inside a burst is not lost to later
            // normal ones.
            _catalogForce |= force;
            ScheduleWakeLocked(target + TimeSpan.FromMilliseconds(250));
        }
    }

    /// <summary>
    /// Demande une reconstruction ciblée, bornée par une échéance pour regrouper
    /// une rafale de saisies. <paramref name="includeConfiguration"/> est réservé
    /// aux réglages et aux modules du POS, afin d'éviter une publication inutile
    /// de la configuration à chaque vente.
    /// </summary>
    public static void RequestSnapshotRefresh(
        IEnumerable<string> immediateKinds,
        IEnumerable<string>? accountingKinds = null,
        bool includeConfiguration = false)
    {
        // Same training-mode rule as RequestCatalogSync. Nothing is marked and no wake is
        // scheduled.
        if (AppEnvironment.IsFormation) return;
        var now = DateTime.UtcNow;
        lock (Lock)
        {
            var immediateDirty = false;
            foreach (var kind in immediateKinds)
            {
                // Blank kind names are skipped, and only a kept immediate kind counts as a change
                // that needs the light publish.
                if (!string.IsNullOrWhiteSpace(kind))
                {
                    DirtySnapshots.Add(kind);
                    immediateDirty = true;
                }
            }
            if (accountingKinds is not null)
                foreach (var kind in accountingKinds)
                    if (!string.IsNullOrWhiteSpace(kind))
                        DirtyAccountingSnapshots.Add(kind);
            if (immediateDirty && _lightDueUtc is null)
                _lightDueUtc = now + LightDelay;
            if (DirtyAccountingSnapshots.Count > 0 && _accountingDueUtc is null)
                _accountingDueUtc = now + AccountingDelay;
            // Configuration changes also schedule the catalog push at the same target, keeping
            // earlier targets if one is pending.
            if (includeConfiguration)
            {
                var target = now + LightDelay;
                if (_configDueUtc is null || target < _configDueUtc)
                    _configDueUtc = target;
                if (_catalogDueUtc is null || target < _catalogDueUtc)
                    _catalogDueUtc = target;
            }
            else if (DirtySnapshots.Contains("stock") ||
                DirtySnapshots.Contains("receivables") ||
                DirtySnapshots.Contains("payables") ||
                DirtySnapshots.Contains("dashboard") ||
                DirtySnapshots.Contains("cash_sessions_recent") ||
                DirtySnapshots.Contains("treasury") ||
                DirtySnapshots.Contains("expenses_by_nature") ||
                DirtyAccountingSnapshots.Count > 0)
            {
                // Même bornée par LightDelay, la réévaluation explicite d'un
                // client ou d'une facture ne doit pas attendre la prochaine
                // sonde après avoir patienté en attente.
                var target = now + LightDelay;
                if (_catalogDueUtc is null || target < _catalogDueUtc)
                    _catalogDueUtc = target;
            }
            // A wake is scheduled for the light due time when something immediate changed.
            // Otherwise it is scheduled for the accounting due time, if there is one.
            if (immediateDirty || includeConfiguration)
                ScheduleWakeLocked((_lightDueUtc ?? now + LightDelay) +
                                   TimeSpan.FromMilliseconds(250));
            else if (_accountingDueUtc is { } accountingDue)
                ScheduleWakeLocked(accountingDue + TimeSpan.FromMilliseconds(250));
        }
    }

    /// <summary>
    /// Runs the loop inside LowPriorityPump on the dedicated thread. Each pass awaits one cycle,
    /// then sleeps for the returned wait or until Signal is set.
    /// </summary>
    private static void Run()
    {
        LowPriorityPump.Run(async () =>
        {
            while (!_stopping)
            {
                TimeSpan wait;
                try { wait = await CycleAsync(); }
                catch (Exception ex)
                {
                    // An unexpected exception does not end the thread. It is logged, shown as an
                    // error state, and retried one minute later.
                    LoggerService.LogException(ex, "CloudSync.Cycle");
                    _lastError = "Erreur inattendue de la synchronisation : elle sera relancée automatiquement.";
                    _lastFailure = null;
                    await PublishAsync(CloudSyncState.Erreur);
                    wait = TimeSpan.FromMinutes(1);
                }
                // WaitOne returns early on any Set from Wake, the wake timer or Stop, so the wait
                // acts as a maximum.
                Signal.WaitOne(wait);
            }
        });
    }

    /// <summary>
    /// Chooses the wait before the next attempt. Transport failures and gateway errors 502, 503 and
    /// 504 use the short offline delay, and all other failures use Backoff.
    /// </summary>
    public static (TimeSpan Wait, bool Offline) RetryPlanAfterFailure(
        CloudApiException ex, int failures)
    {
        var transport = ex.IsNetwork && ex.Status == 0;
        // The returned Offline flag is true only for transport failures. Gateway errors get the
        // short delay but are not reported as offline.
        var offline = transport || ex.Status is 502 or 503 or 504;
        // Example offline delays: failures 1 gives 3 s, failures 3 gives 12 s, and failures 4
        // reaches the 15 s ceiling. The jitter factor of 0.8 to 1.2 is applied after the ceiling,
        // so a capped wait is between 12 and 18 seconds.
        var wait = offline ? OfflineRetryDelay(failures) : Backoff(failures);
        // A server Retry-After longer than the computed wait replaces it. A shorter one is
        // ignored.
        if (ex.RetryAfter is { } serverDelay && serverDelay > wait)
            wait = serverDelay;
        return (wait, transport);
    }

    /// <summary>
    /// Backoff d’une panne hors ligne : plafonné à 15 s (jamais les 15 minutes
    /// d’un « heavy »), légèrement aléatoire pour éviter le thundering herd du
    /// retour du réseau.
    /// </summary>
    public static TimeSpan OfflineRetryDelay(int failures)
        => TimeSpan.FromSeconds(Math.Min(
               OfflineRetryMax.TotalSeconds,
               3 * Math.Pow(2, Math.Clamp(failures - 1, 0, 10)))
           * (0.8 + 0.4 * Random.Shared.NextDouble()));

    /// <summary>
    /// Example: failures 1 gives 5 s and failures 4 gives 40 s. From failures 9 on, 5 × 256 = 1280
    /// is capped at 900 s. A factor between 0.5 and 1.5 then spreads retries. Zero or negative
    /// failures count as one.
    /// </summary>
    public static TimeSpan Backoff(int failures)
        => TimeSpan.FromSeconds(Math.Min(900, 5 * Math.Pow(2, Math.Clamp(failures - 1, 0, 10)))
            * (0.5 + Random.Shared.NextDouble()));

    private static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? a : b;
    private static TimeSpan Max(TimeSpan a, TimeSpan b) => a > b ? a : b;

    /// <summary>
    /// Compare l’horloge locale à celle du serveur (aller-retour mesuré, demi-aller
    /// retranché).
    /// </summary>
    private static async Task CheckClockAsync(CloudApiClient api)
    {
        // The local time at the server's reply is estimated as the midpoint of the request.
        // Example: sent at 10:00:00.000 and answered at 10:00:00.400 gives 10:00:00.200.
        var before = DateTime.UtcNow;
        var status = await api.GetStatusAsync();
        var localAtCall = before + (DateTime.UtcNow - before) / 2;
        _lastClockCheckUtc = DateTime.UtcNow;
        _clockWarning = ClockWarningFor(localAtCall, status.ServerTimeUtc);
    }

    /// <summary>
    /// Example: local 10:07:24 against server 10:00:00 gives a positive drift of 7.4 minutes, above
    /// the five-minute tolerance, so the message says the clock is ahead by 7 minutes. A drift of
    /// exactly five minutes gives null.
    /// </summary>
    public static string? ClockWarningFor(DateTime localUtc, DateTime serverUtc)
    {
        var drift = localUtc - serverUtc;
        if (drift.Duration() <= ClockTolerance) return null;
        return $"L'horloge de ce poste {(drift > TimeSpan.Zero ? "avance" : "retarde")} de {Math.Round(drift.Duration().TotalMinutes)} minutes sur celle du serveur : corrigez la date et l'heure de Windows.";
    }


    /// <summary>
    /// Takes the due kinds out of the dirty sets under the lock, builds them outside the lock, and
    /// puts them back if publishing fails.
    /// </summary>
    private static async Task PublishSnapshotsAsync(CloudApiClient api, DateTime now)
    {
        var immediateTaken = new List<string>();
        var accountingTaken = new List<string>();
        var kinds = new HashSet<string>(StringComparer.Ordinal);
        List<string> normalized;
        bool full, heavyDue;
        lock (Lock)
        {
            full = _fullRefresh;
            // The heavy publish is due on a full refresh or when HeavyInterval has passed. Because
            // _lastHeavyUtc starts at MinValue, the first cycle after Start is always heavy.
            heavyDue = full || now - _lastHeavyUtc >= HeavyInterval;
            // A dirty set with no due time counts as due, so kinds are never stuck waiting for a
            // time that was never set.
            var immediateDue = DirtySnapshots.Count > 0 &&
                               (_lightDueUtc is null || _lightDueUtc <= now);
            var accountingDue = DirtyAccountingSnapshots.Count > 0 &&
                                (_accountingDueUtc is null || _accountingDueUtc <= now);
            // A heavy publish covers every kind. The dirty sets are still copied and cleared so
            // that a failure can put back exactly what was pending.
            if (heavyDue)
            {
                foreach (var kind in SnapshotOrder)
                    kinds.Add(kind);
                immediateTaken.AddRange(DirtySnapshots);
                accountingTaken.AddRange(DirtyAccountingSnapshots);
                DirtySnapshots.Clear();
                DirtyAccountingSnapshots.Clear();
                _lightDueUtc = null;
                _accountingDueUtc = null;
                if (full)
                    _fullRefresh = false;
            }
            else
            {
                if (immediateDue)
                {
                    immediateTaken.AddRange(DirtySnapshots);
                    foreach (var kind in immediateTaken)
                        kinds.Add(kind);
                    DirtySnapshots.Clear();
                    _lightDueUtc = null;
                }
                if (accountingDue)
                {
                    accountingTaken.AddRange(DirtyAccountingSnapshots);
                    foreach (var kind in accountingTaken)
                        kinds.Add(kind);
                    DirtyAccountingSnapshots.Clear();
                    _accountingDueUtc = null;
                }
            }
        }
        // Nothing due means no context is opened and no call is made.
        if (kinds.Count == 0) return;
        // Publishing uses the canonical order whatever the order in which kinds were marked.
        normalized = SnapshotOrder.Where(kinds.Contains).ToList();
        _activity = "Calcul des indicateurs…";
        try
        {
            await CloudSnapshotService.PublishAsync(
                DbFactory, api, normalized, full);
            // The heavy timestamp advances only after success, so a failed heavy publish is
            // retried on the next cycle.
            if (heavyDue) _lastHeavyUtc = now;
        }
        catch
        {
            // On failure the taken kinds and the full-refresh flag are restored. Fresh due times
            // are set only if none were set meanwhile, then the exception is rethrown for the
            // cycle to plan a retry.
            lock (Lock)
            {
                if (full) _fullRefresh = true;
                foreach (var kind in immediateTaken)
                    DirtySnapshots.Add(kind);
                foreach (var kind in accountingTaken)
                    DirtyAccountingSnapshots.Add(kind);
                if (DirtySnapshots.Count > 0 && _lightDueUtc is null)
                    _lightDueUtc = DateTime.UtcNow + LightDelay;
                if (DirtyAccountingSnapshots.Count > 0 && _accountingDueUtc is null)
                    _accountingDueUtc = DateTime.UtcNow + AccountingDelay;
            }
            throw;
        }
    }

    /// <summary>
    /// Récupère depuis le cloud la fiche de l'entreprise lorsque la base locale
    /// en a besoin.
    /// </summary>
    private static async Task<bool> HydrateCompanyIfNeededAsync(CloudApiClient api)
    {
        // Nothing to fetch: the check is recorded so it is not repeated.
        if (!CloudConfigurationService.NeedsCompanyHydration())
        {
            _companyHydrationChecked = true;
            return false;
        }
        // After one attempt, the fetch is skipped while a company name and a logo are present
        // locally.
        if (_companyHydrationChecked &&
            !string.IsNullOrWhiteSpace(AppConfig.CompanyName) &&
            AppConfig.HasLogo)
        {
            // Fiche et logo déjà présents localement : pas de GET en boucle
            // tant que le flag n'est pas remis à false.
            return false;
        }
        try
        {
            var hydrated = await CloudConfigurationService.TryHydrateCompanyFromCloudAsync(
                api, DbFactory);
            // The attempt is recorded as done whether or not anything was fetched.
            _companyHydrationChecked = true;
            return hydrated;
        }
        catch (CloudApiException ex) when (
            !ex.IsNetwork && !ex.IsAccessRevoked && ex.Status != 429)
        {
            _companyHydrationChecked = true;
            AddDiagnostic("Récupération entreprise cloud : " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Demande la republication de la configuration après un court délai de
    /// regroupement, sans ouvrir une liaison à chaque frappe.
    /// </summary>
    public static void RequestConfigurationPublish(bool force = false)
    {
        // Works like RequestCatalogSync for the configuration, with the same earliest-target and
        // sticky-force rules.
        lock (Lock)
        {
            var target = DateTime.UtcNow + (force ? TimeSpan.Zero : LightDelay);
            if (_configDueUtc is null || target < _configDueUtc)
                _configDueUtc = target;
            _configForce |= force;
            // A forced request wakes the loop 100 ms after now instead of 250 ms after the target.
            ScheduleWakeLocked(target + (force
                ? TimeSpan.FromMilliseconds(100)
                : TimeSpan.FromMilliseconds(250)));
        }
    }

    private static async Task<string?> ConfigurationAndMembersAsync(
        CloudApiClient api, DateTime now)
    {
        bool due, force;
        lock (Lock)
        {
            // The pass runs when a configuration publish is due or when the member list is older
            // than HeavyInterval.
            due = (_configDueUtc is { } configDue && configDue <= now) ||
                  now - _lastMembersSyncUtc >= HeavyInterval;
            force = _configForce;
        }

        try
        {
            if (due)
            {
                _activity = "Publication de la configuration…";
                await CloudConfigurationService.PublishIfChangedAsync(
                    DbFactory, api, force);
                lock (Lock)
                {
                    // The due time and force flag are cleared only after a successful publish. If
                    // it throws, the next cycle publishes again.
                    _configDueUtc = null;
                    _configForce = false;
                }
            }
            // Pending invitations are processed on every pass, independently of the due check.
            if (CloudInstallation.Current.PendingInvitations.Count > 0)
                await CloudMembersService.ProcessPendingAsync(api);
            // The members timestamp advances only after the sync succeeds.
            if (now - _lastMembersSyncUtc >= HeavyInterval)
            {
                await CloudMembersService.SyncAsync(api, DbFactory);
                _lastMembersSyncUtc = now;
            }
            return null;
        }
        catch (CloudApiException ex) when (
            !ex.IsNetwork && !ex.IsAccessRevoked && ex.Status != 429)
        {
            AddDiagnostic("Configuration ou membres : " + ex.Message);
            return ex.DisplayMessage;
        }
    }

    /// <summary>
    /// Builds the user-facing status from the state, queue statistics and last failure, then
    /// publishes it through SetStatus. The engine is optional; without one the pending counts are
    /// reported as zero.
    /// </summary>
    private static async Task PublishAsync(
        CloudSyncState state, CloudSyncEngine? engine = null)
    {
        OutboxQueueStats? stats = null;
        try
        {
            if (engine is not null)
                stats = await engine.GetQueueStatsAsync();
        }
        catch (Exception ex)
        {
            // A failure reading queue statistics only removes the counts from the status. The
            // status is still published.
            LoggerService.LogException(ex, "CloudSync.Stats");
        }
        var loc = Services.Localization.LocalizationService.Instance;
        // The large-queue warning shows the pending bytes in mebibytes by integer division by
        // 1048576. Example: 5 000 000 bytes shows as 4.
        var warning = stats is { IsLarge: true }
            ? loc.Format("CloudSync.Code_Operations_attendent_0_1", stats.PendingCount,
                stats.PendingBytes / 1048576) : null;
        var installation = CloudInstallation.Current;
        // A structured API failure takes precedence over the plain error text, which is translated
        // before display.
        var failure = _lastFailure?.DisplayMessage
                      ?? (_lastError is null ? null : loc.TranslateText(_lastError));
        // Each state gives a title and a detail line. Unknown states fall back to the "cloud
        // disabled" wording.
        var (title, detail) = state switch
        {
            CloudSyncState.Connecte => (loc.Get("CloudSync.Code_Synchronise"),
                LastSyncUtc is { } last ? loc.Format("CloudSync.Code_Derniere_synchronisation_0", AppConfig.FormatDateTime(last.ToLocalTime())) :
                loc.Get("CloudSync.Code_Connecte_au_cloud")),
            CloudSyncState.Synchronisation => (loc.Get("CloudSync.Code_Synchronisation_en_cours"), _activity ?? loc.Get("CloudSync.Code_Envoi_des_operations_au_cloud")),
            CloudSyncState.EnAttente => (loc.Get("CloudSync.Code_En_attente"), loc.Format("CloudSync.Code_Operations_a_envoyer_0_1", stats?.PendingCount ?? 0, failure ?? loc.Get("CloudSync.Code_Envoi_automatique_des_que_possible"))),
            CloudSyncState.HorsLigne => (loc.Get("CloudSync.Code_Hors_ligne"), loc.Format("CloudSync.Code_Operations_en_attente_hors_ligne_0", stats?.PendingCount ?? 0)),
            CloudSyncState.Erreur => (loc.Get("CloudSync.Code_Erreur_de_synchronisation"), loc.Format("CloudSync.Code_Erreur_nouvel_essai_0", failure ?? loc.Get("CloudSync.Code_Erreur_inconnue"))),
            CloudSyncState.AccesRevoque => (loc.Get("CloudSync.Code_Acces_revoque"), loc.Format("CloudSync.Code_Acces_revoque_envoi_arrete_0", installation.RevokedMessage is null ? loc.Get("CloudSync.Code_Le_cloud_a_coupe_l_acces") : loc.TranslateText(installation.RevokedMessage))),
            _ => (loc.Get("CloudSync.Code_Cloud_desactive"), loc.Get("CloudSync.Code_Synchronisation_non_activee"))
        };
        SetStatus(new CloudStatus(state, title, detail, stats?.PendingCount ?? 0,
            stats?.PendingBytes ?? 0, LastSyncUtc, warning, _clockWarning, _activity,
            _lastPushUtc, _lastPullUtc, _lastPushError, _lastPullError));
    }

    /// <summary>
    /// Stores the status before raising the event, so handlers that read Status see the new value.
    /// Handler errors are logged and not rethrown.
    /// </summary>
    private static void SetStatus(CloudStatus status)
    {
        Status = status;
        try { StatusChanged?.Invoke(status); }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "CloudSync.StatusChanged");
        }
    }

    /// <summary>Réinterroge l’état sans déclencher de transport distant.</summary>
    public static Task RefreshStatusAsync()
        => PublishAsync(Status.State, new(DbFactory));

    // ------------------------------------------------------------------
    // Diagnostic, création de compte et appairage
    // ------------------------------------------------------------------

    public static void AddDiagnostic(string line)
    {
        // Keeps only the most recent lines by dequeuing from the front once the count passes
        // fifty.
        Diagnostics.Enqueue(line);
        while (Diagnostics.Count > 50)
            Diagnostics.TryDequeue(out _);
    }

    /// <summary>
    /// Returns a copy, so callers can enumerate it while new lines are added.
    /// </summary>
    public static IReadOnlyList<string> RecentDiagnostics => Diagnostics.ToArray();

    /// <summary>
    /// Builds a client for the given or current installation. Device credentials are set only when
    /// both the device id and the stored secret exist, otherwise the client has no device identity.
    /// </summary>
    public static CloudApiClient CreateClient(CloudInstallation? installation = null)
    {
        installation ??= CloudInstallation.Current;
        var api = new CloudApiClient(installation.ServerUrl, HandlerFactory?.Invoke());
        if (installation.DeviceId is not null && CloudSecretStore.LoadText("secret-poste") is { } secret)
            api.SetDevice(installation.DeviceId, secret);
        return api;
    }

    /// <summary>Consomme un code d'invitation et enregistre les credentials.</summary>
    public static async Task<PairingResult> PairAsync(string code, string deviceName,
        string termsVersion, string privacyVersion, CancellationToken ct = default)
    {
        // Checks run before any network call, so nothing is redeemed on a machine that could not
        // store the secret.
        if (AppEnvironment.IsFormation)
            throw new CloudApiException("Le cloud ne peut pas être activé en mode formation.");
        if (!CloudSecretStore.Current.IsSupported)
            throw new CloudApiException("Le stockage protégé des secrets n'est pas encore disponible sur ce système : le cloud ne peut pas y être activé.");
        var installation = CloudInstallation.Current;
        using var api = new CloudApiClient(installation.ServerUrl, HandlerFactory?.Invoke());
        // The code and device name are trimmed before being sent. The application version and
        // accepted legal versions are sent with them.
        var result = await api.RedeemAsync(code.Trim(), installation.InstallationId,
            deviceName.Trim(), AppConfig.AppVersion, termsVersion, privacyVersion, ct);

        // Pairing is saved but synchronisation is not activated here. The caller has to call
        // ActivateAsync.
        SavePairing(result, deviceName, termsVersion, privacyVersion);
        return result;
    }

    /// <summary>Étape 1 : envoie le code de vérification par e-mail.</summary>
    public static async Task<CloudSignupChallenge> StartSignupAsync(
        CloudSignupRequest request, CancellationToken ct = default)
    {
        // Same preconditions as pairing, plus a refusal when this post is already paired.
        EnsureSignupAvailable();
        using var api = new CloudApiClient(CloudInstallation.Current.ServerUrl, HandlerFactory?.Invoke());
        return await api.StartSignupAsync(request, ct);
    }

    /// <summary>Étape 2 : valide le code, crée la boutique puis appaire ce poste.</summary>
    public static async Task<PairingResult> ConfirmSignupAsync(CloudSignupRequest request,
        string challengeId, string code, string password, CancellationToken ct = default)
    {
        EnsureSignupAvailable();
        using var api = new CloudApiClient(CloudInstallation.Current.ServerUrl, HandlerFactory?.Invoke());
        // The signup is confirmed with the code from step one, and the returned pairing is saved
        // with the names and versions of the original request.
        var result = await api.ConfirmSignupAsync(challengeId, code, password, ct);
        SavePairing(result, request.DeviceName, request.CloudTermsVersion,
            request.PrivacyPolicyVersion);
        return result;
    }

    /// <summary>Crée le compte cloud en arrière-plan, sans validation e-mail.</summary>
    public static async Task<PairingResult> AutoSignupAsync(
        CloudAutoSignupRequest request, CancellationToken ct = default)
    {
        EnsureSignupAvailable();
        using var api = new CloudApiClient(CloudInstallation.Current.ServerUrl, HandlerFactory?.Invoke());
        // Unlike ConfirmSignupAsync, this path activates synchronisation right after saving the
        // pairing.
        var result = await api.AutoSignupAsync(request, ct);
        SavePairing(result, request.DeviceName, request.CloudTermsVersion, request.PrivacyPolicyVersion);
        await ActivateAsync();
        return result;
    }

    /// <summary>
    /// Inscrit automatiquement cette boutique au cloud à partir de l'administrateur
    /// local, puis active la synchronisation.
    /// </summary>
    public static async Task<bool> TryAutoRegisterAndActivateAsync(
        string? password = null, CancellationToken ct = default)
    {
        try
        {
            // Returns false instead of throwing on every path. Any exception becomes a diagnostic
            // line and false.
            if (AppEnvironment.IsFormation)
                return false;

            var installation = CloudInstallation.Current;
            // A paired post that is not stopped or revoked is only re-activated. Activation is
            // done if the local engine is not enabled, otherwise the loop is started. A paired
            // post returns true even when stopped or revoked.
            if (installation.IsPaired)
            {
                // Déjà appairé : simple (ré)activation des flux de synchro.
                if (installation.StoppedAtUtc is null && !installation.Revoked)
                {
                    var engine = new CloudSyncEngine(DbFactory);
                    if ((await engine.GetStateAsync())?.Enabled != true)
                        await ActivateAsync();
                    else
                        Start();
                }
                return true;
            }

            // An administrator stop, or a system without protected secret storage, prevents
            // automatic registration.
            if (installation.StoppedAtUtc is not null || !CloudSecretStore.Current.IsSupported)
                return false;

            // Admin / nom boutique : un seul aller-retour DB (Users + CompanyName).
            User? admin = null;
            // Loads the configuration and finds the account in one context on a thread-pool
            // thread. The first active administrator by id is preferred, then any active user.
            await Task.Run(() =>
            {
                using var db = DbFactory();
                AppConfig.LoadFromDatabase(db);
                admin = db.Users.OrderBy(u => u.Id).FirstOrDefault(
                            u => u.Role == "Administrateur" && u.Actif) ??
                        db.Users.OrderBy(u => u.Id).FirstOrDefault(u => u.Actif);
            }, ct);

            if (admin is null)
                return false;

            // The shop name comes from the configured company name, falling back to the chosen
            // user's name. Without either, no registration is attempted.
            var shopName = !string.IsNullOrWhiteSpace(AppConfig.CompanyName)
                ? AppConfig.CompanyName.Trim()
                : admin.Nom?.Trim();
            if (string.IsNullOrWhiteSpace(shopName))
                return false;

            // The user's email is preferred over the company email. Registration needs one of
            // them.
            var email = !string.IsNullOrWhiteSpace(admin.Email)
                ? admin.Email.Trim()
                : AppConfig.Email?.Trim();
            if (string.IsNullOrWhiteSpace(email))
                return false;

            var legal = CloudLegal.Load();
            // Legal versions come from the loaded legal texts when complete, otherwise from fixed
            // fallback strings.
            var termsVersion = legal.IsComplete ? legal.TermsVersion : "2026-11";
            var privacyVersion = legal.IsComplete ? legal.PrivacyVersion : "2026-11";
            // The device name falls back from the installation name to the machine name, then to a
            // fixed label.
            var deviceName = !string.IsNullOrWhiteSpace(installation.DeviceName)
                ? installation.DeviceName.Trim()
                : !string.IsNullOrWhiteSpace(Environment.MachineName)
                    ? Environment.MachineName.Trim()
                    : "Caisse principale";

            // Empty company fields are replaced by fixed defaults so the request is always
            // complete. The typed password is sent only when non-blank, along with the stored
            // hash.
            var request = new CloudAutoSignupRequest(
                shopName,
                string.IsNullOrWhiteSpace(AppConfig.FormeJuridique) ? "SARL" : AppConfig.FormeJuridique.Trim(),
                "Côte d'Ivoire",
                string.IsNullOrWhiteSpace(AppConfig.Adresse) ? "Abidjan" : AppConfig.Adresse.Trim(),
                string.IsNullOrWhiteSpace(admin.Nom) ? shopName : admin.Nom.Trim(),
                string.IsNullOrWhiteSpace(AppConfig.Telephone) ? "00000000" : AppConfig.Telephone.Trim(),
                email,
                deviceName,
                installation.InstallationId,
                AppConfig.AppVersion,
                termsVersion,
                privacyVersion,
                // Transmet le mot de passe saisi lors du premier démarrage local, puis le
                // hash courant du gérant.
                string.IsNullOrWhiteSpace(password) ? null : password,
                admin.MotDePasseHash,
                AppConfig.Currency,
                AppConfig.Adresse,
                AppConfig.Rccm,
                AppConfig.Ncc);

            await AutoSignupAsync(request, ct);
            return true;
        }
        catch (Exception ex)
        {
            AddDiagnostic("Inscription automatique cloud : " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Un poste peut être promu sur le serveur sans que cette installation l’ait
    /// déjà appris : le rôle retourné par la connexion principale fait foi.
    /// </summary>
    public static bool IsPrincipalWorkstation(CloudInstallation? installation = null)
        => !string.Equals((installation ?? CloudInstallation.Current).DeviceRole,
            "secondaire", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Supprime un appairage issu d’une autre boutique cloud avant une nouvelle
    /// connexion ou création — sans toucher aux données locales.
    /// </summary>
    public static void ClearStalePairingForTenantSwitch()
    {
        // Stops the loop first, so no cycle runs with the credentials being removed.
        Stop();
        // A failure deleting the stored secret is ignored, so the metadata below is still cleared.
        try { CloudSecretStore.Current.Delete("secret-poste"); } catch { }
        if (File.Exists(CloudInstallation.FilePath))
        {
            // Only the pairing, tenant, cursor and already-synced markers are reset. Device name,
            // accepted legal versions and local data are kept. Nothing is written if the
            // installation file does not exist.
            CloudInstallation.Update(i =>
            {
                i.DeviceId = null;
                i.DeviceCode = null;
                i.DeviceRole = null;
                i.PairedAtUtc = null;
                i.TenantId = null;
                i.TenantName = null;
                i.Revoked = false;
                i.RevokedMessage = null;
                i.StoppedAtUtc = null;
                i.LastPullCursorUtc = null;
                i.LastPullAtUtc = null;
                i.CatalogPushHash = null;
                i.SalesSyncBootstrapped = false;
                i.ModulesSyncBootstrapped = false;
                i.ProductIdentitySyncBootstrapped = false;
                i.SyncedDraftUids.Clear();
                i.SyncedMiscDraftKeys.Clear();
                i.SyncedRecurringKeys.Clear();
                i.SyncedPosPromotionKeys.Clear();
            });
        }
        LastAutoPairError = null;
    }

    /// <summary>
    /// Decides between re-activation, pairing with credentials and automatic registration. It
    /// returns false instead of throwing, and records LastAutoPairError for failures.
    /// </summary>
    public static async Task<bool> TryAutoPairOrRegisterAsync(
        string? email,
        string? password,
        CancellationToken ct = default,
        string? expectedTenantId = null)
    {
        try
        {
            if (AppEnvironment.IsFormation)
                return false;

            var installation = CloudInstallation.Current;
            // Pairing counts as usable only when the stored device secret can be read and is
            // non-blank.
            var tokenOnDisk = CloudSecretStore.Current.IsSupported &&
                              !string.IsNullOrWhiteSpace(CloudSecretStore.LoadText("secret-poste"));
            // With no expected tenant, any tenant matches. Otherwise tenant ids are compared
            // ignoring case.
            var tenantMatches = string.IsNullOrWhiteSpace(expectedTenantId) ||
                                string.Equals(installation.TenantId, expectedTenantId,
                                    StringComparison.OrdinalIgnoreCase);

            // Déjà appairé (jeton présent) sur le bon tenant : simple réactivation.
            if (installation.IsPaired && tenantMatches && tokenOnDisk &&
                !installation.Revoked)
            {
                // A stopped installation is left stopped but still reported as paired.
                if (installation.StoppedAtUtc is null)
                {
                    var engine = new CloudSyncEngine(DbFactory);
                    if ((await engine.GetStateAsync())?.Enabled != true)
                        await ActivateAsync();
                    else
                        Start();
                }
                return true;
            }

            // Appairage local d'une autre boutique : on efface les métadonnées et
            // le jeton résiduels avant de retenter l’auto-appairage.
            if (installation.IsPaired && !tenantMatches)
            {
                // The installation is read again after clearing, so the checks below see the reset
                // state.
                ClearStalePairingForTenantSwitch();
                installation = CloudInstallation.Current;
            }

            if (installation.StoppedAtUtc is not null ||
                !CloudSecretStore.Current.IsSupported)
                return false;

            // Pairing with credentials is tried only when both email and password are present.
            // Otherwise the call goes straight to automatic registration.
            if (!string.IsNullOrWhiteSpace(email) && !string.IsNullOrWhiteSpace(password))
            {
                var legal = CloudLegal.Load();
                var termsVersion = legal.IsComplete ? legal.TermsVersion : "2026-11";
                var privacyVersion = legal.IsComplete ? legal.PrivacyVersion : "2026-11";
                var deviceName = !string.IsNullOrWhiteSpace(installation.DeviceName)
                    ? installation.DeviceName.Trim()
                    : !string.IsNullOrWhiteSpace(Environment.MachineName)
                        ? Environment.MachineName.Trim() : "Poste de travail";
                try
                {
                    using var api = new CloudApiClient(installation.ServerUrl, HandlerFactory?.Invoke());
                    var result = await api.AutoPairWithCredentialsAsync(
                        email.Trim(), password, installation.InstallationId, deviceName,
                        AppConfig.AppVersion, termsVersion, privacyVersion, ct);
                    SavePairing(result, deviceName, termsVersion, privacyVersion);
                    await ActivateAsync();
                    return true;
                }
                catch (CloudApiException ex) when (
                string.Equals(ex.Code, "COMPTE_INEXISTANT", StringComparison.OrdinalIgnoreCase) ||
                ex.Status == 404)
                {
                    // Compte absent côté cloud : on retombe sur l’inscription
                    // automatique de la boutique.
                }
                catch (CloudApiException ex)
                {
                    LastAutoPairError = ex.DisplayMessage;
                    AddDiagnostic("Auto-appairage cloud : " + ex.Message);
                    return false;
                }
                catch (Exception ex)
                {
                    LastAutoPairError = ex.Message;
                    AddDiagnostic("Auto-appairage cloud : " + ex.Message);
                    return false;
                }
            }

            // Reached when no credentials were given or the account does not exist. Registration
            // has its own checks and returns false on failure.
            return await TryAutoRegisterAndActivateAsync(password, ct);
        }
        catch (Exception ex)
        {
            LastAutoPairError = ex.Message;
            AddDiagnostic("Activation automatique cloud : " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns false without a network call in training mode or when any argument is blank.
    /// Failures are noted as diagnostics and also give false.
    /// </summary>
    public static async Task<bool> TrySyncPasswordChangeAsync(
        string? email,
        string currentPassword,
        string newPassword,
        CancellationToken ct = default)
    {
        if (AppEnvironment.IsFormation ||
            string.IsNullOrWhiteSpace(email) ||
            string.IsNullOrWhiteSpace(currentPassword) ||
            string.IsNullOrWhiteSpace(newPassword))
            return false;
        try
        {
            using var api = new CloudApiClient(CloudInstallation.Current.ServerUrl, HandlerFactory?.Invoke());
            var synced = await api.SyncPasswordChangeAsync(
                email.Trim(), currentPassword, newPassword, ct);
            if (synced)
                LoggerService.Log("CLOUD", "Mot de passe synchronisé avec le cloud pour " + email.Trim() + ".");
            return synced;
        }
        catch (Exception ex)
        {
            AddDiagnostic("Synchronisation mot de passe cloud : " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Same checks as TrySyncPasswordChangeAsync, but returns the server detail. An exception is
    /// reported as not synced, with its message, the code EXCEPTION and the transport flag set.
    /// </summary>
    public static async Task<(bool Synced, string? Error, string? Code, bool Transport)> TrySyncPasswordChangeWithDetailAsync(
        string? email,
        string currentPassword,
        string newPassword,
        CancellationToken ct = default)
    {
        if (AppEnvironment.IsFormation ||
            string.IsNullOrWhiteSpace(email) ||
            string.IsNullOrWhiteSpace(currentPassword) ||
            string.IsNullOrWhiteSpace(newPassword))
            return (false, null, null, false);
        try
        {
            using var api = new CloudApiClient(CloudInstallation.Current.ServerUrl, HandlerFactory?.Invoke());
            var result = await api.SyncPasswordChangeWithDetailAsync(
                email.Trim(), currentPassword, newPassword, ct);
            if (result.Item1)
                LoggerService.Log("CLOUD", "Mot de passe synchronisé avec le cloud pour " + email.Trim() + ".");
            return result;
        }
        catch (Exception ex)
        {
            AddDiagnostic("Synchronisation mot de passe cloud : " + ex.Message);
            return (false, ex.Message, "EXCEPTION", true);
        }
    }

    /// <summary>
    /// Each refusal throws a CloudApiException with a user-facing message before any client is
    /// created.
    /// </summary>
    private static void EnsureSignupAvailable()
    {
        if (AppEnvironment.IsFormation)
            throw new CloudApiException("Le cloud ne peut pas être activé en mode formation.");
        if (CloudInstallation.Current.IsPaired)
            throw new CloudApiException("Ce poste est déjà connecté au cloud.");
        if (!CloudSecretStore.Current.IsSupported)
            throw new CloudApiException("Le stockage protégé des secrets n'est pas encore disponible sur ce système : le cloud ne peut pas y être activé.");
    }

    /// <summary>
    /// Persists a pairing result: the role is checked first, then the secret, then the installation
    /// metadata, then the tenant and numbering data in the database.
    /// </summary>
    private static void SavePairing(PairingResult result, string deviceName,
        string termsVersion, string privacyVersion)
    {
        // Seuls les rôles d’écriture sont acceptés : un code de poste en lecture
        // seule est refusé avant tout enregistrement.
        if (!string.Equals(result.Role, "principal", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(result.Role, "secondaire", StringComparison.OrdinalIgnoreCase))
            throw new CloudApiException(
                "Ce code d'invitation est celui d'un poste en lecture seule : la consultation relève de l'écran « Consultation à distance ». Demandez à l'administrateur une invitation de poste autorisé en écriture.",
                0, "POSTE_LECTURE_SEULE");

        // The secret is stored before the installation is updated. If storing throws, the
        // installation still describes the previous pairing.
        CloudSecretStore.SaveText("secret-poste", result.DeviceSecret);
        // A normalised device code that is blank does not overwrite the existing code.
        var normalizedDeviceCode = DocumentNumberingService.NormalizeDeviceCode(result.DeviceCode);
        CloudInstallation.Update(i =>
        {
            // Les curseurs d’un autre boutique ou d’un autre poste ne sont
            // jamais réutilisables. Un simple changement de secret sur le
            // même poste peut garder son cursor : la sync reprend au bon
            // endroit sans re-télécharger tout l’historique.
            var tenantChanged = !string.Equals(
                i.TenantId, result.TenantId, StringComparison.OrdinalIgnoreCase);
            var deviceChanged = !string.Equals(
                i.DeviceId, result.DeviceId, StringComparison.OrdinalIgnoreCase);
            i.DeviceId = result.DeviceId;
            if (!string.IsNullOrWhiteSpace(normalizedDeviceCode))
                i.DeviceCode = normalizedDeviceCode;
            i.DeviceName = deviceName.Trim();
            i.DeviceRole = result.Role;
            i.TenantId = result.TenantId;
            i.TenantName = result.TenantName;
            i.PairedAtUtc = DateTime.UtcNow;
            i.AcceptedTermsVersion = termsVersion;
            i.AcceptedPrivacyVersion = privacyVersion;
            i.AcceptedAtUtc = DateTime.UtcNow;
            i.Revoked = false;
            i.RevokedMessage = null;
            // Cursors and synced markers are reset when the tenant or device changes, or when no
            // pull has happened yet. Re-pairing the same device on the same tenant keeps its
            // cursor.
            if (tenantChanged || deviceChanged || i.LastPullAtUtc is null)
            {
                i.LastPullCursorUtc = null;
                i.LastPullAtUtc = null;
                i.CatalogPushHash = null;
                i.SalesSyncBootstrapped = false;
                i.ModulesSyncBootstrapped = false;
                i.ProductIdentitySyncBootstrapped = false;
                i.SyncedDraftUids.Clear();
                i.SyncedMiscDraftKeys.Clear();
                i.SyncedRecurringKeys.Clear();
                i.SyncedPosPromotionKeys.Clear();
            }
        });
        LastAutoPairError = null;
        // Deux choses à persister côté SQLite :
        // 1) le TenantId sous la clé CloudTenantId, pour que les écrans qui
        //    lisent AppConfig reconnaissent le poste comme appairé après un
        //    redémarrage ;
        // 2) les plus hauts numéros déjà émis par le serveur pour les séries de
        //    factures, afin que la numérotation locale reprenne à leur suite.
        try
        {
            // Database persistence is best effort. A failure is logged, and the pairing saved
            // above stays in place.
            using var db = DbFactory();
            if (!string.IsNullOrWhiteSpace(result.TenantId))
            {
                AppConfig.CloudTenantId = result.TenantId.Trim();
                AppConfig.SaveKeys(db, ("CloudTenantId", AppConfig.CloudTenantId));
            }
            // The asynchronous numbering update is waited on synchronously because this method is
            // synchronous.
            if (result.SeriesHighWaterMarks is { Count: > 0 })
                DocumentNumberingService.ApplyServerHighWaterMarksAsync(
                        db, result.SeriesHighWaterMarks)
                    .GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "CloudSync.SavePairing.PersistTenantAndSeries");
        }
        LoggerService.Log("CLOUD", $"Poste appairé à la boutique « {result.TenantName} » (code poste {normalizedDeviceCode ?? "—"}, conditions {termsVersion}, confidentialité {privacyVersion}).");
    }

    /// <summary>
    /// Throws in training mode or when the post is not paired. The local engine is prepared before
    /// the loop starts.
    /// </summary>
    public static async Task ActivateAsync()
    {
        if (AppEnvironment.IsFormation)
            throw new CloudApiException("Une base de formation ne se synchronise jamais.");
        var installation = CloudInstallation.Current;
        if (!installation.IsPaired)
            throw new CloudApiException("Connectez d'abord ce poste avec un code d'invitation.");

        // Préparer la file locale avant d'exposer l'état Connected : la boucle
        // rafraîchit les indicateurs en arrière-plan avec sa priorité basse.
        await new CloudSyncEngine(DbFactory).ActivateAsync(installation.DeviceId);
        // Clears an earlier administrator stop so the automatic paths treat the post as active
        // again.
        CloudInstallation.Update(i => i.StoppedAtUtc = null);
        // Requests realignment and a new company hydration check, and resets the failure count so
        // the first retry uses the shortest delay.
        _needRealign = true;
        _companyHydrationChecked = false;
        _failures = 0;
        // Forces a full rebuild, a catalog push and a bootstrap pull, then starts the loop. If the
        // loop is already running, the wake makes it act at once.
        RequestFullRefresh();
        Start();

        LoggerService.Log("CLOUD", "Synchronisation avec le cloud activée.");
    }

    public static async Task StopSyncAsync()
    {
        // Disables the engine and records the stop time, which the automatic activation paths read
        // to refuse re-activation. The status is set to Disabled directly.
        await new CloudSyncEngine(DbFactory).DisableAsync();
        CloudInstallation.Update(i => i.StoppedAtUtc = DateTime.UtcNow);
        SetStatus(CloudStatus.Disabled);
        LoggerService.Log("CLOUD", "Synchronisation avec le cloud arrêtée par l'administrateur.");
    }

    public static async Task BackupBeforeUpdateAsync()
    {
        // Skipped silently in training mode, when backup is not configured, or when access has
        // been revoked.
        if (AppEnvironment.IsFormation ||
            !CloudBackupService.IsConfigured ||
            CloudInstallation.Current.Revoked) return;
        try
        {
            // The backup is cancelled after five minutes, so an update never waits longer than
            // that.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            using var api = CreateClient();
            await CloudBackupService.BackupNowAsync(
                DbFactory, api, new CloudSyncEngine(DbFactory),
                "avant-mise-a-jour", null, timeout.Token);
        }
        catch (Exception ex) when (ex is CloudApiException or CloudBackupException
                                       or OperationCanceledException)
        {
            // Une panne réseau ou un refus serveur n'a jamais empêché une mise
            // à jour d'être installée : l'échec est tracé, non bloquant.
            AddDiagnostic("Sauvegarde cloud avant mise à jour non faite : " + ex.Message);
            LoggerService.LogWarning("CLOUD",
                "Sauvegarde cloud avant mise à jour non faite : " + ex.Message);
        }
    }
}
