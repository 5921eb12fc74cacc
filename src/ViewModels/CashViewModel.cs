/*
 * Drives the cash-register screen. It loads every open cash session from the database, picks one
 * as the active session, and fills the counters, payment breakdown and per-session lists for it;
 * it then loads a filtered history of sessions, ten per page. The view supplies dialog and message
 * callbacks through the delegate properties. Commands call these callbacks, and when a dialog
 * returns a result the command reloads everything through LoadDataAsync. The role checks read
 * CurrentSession.CurrentUser on every access and control what the commands and reports reveal,
 * while any change to a history filter reloads page one unless _suppressFilterReload is set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class CashViewModel : ViewModelBase
{
    // Sessions de caisse actuellement ouvertes : plusieurs caisses peuvent tourner en parallèle.
    [ObservableProperty]
    private ObservableCollection<CashSession> _openSessions = new();

    /// <summary>
    /// The session whose figures fill the dashboard; LoadDataAsync reselects it on every reload and
    /// keeps it only if its Id is still among the open sessions.
    /// </summary>
    [ObservableProperty]
    private CashSession? _activeSession;

    /// <summary>
    /// Set alongside ActiveSession in LoadDataAsync; the movement commands and CanCloseSession test
    /// it together with ActiveSession.
    /// </summary>
    [ObservableProperty]
    private bool _hasActiveSession;

    /// <summary>
    /// True when the active session's expected cash reaches a positive configured threshold;
    /// recomputed on each reload.
    /// </summary>
    [ObservableProperty]
    private bool _isDrawerOverLimit;

    [ObservableProperty]
    private string _drawerLimitAlertText = string.Empty;

    /// <summary>
    /// Matched case-insensitively against session number, register name and code, notes and opener
    /// name; each change reloads history page one.
    /// </summary>
    [ObservableProperty]
    private string _historySearchText = string.Empty;

    /// <summary>
    /// Must hold one of PeriodFilterOptions verbatim, because LoadHistoryPageAsync compares these
    /// exact strings; any other value applies no date bound.
    /// </summary>
    [ObservableProperty]
    private string _selectedPeriodFilter = "Toutes périodes";

    /// <summary>
    /// The first entry applies no date bound; the other four map to the date ranges built in
    /// LoadHistoryPageAsync.
    /// </summary>
    public IReadOnlyList<string> PeriodFilterOptions { get; } = new[]
    {
        "Toutes périodes", "Aujourd'hui", "7 derniers jours", "Ce mois", "Mois dernier"
    };

    /// <summary>
    /// "Toutes les caisses" means no register filter; any other value matches either a register
    /// name or a register code.
    /// </summary>
    [ObservableProperty]
    private string _selectedRegisterFilter = "Toutes les caisses";

    /// <summary>
    /// Rebuilt by RefreshHistoryFilterOptionsAsync from distinct register names, with the no-filter
    /// entry kept first.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<string> _registerFilterOptions = new() { "Toutes les caisses" };

    /// <summary>
    /// Ignored for users with role Vendeur, whose history is always limited to the sessions they
    /// opened.
    /// </summary>
    [ObservableProperty]
    private string _selectedCashierFilter = "Tous les caissiers";

    [ObservableProperty]
    private ObservableCollection<string> _cashierFilterOptions = new() { "Tous les caissiers" };

    /// <summary>
    /// Honoured only when CanViewExpected is true; otherwise LoadHistoryPageAsync ignores it.
    /// </summary>
    [ObservableProperty]
    private bool _filterOnlyWithVariance;

    /// <summary>
    /// While true, the five filter change handlers at the end of the class skip their reload, so
    /// batch updates trigger at most one explicit load.
    /// </summary>
    private bool _suppressFilterReload;

    [ObservableProperty]
    private string _statusBadgeText = "Caisse fermée";

    /// <summary>
    /// Colours are hex strings: this red pair marks the closed state, and LoadDataAsync swaps in a
    /// green pair while a session is open.
    /// </summary>
    [ObservableProperty]
    private string _statusBadgeBg = "#FEE2E2";

    [ObservableProperty]
    private string _statusBadgeFg = "#991B1B";

    /// <summary>
    /// Counts only sales whose status is neither Annulée nor Brouillon, while SessionSales lists
    /// every sale of the session.
    /// </summary>
    [ObservableProperty]
    private int _sessionSalesCount;

    [ObservableProperty]
    private decimal _sessionTotalTTC;

    [ObservableProperty]
    private string _formattedSessionTotalTTC = AppConfig.FormatAmount(0m);

    /// <summary>
    /// Value returned by CashRegisterService.ComputeExpectedCash for the active session; it also
    /// drives the drawer limit alert.
    /// </summary>
    [ObservableProperty]
    private decimal _sessionExpectedCash;

    [ObservableProperty]
    private string _formattedSessionExpectedCash = AppConfig.FormatAmount(0m);

    /// <summary>
    /// One row per payment mode group; Espèces and Mobile Money variants are merged by prefix.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<CashPaymentBreakdownItem> _paymentBreakdown = new();

    [ObservableProperty]
    private ObservableCollection<Sale> _sessionSales = new();

    [ObservableProperty]
    private ObservableCollection<CashMovement> _sessionMovements = new();

    [ObservableProperty]
    private ObservableCollection<CreditNote> _sessionCreditNotes = new();

    [ObservableProperty]
    private ObservableCollection<Refund> _sessionRefunds = new();

    [ObservableProperty]
    private decimal _sessionTotalAvoirsTTC;

    [ObservableProperty]
    private string _formattedSessionTotalAvoirsTTC = AppConfig.FormatAmount(0m);

    [ObservableProperty]
    private decimal _sessionTotalRefunds;

    [ObservableProperty]
    private string _formattedSessionTotalRefunds = AppConfig.FormatAmount(0m);

    /// <summary>
    /// The current history page, holding at most ten sessions.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<CashSession> _historySessions = new();

    /// <summary>
    /// One-based; LoadHistoryPageAsync clamps it into 1..TotalPages after counting.
    /// </summary>
    [ObservableProperty]
    private int _currentPage = 1;

    /// <summary>
    /// Never below 1, even when no session matches.
    /// </summary>
    [ObservableProperty]
    private int _totalPages = 1;

    [ObservableProperty]
    private int _totalHistoryCount;

    /// <summary>
    /// Recomputed after each history load; NextPage and PrevPage use them as guards.
    /// </summary>
    [ObservableProperty]
    private bool _canPrevPage;

    [ObservableProperty]
    private bool _canNextPage;

    /// <summary>
    /// Dialog callbacks set by the view. When the one a command needs is null, that command returns
    /// without acting. A null result means the user cancelled, and commands reload only on a
    /// non-null result.
    /// </summary>
    public System.Func<Task<CashSession?>>? ShowOpenSessionDialogAsync { get; set; }
    public System.Func<CashSession, Task<CashSession?>>? ShowCloseSessionDialogAsync { get; set; }
    public System.Func<string, Task<CashMovement?>>? ShowCashMovementDialogAsync { get; set; }
    public System.Func<CashSession, string, Task<CashMovement?>>? ShowCashMovementForSessionDialogAsync { get; set; }
    public System.Func<CashSession, Task<CashMovement?>>? ShowCashDropDialogAsync { get; set; }
    /// <summary>
    /// The bool argument carries CanViewExpected, so the detail dialog can hide expected cash and
    /// variance.
    /// </summary>
    public System.Func<CashSession, bool, Task>? ShowSessionDetailDialogAsync { get; set; }
    public System.Func<string, Task<string?>>? PromptReasonAsync { get; set; }
    /// <summary>
    /// Used for all user feedback; when null, messages are skipped silently.
    /// </summary>
    public System.Func<string, Task>? ShowMessageAsync { get; set; }

    /// <summary>
    /// These computed properties raise no notification of their own, so LoadDataAsync raises them
    /// after replacing OpenSessions.
    /// </summary>
    public bool HasMultipleOpenSessions => OpenSessions.Count > 1;
    public int OpenSessionsCount => OpenSessions.Count;

    /// <summary>
    /// With no active session, the flag is false and the warning text is empty.
    /// </summary>
    public bool IsActiveSessionStale => ActiveSession?.IsOpenedBeforeToday == true;
    public string StaleSessionWarningText => ActiveSession?.StaleSessionWarning ?? string.Empty;

    [RelayCommand]
    public async Task RecordCashDropAsync()
    {
        // Returns silently when no session is active or the view has not supplied the dialog.
        if (ActiveSession == null || ShowCashDropDialogAsync == null) return;
        var movement = await ShowCashDropDialogAsync(ActiveSession);
        if (movement != null)
        {
            // Reloads only when the dialog reports a recorded drop, so the figures and the drawer
            // alert reflect it.
            await LoadDataAsync();
        }
    }

    // Le montant attendu en caisse (et donc l'écart) n'est visible que par
    // l'administrateur et le comptable.
    public bool CanViewExpected
    {
        get
        {
            // A null current user grants access here, as in the other role checks below.
            var u = CurrentSession.CurrentUser;
            // Example: a non-admin with role Vendeur gets false, so reports, alerts and the detail
            // dialog hide the expected amount.
            return u == null || u.IsAdmin || u.Role == "Comptable";
        }
    }

    public bool CanManageCash
    {
        get
        {
            // Admins and role Vendeur may open sessions and record movements; role Comptable may
            // not.
            var u = CurrentSession.CurrentUser;
            return u == null || u.IsAdmin || u.Role == "Vendeur";
        }
    }

    public bool CanRecordCashMovement => HasActiveSession && CanManageCash;
    public bool CanOpenSession => CanManageCash;

    public bool CanCloseSession
    {
        get
        {
            // Closing needs an active session. Admins may close any session; other users may close
            // one only when their id equals the session's OuverteParUserId.
            if (!HasActiveSession) return false;
            var u = CurrentSession.CurrentUser;
            if (u?.IsAdmin == true) return true;
            return ActiveSession != null && u?.Id == ActiveSession.OuverteParUserId;
        }
    }

    public bool CanSellOrAccessPOS
    {
        get
        {
            var u = CurrentSession.CurrentUser;
            // Same rule as CanManageCash, exposed separately for the POS entry point.
            return u == null || u.IsAdmin || u.Role == "Vendeur";
        }
    }

    // Le filtre par caissier n'est proposé qu'aux profils autres que Vendeur :
    // un vendeur ne voit de toute façon que ses propres sessions dans l'historique.
    public bool CanFilterByCashier
    {
        get
        {
            var u = CurrentSession.CurrentUser;
            return u == null || u.Role != "Vendeur";
        }
    }

    public CashViewModel() : this(true) { }
    /// <summary>
    /// With loadData false, nothing is subscribed or loaded and every property keeps its default;
    /// the parameterless constructor passes true.
    /// </summary>
    public CashViewModel(bool loadData)
    {
        if (!loadData) return;
        // Any session change reported by CashRegisterService reloads the whole screen; the task is
        // discarded, so errors surface only through the logging inside LoadDataAsync.
        CashRegisterService.SessionChanged += () => _ = LoadDataAsync();
        // The initial load starts without being awaited, because a constructor cannot await.
        _ = LoadDataAsync();
    }

    [RelayCommand]
    public async Task SelectOpenSession(CashSession? session)
    {
        // Setting ActiveSession before reloading makes LoadDataAsync keep this session selected,
        // provided it is still open.
        if (session == null) return;
        ActiveSession = session;
        await LoadDataAsync();
    }

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            // One context serves every query of the reload, including the history filter options
            // and the page it passes on.
            await using var db = new AppDbContext();

            // ✅ Load ALL open sessions first
            var openSessions = await db.CashSessions
                .Include(s => s.OuvertePar)
                .Include(s => s.Movements).ThenInclude(m => m.User)
                .Include(s => s.Movements).ThenInclude(m => m.AutorisePar)
                .Include(s => s.Sales)
                .Include(s => s.Payments)
                .Where(s => s.Statut == "Ouverte")
                .OrderBy(s => s.RegisterCode)
                .ThenBy(s => s.DateOuverture)
                .ToListAsync();

            // The collection is replaced rather than edited, so bindings receive a new instance.
            OpenSessions = new ObservableCollection<CashSession>(openSessions);
            OnPropertyChanged(nameof(HasMultipleOpenSessions));
            OnPropertyChanged(nameof(OpenSessionsCount));

            // Sélection persistée de la session : on la garde si elle existe toujours
            // (une même session peut être rafraîchie après un encaissement / mouvement), sinon la
            // caisse configurée sur ce poste gagne si elle a une session ouverte, sinon première ouverte.
            var previouslySelectedId = ActiveSession?.Id;
            var preferredCode = CashRegisterService.NormalizeRegisterCode(AppConfig.CashRegisterCode);
            // Example: if the previously selected session has since closed, an open session with
            // the configured register code wins; otherwise the first session by register code,
            // then opening time, is chosen. With no open session, active is null.
            var active = (previouslySelectedId != null
                               ? openSessions.FirstOrDefault(s => s.Id == previouslySelectedId.Value)
                               : null)
                         ?? openSessions.FirstOrDefault(s => s.RegisterCode == preferredCode)
                         ?? openSessions.FirstOrDefault();

            ActiveSession = active;
            HasActiveSession = active != null;
            // These computed properties depend on ActiveSession, HasActiveSession or the current
            // user, so each is raised explicitly after the selection changes.
            OnPropertyChanged(nameof(IsActiveSessionStale));
            OnPropertyChanged(nameof(StaleSessionWarningText));
            OnPropertyChanged(nameof(CanOpenSession));
            OnPropertyChanged(nameof(CanCloseSession));
            OnPropertyChanged(nameof(CanViewExpected));
            OnPropertyChanged(nameof(CanManageCash));
            OnPropertyChanged(nameof(CanRecordCashMovement));
            OnPropertyChanged(nameof(CanSellOrAccessPOS));
            OnPropertyChanged(nameof(CanFilterByCashier));

            if (active != null)
            {
                // ✅ Status badge
                StatusBadgeText = openSessions.Count > 1
                    ? $"{openSessions.Count} caisses ouvertes • {active.RegisterDisplay}"
                    : $"{active.RegisterDisplay} ouverte depuis {active.DateOuverture:HH:mm}";
                // The green pair replaces the red closed-state colours.
                StatusBadgeBg = "#DCFCE7";
                StatusBadgeFg = "#15803D";

                // Example: five sales, of which one is Annulée and one Brouillon, give a count of
                // 3 and a total over those three; SessionSales below still lists all five.
                var nonCanceledOrDraftSales = active.Sales
                    .Where(s => s.Statut != "Annulée" && s.Statut != "Brouillon")
                    .ToList();

                SessionSalesCount = nonCanceledOrDraftSales.Count;
                SessionTotalTTC = nonCanceledOrDraftSales.Sum(s => s.Total);
                FormattedSessionTotalTTC = AppConfig.FormatAmount(SessionTotalTTC);

                // Espèces attendues dans le tiroir, calculées par le service de caisse.
                SessionExpectedCash = CashRegisterService.ComputeExpectedCash(active.Id, db);
                FormattedSessionExpectedCash = AppConfig.FormatAmount(SessionExpectedCash);

                // Alerte plafond tiroir : seuil configuré franchi.
                if (AppConfig.CashDrawerLimitThreshold > 0m && SessionExpectedCash >= AppConfig.CashDrawerLimitThreshold)
                {
                    // A threshold of 0 or less disables the alert. Example: with a threshold of
                    // 500 000, expected cash of 520 000 sets the flag and 499 999 clears it. Users
                    // without CanViewExpected see only the threshold, never the expected amount.
                    IsDrawerOverLimit = true;
                    DrawerLimitAlertText = CanViewExpected
                        ? $"Plafond tiroir atteint ({FormattedSessionExpectedCash} / seuil {AppConfig.FormatAmount(AppConfig.CashDrawerLimitThreshold)}) — prélèvement vers le coffre conseillé."
                        : $"Plafond de sécurité tiroir atteint ({AppConfig.FormatAmount(AppConfig.CashDrawerLimitThreshold)}) — prélèvement vers le coffre conseillé.";
                }
                else
                {
                    IsDrawerOverLimit = false;
                    DrawerLimitAlertText = string.Empty;
                }

                // Récupérer les règlements de cette session, regroupés par mode de paiement
                var sessionPayments = await db.Payments
                    .Where(p => p.CashSessionId == active.Id)
                    .ToListAsync();

                // Any mode starting with "Espèces" or "Mobile Money" collapses into that single
                // label; every other mode keeps its own row, keyed by its exact text. Each row
                // sums Montant.
                var breakdown = new List<CashPaymentBreakdownItem>();
                foreach (var grp in sessionPayments.GroupBy(p => p.Mode.StartsWith("Espèces") ? "Espèces" :
                                                                p.Mode.StartsWith("Mobile Money") ? "Mobile Money" : p.Mode))
                {
                    breakdown.Add(new CashPaymentBreakdownItem
                    {
                        Mode = grp.Key,
                        Montant = grp.Sum(p => p.Montant)
                    });
                }
                PaymentBreakdown = new ObservableCollection<CashPaymentBreakdownItem>(breakdown);

                // Liste des ventes de la session
                var sales = await db.Sales
                    .Include(s => s.Customer)
                    .Where(s => s.CashSessionId == active.Id)
                    .OrderByDescending(s => s.DateVente)
                    .ToListAsync();

                // Newest first, including the cancelled and draft sales that the counters above
                // exclude.
                SessionSales = new ObservableCollection<Sale>(sales);

                // Liste des mouvements de la session
                var movements = await db.CashMovements
                    .Include(m => m.User)
                    .Include(m => m.AutorisePar)
                    .Where(m => m.SessionId == active.Id)
                    .OrderByDescending(m => m.Date)
                    .ToListAsync();

                // Newest first, with the recording user and the authorising user loaded for
                // display.
                SessionMovements = new ObservableCollection<CashMovement>(movements);

                // Avoirs émis pendant cette session (CN avec CashSessionId correspondant).
                var creditNotes = await db.CreditNotes
                    .Include(cn => cn.Customer)
                    .Include(cn => cn.Refunds)
                    .Where(cn => cn.CashSessionId == active.Id)
                    .OrderByDescending(cn => cn.Date)
                    .ToListAsync();

                SessionCreditNotes = new ObservableCollection<CreditNote>(creditNotes);
                // Sum of TotalTTC over the credit notes tied to this session.
                SessionTotalAvoirsTTC = creditNotes.Sum(c => c.TotalTTC);
                FormattedSessionTotalAvoirsTTC = AppConfig.FormatAmount(SessionTotalAvoirsTTC);

                // Remboursements versés sur cette session
                var refunds = await db.Refunds
                    .Include(r => r.CreditNote)
                    .Where(r => r.CashSessionId == active.Id)
                    .OrderByDescending(r => r.Date)
                    .ToListAsync();

                SessionRefunds = new ObservableCollection<Refund>(refunds);
                // Sums Montant over the refunds whose own CashSessionId is this session, whichever
                // session issued the credit note.
                SessionTotalRefunds = refunds.Sum(r => r.Montant);
                FormattedSessionTotalRefunds = AppConfig.FormatAmount(SessionTotalRefunds);
            }
            else
            {
                // No open session — reset everything
                IsDrawerOverLimit = false;
                // Collections are cleared in place in this branch, whereas the open-session branch
                // replaces them.
                DrawerLimitAlertText = string.Empty;
                StatusBadgeText = "Caisse fermée";
                StatusBadgeBg = "#FEE2E2";
                StatusBadgeFg = "#991B1B";
                SessionSalesCount = 0;
                SessionTotalTTC = 0;
                FormattedSessionTotalTTC = AppConfig.FormatAmount(0);
                SessionExpectedCash = 0;
                FormattedSessionExpectedCash = AppConfig.FormatAmount(0);
                SessionTotalAvoirsTTC = 0;
                FormattedSessionTotalAvoirsTTC = AppConfig.FormatAmount(0);
                SessionTotalRefunds = 0;
                FormattedSessionTotalRefunds = AppConfig.FormatAmount(0);
                PaymentBreakdown.Clear();
                SessionSales.Clear();
                SessionMovements.Clear();
                SessionCreditNotes.Clear();
                SessionRefunds.Clear();
            }

            // Filter options are refreshed first, so a selection that no longer exists falls back
            // to its no-filter entry before the page query uses it.
            await RefreshHistoryFilterOptionsAsync(db);
            // Charger la première page de l'historique
            await LoadHistoryPageAsync(db);
        }
        catch (Exception ex)
        {
            // Exceptions are logged and swallowed; properties assigned before the failure keep
            // their new values.
            LoggerService.LogException(ex, "CashViewModel.LoadDataAsync");
        }
    }

    /// <summary>
    /// Recharge les listes de choix des filtres avancés (caisses / caissiers)
    /// à partir des sessions connues. Valeurs distinctes non vides triées alphabétiquement.
    /// </summary>
    private async Task RefreshHistoryFilterOptionsAsync(AppDbContext db)
    {
        // Inutile de déclencher ApplyHistoryFiltersAsync en cascade pendant le rafraîchissement
        // interne des deux listes proposées (la première valeur de chacune est fixe).
        _suppressFilterReload = true;
        // The flag is set before the try, so the finally clears it even if a query throws.
        try
        {
            // Distinct register names from every session, open or closed; blank names are dropped
            // below.
            var registers = await db.CashSessions.AsNoTracking()
                .Select(s => s.RegisterName)
                .Distinct()
                .OrderBy(r => r)
                .ToListAsync();

            var options = new List<string> { "Toutes les caisses" };
            options.AddRange(registers.Where(r => !string.IsNullOrWhiteSpace(r)));
            RegisterFilterOptions = new ObservableCollection<string>(options);

            // A selected register that has disappeared falls back to the no-filter entry; because
            // of the suppress flag, its change handler does not reload.
            if (!RegisterFilterOptions.Contains(SelectedRegisterFilter))
                SelectedRegisterFilter = "Toutes les caisses";

            // Opener names are deduplicated by Nom, so two users sharing a name appear once, and
            // the cashier filter then matches sessions of both.
            var cashierNames = await db.CashSessions.AsNoTracking()
                .Include(s => s.OuvertePar)
                .Where(s => s.OuvertePar != null)
                .Select(s => s.OuvertePar!.Nom)
                .Distinct()
                .OrderBy(n => n)
                .ToListAsync();

            var cashierOptions = new List<string> { "Tous les caissiers" };
            cashierOptions.AddRange(cashierNames.Where(n => !string.IsNullOrWhiteSpace(n)));
            CashierFilterOptions = new ObservableCollection<string>(cashierOptions);

            if (!CashierFilterOptions.Contains(SelectedCashierFilter))
                SelectedCashierFilter = "Tous les caissiers";
        }
        finally
        {
            _suppressFilterReload = false;
        }
    }

    /// <summary>Pagination : repasse sur la page 1 puis recharge avec les filtres courants. Déclenché par les contrôles de filtre.</summary>
    [RelayCommand]
    public async Task ApplyHistoryFiltersAsync()
    {
        // Returning to page 1 keeps a narrower result from opening on a page that no longer
        // exists.
        CurrentPage = 1;
        await LoadHistoryPageAsync();
    }

    [RelayCommand]
    public async Task ResetHistoryFiltersAsync()
    {
        // Without the flag, each assignment below would fire its own reload; instead, a single
        // load follows the finally.
        _suppressFilterReload = true;
        try
        {
            HistorySearchText = string.Empty;
            SelectedPeriodFilter = "Toutes périodes";
            SelectedRegisterFilter = "Toutes les caisses";
            SelectedCashierFilter = "Tous les caissiers";
            FilterOnlyWithVariance = false;
            CurrentPage = 1;
        }
        finally
        {
            _suppressFilterReload = false;
        }
        await LoadHistoryPageAsync();
    }

    public async Task LoadHistoryPageAsync(AppDbContext? existingDb = null)
    {
        // Only a context created here is disposed; a context passed in stays owned by the caller.
        bool dispose = false;
        var db = existingDb;
        if (db == null)
        {
            db = new AppDbContext();
            dispose = true;
        }

        try
        {
            var curUser = CurrentSession.CurrentUser;
            // Query with filters
            IQueryable<CashSession> query = db.CashSessions
                .Include(s => s.OuvertePar)
                .Include(s => s.CloturePar);

            // Users with role Vendeur always see only their own sessions, whatever the cashier
            // filter holds.
            if (curUser != null && curUser.Role == "Vendeur")
            {
                query = query.Where(s => s.OuverteParUserId == curUser.Id);
            }
            else if (!string.IsNullOrWhiteSpace(SelectedCashierFilter) && SelectedCashierFilter != "Tous les caissiers")
            {
                // Filtre avance : session ouverte par ce caissier.
                var cashierName = SelectedCashierFilter;
                query = query.Where(s =>
                    s.OuvertePar != null && s.OuvertePar.Nom == cashierName);
            }

            if (!string.IsNullOrWhiteSpace(SelectedRegisterFilter) && SelectedRegisterFilter != "Toutes les caisses")
            {
                var regName = SelectedRegisterFilter;
                // Options list register names, but typed or older values may hold a code, so both
                // columns are compared.
                query = query.Where(s => s.RegisterName == regName || s.RegisterCode == regName);
            }

            // Bounds are local midnights taken from DateTime.Today, and ranges with an end are
            // half-open.
            var now = DateTime.Today;
            if (SelectedPeriodFilter == "Aujourd'hui")
            {
                var start = now;
                var end = now.AddDays(1);
                query = query.Where(s => s.DateOuverture >= start && s.DateOuverture < end);
            }
            else if (SelectedPeriodFilter == "7 derniers jours")
            {
                // Example: on a Wednesday, the range starts at midnight on the previous Thursday,
                // which covers seven calendar days including today.
                var start = now.AddDays(-6); // 7 jours incluant aujourd'hui
                query = query.Where(s => s.DateOuverture >= start);
            }
            else if (SelectedPeriodFilter == "Ce mois")
            {
                var start = new DateTime(now.Year, now.Month, 1);
                query = query.Where(s => s.DateOuverture >= start);
            }
            else if (SelectedPeriodFilter == "Mois dernier")
            {
                // AddMonths crosses the year boundary: in January, the start is the first of
                // December of the previous year and the end is the first of January.
                var start = new DateTime(now.Year, now.Month, 1).AddMonths(-1);
                var end = new DateTime(now.Year, now.Month, 1);
                query = query.Where(s => s.DateOuverture >= start && s.DateOuverture < end);
            }

            if (!string.IsNullOrWhiteSpace(HistorySearchText))
            {
                // Lower-casing both sides makes the substring match case-insensitive; empty or
                // whitespace text applies no filter.
                string q = HistorySearchText.Trim().ToLowerInvariant();
                query = query.Where(s =>
                    s.Numero.ToLower().Contains(q) ||
                    s.RegisterName.ToLower().Contains(q) ||
                    s.RegisterCode.ToLower().Contains(q) ||
                    (s.Notes != null && s.Notes.ToLower().Contains(q)) ||
                    (s.OuvertePar != null && s.OuvertePar.Nom.ToLower().Contains(q)));
            }

            // Filtre « Écart ≠ 0 » : l'écart est évalué en mémoire, la requête filtrée est donc
            // matérialisée avant d'être paginée côté client. Les autres filtres restent servis côté SQL.
            if (FilterOnlyWithVariance && CanViewExpected)
            {
                var allFiltered = await query.OrderByDescending(s => s.DateOuverture).ToListAsync();
                // IsClosed excludes sessions that are still open, whatever their Ecart holds.
                var withVariance = allFiltered
                    .Where(s => s.IsClosed && s.Ecart != 0m)
                    .ToList();

                TotalHistoryCount = withVariance.Count;
                // Ten per page: 23 sessions give ceil(2.3) = 3 pages, and no sessions give 1 page.
                TotalPages = Math.Max(1, (int)Math.Ceiling(TotalHistoryCount / 10d));
                // Clamping handles a page number left over from an earlier, larger result.
                if (CurrentPage > TotalPages) CurrentPage = TotalPages;
                if (CurrentPage < 1) CurrentPage = 1;

                CanPrevPage = CurrentPage > 1;
                CanNextPage = CurrentPage < TotalPages;

                // Skip uses the clamped page; with 23 sessions, page 3 skips 20 and takes the last
                // 3.
                var pagedFiltered = withVariance
                    .Skip((CurrentPage - 1) * 10)
                    .Take(10)
                    .ToList();

                HistorySessions = new ObservableCollection<CashSession>(pagedFiltered);
                // Pagination déjà faite en mémoire.
                return;
            }

            // Count total
            var totalItems = await query.CountAsync();
            // Same page arithmetic as the variance branch, but here counting and paging run in the
            // database query.
            TotalHistoryCount = totalItems;
            TotalPages = Math.Max(1, (int)Math.Ceiling(TotalHistoryCount / 10d));

            if (CurrentPage > TotalPages) CurrentPage = TotalPages;
            if (CurrentPage < 1) CurrentPage = 1;

            CanPrevPage = CurrentPage > 1;
            CanNextPage = CurrentPage < TotalPages;

            // Paginated query
            var paged = await query
                .OrderByDescending(s => s.DateOuverture)
                .Skip((CurrentPage - 1) * 10)
                .Take(10)
                .ToListAsync();

            HistorySessions = new ObservableCollection<CashSession>(paged);
        }
        finally
        {
            // Closes only a context this method opened.
            if (dispose) await db.DisposeAsync();
        }
    }

    [RelayCommand]
    public async Task NextPage()
    {
        // The guard uses flags from the last load; LoadHistoryPageAsync clamps again if the count
        // changed in the meantime.
        if (CanNextPage)
        {
            CurrentPage++;
            await LoadHistoryPageAsync();
        }
    }

    [RelayCommand]
    public async Task PrevPage()
    {
        if (CanPrevPage)
        {
            CurrentPage--;
            await LoadHistoryPageAsync();
        }
    }

    /// <summary>
    /// Callback défini par la vue pour ouvrir le mode caisse (POS).
    /// </summary>
    public System.Action<CashSession?>? OpenCashModePOSAction { get; set; }

    [RelayCommand]
    public void OpenCashModePOS()
    {
        // Passes the active session, possibly null, to the view; nothing happens if the view set
        // no callback.
        OpenCashModePOSAction?.Invoke(ActiveSession);
    }

    [RelayCommand]
    public async Task OpenSessionDetail(CashSession? session)
    {
        if (session == null || ShowSessionDetailDialogAsync == null) return;
        // The detail dialog receives CanViewExpected to decide whether to show expected cash and
        // variance.
        await ShowSessionDetailDialogAsync(session, CanViewExpected);
    }

    /// <summary>
    /// Ouverture manuelle du tiroir-caisse hors encaissement. Toute ouverture hors encaissement
    /// est tracée dans le journal d'audit — un motif saisi est obligatoire.
    /// </summary>
    [RelayCommand]
    public async Task OpenCashDrawerManual()
    {
        // Requires an active session and a role allowed to manage cash.
        if (!CanRecordCashMovement || ActiveSession == null) return;

        // Motif saisi via la fenêtre injectée par la vue (PromptReasonAsync).
        if (PromptReasonAsync == null) return;
        var reason = await PromptReasonAsync(
            "Indiquez le motif d'ouverture du tiroir-caisse hors vente (obligatoire, enregistré au journal d'audit) :");
        // A cancelled prompt or a blank reason stops here, so the drawer is never opened without a
        // reason.
        if (string.IsNullOrWhiteSpace(reason)) return;

        // The reason, current user and active session id go to PrintService. The result's Success
        // flag picks the message, and ErrorMessage is shown on failure.
        var openResult = Mon_Gestionnaire_Pro.Services.Documents.PrintService.OpenCashDrawerManual(
            reason,
            CurrentSession.CurrentUser,
            ActiveSession.Id,
            null);
        if (ShowMessageAsync != null)
        {
            await ShowMessageAsync(openResult.Success
                ? $"Ouverture du tiroir-caisse déclenchée et enregistrée au journal d'audit ({reason.Trim()})."
                : $"Ouverture hors vente enregistrée au journal d'audit. Note matériel : {openResult.ErrorMessage}");
        }
    }
    
    [RelayCommand]
    public async Task OpenSession()
    {
        if (ShowOpenSessionDialogAsync != null)
        {
            // The returned session becomes ActiveSession before the reload, so the newly opened
            // register stays selected even when another register has the preferred code.
            var result = await ShowOpenSessionDialogAsync();
            if (result != null)
            {
                ActiveSession = result;
                await LoadDataAsync();
            }
        }
    }

    [RelayCommand]
    public async Task CloseSession()
    {
        if (ActiveSession == null) return;
        if (ShowCloseSessionDialogAsync != null)
        {
            // The dialog receives the session to close; a null return means it was cancelled, and
            // no reload follows.
            var closedSession = await ShowCloseSessionDialogAsync(ActiveSession);
            if (closedSession != null)
            {
                await LoadDataAsync();
            }
        }
    }

    [RelayCommand]
    public async Task AddCashIn()
    {
        // Permission is checked before session presence, so a user without rights gets the profile
        // message even when no session is open.
        if (!CanManageCash)
        {
            if (ShowMessageAsync != null) await ShowMessageAsync("Votre profil ne vous autorise pas à enregistrer un mouvement de caisse.");
            return;
        }
        if (!HasActiveSession || ActiveSession == null)
        {
            if (ShowMessageAsync != null)
            {
                await ShowMessageAsync("Veuillez d'abord ouvrir une session de caisse.");
            }
            return;
        }

        CashMovement? result = null;
        // The session-aware dialog is preferred, and "Entree" is the movement kind passed to
        // whichever dialog exists; if neither is set, result stays null and nothing happens.
        if (ShowCashMovementForSessionDialogAsync != null)
        {
            result = await ShowCashMovementForSessionDialogAsync(ActiveSession, "Entree");
        }
        else if (ShowCashMovementDialogAsync != null)
        {
            result = await ShowCashMovementDialogAsync("Entree");
        }

        if (result != null)
        {
            await LoadDataAsync();
        }
    }

    [RelayCommand]
    public async Task AddCashOut()
    {
        if (!CanManageCash)
        {
            if (ShowMessageAsync != null) await ShowMessageAsync("Votre profil ne vous autorise pas à enregistrer un mouvement de caisse.");
            return;
        }
        if (!HasActiveSession || ActiveSession == null)
        {
            if (ShowMessageAsync != null)
            {
                await ShowMessageAsync("Veuillez d'abord ouvrir une session de caisse.");
            }
            return;
        }

        CashMovement? result = null;
        // Same flow as AddCashIn, with movement kind "Sortie".
        if (ShowCashMovementForSessionDialogAsync != null)
        {
            result = await ShowCashMovementForSessionDialogAsync(ActiveSession, "Sortie");
        }
        else if (ShowCashMovementDialogAsync != null)
        {
            result = await ShowCashMovementDialogAsync("Sortie");
        }

        if (result != null)
        {
            await LoadDataAsync();
        }
    }

    [RelayCommand]
    public async Task ExportXReport()
    {
        if (ActiveSession == null)
        {
            if (ShowMessageAsync != null) await ShowMessageAsync("Aucune session de caisse ouverte pour éditer un rapport X.");
            return;
        }
        // Always produces an A4 X report for the active session.
        await ExportSessionReportInternalAsync(ActiveSession, false, true);
    }

    [RelayCommand]
    public async Task ExportZReport(CashSession? session)
    {
        if (session == null) return;
        // Because IsOpen forces an X report, an open session passed here still yields an X report;
        // only closed sessions get a Z report.
        await ExportSessionReportInternalAsync(session, false, session.IsOpen);
    }

    [RelayCommand]
    public async Task ExportSessionTicket80mm(CashSession? session)
    {
        if (session == null) return;
        // Une session encore ouverte génère un rapport X (Closure intermédiaire), une session clôturée génère un rapport Z
        await ExportSessionReportInternalAsync(session, true, session.IsOpen);
    }

    private async Task ExportSessionReportInternalAsync(CashSession session, bool isTicket80mm, bool forceXReport)
    {
        try
        {
            // Reports go under DataDirectory/reports, which is created on the first export.
            var filesDir = System.IO.Path.Combine(AppConfig.DataDirectory, "reports");
            if (!System.IO.Directory.Exists(filesDir))
                System.IO.Directory.CreateDirectory(filesDir);

            var reportType = forceXReport ? "RapportX" : "RapportZ";
            var formatSuffix = isTicket80mm ? "80mm" : "A4";
            // Slashes in the session number are replaced because they would act as path
            // separators; the name depends only on type, number and format, so re-exporting
            // targets the same path.
            string savePath = System.IO.Path.Combine(filesDir, $"{reportType}_{session.Numero.Replace('/', '_')}_{formatSuffix}.pdf");

            // Each generator receives CanViewExpected, so the PDF can leave out expected cash for
            // roles not allowed to see it.
            if (isTicket80mm)
            {
                if (forceXReport)
                {
                    PdfExportService.GenerateXReportTicket80mmPdf(session, savePath, CanViewExpected);
                }
                else
                {
                    PdfExportService.GenerateZReportTicket80mmPdf(session, savePath, CanViewExpected);
                }
            }
            else
            {
                if (forceXReport)
                {
                    PdfExportService.GenerateXReportA4Pdf(session, savePath, CanViewExpected);
                }
                else
                {
                    PdfExportService.GenerateZReportA4Pdf(session, savePath, CanViewExpected);
                }
            }

            // A message appears only when opening fell back to the folder; a plain success or a
            // failed open shows nothing.
            if (FileService.TryOpenFile(savePath, out bool openedFolderInstead) && openedFolderInstead)
            {
                if (ShowMessageAsync != null) await ShowMessageAsync($"Le rapport a été enregistré :\n{savePath}\n\nAucun lecteur PDF par défaut n'est configuré sur cet ordinateur : le dossier contenant le fichier a été ouvert.");
            }
        }
        catch (Exception ex)
        {
            // Any failure during folder creation, generation or opening is logged and shown to the
            // user with the exception message.
            LoggerService.LogException(ex, "CashViewModel.ExportSessionReport");
            if (ShowMessageAsync != null) await ShowMessageAsync($"Erreur lors de la génération du rapport : {ex.Message}");
        }
    }

    /// <summary>
    /// Each of these five handlers restarts the history on page 1 after a filter change. The task
    /// is discarded, and _suppressFilterReload silences the handlers during batch updates. Search
    /// text reloads on every change.
    /// </summary>
    partial void OnHistorySearchTextChanged(string value)
    {
        if (!_suppressFilterReload) _ = ApplyHistoryFiltersAsync();
    }

    partial void OnSelectedPeriodFilterChanged(string value)
    {
        if (!_suppressFilterReload) _ = ApplyHistoryFiltersAsync();
    }

    partial void OnSelectedRegisterFilterChanged(string value)
    {
        if (!_suppressFilterReload) _ = ApplyHistoryFiltersAsync();
    }

    partial void OnSelectedCashierFilterChanged(string value)
    {
        if (!_suppressFilterReload) _ = ApplyHistoryFiltersAsync();
    }

    partial void OnFilterOnlyWithVarianceChanged(bool value)
    {
        if (!_suppressFilterReload) _ = ApplyHistoryFiltersAsync();
    }
}
