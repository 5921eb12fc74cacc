/*
 * Backs the supplier list screen: filters, sort and paging, headline counts, a detail panel for
 * the selected supplier, and the suspend, archive, delete and payment actions. Each filter or sort
 * change goes back to page 1 and reloads, and LoadSuppliersAsync copies every filter value before
 * running the queries on a background thread with its own AppDbContext. A version counter drops
 * results that arrive after a newer load has started, and the detail panel uses its own counter in
 * the same way. Dialogs, confirmation, export and navigation are delegates set by the view, and a
 * command whose delegate is null does nothing. Status changes check the permission and any
 * blocking data, ask for confirmation, save, request a cloud snapshot refresh, log, and reload.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Cloud;
using Avalonia.Threading;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class SuppliersViewModel : ViewModelBase
{
    /// <summary>
    /// Serves both as the first entry of Countries and as the value meaning no country filter;
    /// LoadSuppliersAsync compares against it by value.
    /// </summary>
    private const string AllCountries = "Tous les pays";

    /// <summary>
    /// True while SyncCountries rewrites Countries and SelectedCountry, so OnSelectedCountryChanged
    /// does not start a reload for those writes.
    /// </summary>
    private bool _syncingCountries;
    /// <summary>
    /// Incremented when each load starts; a load whose captured number no longer matches when its
    /// background work ends discards its results, so with overlapping loads only the latest one
    /// writes to the collections.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// Same stale-result guard as _loadVersion, applied to the detail panel loaded for each new
    /// selection.
    /// </summary>
    private int _detailsVersion;

    [ObservableProperty] private string _searchText = string.Empty;
    /// <summary>
    /// 0 shows suppliers that are not archived, 1 active ones, 2 suspended ones, and any other
    /// value shows archived suppliers, whether archived by flag or by status.
    /// </summary>
    [ObservableProperty] private int _filterIndex;
    [ObservableProperty] private string _selectedCountry = AllCountries;
    [ObservableProperty] private string _domainFilter = string.Empty;
    /// <summary>
    /// The default must match the first entry of PaymentTerms exactly, because that string is what
    /// turns the payment filter off.
    /// </summary>
    [ObservableProperty] private string _paymentFilter = "Toutes les conditions";
    [ObservableProperty] private bool _hasOpenOrdersFilter;
    [ObservableProperty] private bool _hasLateOrdersFilter;
    [ObservableProperty] private bool _hasBalanceFilter;
    [ObservableProperty] private DateTimeOffset? _lastOrderBefore;
    [ObservableProperty] private DateTimeOffset? _lastOrderAfter;
    [ObservableProperty] private bool _showAdvancedFilters;
    /// <summary>
    /// Expected to be one of SortOptions; any other value falls back to ordering by name.
    /// </summary>
    [ObservableProperty] private string _sortColumn = "Nom";
    [ObservableProperty] private bool _sortDescending;

    /// <summary>
    /// 1-based page number; the query skips (CurrentPage - 1) * PageSize rows.
    /// </summary>
    [ObservableProperty] private int _currentPage = 1;
    [ObservableProperty] private int _pageSize = 10;
    [ObservableProperty] private int _totalFilteredCount;
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private int _activeCount;
    /// <summary>
    /// Set to an empty string when there are no non-archived suppliers, which avoids a division by
    /// zero.
    /// </summary>
    [ObservableProperty] private string _activeRatioText = "0 % du total";
    [ObservableProperty] private int _createdThisMonth;
    [ObservableProperty] private int _openOrderCount;
    [ObservableProperty] private int _openSupplierCount;
    [ObservableProperty] private int _lateOrderCount;

    [ObservableProperty] private SupplierRow? _selectedSupplier;
    [ObservableProperty] private int _supplierOrderCount;
    [ObservableProperty] private int _supplierOpenOrderCount;
    [ObservableProperty] private int _supplierReceivedOrderCount;
    [ObservableProperty] private decimal _supplierTotalAmount;
    /// <summary>
    /// The dash is shown whenever no lead time or order date can be computed, and it is also the
    /// reset value while details load.
    /// </summary>
    [ObservableProperty] private string _supplierAverageLeadTime = "—";
    [ObservableProperty] private string _supplierLastOrderDate = "—";

    /// <summary>
    /// Computed from SupplierTotalAmount; LoadSelectedDetailsAsync raises its change notification
    /// explicitly after setting the amount.
    /// </summary>
    public string SupplierTotalAmountDisplay => AppConfig.FormatAmount(SupplierTotalAmount);

    [ObservableProperty] private string _feedbackMessage = string.Empty;
    /// <summary>
    /// The initial text matches what LoadSuppliersAsync writes for an empty result.
    /// </summary>
    [ObservableProperty] private string _rangeDisplay = "Affichage de 0 à 0 sur 0 fournisseurs";
    [ObservableProperty] private bool _hasNoSuppliers;
    [ObservableProperty] private bool _hasNoResults;
    [ObservableProperty] private bool _hasSelection;
    [ObservableProperty] private int _selectedCount;
    [ObservableProperty] private bool _hasSelectedSuppliers;
    [ObservableProperty] private bool _hasNextPage;
    [ObservableProperty] private bool _hasPreviousPage;

    /// <summary>
    /// Not notified automatically; OnExportSelectionChanged and ClearSelection raise its change
    /// after updating SelectedCount.
    /// </summary>
    public string SelectionSummary => $"{SelectedCount} fournisseur(s) sélectionné(s)";

    public bool CanEdit => SupplierAuthorization.CanEdit;
    public bool CanManageStatus => SupplierAuthorization.CanManageStatus;
    public bool CanAccess => SupplierAuthorization.CanRead;
    /// <summary>
    /// False when no user is logged in, which also hides balances on rows and disables the balance
    /// filter.
    /// </summary>
    public bool CanViewBalances => CurrentSession.CurrentUser?.CanAccessSupplierDebts == true;
    public bool CanPaySuppliers => CurrentSession.CurrentUser?.CanPaySuppliers == true;
    /// <summary>
    /// Depends on HasSelection, so OnHasSelectionChanged raises its change notification.
    /// </summary>
    public bool ShowBalancePanel => HasSelection && CanViewBalances;

    /// <summary>
    /// Ouvre la boîte « régler un fournisseur », injectée par la vue.
    /// Paramètre : id du fournisseur.
    /// </summary>
    public Func<int?, string?, Task<bool>>? ShowPaySupplierDialogAsync { get; set; }

    [RelayCommand]
    public async Task PaySupplierAsync(SupplierRow? row)
    {
        // With no command parameter the selected supplier is used.
        row ??= SelectedSupplier;
        // Returns without a message when there is no row, the user may not pay suppliers, or the
        // view has not provided the dialog.
        if (row == null || !CanPaySuppliers || ShowPaySupplierDialogAsync == null)
        {
            return;
        }

        // Only a row that shows an outstanding debt opens the dialog; otherwise the user gets a
        // message instead.
        if (!row.HasSoldeDu)
        {
            FeedbackMessage = $"« {row.Name} » n'a aucune dette à régler.";
            return;
        }

        // Passes the supplier id and null as the second argument; the list reloads only when the
        // dialog returns true, so the page's balances are refreshed after a payment.
        if (await ShowPaySupplierDialogAsync(row.Supplier.Id, null))
        {
            await LoadSuppliersAsync();
        }
    }

    // Dialogues injectés par la vue
    public Func<Supplier?, Task<bool>>? ShowAddEditSupplierDialogAsync { get; set; }
    /// <summary>
    /// When null, the suspend, archive and delete commands skip the confirmation step and go ahead
    /// directly.
    /// </summary>
    public Func<string, Task<bool>>? ConfirmAsync { get; set; }
    public Func<string, Task>? ShowMessageAsync { get; set; }
    public Func<Supplier, Task>? ShowSupplierDetailsAsync { get; set; }
    public Func<Supplier, Task>? CreatePurchaseOrderAsync { get; set; }
    public Func<PurchaseOrder, Task>? ShowOrderDetailsAsync { get; set; }
    public Func<Task>? ExportPdfAsync { get; set; }
    public Func<string?, Task>? CopyToClipboardAsync { get; set; }
    public Func<string?, Task>? OpenEmailClientAsync { get; set; }

    // Navigation injectée par la vue
    public Action<bool>? NavigateToPurchases { get; set; }
    /// <summary>
    /// Receives the selected supplier's id, or null when nothing is selected.
    /// </summary>
    public Action<int?>? NavigateToSupplierOrders { get; set; }

    /// <summary>
    /// Notifie que la liste des fournisseurs a changé (ajout, modification).
    /// </summary>
    public event Action? SuppliersChanged;

    /// <summary>
    /// Holds only the rows of the current page; each load clears and refills it.
    /// </summary>
    public ObservableCollection<SupplierRow> FilteredSuppliers { get; } = new();
    /// <summary>
    /// Ids of rows checked for export, kept across page changes and reloads so that rebuilt rows
    /// get their checkbox state back.
    /// </summary>
    private readonly HashSet<int> _selectedIds = new();
    /// <summary>
    /// After each load, starts with AllCountries followed by the sorted distinct countries of
    /// non-archived suppliers.
    /// </summary>
    public ObservableCollection<string> Countries { get; } = new();
    /// <summary>
    /// Up to four most recent non-cancelled orders of the selected supplier.
    /// </summary>
    public ObservableCollection<PurchaseOrder> RecentOrders { get; } = new();
    /// <summary>
    /// When not empty, GetSuppliersForExportAsync exports these rows instead of the current page.
    /// </summary>
    public ObservableCollection<SupplierRow> SelectedSuppliers { get; } = new();

    /// <summary>
    /// The first entry is the marker that disables the payment filter; the others are compared with
    /// the supplier's payment terms exactly.
    /// </summary>
    public string[] PaymentTerms { get; } =
    {
        "Toutes les conditions",
        "Comptant", "15 jours", "30 jours", "45 jours", "60 jours", "Autre"
    };

    public string[] SortOptions { get; } = { "Nom", "Pays", "Statut", "Date de création" };
    /// <summary>
    /// Not notified automatically; the session handlers in the constructor raise its change.
    /// </summary>
    public bool CanImport => Services.Import.ImportService.CanImport(CurrentSession.CurrentUser);

    /// <summary>Import injecté par la fenêtre principale.</summary>
    public Func<Task>? RequestImportAsync { get; set; }

    [RelayCommand]
    private async Task Import()
    {
        // Requires both the import permission and the delegate from the main window.
        if (CanImport && RequestImportAsync != null) await RequestImportAsync();
    }

    public SuppliersViewModel()
    {
        // Ré-évaluer l'import quand la session vient de se (ré)établir
        // (timing au démarrage) ou change (changement de compte).
        var uiDispatcher = Dispatcher.UIThread;
        // UserChanged runs the notification inline when already on the UI thread and posts it to
        // the UI dispatcher otherwise; UserUpdated always posts it.
        CurrentSession.UserChanged += _ => Dispatch(() => OnPropertyChanged(nameof(CanImport)));
        CurrentSession.UserUpdated += _ => uiDispatcher.Post(() => OnPropertyChanged(nameof(CanImport)));
        void Dispatch(Action a) { if (uiDispatcher.CheckAccess()) a(); else uiDispatcher.Post(a); }
        // Starts the first load without awaiting it; LoadSuppliersAsync catches its own exceptions
        // and reports them through FeedbackMessage.
        _ = LoadSuppliersAsync();
    }

    /// <summary>Changer un filtre revient à la page 1 avant de recharger.</summary>
    private Task ReloadFirstPageAsync()
    {
        // Without this reset, a narrower filter could point past the last page: on page 5, a
        // search matching 12 suppliers would skip 40 rows and show nothing. CurrentPage has no
        // change handler, so only the returned load runs.
        CurrentPage = 1;
        return LoadSuppliersAsync();
    }

    /// <summary>
    /// Each keystroke starts a load; the _loadVersion check discards all but the latest result.
    /// </summary>
    partial void OnSearchTextChanged(string value) => _ = ReloadFirstPageAsync();
    partial void OnFilterIndexChanged(int value) => _ = ReloadFirstPageAsync();

    partial void OnSelectedCountryChanged(string value)
    {
        // Vider ou re-synchroniser la liste déroulante ne doit pas relancer un chargement.
        if (_syncingCountries || string.IsNullOrEmpty(value))
        {
            return;
        }

        _ = ReloadFirstPageAsync();
    }

    partial void OnDomainFilterChanged(string value) => _ = ReloadFirstPageAsync();
    partial void OnPaymentFilterChanged(string value) => _ = ReloadFirstPageAsync();
    partial void OnHasOpenOrdersFilterChanged(bool value) => _ = ReloadFirstPageAsync();
    partial void OnHasLateOrdersFilterChanged(bool value) => _ = ReloadFirstPageAsync();
    partial void OnHasBalanceFilterChanged(bool value) => _ = ReloadFirstPageAsync();
    partial void OnLastOrderBeforeChanged(DateTimeOffset? value) => _ = ReloadFirstPageAsync();
    partial void OnLastOrderAfterChanged(DateTimeOffset? value) => _ = ReloadFirstPageAsync();
    partial void OnSortColumnChanged(string value) => _ = ReloadFirstPageAsync();
    partial void OnSortDescendingChanged(bool value) => _ = ReloadFirstPageAsync();
    /// <summary>
    /// Does not reload the list; it only refreshes the detail panel for the new row, including
    /// null.
    /// </summary>
    partial void OnSelectedSupplierChanged(SupplierRow? value) => _ = LoadSelectedDetailsAsync(value);
    partial void OnHasSelectionChanged(bool value) => OnPropertyChanged(nameof(ShowBalancePanel));

    [RelayCommand]
    public async Task LoadSuppliersAsync()
    {
        // Without read permission nothing loads and the collections keep their current content.
        if (!CanAccess)
        {
            return;
        }

        try
        {
            // Every filter value is copied on the calling thread before Task.Run, so the
            // background query sees one consistent set of filters even if the user keeps typing.
            var page = CurrentPage;
            var search = SearchText.Trim();
            // An empty selection, as written briefly by SyncCountries, counts as no country
            // filter.
            var country = string.IsNullOrEmpty(SelectedCountry) ? AllCountries : SelectedCountry;
            var status = FilterIndex;
            var domain = DomainFilter.Trim();
            var payment = PaymentFilter;
            var openFilter = HasOpenOrdersFilter;
            var lateFilter = HasLateOrdersFilter;
            var canViewBalances = CanViewBalances;
            // A checked balance filter is ignored for users who cannot see balances.
            var balanceFilter = HasBalanceFilter && canViewBalances;
            // Keeps only the calendar date of the picked value and drops the time of day.
            DateTime? before = LastOrderBefore?.DateTime.Date;
            DateTime? after = LastOrderAfter?.DateTime.Date;
            var sort = SortColumn;
            var descending = SortDescending;

            // Captured before the background work so the result can be compared with the counter
            // when it returns.
            var version = ++_loadVersion;
            var pageData = await Task.Run(() =>
            {
                // One context per load, disposed when the lambda ends; every query below,
                // including the balance lookup, runs on it.
                using var db = new AppDbContext();

                // Rows are read without tracking because they go to the UI; the status commands
                // reload the entity through a fresh context before saving. The status branches
                // below follow the FilterIndex rules: 0 non-archived, 1 active, 2 suspended,
                // anything else archived.
                IQueryable<Supplier> query = db.Suppliers.AsNoTracking();

                // Par défaut, tous les fournisseurs non archivés
                if (status == 0) query = query.Where(s => !s.IsArchived && s.Statut != "Archivé");
                else if (status == 1) query = query.Where(s => !s.IsArchived && s.Statut == "Actif");
                else if (status == 2) query = query.Where(s => !s.IsArchived && s.Statut == "Suspendu");
                else query = query.Where(s => s.IsArchived || s.Statut == "Archivé");

                // Filtre pays sur la donnée réelle, pas sur le libellé affiché.
                if (country != AllCountries) query = query.Where(s => s.Pays == country);

                // The domain text was trimmed, so whitespace alone does not filter.
                if (domain.Length > 0)
                {
                    query = query.Where(s => s.DomaineActivite.Contains(domain));
                }

                // Compared for exact equality with one of the PaymentTerms values.
                if (payment != "Toutes les conditions")
                {
                    query = query.Where(s => s.ConditionsPaiement == payment);
                }

                if (openFilter)
                {
                    // An order counts as open when its status is En cours or Partielle; the same
                    // pair is used in the headline counts and the detail panel.
                    query = query.Where(s => db.PurchaseOrders
                        .Any(o => o.SupplierId == s.Id && (o.Statut == "En cours" || o.Statut == "Partielle")));
                }

                if (lateFilter)
                {
                    // Late means open with a planned delivery date strictly before today, so an
                    // order due today is not yet late.
                    query = query.Where(s => db.PurchaseOrders
                        .Any(o => o.SupplierId == s.Id
                            && (o.Statut == "En cours" || o.Statut == "Partielle")
                            && o.DateLivraisonPrevue != null
                            && o.DateLivraisonPrevue < DateTime.Today));
                }

                if (balanceFilter)
                {
                    // Keeps suppliers with at least one debt whose remaining amount is positive.
                    query = query.Where(s => db.SupplierDebts
                        .Any(d => d.SupplierId == s.Id && d.Reste > 0));
                }

                if (before.HasValue)
                {
                    // Keeps suppliers that have ordered at least once but not after the date. For
                    // example, with the date 10 March, a supplier with orders on 1 Feb and 20
                    // March is excluded, and a supplier with no orders is excluded too.
                    query = query.Where(s => db.PurchaseOrders.Any(o => o.SupplierId == s.Id)
                        && !db.PurchaseOrders.Any(o => o.SupplierId == s.Id && o.DateCommande > before.Value));
                }

                if (after.HasValue)
                {
                    // Inclusive: an order placed on the chosen date itself matches.
                    query = query.Where(s => db.PurchaseOrders
                        .Any(o => o.SupplierId == s.Id && o.DateCommande >= after.Value));
                }

                // Recherche également les numéros de commande d'achat du fournisseur, pour
                // retrouver un fournisseur directement depuis la saisie d'une commande.
                if (search.Length > 0)
                {
                    // Matches the supplier's own fields, any of its contacts' name, phone or
                    // email, or the number of any of its purchase orders.
                    query = query.Where(s =>
                        s.Name.Contains(search) ||
                        (s.Email != null && s.Email.Contains(search)) ||
                        (s.Telephone != null && s.Telephone.Contains(search)) ||
                        (s.DomaineActivite != null && s.DomaineActivite.Contains(search)) ||
                        (s.NCC != null && s.NCC.Contains(search)) ||
                        s.Contacts.Any(c =>
                            c.Nom.Contains(search) ||
                            (c.Telephone != null && c.Telephone.Contains(search)) ||
                            (c.Email != null && c.Email.Contains(search))) ||
                        db.PurchaseOrders.Any(o => o.SupplierId == s.Id && o.Numero.Contains(search)));
                }

                // Counted after all filters but before ordering and paging; this total drives the
                // range text and HasNextPage. Pays and Statut sort with the name as a tie-break,
                // while name and creation date have no secondary key.
                var totalFiltered = query.Count();

                // Tri et pagination en SQL : seule la page courante est chargée.
                query = sort switch
                {
                    "Pays" when descending => query.OrderByDescending(s => s.Pays).ThenBy(s => s.Name),
                    "Pays" => query.OrderBy(s => s.Pays).ThenBy(s => s.Name),
                    "Statut" when descending => query.OrderByDescending(s => s.Statut).ThenBy(s => s.Name),
                    "Statut" => query.OrderBy(s => s.Statut).ThenBy(s => s.Name),
                    "Date de création" when descending => query.OrderByDescending(s => s.DateCreation),
                    "Date de création" => query.OrderBy(s => s.DateCreation),
                    _ when descending => query.OrderByDescending(s => s.Name),
                    _ => query.OrderBy(s => s.Name)
                };

                // For example, page 3 with PageSize 10 skips 20 rows and takes 10. Contacts are
                // included so the rows can show them; ToList runs the query before the SupplierRow
                // wrappers are built in memory.
                var rows = query
                    .Skip((page - 1) * PageSize)
                    .Take(PageSize)
                    .Include(s => s.Contacts)
                    .ToList()
                    .Select(s => new SupplierRow(s))
                    .ToList();

                // Solde par fournisseur appliqué aux lignes de la page ; exécuté dans
                // le bloc `using` pour réutiliser la connexion.
                if (canViewBalances)
                {
                    // Loads every supplier's balance in one call, waits on this background thread
                    // for it, and then applies it only to the rows of this page.
                    var balances = SupplierDebtService.GetSupplierBalancesAsync(db).GetAwaiter().GetResult();
                    foreach (var row in rows)
                    {
                        // Every row shows the balance column once the user may see balances; a
                        // supplier missing from the dictionary keeps its default values.
                        row.ShowBalance = true;
                        if (balances.TryGetValue(row.Supplier.Id, out var bal))
                        {
                            row.SoldeDu = bal.SoldeDu;
                            row.CreditNonImpute = bal.CreditTotal;
                            row.ProchaineEcheance = bal.ProchaineEcheance;
                        }
                    }
                }

                // First day of the current month; suppliers created since then and not archived
                // make up CreatedThisMonth.
                var monthStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                // Headline counts ignore the current filters. totalCount leaves archived suppliers
                // out and allCount includes them, so an archive containing only archived suppliers
                // still counts as having suppliers. openSuppliers counts distinct non-null
                // supplier ids among open orders.
                var counts = (
                    totalCount: db.Suppliers.Count(s => !s.IsArchived && s.Statut != "Archivé"),
                    activeCount: db.Suppliers.Count(s => !s.IsArchived && s.Statut == "Actif"),
                    allCount: db.Suppliers.Count(),
                    monthCount: db.Suppliers.Count(s => !s.IsArchived && s.DateCreation >= monthStart),
                    openOrders: db.PurchaseOrders.Count(o => o.Statut == "En cours" || o.Statut == "Partielle"),
                    openSuppliers: db.PurchaseOrders
                        .Where(o => o.Statut == "En cours" || o.Statut == "Partielle")
                        .Select(o => o.SupplierId)
                        .Distinct()
                        .Count(id => id != null),
                    lateOrders: db.PurchaseOrders
                        .Count(o => (o.Statut == "En cours" || o.Statut == "Partielle")
                            && o.DateLivraisonPrevue != null
                            && o.DateLivraisonPrevue < DateTime.Today));
                // Countries come only from non-archived suppliers with a non-blank country, sorted
                // and without duplicates, so a country used only by archived suppliers is not
                // offered.
                var countries = db.Suppliers
                    .Where(s => !s.IsArchived && !string.IsNullOrWhiteSpace(s.Pays))
                    .Select(s => s.Pays!)
                    .Distinct()
                    .OrderBy(s => s)
                    .ToList();

                return (rows, totalFiltered, counts.totalCount, counts.activeCount, counts.allCount,
                    counts.monthCount, counts.openOrders, counts.openSuppliers, counts.lateOrders, countries);
            });

            // A newer load started while this one ran, so its results are dropped without touching
            // any property.
            if (version != _loadVersion)
            {
                return;
            }

            // Rows are new objects each time, so the export handler is attached to each one and
            // its checkbox state is restored from _selectedIds.
            FilteredSuppliers.Clear();
            foreach (var row in pageData.rows)
            {
                row.ExportSelectionChanged += OnExportSelectionChanged;
                row.IsSelected = _selectedIds.Contains(row.Supplier.Id);
                FilteredSuppliers.Add(row);
            }

            TotalFilteredCount = pageData.totalFiltered;
            TotalCount = pageData.totalCount;
            ActiveCount = pageData.activeCount;
            // For example, 7 active out of 9 gives 77.78, which rounds to 78 and shows "78 % du
            // total".
            ActiveRatioText = pageData.totalCount == 0
                ? string.Empty
                : $"{Math.Round((decimal)pageData.activeCount / pageData.totalCount * 100):N0} % du total";
            CreatedThisMonth = pageData.monthCount;
            OpenOrderCount = pageData.openOrders;
            OpenSupplierCount = pageData.openSuppliers;
            LateOrderCount = pageData.lateOrders;
            // Passes the country used by this load so that SyncCountries can keep it selected
            // after rebuilding the list.
            SyncCountries(pageData.countries, country);
            // HasNoSuppliers means the table is completely empty, while HasNoResults means
            // suppliers exist but none match the filters.
            HasNoSuppliers = pageData.allCount == 0;
            HasNoResults = pageData.allCount > 0 && pageData.totalFiltered == 0;

            // For example, page 3 with PageSize 10 and 25 matches gives range 21 and end min(30,
            // 25) = 25, and HasNextPage is false because 30 is not below 25.
            var range = pageData.totalFiltered == 0 ? 0 : (page - 1) * PageSize + 1;
            var end = Math.Min(page * PageSize, pageData.totalFiltered);
            RangeDisplay = $"Affichage de {range} à {end} sur {pageData.totalFiltered} fournisseurs";
            HasPreviousPage = page > 1;
            HasNextPage = page * PageSize < pageData.totalFiltered;

            // Keeps the same supplier selected if it is still on the page, otherwise selects the
            // first row, or null when the page is empty; assigning it loads the detail panel.
            var priorSelectionId = SelectedSupplier?.Supplier.Id;
            SelectedSupplier = FilteredSuppliers.FirstOrDefault(r => r.Supplier.Id == priorSelectionId)
                ?? FilteredSuppliers.FirstOrDefault();
        }
        catch (Exception ex)
        {
            // On failure, only the message is set; the collections and counts keep the values from
            // the previous load.
            FeedbackMessage = "Erreur de chargement des fournisseurs : " + ex.Message;
        }
    }

    /// <summary>
    /// Rebuilds the country list and restores the selection; it returns early when both already
    /// match, so most reloads cause no change.
    /// </summary>
    public void SyncCountries(IEnumerable<string> countries, string selected)
    {
        var values = new[] { AllCountries }.Concat(countries).ToList();
        if (Countries.SequenceEqual(values) && SelectedCountry == selected)
        {
            return;
        }

        // The selected country may no longer be listed, for example when its last non-archived
        // supplier was archived.
        var selectionKnown = values.Contains(selected);

        // Liste et sélection sont écrites en bloc, sans relancer de chargement
        // pendant la resynchronisation.
        _syncingCountries = true;
        try
        {
            // The list is replaced only when its content differs.
            if (!Countries.SequenceEqual(values))
            {
                Countries.Clear();
                foreach (var v in values) Countries.Add(v);
            }

            if (selectionKnown)
            {
                // Repartir d'une sélection vide force la liste déroulante à
                // reprendre la valeur après le remplacement de ses éléments.
                SelectedCountry = string.Empty;
                SelectedCountry = selected;
            }
        }
        finally
        {
            _syncingCountries = false;
        }

        // This write is outside the sync flag on purpose: falling back to AllCountries raises
        // OnSelectedCountryChanged, which reloads page 1 without the vanished country filter.
        if (!selectionKnown)
        {
            SelectedCountry = AllCountries;
        }
    }

    /// <summary>
    /// Keeps _selectedIds in line with the row checkboxes; adding an id that is already there
    /// changes nothing, so the count stays correct.
    /// </summary>
    private void OnExportSelectionChanged(SupplierRow row, bool selected)
    {
        if (selected)
        {
            _selectedIds.Add(row.Supplier.Id);
        }
        else
        {
            _selectedIds.Remove(row.Supplier.Id);
        }

        SelectedCount = _selectedIds.Count;
        HasSelectedSuppliers = SelectedCount > 0;
        OnPropertyChanged(nameof(SelectionSummary));
    }

    [RelayCommand]
    public void ToggleCurrentPageSelection()
    {
        if (FilteredSuppliers.Count == 0)
        {
            return;
        }

        // If any row on the page is unchecked, every row gets checked; only when all are already
        // checked does the toggle uncheck them all.
        var selectAll = FilteredSuppliers.Any(row => !row.IsSelected);
        foreach (var row in FilteredSuppliers)
        {
            row.IsSelected = selectAll;
        }
    }

    [RelayCommand]
    public void ClearSelection()
    {
        // Also forgets ids checked on other pages, not only the rows shown.
        _selectedIds.Clear();
        foreach (var row in FilteredSuppliers)
        {
            row.IsSelected = false;
        }

        SelectedCount = 0;
        HasSelectedSuppliers = false;
        OnPropertyChanged(nameof(SelectionSummary));
    }

    private async Task LoadSelectedDetailsAsync(SupplierRow? row)
    {
        // Resets the panel at once so the previous supplier's figures never show while the new
        // ones load.
        var version = ++_detailsVersion;
        HasSelection = row != null;
        RecentOrders.Clear();
        SupplierOrderCount = SupplierOpenOrderCount = SupplierReceivedOrderCount = 0;
        SupplierTotalAmount = 0m;
        SupplierAverageLeadTime = SupplierLastOrderDate = "—";

        if (row == null)
        {
            return;
        }

        // Cancelled orders are left out of every figure; the list is sorted newest first, which
        // the Take(4) and FirstOrDefault below rely on.
        var details = await Task.Run(() =>
        {
            using var db = new AppDbContext();
            var orders = db.PurchaseOrders.AsNoTracking()
                .Where(o => o.SupplierId == row.Supplier.Id && o.Statut != "Annulée")
                .OrderByDescending(o => o.DateCommande)
                .ToList();

            // Délai de livraison : un délai n'existe que pour une commande reçue.
            var received = orders.Where(o => o.Statut == "Reçue").ToList();
            // For each received order, the lead time is the number of days from the order date to
            // its latest reception date, and orders without any reception are skipped. For
            // example, ordered on 2 May and last received on 9 May gives 7 days. The lookup runs
            // one query per received order.
            var leadTimes = received
                .Select(o => new
                {
                    o.DateCommande,
                    Last = db.PurchaseReceptions.Where(r => r.PurchaseOrderId == o.Id).Max(r => (DateTime?)r.DateReception)
                })
                .Where(x => x.Last.HasValue)
                .Select(x => (x.Last!.Value.Date - x.DateCommande.Date).TotalDays)
                .ToList();

            // LastOrdered formats the newest order date as day-first or ISO depending on
            // AppConfig.DateFormat.
            return new
            {
                Orders = orders.Take(4).ToList(),
                Total = orders.Count,
                Received = received.Count,
                Open = orders.Count(o => o.Statut == "En cours" || o.Statut == "Partielle"),
                Amount = orders.Sum(o => o.TotalTTC),
                AverageLeadTime = leadTimes.Count == 0 ? "—" : $"{leadTimes.Average():N0} jours",
                LastOrdered = orders.FirstOrDefault()?.DateCommande.ToString(AppConfig.DateFormat == "DD/MM/YYYY" ? "dd/MM/yyyy" : "yyyy-MM-dd") ?? "—"
            };
        });

        // The selection changed again during the query, so these details belong to an older row
        // and are dropped.
        if (version != _detailsVersion)
        {
            return;
        }

        foreach (var order in details.Orders)
        {
            RecentOrders.Add(order);
        }

        SupplierOrderCount = details.Total;
        SupplierReceivedOrderCount = details.Received;
        SupplierOpenOrderCount = details.Open;
        SupplierTotalAmount = details.Amount;
        SupplierAverageLeadTime = details.AverageLeadTime;
        SupplierLastOrderDate = details.LastOrdered;
        // SupplierTotalAmountDisplay is computed, so its change has to be raised by hand after the
        // amount is set.
        OnPropertyChanged(nameof(SupplierTotalAmountDisplay));
    }

    [RelayCommand]
    public async Task NextPageAsync()
    {
        // Relies on the flags written by the last completed load.
        if (!HasNextPage)
        {
            return;
        }

        CurrentPage++;
        await LoadSuppliersAsync();
    }

    [RelayCommand]
    public async Task PreviousPageAsync()
    {
        if (!HasPreviousPage)
        {
            return;
        }

        CurrentPage--;
        await LoadSuppliersAsync();
    }

    [RelayCommand]
    public void SelectSupplier(SupplierRow? row)
    {
        SelectedSupplier = row;
    }

    [RelayCommand]
    public async Task AddSupplierAsync()
    {
        // Passing null opens the dialog in add mode.
        await EditSupplierAsync(null);
    }

    [RelayCommand]
    public async Task EditSupplierAsync(SupplierRow? row)
    {
        if (!CanEdit || ShowAddEditSupplierDialogAsync == null)
        {
            return;
        }

        // Reloads and raises SuppliersChanged only when the dialog reports a save.
        if (await ShowAddEditSupplierDialogAsync(row?.Supplier))
        {
            await LoadSuppliersAsync();
            SuppliersChanged?.Invoke();
        }
    }

    [RelayCommand]
    public async Task ViewDetailsAsync()
    {
        if (SelectedSupplier != null && ShowSupplierDetailsAsync != null)
        {
            await ShowSupplierDetailsAsync(SelectedSupplier.Supplier);
        }
    }

    [RelayCommand]
    public async Task ViewDetailsForRowAsync(SupplierRow? row)
    {
        if (row != null && ShowSupplierDetailsAsync != null)
        {
            await ShowSupplierDetailsAsync(row.Supplier);
        }
    }

    [RelayCommand]
    public async Task NewOrderAsync()
    {
        // Orders can be created only for an active, non-archived supplier by a user who may edit.
        if (!CanEdit || SelectedSupplier == null || SelectedSupplier.Supplier.Statut != "Actif" || SelectedSupplier.Supplier.IsArchived)
        {
            return;
        }

        if (CreatePurchaseOrderAsync != null)
            await CreatePurchaseOrderAsync(SelectedSupplier.Supplier);
    }

    [RelayCommand]
    public async Task NewOrderForRowAsync(SupplierRow? row)
    {
        // A null row makes the status comparison true, so the method returns before the later
        // dereferences.
        if (!CanEdit || row?.Supplier.Statut != "Actif" || row.Supplier.IsArchived)
        {
            return;
        }

        if (CreatePurchaseOrderAsync != null)
            await CreatePurchaseOrderAsync(row.Supplier);
    }

    [RelayCommand]
    public async Task OpenRecentOrderAsync(PurchaseOrder order)
    {
        // The order comes from RecentOrders and was read without tracking.
        if (order != null && ShowOrderDetailsAsync != null)
        {
            await ShowOrderDetailsAsync(order);
        }
    }

    /// <summary>Fournisseurs de l'export PDF : la sélection, sinon les lignes affichées.</summary>
    public Task<List<Supplier>> GetSuppliersForExportAsync(AppDbContext db)
    {
        // Uses the checked rows or, failing that, only the current page rather than every filtered
        // page; the suppliers are reread from the database with contacts and sorted by name, so an
        // id deleted since then is simply absent.
        var ids = (SelectedSuppliers.Count > 0 ? SelectedSuppliers : FilteredSuppliers).Select(r => r.Supplier.Id).ToList();
        return db.Suppliers.AsNoTracking().Include(s => s.Contacts)
            .Where(s => ids.Contains(s.Id)).OrderBy(s => s.Name).ToListAsync();
    }

    [RelayCommand]
    public async Task ExportAsync()
    {
        if (ExportPdfAsync != null)
        {
            await ExportPdfAsync();
        }
    }

    [RelayCommand]
    public async Task CopyPhoneAsync()
    {
        if (SelectedSupplier != null && CopyToClipboardAsync != null)
        {
            // The phone value is passed as is, including null.
            await CopyToClipboardAsync(SelectedSupplier.Phone);
        }
    }

    [RelayCommand]
    public async Task WriteEmailAsync()
    {
        // A blank or missing email does not open the mail client.
        var email = SelectedSupplier?.Email;
        if (!string.IsNullOrWhiteSpace(email) && OpenEmailClientAsync != null)
        {
            await OpenEmailClientAsync(email);
        }
    }

    // Raccourcis du panneau détail vers les autres vues
    [RelayCommand]
    public void OpenOpenOrders() => NavigateToPurchases?.Invoke(false);

    /// <summary>
    /// Opens the purchases view with true for late orders; OpenOpenOrders passes false for open
    /// ones.
    /// </summary>
    [RelayCommand]
    public void OpenLateOrders() => NavigateToPurchases?.Invoke(true);

    /// <summary>
    /// Passes null when nothing is selected.
    /// </summary>
    [RelayCommand]
    public void ViewAllOrders() => NavigateToSupplierOrders?.Invoke(SelectedSupplier?.Supplier.Id);

    [RelayCommand]
    public void ToggleAdvancedFilters()
    {
        ShowAdvancedFilters = !ShowAdvancedFilters;
    }

    [RelayCommand]
    public void ToggleSortDirection()
    {
        // Changing the direction reloads page 1 through OnSortDescendingChanged.
        SortDescending = !SortDescending;
    }

    [RelayCommand]
    public async Task ToggleSuspendAsync(SupplierRow? row)
    {
        if (row == null)
        {
            return;
        }

        try
        {
            // Permission is checked by exception; without it the command returns without any
            // message.
            SupplierAuthorization.RequireStatusManagement();
        }
        catch (UnauthorizedAccessException)
        {
            return;
        }

        var supplier = row.Supplier;
        // Toggles between Suspendu and Actif: a suspended supplier is reactivated, and any other
        // status gets suspended.
        var suspend = supplier.Statut != "Suspendu";
        if (ConfirmAsync != null && !await ConfirmAsync($"Voulez-vous {(suspend ? "suspendre" : "réactiver")} « {supplier.Name} » ?"))
        {
            return;
        }

        // The row's supplier was read without tracking, so it is loaded again here in a tracked
        // context before being changed.
        using var db = new AppDbContext();
        var current = await db.Suppliers.FindAsync(supplier.Id);
        if (current == null)
        {
            return;
        }

        current.Statut = suspend ? "Suspendu" : "Actif";
        db.SaveChanges();
        // Requests a refresh of the dashboard and payables snapshots after the change has been
        // saved.
        CloudSync.RequestSnapshotRefresh(new[] { "dashboard", "payables" }, null, false);

        LoggerService.LogInfo($"Fournisseur {(suspend ? "suspendu" : "réactivé")}: {current.Name} par {CurrentSession.CurrentUser?.Nom ?? "Utilisateur"}");
        await LoadSuppliersAsync();
    }

    [RelayCommand]
    public async Task ToggleArchiveAsync(SupplierRow? row)
    {
        if (row == null)
        {
            return;
        }

        try
        {
            SupplierAuthorization.RequireStatusManagement();
        }
        catch (UnauthorizedAccessException)
        {
            return;
        }

        var supplier = row.Supplier;
        // Archives only when neither the flag nor the status says archived; otherwise the command
        // reactivates.
        var archive = !supplier.IsArchived && supplier.Statut != "Archivé";

        using var db = new AppDbContext();

        if (archive)
        {
            // Archiver un fournisseur n'est pas un simple changement d'affichage :
            // avec des commandes à terminer ou de l'argent encore dû, le
            // mouvement retirerait son solde du radar et emporterait le suivi.
            var openOrders = db.PurchaseOrders
                .Where(o => o.SupplierId == supplier.Id && (o.Statut == "En cours" || o.Statut == "Partielle"))
                .Select(o => o.Numero)
                .ToList();
            if (openOrders.Count > 0)
            {
                FeedbackMessage = "Archivage refusé : commandes à terminer — "
                    + string.Join(", ", openOrders);
                return;
            }

            // Dette : SoldeDu d'abord, puis un crédit non imputé (SoldeNet) qui
            // disparaîtrait lui aussi du radar à l'archivage.
            var balance = await SupplierDebtService.GetSupplierBalanceAsync(db, supplier.Id);
            // Any nonzero amount owed blocks archiving, whatever its sign.
            if (balance.SoldeDu != 0)
            {
                FeedbackMessage =
                    $"Archivage refusé : il reste {AppConfig.FormatAmount(balance.SoldeDu)} de dettes "
                    + $"envers « {supplier.Name} ». Réglez-les ou compensez-les avant de l'archiver.";
                return;
            }
            if (balance.SoldeNet != 0)
            {
                FeedbackMessage =
                    $"Archivage refusé : « {supplier.Name} » vous doit un crédit non imputé de "
                    + $"{AppConfig.FormatAmount(balance.CreditTotal)}. Faites-vous rembourser avant de l'archiver.";
                return;
            }
        }

        // Confirmation is asked only after the blocking checks, so a refused archive never prompts
        // the user.
        if (ConfirmAsync != null && !await ConfirmAsync($"Voulez-vous {(archive ? "archiver" : "réactiver")} « {supplier.Name} » ?"))
        {
            return;
        }

        // Uses the same context as the checks above.
        var current = await db.Suppliers.FindAsync(supplier.Id);
        if (current == null)
        {
            return;
        }

        // Reactivating always sets Actif, even if the supplier was suspended before it was
        // archived.
        current.Statut = archive ? "Archivé" : "Actif";
        current.IsArchived = archive;
        db.SaveChanges();
        CloudSync.RequestSnapshotRefresh(new[] { "dashboard", "payables" }, null, false);

        LoggerService.LogInfo($"Fournisseur {(archive ? "archivé" : "réactivé")}: {current.Name} par {CurrentSession.CurrentUser?.Nom ?? "Utilisateur"}");
        await LoadSuppliersAsync();
    }

    [RelayCommand]
    public Task ToggleArchiveSupplierAsync(SupplierRow? row)
    {
        // Another command name that runs the same archive toggle.
        return ToggleArchiveAsync(row);
    }

    [RelayCommand]
    public async Task DeleteSupplierAsync(SupplierRow? row)
    {
        if (row == null)
        {
            return;
        }

        try
        {
            SupplierAuthorization.RequireStatusManagement();
        }
        catch (UnauthorizedAccessException)
        {
            return;
        }

        using var db = new AppDbContext();
        var supplier = await db.Suppliers.FindAsync(row.Supplier.Id);
        if (supplier == null)
        {
            return;
        }

        // The checks stop at the first match: orders, then expenses, then payments.
        var hasOrders = await db.PurchaseOrders.AnyAsync(o => o.SupplierId == supplier.Id);
        if (!hasOrders)
        {
            hasOrders = await db.Expenses.AnyAsync(x => x.SupplierId == supplier.Id);
        }
        if (!hasOrders)
        {
            // Un règlement manuel n'est rattaché à aucune commande mais doit
            // survivre à la suppression du fournisseur.
            hasOrders = await db.SupplierPayments.AnyAsync(p => p.SupplierId == supplier.Id);
        }
        // A product counts as linked by supplier id or by an exact match on the supplier's name.
        var hasProduct = await db.Products.AnyAsync(p => p.SupplierId == supplier.Id || p.SupplierName == supplier.Name);

        if (hasOrders || hasProduct)
        {
            FeedbackMessage = "Suppression impossible : ce fournisseur est lié à une commande, une dépense, un règlement ou un produit. Archivez-le plutôt.";
            return;
        }

        if (ConfirmAsync != null && !await ConfirmAsync($"Supprimer définitivement « {supplier.Name} » ? Cette action est irréversible."))
        {
            return;
        }

        // Reached only when nothing references the supplier and the user has confirmed.
        db.Suppliers.Remove(supplier);
        await db.SaveChangesAsync();
        CloudSync.RequestSnapshotRefresh(new[] { "dashboard", "payables" }, null, false);

        LoggerService.LogInfo($"Fournisseur supprimé: {supplier.Name} par {CurrentSession.CurrentUser?.Nom ?? "Utilisateur"}");
        await LoadSuppliersAsync();
    }
}
