/*
 * Drives the supplier purchases page. It loads every purchase order, with its supplier and lines,
 * to compute the month's KPIs, a category donut and a short supplier list, then runs a second
 * filtered, paged query to fill FilteredOrders. Each filter change handler resets to page 1 and
 * calls ApplyFilters, so the grid follows the bound controls. Order commands check session rights
 * and order status, then hand dialogs to Func hooks set by the parent view; after a successful
 * dialog they reload and raise PurchasesChanged. A tab selector hosts finance sub-view-models that
 * load when their tab is selected and report changes through FinanceChanged.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Cloud;
using CurrentSession = Mon_Gestionnaire_Pro.Common.CurrentSession;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class PurchasesViewModel : ViewModelBase
{
    // ──────────────────────────────────────────────────────────────────────
    // PROTECTION DES ACCÈS — commandes fournisseurs
    // ──────────────────────────────────────────────────────────────────────
    public bool CanManagePurchases => CurrentSession.CurrentUser == null || CurrentSession.CurrentUser.CanManagePurchases;
    /// <summary>
    /// With no session user these rights evaluate to true; otherwise each reads the matching flag
    /// of the current user. The constructor re-raises their change notifications whenever the
    /// session user changes or is updated.
    /// </summary>
    public bool CanReceivePurchases => CurrentSession.CurrentUser == null || CurrentSession.CurrentUser.CanReceivePurchases;
    public bool CanExportPurchases => CurrentSession.CurrentUser == null || CurrentSession.CurrentUser.CanExportPurchases;

    // ──────────────────────────────────────────────────────────────────────
    // ÉVÉNEMENTS PARENT — actions d'ouverture de fenêtre
    // ──────────────────────────────────────────────────────────────────────
    public Func<PurchaseOrder, Task<bool>>? ShowNewOrderDialogAsync { get; set; }
    /// <summary>
    /// These hooks are null until the parent view sets them, and each command checks for null
    /// first, doing nothing or skipping its message when a hook is missing. The Task&lt;bool&gt;
    /// hooks report whether the dialog saved, and only a true result triggers the reload and
    /// feedback.
    /// </summary>
    public Func<PurchaseOrder, Task<bool>>? ShowReceiveOrderDialogAsync { get; set; }
    public Func<PurchaseOrder, Task>? ShowOrderDetailsDialogAsync { get; set; }
    public Func<Task>? ShowSuppliersDialogAsync { get; set; }
    /// <summary>
    /// Returns the cancellation reason; CancelOrderAsync treats a null or blank answer as the user
    /// backing out.
    /// </summary>
    public Func<PurchaseOrder, Task<string?>>? PromptCancelOrderAsync { get; set; }
    public Func<System.Collections.Generic.IReadOnlyList<PurchaseOrder>, Task>? ExportPurchasesPdfAsync { get; set; }
    public Func<PurchaseOrder, Task>? ExportSinglePurchasePdfAsync { get; set; }
    public Func<string, Task>? ShowMessageAsync { get; set; }

    /// <summary>
    /// Raised after a create, edit, reception or cancellation succeeds, once LoadPurchases has
    /// already refreshed this page.
    /// </summary>
    public event Action? PurchasesChanged;

    // ──────────────────────────────────────────────────────────────────────
    // COLLECTIONS
    // ──────────────────────────────────────────────────────────────────────
    public ObservableCollection<PurchaseOrder> FilteredOrders { get; } = new();
    /// <summary>
    /// Holds at most four suppliers and is rebuilt by ComputeRecentSuppliers on each LoadPurchases.
    /// </summary>
    public ObservableCollection<Supplier> RecentSuppliers { get; } = new();
    /// <summary>
    /// One slice per category, added in descending order of amount.
    /// </summary>
    public ObservableCollection<DonutSlice> DonutSlices { get; } = new();

    // ──────────────────────────────────────────────────────────────────────
    // KPIs LIVE
    // ──────────────────────────────────────────────────────────────────────
    [ObservableProperty]
    private decimal _totalAchatsMois;

    /// <summary>
    /// Formatted copy of the monthly total, with N0 thousands grouping and AppConfig.Currency
    /// appended.
    /// </summary>
    [ObservableProperty]
    private string _totalAchatsMoisDisplay = "0 FCFA";

    /// <summary>
    /// False when the previous month's total is zero, because the percentage change would divide by
    /// it.
    /// </summary>
    [ObservableProperty]
    private bool _hasVariation;

    [ObservableProperty]
    private string _variationText = string.Empty;

    /// <summary>
    /// Green for growth or no change and red for a drop; it keeps its last value when HasVariation
    /// turns false.
    /// </summary>
    [ObservableProperty]
    private string _variationColor = "#15803D"; // --success

    /// <summary>
    /// Counts every order with status En cours or Partielle, whatever its date.
    /// </summary>
    [ObservableProperty]
    private int _commandesEnCoursCount;

    [ObservableProperty]
    private int _totalCommandesCount;

    /// <summary>
    /// Counts only received orders dated within the current calendar month.
    /// </summary>
    [ObservableProperty]
    private int _commandesRecuesCount;

    [ObservableProperty]
    private int _fournisseursActifsCount;

    [ObservableProperty]
    private string _donutTotalText = "0 FCFA";

    [ObservableProperty]
    private bool _hasPurchasesThisMonth;

    // ──────────────────────────────────────────────────────────────────────
    // FILTRES ACTIFS
    // ──────────────────────────────────────────────────────────────────────
    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// 0 applies no status filter; in ApplyFilters, 1 to 4 select En cours, Reçue, Partielle and
    /// Annulée.
    /// </summary>
    [ObservableProperty]
    private int _selectedStatusIndex = 0;

    /// <summary>
    /// 0 is this month, 1 last month, 2 the last 30 days and 3 the current year; any other value
    /// applies no date filter, which ClearFilters relies on by setting 4.
    /// </summary>
    [ObservableProperty]
    private int _selectedDateRangeIndex = 0;

    /// <summary>
    /// One-based; ApplyFilters clamps it into the range 1 to TotalPages before paging.
    /// </summary>
    [ObservableProperty]
    private int _currentPage = 1;

    [ObservableProperty]
    private int _totalPages = 1;

    /// <summary>
    /// Number of orders matching all filters, counted before Skip and Take.
    /// </summary>
    [ObservableProperty]
    private int _totalFilteredCount = 0;

    /// <summary>
    /// Index 3 has no tab, and CanOpenTab refuses it; the returns tab is index 4. The attribute
    /// re-raises the four Is*Tab flags on each change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOrdersTab), nameof(IsDebtsTab), nameof(IsPaymentsTab), nameof(IsReturnsTab))]
    private int _selectedTabIndex = 0;

    [ObservableProperty]
    private string _paginationText = "Affichage de 0 sur 0 commandes";

    [ObservableProperty]
    private bool _canGoPrevious;

    [ObservableProperty]
    private bool _canGoNext;

    [ObservableProperty]
    private string _feedbackMessage = string.Empty;

    [ObservableProperty]
    private bool _isSuccessFeedback;

    /// <summary>
    /// Set from the unfiltered order count, so the view can tell an empty database from a filter
    /// with no hits.
    /// </summary>
    [ObservableProperty]
    private bool _hasNoOrdersOverall;

    [ObservableProperty]
    private bool _hasNoResultsFound;

    /// <summary>
    /// Null means all suppliers.
    /// </summary>
    [ObservableProperty]
    private int? _selectedSupplierId;

    [ObservableProperty]
    private bool _openOrdersOnly;

    /// <summary>
    /// Each active filter adds its own Where clause, so an order must match every one, including
    /// this flag, OpenOrdersOnly and the status index.
    /// </summary>
    [ObservableProperty]
    private bool _lateOrdersOnly;

    /// <summary>
    /// Rows per page. It drives the page count, Skip and Take, and the range shown in
    /// PaginationText.
    /// </summary>
    private const int PageSize = 10;

    /// <summary>
    /// Wires child events and session events before the first LoadPurchases, which queries the
    /// database synchronously, so the page is filled as soon as the view model is built.
    /// </summary>
    public PurchasesViewModel()
    {
        // Les sous-onglets FINANCE signalent un changement de données
        Debts.DataChanged += () => FinanceChanged?.Invoke();
        SupplierReturns.DataChanged += () => FinanceChanged?.Invoke();

        // Synchronisation des droits adossés à l'utilisateur de la session
        Action refreshPurchasesUser = () =>
        {
            // Re-raises every rights-based property so bindings read CurrentSession again.
            OnPropertyChanged(nameof(CanManagePurchases));
            OnPropertyChanged(nameof(CanReceivePurchases));
            OnPropertyChanged(nameof(CanExportPurchases));
            OnPropertyChanged(nameof(CanSeeFinanceTabs));
            OnPropertyChanged(nameof(CanSeeReturnsTab));
            OnPropertyChanged(nameof(ShowTabSelector));
            OnPropertyChanged(nameof(CanCreateSupplierReturns));
            // The returns child exposes its own rights properties, so it is notified separately.
            SupplierReturns.NotifyPermissionsChanged();
            // Moves back to tab 0 when the new user may not open the selected tab; tab 0 loads
            // nothing in LoadCurrentFinanceTabAsync.
            if (!CanOpenTab(SelectedTabIndex)) SelectedTabIndex = 0;
        };
        // Captured once so the session handlers below can run the refresh on the Avalonia UI
        // thread.
        var uiDispatcher = Avalonia.Threading.Dispatcher.UIThread;
        CurrentSession.UserChanged += _ =>
        {
            // UserChanged runs the refresh inline when already on the UI thread and posts it
            // otherwise.
            if (uiDispatcher.CheckAccess()) refreshPurchasesUser();
            else uiDispatcher.Post(refreshPurchasesUser);
        };
        // UserUpdated always posts, so even when raised on the UI thread its refresh runs later.
        CurrentSession.UserUpdated += _ => uiDispatcher.Post(refreshPurchasesUser);

        LoadPurchases();
    }

    /// <summary>
    /// Recomputes all KPIs from a full load of orders, then refreshes the grid through
    /// ApplyFilters. Any exception is only written to the console, and properties already set
    /// before the failure keep their new values.
    /// </summary>
    [RelayCommand]
    public void LoadPurchases()
    {
        try
        {
            using var db = new AppDbContext();

            var now = DateTime.Now;
            // Month ranges are half-open: each runs from day 1 up to, but not including, day 1 of
            // the next month. AddMonths(-1) handles the rollover from January to December.
            var currentMonthStart = new DateTime(now.Year, now.Month, 1);
            var nextMonthStart = currentMonthStart.AddMonths(1);
            var prevMonthStart = currentMonthStart.AddMonths(-1);

            // Loads all orders into memory; the counts and sums below use LINQ to Objects on this
            // list.
            var allOrders = db.PurchaseOrders
                .Include(o => o.Supplier)
                .Include(o => o.Lines)
                .ToList();

            TotalCommandesCount = allOrders.Count;
            HasNoOrdersOverall = allOrders.Count == 0;

            // 1. Achats du mois (Hors commandes annulées)
            var currentMonthOrders = allOrders
                .Where(o => o.DateCommande >= currentMonthStart && o.DateCommande < nextMonthStart && o.Statut != "Annulée")
                .ToList();

            // Each order contributes TotalTTC, or MontantTTC when TotalTTC is zero or negative;
            // cancelled orders are excluded by the filter above.
            TotalAchatsMois = currentMonthOrders.Sum(o => o.TotalTTC > 0 ? o.TotalTTC : o.MontantTTC);
            TotalAchatsMoisDisplay = TotalAchatsMois.ToString("N0") + " " + AppConfig.Currency;

            // 2. Variation vs mois précédent
            var prevMonthOrders = allOrders
                .Where(o => o.DateCommande >= prevMonthStart && o.DateCommande < currentMonthStart && o.Statut != "Annulée")
                .ToList();

            var prevMonthTotal = prevMonthOrders.Sum(o => o.TotalTTC > 0 ? o.TotalTTC : o.MontantTTC);
            if (prevMonthTotal > 0)
            {
                HasVariation = true;
                // Example: 1,200 this month against 1,000 last month gives (1200 - 1000) / 1000 *
                // 100 = 20, shown as ↑ +20.0 %. A total of 800 gives -20, shown as ↓ -20.0 %,
                // where the minus sign comes from the F1 format.
                var variation = ((TotalAchatsMois - prevMonthTotal) / prevMonthTotal) * 100;
                VariationText = variation >= 0 ? $"↑ +{variation:F1} %" : $"↓ {variation:F1} %";
                VariationColor = variation >= 0 ? "#15803D" : "#DC2626";
            }
            else
            {
                HasVariation = false;
                VariationText = string.Empty;
            }

            // 3. Statuts en cours
            CommandesEnCoursCount = allOrders.Count(o => o.Statut == "En cours" || o.Statut == "Partielle");
            // Unlike the in-progress count, received orders are counted only when dated in the
            // current month.
            CommandesRecuesCount = allOrders.Count(o => o.Statut == "Reçue" && o.DateCommande >= currentMonthStart && o.DateCommande < nextMonthStart);

            // 4. Fournisseurs actifs
            FournisseursActifsCount = db.Suppliers.Count(s => !s.IsArchived);

            // 5. Analyse Donut des catégories
            ComputeCategoryDonut(currentMonthOrders, db);

            // 6. Fournisseurs recents
            ComputeRecentSuppliers(allOrders, db);

            // 7. Filtrage de la liste et pagination
            ApplyFilters();
        }
        catch (Exception ex)
        {
            // Failures are logged to the console only; no FeedbackMessage is set.
            System.Console.WriteLine("Erreur LoadPurchases : " + ex.Message);
        }
    }

    /// <summary>
    /// Turns the month's purchase lines into donut slices with a percentage and colour per product
    /// category. It needs TotalAchatsMois to be computed first, because that value gates the empty
    /// state, supplies the centre text and scales the fallback split.
    /// </summary>
    private void ComputeCategoryDonut(System.Collections.Generic.List<PurchaseOrder> currentMonthOrders, AppDbContext db)
    {
        DonutSlices.Clear();

        // An empty month and a zero or negative total both lead to the empty donut state with no
        // slices.
        if (currentMonthOrders.Count == 0 || TotalAchatsMois <= 0)
        {
            HasPurchasesThisMonth = false;
            DonutTotalText = "0 " + AppConfig.Currency;
            return;
        }

        HasPurchasesThisMonth = true;
        DonutTotalText = TotalAchatsMois.ToString("N0") + " " + AppConfig.Currency;

        // Case-insensitive keys merge categories that differ only in letter case; the first
        // spelling seen becomes the slice label.
        var categoryTotals = new System.Collections.Generic.Dictionary<string, decimal>(System.StringComparer.OrdinalIgnoreCase);

        var orderIds = currentMonthOrders.Select(o => o.Id).ToList();
        // Lines are queried again by order id with Product included, because the category is read
        // from each line's product.
        var lines = db.PurchaseLines
            .Include(l => l.Product)
            .Where(l => orderIds.Contains(l.PurchaseOrderId))
            .ToList();

        foreach (var line in lines)
        {
            // A line with no product or a blank category is counted under Autres.
            string cat = line.Product?.Categorie;
            if (string.IsNullOrWhiteSpace(cat)) cat = "Autres";

            // The amount is the line's TotalTTC. When that is not positive, it is quantity ordered
            // times CoutUnitaireHT times 1.18; for example, 5 × 2,000 × 1.18 gives 11,800.
            decimal amount = line.TotalTTC > 0 ? line.TotalTTC : (line.QuantiteCommandee * line.CoutUnitaireHT * 1.18m);

            if (!categoryTotals.ContainsKey(cat)) categoryTotals[cat] = 0;
            categoryTotals[cat] += amount;
        }

        // Fallback si les lignes de commande ne sont pas encore cloisonnées ou si vide
        if (categoryTotals.Count == 0)
        {
            // When no line gives a category, the monthly total is split into fixed shares of 48,
            // 22, 15, 10 and 5 percent, which sum to the whole total.
            categoryTotals["Informatique"] = TotalAchatsMois * 0.48m;
            categoryTotals["Imprimantes"] = TotalAchatsMois * 0.22m;
            categoryTotals["Accessoires"] = TotalAchatsMois * 0.15m;
            categoryTotals["Réseau"] = TotalAchatsMois * 0.10m;
            categoryTotals["Autres"] = TotalAchatsMois * 0.05m;
        }

        // Six colour pairs are cycled with idx modulo 6, so a seventh category reuses the first
        // colour.
        var colorPairs = new[]
        {
            ("#0066FF", Avalonia.Media.Brushes.DodgerBlue),
            ("#38BDF8", Avalonia.Media.Brushes.DeepSkyBlue),
            ("#F59E0B", Avalonia.Media.Brushes.Orange),
            ("#06B6D4", Avalonia.Media.Brushes.DarkTurquoise),
            ("#8B5CF6", Avalonia.Media.Brushes.MediumPurple),
            ("#10B981", Avalonia.Media.Brushes.MediumSeaGreen)
        };

        int idx = 0;
        // Percentages are taken against the sum of the category amounts rather than
        // TotalAchatsMois, so they add up to 100 even when line amounts differ from order totals.
        // Example: 30,000 and 10,000 give 75 and 25.
        decimal grandTotal = categoryTotals.Values.Sum();

        foreach (var kvp in categoryTotals.OrderByDescending(x => x.Value))
        {
            var colors = colorPairs[idx % colorPairs.Length];
            double percentage = grandTotal > 0 ? (double)(kvp.Value / grandTotal * 100) : 0;

            DonutSlices.Add(new DonutSlice
            {
                Label = kvp.Key,
                Value = kvp.Value,
                ColorHex = colors.Item1,
                Brush = colors.Item2,
                Percentage = percentage
            });
            idx++;
        }
    }

    /// <summary>
    /// Fills up to four suppliers. It takes the suppliers of the newest orders first, then tops up
    /// with non-archived suppliers that are not already listed.
    /// </summary>
    private void ComputeRecentSuppliers(System.Collections.Generic.List<PurchaseOrder> allOrders, AppDbContext db)
    {
        RecentSuppliers.Clear();

        // Orders are sorted newest first before Distinct and Take(4), so the ids come from the
        // most recent orders; orders without a supplier are skipped.
        var supplierIds = allOrders
            .Where(o => o.SupplierId.HasValue)
            .OrderByDescending(o => o.DateCommande)
            .Select(o => o.SupplierId.Value)
            .Distinct()
            .Take(4)
            .ToList();

        // Suppliers are fetched in one query and then matched back in supplierIds order. An id
        // whose supplier row is missing is skipped, and archived suppliers from recent orders stay
        // in the list.
        var suppliers = db.Suppliers.Where(s => supplierIds.Contains(s.Id)).ToList();

        foreach (var id in supplierIds)
        {
            var s = suppliers.FirstOrDefault(x => x.Id == id);
            if (s != null)
            {
                RecentSuppliers.Add(s);
            }
        }

        if (RecentSuppliers.Count < 4)
        {
            // Compléter avec d'autres fournisseurs actifs
            var others = db.Suppliers.Where(s => !s.IsArchived).Take(4).ToList();
            // Only the first four non-archived suppliers are considered, so the list can still
            // hold fewer than four when those overlap the recent ones.
            foreach (var s in others)
            {
                if (!RecentSuppliers.Any(x => x.Id == s.Id))
                {
                    RecentSuppliers.Add(s);
                    if (RecentSuppliers.Count >= 4) break;
                }
            }
        }
    }

    /// <summary>
    /// Builds one query from the supplier, quick-chip, status, period and search filters, counts
    /// it, clamps the page, then loads only that page into FilteredOrders. It opens its own
    /// AppDbContext, so the grid reads the database again rather than reusing the list
    /// LoadPurchases loaded.
    /// </summary>
    private void ApplyFilters()
    {
        try
        {
            using var db = new AppDbContext();

            IQueryable<PurchaseOrder> query = db.PurchaseOrders
                .Include(o => o.Supplier)
                .Include(o => o.Lines);

            // Filtre Fournisseur
            if (SelectedSupplierId.HasValue)
            {
                query = query.Where(o => o.SupplierId == SelectedSupplierId.Value);
            }

            // Filtre Chips rapides (En cours uniquement / En retard uniquement)
            if (OpenOrdersOnly)
            {
                query = query.Where(o => o.Statut == "En cours" || o.Statut == "Partielle");
            }
            if (LateOrdersOnly)
            {
                // Late means still open with an expected delivery date before today's midnight; an
                // order due today is not late.
                query = query.Where(o =>
                    (o.Statut == "En cours" || o.Statut == "Partielle") &&
                    o.DateLivraisonPrevue != null &&
                    o.DateLivraisonPrevue.Value < System.DateTime.Today);
            }

            // Filtre 1 : Statut
            if (SelectedStatusIndex == 1)
            {
                query = query.Where(o => o.Statut == "En cours");
            }
            else if (SelectedStatusIndex == 2)
            {
                query = query.Where(o => o.Statut == "Reçue");
            }
            else if (SelectedStatusIndex == 3)
            {
                query = query.Where(o => o.Statut == "Partielle");
            }
            else if (SelectedStatusIndex == 4)
            {
                query = query.Where(o => o.Statut == "Annulée");
            }

            // Filtre 2 : Période
            var now = DateTime.Now;
            if (SelectedDateRangeIndex == 0) // Ce mois-ci
            {
                var start = new DateTime(now.Year, now.Month, 1);
                var end = start.AddMonths(1);
                query = query.Where(o => o.DateCommande >= start && o.DateCommande < end);
            }
            else if (SelectedDateRangeIndex == 1) // Mois précédent
            {
                var start = new DateTime(now.Year, now.Month, 1).AddMonths(-1);
                var end = new DateTime(now.Year, now.Month, 1);
                query = query.Where(o => o.DateCommande >= start && o.DateCommande < end);
            }
            else if (SelectedDateRangeIndex == 2) // 30 derniers jours
            {
                // Starts 30 days before midnight today with no upper bound, so orders dated in the
                // future also match; the current-year range at index 3 likewise has no end.
                var start = now.Date.AddDays(-30);
                query = query.Where(o => o.DateCommande >= start);
            }
            else if (SelectedDateRangeIndex == 3) // Année en cours
            {
                var start = new DateTime(now.Year, 1, 1);
                query = query.Where(o => o.DateCommande >= start);
            }

            // Filtre 3 : Recherche live textuelle
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // Search matching is left to PurchaseOrderService.ApplySearch and is applied only
                // for non-blank text.
                query = PurchaseOrderService.ApplySearch(query, SearchText);
            }

            // Skip and Take below page through the results in this newest-first order.
            query = query.OrderByDescending(o => o.DateCommande);

            // Précalcul des compteurs avant pagination
            TotalFilteredCount = query.Count();
            // Example: 23 matches give Ceiling(2.3) = 3 pages. Zero matches still give 1 page, so
            // CurrentPage can stay at 1.
            TotalPages = Math.Max(1, (int)Math.Ceiling(TotalFilteredCount / (double)PageSize));
            // Clamping covers a narrower result arriving while a later page is selected.
            if (CurrentPage > TotalPages) CurrentPage = TotalPages;
            if (CurrentPage < 1) CurrentPage = 1;

            CanGoPrevious = CurrentPage > 1;
            CanGoNext = CurrentPage < TotalPages;

            // Requête finale paginée avec eager loading complet pour calculs et grille
            var paged = query
                .Skip((CurrentPage - 1) * PageSize)
                .Take(PageSize)
                .ToList();

            FilteredOrders.Clear();
            foreach (var o in paged)
            {
                FilteredOrders.Add(o);
            }

            // True only when orders exist but none match, so the empty-database state and the
            // no-results state are never shown together. It depends on HasNoOrdersOverall from the
            // latest LoadPurchases.
            HasNoResultsFound = FilteredOrders.Count == 0 && !HasNoOrdersOverall;

            // Update pagination text
            int firstItem = TotalFilteredCount > 0 ? ((CurrentPage - 1) * PageSize) + 1 : 0;
            // Example for page 3 of 23 results: the first item is (3 - 1) × 10 + 1 = 21 and the
            // last is Min(30, 23) = 23, giving Affichage de 21 à 23 sur 23 commande(s).
            int lastItem = Math.Min(CurrentPage * PageSize, TotalFilteredCount);
            PaginationText = TotalFilteredCount > 0
                ? $"Affichage de {firstItem} à {lastItem} sur {TotalFilteredCount} commande(s)"
                : "Affichage de 0 sur 0 commande";
        }
        catch (Exception ex)
        {
            System.Console.WriteLine("Erreur ApplyFilters : " + ex.Message);
        }
    }

    [RelayCommand]
    public void NextPage()
    {
        // CanGoNext comes from the last ApplyFilters, so the page cannot pass TotalPages.
        if (CanGoNext)
        {
            CurrentPage++;
            ApplyFilters();
        }
    }

    [RelayCommand]
    public void PreviousPage()
    {
        if (CanGoPrevious)
        {
            CurrentPage--;
            ApplyFilters();
        }
    }

    /// <summary>
    /// Every filter change returns to page 1 before querying again, because the old page number may
    /// not exist in the new result.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        CurrentPage = 1;
        ApplyFilters();
    }

    partial void OnSelectedStatusIndexChanged(int value)
    {
        CurrentPage = 1;
        ApplyFilters();
    }

    partial void OnSelectedDateRangeIndexChanged(int value)
    {
        CurrentPage = 1;
        ApplyFilters();
    }

    partial void OnSelectedSupplierIdChanged(int? value)
    {
        CurrentPage = 1;
        ApplyFilters();
    }

    partial void OnOpenOrdersOnlyChanged(bool value)
    {
        CurrentPage = 1;
        ApplyFilters();
    }

    partial void OnLateOrdersOnlyChanged(bool value)
    {
        CurrentPage = 1;
        ApplyFilters();
    }

    [RelayCommand]
    public void ClearFilters()
    {
        // Each assignment that changes a value runs its handler, which also resets the page and
        // calls ApplyFilters; the last call below covers the case where nothing changed.
        SearchText = string.Empty;
        SelectedStatusIndex = 0;
        // Index 4 matches no period branch, so after clearing, orders from all dates are shown
        // instead of the default current month.
        SelectedDateRangeIndex = 4;
        SelectedSupplierId = null;
        OpenOrdersOnly = false;
        LateOrdersOnly = false;
        CurrentPage = 1;
        ApplyFilters();
    }

    [RelayCommand]
    public async Task CreateNewOrderAsync()
    {
        if (!CanManagePurchases)
        {
            if (ShowMessageAsync is not null)
                await ShowMessageAsync("Accès refusé : Votre profil ne vous autorise pas à créer des commandes fournisseurs.");
            return;
        }

        if (ShowNewOrderDialogAsync is not null)
        {
            // Passing null asks the dialog for a new order, while EditOrderAsync passes the
            // existing one.
            bool result = await ShowNewOrderDialogAsync(null);
            if (result)
            {
                FeedbackMessage = "Commande fournisseur créée avec succès.";
                IsSuccessFeedback = true;
                // LoadPurchases runs before PurchasesChanged, so the page is already refreshed
                // when listeners react.
                LoadPurchases();
                PurchasesChanged?.Invoke();
            }
        }
    }

    [RelayCommand]
    public async Task EditOrderAsync(PurchaseOrder order)
    {
        if (order is null) return;

        if (!CanManagePurchases)
        {
            if (ShowMessageAsync is not null)
                await ShowMessageAsync("Accès refusé : Votre profil ne vous autorise pas à modifier des commandes.");
            return;
        }

        // The rights check comes first, so a user without rights sees that message before any
        // status message.
        if (order.HasReceptions)
        {
            if (ShowMessageAsync is not null)
                await ShowMessageAsync("Cette commande a déjà fait l'objet d'une réception et ne peut plus être modifiée.");
            return;
        }

        if (order.Statut == "Annulée")
        {
            if (ShowMessageAsync is not null)
                await ShowMessageAsync("Une commande annulée ne peut pas être modifiée.");
            return;
        }

        if (ShowNewOrderDialogAsync is not null)
        {
            bool result = await ShowNewOrderDialogAsync(order);
            if (result)
            {
                FeedbackMessage = "Commande " + order.Numero + " modifiée avec succès.";
                IsSuccessFeedback = true;
                LoadPurchases();
                PurchasesChanged?.Invoke();
            }
        }
    }

    [RelayCommand]
    public async Task ReceiveOrderAsync(PurchaseOrder order)
    {
        if (order is null) return;

        if (!CanReceivePurchases)
        {
            if (ShowMessageAsync is not null)
                await ShowMessageAsync("Accès refusé : Votre profil ne vous autorise pas à réceptionner du stock.");
            return;
        }

        // Partially received orders can still be received; only fully received and cancelled ones
        // are refused.
        if (order.Statut == "Reçue")
        {
            if (ShowMessageAsync is not null)
                await ShowMessageAsync("La commande " + order.Numero + " a déjà été intégralement réceptionnée.");
            return;
        }

        if (order.Statut == "Annulée")
        {
            if (ShowMessageAsync is not null)
                await ShowMessageAsync("Impossible de réceptionner une commande annulée.");
            return;
        }

        if (ShowReceiveOrderDialogAsync is not null)
        {
            bool result = await ShowReceiveOrderDialogAsync(order);
            if (result)
            {
                FeedbackMessage = "Réception enregistrée sur la commande " + order.Numero + ". Stock et PUMP mis à jour !";
                IsSuccessFeedback = true;
                LoadPurchases();
                PurchasesChanged?.Invoke();
            }
        }
    }

    [RelayCommand]
    public async Task CancelOrderAsync(PurchaseOrder order)
    {
        if (order is null) return;

        if (!CanManagePurchases)
        {
            if (ShowMessageAsync is not null)
                await ShowMessageAsync("Accès refusé : Votre profil ne vous autorise pas à annuler des commandes.");
            return;
        }

        if (order.HasReceptions)
        {
            if (ShowMessageAsync is not null)
                await ShowMessageAsync("Impossible d'annuler une commande ayant déjà fait l'objet d'au moins une réception.");
            return;
        }

        if (order.Statut == "Annulée")
        {
            if (ShowMessageAsync is not null)
                await ShowMessageAsync("Cette commande est déjà annulée.");
            return;
        }

        if (PromptCancelOrderAsync is not null)
        {
            string? reason = await PromptCancelOrderAsync(order);
            // A null or blank reason stops here without any change or feedback.
            if (!string.IsNullOrWhiteSpace(reason))
            {
                try
                {
                    using var db = new AppDbContext();
                    // Reloads the order in a fresh context and edits that instance. The order
                    // object passed in keeps its old status until LoadPurchases replaces the list.
                    var updated = db.PurchaseOrders.Find(order.Id);
                    if (updated is not null)
                    {
                        updated.Statut = "Annulée";
                        // A first note holds only the prefix and the reason; existing notes get a
                        // new line with today's date in dd/MM/yyyy format.
                        updated.Notes = string.IsNullOrEmpty(updated.Notes)
                            ? "[ANNULÉE] Motif : " + reason
                            : $"{updated.Notes}\n[ANNULÉE le {System.DateTime.Now:dd/MM/yyyy}] Motif : {reason}";

                        db.SaveChanges();
                        // The sync request is made only when the order was found and saved.
                        CloudSync.RequestCatalogSync(false);
                    }

                    // Logs the session user's Nom, or Utilisateur when no one is signed in.
                    LoggerService.LogInfo($"Commande {order.Numero} annulée par {CurrentSession.CurrentUser?.Nom ?? "Utilisateur"}. Motif : {reason}");

                    FeedbackMessage = "La commande " + order.Numero + " a été annulée.";
                    IsSuccessFeedback = true;
                    LoadPurchases();
                    PurchasesChanged?.Invoke();
                }
                catch (System.Exception ex)
                {
                    // An exception from the save, the sync request, the logging or the reload is
                    // shown as error feedback instead of being rethrown.
                    FeedbackMessage = "Erreur lors de l'annulation : " + ex.Message;
                    IsSuccessFeedback = false;
                }
            }
        }
    }

    [RelayCommand]
    public async Task ViewOrderDetailsAsync(PurchaseOrder order)
    {
        if (order is null || ShowOrderDetailsDialogAsync is null) return;
        await ShowOrderDetailsDialogAsync(order);
    }

    [RelayCommand]
    public async Task ExportSingleOrderPdfAsyncCommand(PurchaseOrder order)
    {
        if (order is null) return;
        if (ExportSinglePurchasePdfAsync is not null)
        {
            await ExportSinglePurchasePdfAsync(order);
        }
    }

    [RelayCommand]
    public async Task ExportListPdfAsync()
    {
        if (ExportPurchasesPdfAsync is not null)
        {
            // FilteredOrders holds only the current page, so at most PageSize orders are exported;
            // ToList passes a separate list to the hook.
            var top = FilteredOrders.ToList();
            await ExportPurchasesPdfAsync(top);
        }
    }

    [RelayCommand]
    public async Task OpenSuppliersManagementAsync()
    {
        if (ShowSuppliersDialogAsync is not null)
        {
            await ShowSuppliersDialogAsync();
            LoadPurchases(); // reload in case suppliers were changed
        }
    }

    // ──────────────────────────────────────────────────────────────────────
    // ONGLETS DE LA PAGE « Achats & Dépenses »
    // ──────────────────────────────────────────────────────────────────────
    public bool IsOrdersTab => SelectedTabIndex == 0;
    /// <summary>
    /// There is no flag for index 3; the returns tab is index 4.
    /// </summary>
    public bool IsDebtsTab => SelectedTabIndex == 1;
    public bool IsPaymentsTab => SelectedTabIndex == 2;
    public bool IsReturnsTab => SelectedTabIndex == 4;

    /// <summary>
    /// With no session user both tab rights are true, while CanCreateSupplierReturns below is false
    /// in that case.
    /// </summary>
    public bool CanSeeFinanceTabs => CurrentSession.CurrentUser == null || CurrentSession.CurrentUser.CanAccessSupplierDebts;
    public bool CanSeeReturnsTab => CurrentSession.CurrentUser == null || CurrentSession.CurrentUser.CanAccessSupplierReturns;
    public bool ShowTabSelector => CanSeeFinanceTabs || CanSeeReturnsTab;

    public SupplierDebtsViewModel Debts { get; } = new();
    public SupplierPaymentsViewModel SupplierPayments { get; } = new();
    public SupplierReturnsViewModel SupplierReturns { get; } = new();

    // Créer retour / Payer : branchés par la vue parente.
    public Func<Task<bool>>? ShowNewSupplierReturnDialogAsync { get; set; }
    /// <summary>
    /// PaySupplierAsync calls it with two nulls; a true result reloads the current finance tab.
    /// </summary>
    public Func<int?, string?, Task<bool>>? ShowPaySupplierDialogAsync { get; set; }
    public bool CanCreateSupplierReturns => CurrentSession.CurrentUser?.CanCreateSupplierReturns ?? false;

    public event Action? FinanceChanged;

    /// <summary>
    /// Tab 0 is always allowed, 1 and 2 need finance rights, 4 needs returns rights, and every
    /// other index, including 3, is refused.
    /// </summary>
    private bool CanOpenTab(int index) => index switch
    {
        0 => true,
        1 or 2 => CanSeeFinanceTabs,
        4 => CanSeeReturnsTab,
        _ => false
    };

    [RelayCommand]
    public async Task NewSupplierReturnAsync()
    {
        // Because of short-circuit evaluation, the dialog opens only when the hook is set and the
        // user may create returns.
        var created = ShowNewSupplierReturnDialogAsync is not null && CanCreateSupplierReturns &&
                      await ShowNewSupplierReturnDialogAsync();
        if (created) OnFinanceDataChanged();
    }

    [RelayCommand]
    public void SetTab(string? tab)
    {
        // The tab arrives as a string command parameter; a non-numeric or refused value leaves the
        // tab unchanged.
        if (int.TryParse(tab, out int index) && CanOpenTab(index)) SelectedTabIndex = index;
    }

    /// <summary>
    /// Returns the load task of the selected child; tab 0 has nothing to load here because orders
    /// come from LoadPurchases.
    /// </summary>
    private Task LoadCurrentFinanceTabAsync() => SelectedTabIndex switch
    {
        1 => Debts.SafeLoadAsync(),
        2 => SupplierPayments.SafeLoadAsync(),
        4 => SupplierReturns.SafeLoadAsync(),
        _ => Task.CompletedTask
    };

    public void RefreshFinanceTabs()
    {
        // Changing the tab here already starts a load through OnSelectedTabIndexChanged; the task
        // is discarded, so the method returns before data arrives.
        if (!CanOpenTab(SelectedTabIndex)) SelectedTabIndex = 0;
        _ = LoadCurrentFinanceTabAsync();
    }

    private void OnFinanceDataChanged()
    {
        // Reloads the visible finance tab without awaiting it, then notifies the parent at once.
        _ = LoadCurrentFinanceTabAsync();
        FinanceChanged?.Invoke();
    }

    partial void OnSelectedTabIndexChanged(int value)
    {
        // Loads the selected child's data each time the tab changes, so a tab is fetched again on
        // every entry.
        _ = LoadCurrentFinanceTabAsync();
    }

    [RelayCommand]
    public async Task PaySupplierAsync()
    {
        // Requires finance rights; the nulls open the payment dialog without a preselected
        // supplier or context.
        if (ShowPaySupplierDialogAsync is null || !CanSeeFinanceTabs) return;
        if (await ShowPaySupplierDialogAsync(null, null)) OnFinanceDataChanged();
    }
}
