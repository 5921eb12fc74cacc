/*
 * Backs a paged customer list: it loads headline counts and amounts owed, then filters, sorts and
 * pages the customers, leaving out the one named "Client comptant". Each load opens its own
 * AppDbContext and merges per-customer figures from BusinessMetricsService with opening
 * receivables from OpeningBalanceService, then copies them onto the loaded Customer objects.
 * Changes to search, filter, sort or page reach LoadCustomersPageAsync through generated change
 * hooks; it runs one load at a time and reruns once if more changes came in. Dialogs,
 * confirmations and exports are delegates the view assigns, and commands check the user's rights,
 * call them, then reload and raise CustomerChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services.Reports;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Cloud;
using Mon_Gestionnaire_Pro.Services.Import;
using Mon_Gestionnaire_Pro.Services.Commissioning;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class CustomersViewModel : ViewModelBase
    {
        /// <summary>
        /// The generated SearchText property calls OnSearchTextChanged only when the value really
        /// changes, so assigning the same text again starts no load.
        /// </summary>
        [ObservableProperty] private string _searchText = string.Empty;
        [ObservableProperty] private int _selectedFilterIndex = 0; // 0: Tous, 1: Soldé dû, 2: Archivés
        [ObservableProperty] private int _selectedSortIndex = 0;   // 0: Nom A-Z, 1: Nom Z-A, 2: Solde Dû Décroissant, 3: CA réalisé Décroissant, 4: Date création décroissante

        // Pagination State
        [ObservableProperty] private int _currentPage = 1;
        /// <summary>
        /// Used both for TotalPages and for the Skip/Take that cuts the page, so these two always
        /// agree on page boundaries.
        /// </summary>
        [ObservableProperty] private int _pageSize = 10;
        [ObservableProperty] private int _totalFilteredCount = 0;
        [ObservableProperty] private int _totalPages = 1;
        /// <summary>
        /// Rewritten by UpdatePaginationState after every load; the initial text only shows before
        /// the first load ends.
        /// </summary>
        [ObservableProperty] private string _paginationText = "Affichage de 0 à 0 sur 0 clients";
        [ObservableProperty] private bool _canGoPrevious = false;
        [ObservableProperty] private bool _canGoNext = false;

        // KPIs & UI State
        [ObservableProperty] private int _totalClientsActifsCount = 0;
        /// <summary>
        /// Counts only active customers other than "Client comptant" whose merged amount due is
        /// above zero; see LoadKpisAsync.
        /// </summary>
        [ObservableProperty] private int _clientsAvecSoldeDuCount = 0;
        [ObservableProperty] private decimal _totalSoldesDus = 0;

        /// <summary>
        /// Computed from TotalSoldesDus and not generated, so it gets no change notice of its own;
        /// LoadKpisAsync raises one by hand.
        /// </summary>
        public string TotalSoldesDusDisplay => AppConfig.FormatAmount(TotalSoldesDus);

        [ObservableProperty] private int _nouveauxClientsMoisCount = 0;
        [ObservableProperty] private bool _isLoading = false;
        [ObservableProperty] private bool _hasNoCustomersOverall = false;
        [ObservableProperty] private bool _hasNoResultsFound = false;
        [ObservableProperty] private string _feedbackMessage = string.Empty;
        /// <summary>
        /// Replaced by the matching instance after every load, because each load builds new
        /// Customer objects from the database.
        /// </summary>
        [ObservableProperty] private Customer? _selectedCustomer;

        // Visibilité des actions selon le profil de l'utilisateur courant.
        public bool CanCreateCustomer => CurrentSession.CurrentUser?.CanCreateCustomers ?? true;
        /// <summary>
        /// Each right falls back to true when no user is logged in, so every action stays open in
        /// that case.
        /// </summary>
        public bool CanEditCustomer => CurrentSession.CurrentUser?.CanEditCustomers ?? true;
        public bool CanArchiveCustomer => CurrentSession.CurrentUser?.CanArchiveCustomers ?? true;
        public bool CanCashPayment => CurrentSession.CurrentUser?.CanEncaisserReglements ?? true;
        public bool CanExportCustomers => CurrentSession.CurrentUser?.CanExportCustomers ?? true;

        /// <summary>
        /// Called with null to create and with a customer to edit; a non-null result is treated as
        /// a saved customer and triggers a reload.
        /// </summary>
        public Func<Customer?, Task<Customer?>>? ShowAddEditCustomerDialogAsync { get; set; }
        public Func<Customer, Task>? ShowCustomerDetailDialogAsync { get; set; }
        /// <summary>
        /// A non-null receipt means a payment was recorded; the receipt is then passed on to
        /// ShowReceiptSuccessDialogAsync.
        /// </summary>
        public Func<Customer, Task<PaymentReceiptModel?>>? ShowCustomerPaymentDialogAsync { get; set; }
        public Func<PaymentReceiptModel, Task>? ShowReceiptSuccessDialogAsync { get; set; }
        public Func<Customer, Task>? ExportCustomerStatementPdfAsync { get; set; }
        public Func<IReadOnlyList<Customer>, string, Task>? ExportCustomersListPdfAsync { get; set; }

        /// <summary>
        /// When left null, ToggleCustomerStatusAsync goes ahead without asking.
        /// </summary>
        public Func<string, Task<bool>>? ConfirmAsync { get; set; }
        public Func<string, Task>? ShowMessageAsync { get; set; }
        public Action<Customer>? RequestNewSaleForCustomer { get; set; }

        /// <summary>
        /// Raised after a create, an edit, a status toggle or a payment, and only after the reload
        /// that follows it has finished.
        /// </summary>
        public event Action? CustomerChanged;

        /// <summary>
        /// One flag, not a counter: three changes made during a single load still lead to just one
        /// extra load.
        /// </summary>
        private bool _reloadPending;

        // Every filtered customer of the last load, in list order and with its statistics: the
        // page is cut from it, and the PDF export takes it whole.
        private List<Customer> _allFilteredCustomers = new();

        /// <summary>
        /// Holds only the current page; it is cleared and refilled in place, so bindings to this
        /// one instance stay valid.
        /// </summary>
        public ObservableCollection<Customer> FilteredCustomers { get; } = new();

        public CustomersViewModel()
        {
            // The dispatcher is captured here, so the UserChanged handler can tell later whether
            // it runs on the UI thread.
            var uiDispatcher = Dispatcher.UIThread;
            CurrentSession.UserChanged += _ =>
            {
                // UserChanged may be raised from another thread; the notice for CanImport is then
                // posted to the UI thread instead of being raised directly.
                if (uiDispatcher.CheckAccess())
                {
                    OnPropertyChanged(nameof(CanImport));
                    return;
                }
                uiDispatcher.Post(() => OnPropertyChanged(nameof(CanImport)));
            };

            // Starts the first load without waiting for it; the constructor returns while the
            // queries are still running.
            LoadAllDataAsync();
        }

        public Func<Task>? RequestImportAsync { get; set; }
        public Func<Task>? OpenRemindersAsync { get; set; }

        [RelayCommand]
        private async Task OpenReminders()
        {
            // The reload below runs whether or not a reminders handler was set.
            if (OpenRemindersAsync != null)
                await OpenRemindersAsync();
            // Rafraîchit les données après la gestion des rappels.
            await LoadAllDataAsync();
        }

        /// <summary>
        /// Reads the current user on each access, which is why the constructor re-announces it
        /// whenever the session user changes.
        /// </summary>
        public bool CanImport => ImportService.CanImport(CurrentSession.CurrentUser);

        [RelayCommand]
        private async Task Import()
        {
            if (!CanImport) return;
            // The toolkit exposes this method as ImportCommand; without a handler the command does
            // nothing.
            if (RequestImportAsync != null) await RequestImportAsync();
        }

        public async Task LoadAllDataAsync()
        {
            // KPIs are awaited first, so the page load starts only after the KPI context has been
            // disposed.
            await LoadKpisAsync();
            await LoadCustomersPageAsync();
        }

        public async Task LoadKpisAsync()
        {
            try
            {
                // Each load uses a short-lived context of its own, so no tracked entities carry
                // over between loads.
                using var db = new AppDbContext();

                // Calcul des statistiques globales via SQL optimisé
                // Le client comptant est exclu : il gonfle artificiellement chaque KPI client
                TotalClientsActifsCount = await db.Customers.CountAsync(c => c.Nom != "Client comptant" && c.Actif);

                // Based on the local clock; a customer created on the first of the month at 00:00
                // already counts.
                var startOfMonth = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
                // Unlike the active count, this one includes customers that have since been
                // archived.
                NouveauxClientsMoisCount = await db.Customers.CountAsync(c => c.Nom != "Client comptant" && c.DateCreation >= startOfMonth);

                // Le solde dû consolide les ventes et les soldes d'ouverture à recevoir.
                var customerStats = await BusinessMetricsService.GetCustomerStatsAsync(db);
                var openingDue = await OpeningBalanceService.GetReceivableTotalsAsync(db);
                // Sales dues (Item1 id, Item3 amount) and opening receivables are combined per
                // customer. Example: customer 7 owes 30 000 on sales and 20 000 opening, giving 50
                // 000. A customer whose sum is zero or negative is dropped.
                var dueSales = customerStats.Select(s => new { CustomerId = s.Item1, Due = s.Item3 })
                    .Concat(openingDue.Select(o => new { CustomerId = o.Key, Due = o.Value }))
                    .GroupBy(x => x.CustomerId)
                    .Select(g => new { CustomerId = g.Key, Due = g.Sum(x => x.Due) })
                    .Where(x => x.Due > 0)
                    .ToList();

                // Sums every customer with a positive merged due; this total is not limited to
                // active customers, unlike the count below.
                TotalSoldesDus = dueSales.Sum(x => x.Due);
                // Needed because TotalSoldesDusDisplay is derived and would otherwise keep showing
                // the old amount.
                OnPropertyChanged(nameof(TotalSoldesDusDisplay));

                // Nombre de clients actifs sans cash client
                var activeCustIds = await db.Customers.Where(c => c.Nom != "Client comptant" && c.Actif).Select(c => c.Id).ToListAsync();
                // Both filters are applied in memory against the id list loaded just above.
                ClientsAvecSoldeDuCount = dueSales.Count(x => activeCustIds.Contains(x.CustomerId) && x.Due > 0);

            }
            catch (Exception ex)
            {
                // On failure the error is only logged; KPI properties set before the failing query
                // keep their new values, the rest keep their old ones.
                LoggerService.LogException(ex, "CustomersViewModel.LoadKpisAsync");
            }
        }

        partial void OnSearchTextChanged(string value)
        {
            // If the page was not already 1, this assignment starts a load through
            // OnCurrentPageChanged, and the call below is then queued behind it.
            CurrentPage = 1;
            _ = LoadCustomersPageAsync();
        }

        partial void OnSelectedFilterIndexChanged(int value)
        {
            CurrentPage = 1;
            _ = LoadCustomersPageAsync();
        }

        partial void OnSelectedSortIndexChanged(int value)
        {
            CurrentPage = 1;
            _ = LoadCustomersPageAsync();
        }

        partial void OnCurrentPageChanged(int value)
        {
            // Also fired by the clamp inside LoadCustomersPageAsync and by the Previous/Next
            // commands.
            _ = LoadCustomersPageAsync();
        }

        public async Task LoadCustomersPageAsync()
        {
            // Only one load runs at a time. A change to the search text, filter, sort or page that
            // arrives during a load is queued, and one more load runs once the current one ends.
            if (IsLoading) { _reloadPending = true; return; }
            // Set before the first await, so a change hook fired while this load is suspended
            // finds the flag already raised.
            IsLoading = true;
            try
            {
                using var db = new AppDbContext();

                // Vérifier s'il n'y a aucun client au total (hors cash client)
                var overallTotalCount = await db.Customers.CountAsync(c => c.Nom != "Client comptant");
                // Distinguishes an empty database from an empty search result, so the view can
                // show a different message for each.
                HasNoCustomersOverall = overallTotalCount == 0;

                if (HasNoCustomersOverall)
                {
                    FilteredCustomers.Clear();
                    _allFilteredCustomers = new();
                    TotalFilteredCount = 0;
                    TotalPages = 1;
                    UpdatePaginationState();
                    SelectedCustomer = null;
                    // Cleared here as well as in finally; the early return still runs the finally
                    // block, which also starts any queued load.
                    IsLoading = false;
                    return;
                }

                // Préchargement des statistiques agrégées pour ne pas faire de requêtes N+1 par ligne
                var statsList = await BusinessMetricsService.GetCustomerStatsAsync(db);
                // Keyed by customer id. ToDictionary throws if the stats contain the same id
                // twice, and the catch below then logs the failure.
                var statsDict = statsList.ToDictionary(s => s.Item1, s => (TotalAchats: s.Item2, SoldeDu: s.Item3, DernierAchat: s.Item4));

                // Ajout des soldes d'ouverture à recevoir au solde dû de chaque client.
                var openingDue = await OpeningBalanceService.GetReceivableTotalsAsync(db);
                foreach (var kv in openingDue)
                {
                    var customerId = kv.Key;
                    var openingDueAmount = kv.Value;
                    // When a customer has opening dues but no sales, TryGetValue leaves stats at
                    // its default: zero purchases, zero due and no last purchase date. The entry
                    // then holds just the opening amount.
                    statsDict.TryGetValue(customerId, out var stats);
                    statsDict[customerId] = (
                        stats.TotalAchats,
                        stats.SoldeDu + openingDueAmount,
                        stats.DernierAchat);
                }

                // Base de la requête
                var query = db.Customers.AsNoTracking().Where(c => c.Nom != "Client comptant");

                // Filtrage statut / solde dû
                if (SelectedFilterIndex == 1) // Avec solde dû
                {
                    // Uses the merged dues, so a customer owing only an opening balance passes
                    // this filter. The id list is sent to the database as part of the query.
                    var custIdsWithDue = statsDict.Where(kvp => kvp.Value.SoldeDu > 0).Select(kvp => kvp.Key).ToList();
                    query = query.Where(c => c.Actif && custIdsWithDue.Contains(c.Id));
                }
                else if (SelectedFilterIndex == 2) // Archivés
                {
                    // Archived customers are shown whatever they owe.
                    query = query.Where(c => !c.Actif);
                }
                else // Tous (Actifs)
                {
                    query = query.Where(c => c.Actif);
                }

                // Filtrage recherche textuelle (traduite par EF Core en SQL LIKE)
                if (!string.IsNullOrWhiteSpace(SearchText))
                {
                    // The trimmed text is wrapped in % wildcards, so "dup" matches any name,
                    // phone, email or Ncc that contains it. Ncc is checked for null first because
                    // it is optional.
                    var term = $"%{SearchText.Trim()}%";
                    query = query.Where(c =>
                        EF.Functions.Like(c.Nom, term) ||
                        EF.Functions.Like(c.Telephone, term) ||
                        EF.Functions.Like(c.Email, term) ||
                        (c.Ncc != null && EF.Functions.Like(c.Ncc, term)));
                }

                // Calcul du total filtré pour la pagination
                var filteredCount = await query.CountAsync();
                TotalFilteredCount = filteredCount;
                // False when the database has no customers at all, since HasNoCustomersOverall
                // already covers that case.
                HasNoResultsFound = TotalFilteredCount == 0 && !HasNoCustomersOverall;

                // Calcul des pages
                TotalPages = Math.Max(1, (int)Math.Ceiling((double)TotalFilteredCount / PageSize));
                // Setting CurrentPage here fires OnCurrentPageChanged, which starts another load.
                // That load is queued because IsLoading is still true, and runs after this one.
                if (CurrentPage > TotalPages) CurrentPage = TotalPages;
                // Example: 23 matches with PageSize 10 give Ceiling(2.3) = 3 pages; if the user
                // was on page 5, CurrentPage becomes 3 and the query below uses 3.
                if (CurrentPage < 1) CurrentPage = 1;

                // Tri
                IQueryable<Customer> sortedQuery;
                // Indexes 0, 2, 3 and any other value share the name ordering of the default
                // branch.
                switch (SelectedSortIndex)
                {
                    case 1: // Nom Z-A
                        sortedQuery = query.OrderByDescending(c => c.Nom);
                        break;
                    case 4: // Date création décroissante
                        sortedQuery = query.OrderByDescending(c => c.DateCreation);
                        break;
                    // Indexes 2 and 3 fall through to name ordering here, so ties keep a
                    // deterministic order; the later in-memory sort covers every filtered row.
                    default: // Nom A-Z (solde dû et CA réalisé sont ensuite triés en C# sur l'ensemble filtré)
                        sortedQuery = query.OrderBy(c => c.Nom);
                        break;
                }

                // Exécution sur l'ensemble filtré (la page en est extraite ci-dessous)
                var pageList = await sortedQuery.ToListAsync();

                // Enrichir les clients filtrés avec les statistiques agrégées
                foreach (var c in pageList)
                {
                    // Customers without any statistics are reset to zero, so no figures left on an
                    // object carry over.
                    if (statsDict.TryGetValue(c.Id, out var stats))
                    {
                        c.TotalAchats = stats.TotalAchats;
                        c.SoldeDu = stats.SoldeDu;
                        c.DernierAchat = stats.DernierAchat;
                    }
                    else
                    {
                        c.TotalAchats = 0;
                        c.SoldeDu = 0;
                        c.DernierAchat = null;
                    }
                }

                // Tri spécifique en C# sur l'ensemble filtré pour les solde dû et CA réalisé, puis pagination
                if (SelectedSortIndex == 2) // Solde dû
                    pageList = pageList.OrderByDescending(c => c.SoldeDu).ToList();
                else if (SelectedSortIndex == 3) // CA réalisé
                    pageList = pageList.OrderByDescending(c => c.TotalAchats).ToList();
                // Stored before paging, so the PDF export sees the same filter and order as the
                // grid, across all pages.
                _allFilteredCustomers = pageList;
                // Page 3 with PageSize 10 skips 20 rows and takes at most 10, here rows 21 to 23.
                pageList = pageList.Skip((CurrentPage - 1) * PageSize).Take(PageSize).ToList();

                FilteredCustomers.Clear();
                foreach (var c in pageList)
                {
                    FilteredCustomers.Add(c);
                }

                // If the previous selection is not on the new page, the first row is selected, or
                // nothing when the page is empty.
                if (SelectedCustomer == null || !FilteredCustomers.Any(c => c.Id == SelectedCustomer.Id))
                {
                    SelectedCustomer = FilteredCustomers.FirstOrDefault();
                }
                else
                {
                    // Swaps in the fresh instance with the same id, so the selection shows the
                    // newly loaded statistics.
                    SelectedCustomer = FilteredCustomers.FirstOrDefault(c => c.Id == SelectedCustomer.Id);
                }

                UpdatePaginationState();
            }
            catch (Exception ex)
            {
                // Errors are logged only; the grid and pagination keep what the last successful
                // load produced.
                LoggerService.LogException(ex, "CustomersViewModel.LoadCustomersPageAsync");
            }
            finally
            {
                IsLoading = false;
                if (_reloadPending)
                {
                    _reloadPending = false;
                    // Started without waiting, after IsLoading is cleared, so it is not queued
                    // again and runs with the latest search, filter, sort and page.
                    _ = LoadCustomersPageAsync();
                }
            }
        }

        private void UpdatePaginationState()
        {
            CanGoPrevious = CurrentPage > 1;
            // With one page both flags are false, since TotalPages is never below 1.
            CanGoNext = CurrentPage < TotalPages;

            if (TotalFilteredCount == 0)
            {
                PaginationText = "Aucun client à afficher";
            }
            else
            {
                // Example: page 2, PageSize 10 and 15 matches give start 11 and end Min(20, 15) =
                // 15.
                int start = (CurrentPage - 1) * PageSize + 1;
                int end = Math.Min(CurrentPage * PageSize, TotalFilteredCount);
                PaginationText = $"Affichage de {start} à {end} sur {TotalFilteredCount} clients";
            }
        }

        [RelayCommand]
        private void PreviousPage()
        {
            // Changing CurrentPage starts the page load through OnCurrentPageChanged; the flags
            // set by the last load keep the value in range.
            if (CanGoPrevious) CurrentPage--;
        }

        [RelayCommand]
        private void NextPage()
        {
            if (CanGoNext) CurrentPage++;
        }

        [RelayCommand]
        private void ClearFilters()
        {
            // Each assignment below triggers its own load. Only the first starts at once; the
            // others are queued behind it, so the grid ends up reflecting all three reset values.
            SearchText = string.Empty;
            // Index 0 shows active customers in name order.
            SelectedFilterIndex = 0;
            SelectedSortIndex = 0;
        }

        [RelayCommand]
        private async Task CreateNewCustomerAsync()
        {
            if (!CanCreateCustomer)
            {
                // The rights check comes before any dialog, so the dialog is never shown to a user
                // without the right.
                if (ShowMessageAsync != null) await ShowMessageAsync("Accès refusé : Votre profil ne vous autorise pas à créer des clients.");
                return;
            }
            if (ShowAddEditCustomerDialogAsync != null)
            {
                var result = await ShowAddEditCustomerDialogAsync(null);
                if (result != null)
                {
                    FeedbackMessage = $"Le client « {result.Nom} » a été créé avec succès.";
                    // The KPIs are reloaded too, since a new customer changes the active and
                    // monthly counts.
                    await LoadAllDataAsync();
                    CustomerChanged?.Invoke();
                }
            }
        }

        [RelayCommand]
        private async Task EditCustomerAsync(Customer? target)
        {
            var cust = target ?? SelectedCustomer;
            if (cust == null) return;
            // The system customer is refused before the rights check, so even a user with edit
            // rights gets this message.
            if (cust.IsClientComptant)
            {
                if (ShowMessageAsync != null)
                    await ShowMessageAsync("Le « Client comptant » est un client système et ne peut pas être modifié.");
                return;
            }
            if (!CanEditCustomer)
            {
                if (ShowMessageAsync != null) await ShowMessageAsync("Accès refusé : Votre profil ne vous autorise pas à modifier les clients.");
                return;
            }
            if (ShowAddEditCustomerDialogAsync != null)
            {
                var result = await ShowAddEditCustomerDialogAsync(cust);
                if (result != null)
                {
                    FeedbackMessage = $"La fiche du client « {result.Nom} » a été mise à jour.";
                    await LoadAllDataAsync();
                    CustomerChanged?.Invoke();
                }
            }
        }

        [RelayCommand]
        private async Task ToggleCustomerStatusAsync(Customer? target)
        {
            var cust = target ?? SelectedCustomer;
            if (cust == null) return;
            if (cust.IsClientComptant)
            {
                if (ShowMessageAsync != null)
                    await ShowMessageAsync("Le « Client comptant » est un client système et ne peut pas être archivé.");
                return;
            }
            if (!CanArchiveCustomer)
            {
                if (ShowMessageAsync != null) await ShowMessageAsync("Accès refusé : Seul un Administrateur peut archiver ou réactiver un client.");
                return;
            }

            // Chosen from the status before the toggle, so the log says "archiver" when an active
            // customer is being archived.
            string actionName = cust.Actif ? "archiver" : "réactiver";
            string confirmMsg = cust.Actif
                ? $"Voulez-vous vraiment archiver le client « {cust.Nom} » ?\nIl ne sera plus proposé lors des nouvelles ventes mais restera dans l'historique."
                : $"Voulez-vous réactiver le client « {cust.Nom} » ?";

            if (ConfirmAsync != null)
            {
                var confirmed = await ConfirmAsync(confirmMsg);
                if (!confirmed) return;
            }

            try
            {
                using var db = new AppDbContext();
                // The status is read again from the database and flipped there, so the stored
                // value decides the new state, not the possibly stale list row. If the row no
                // longer exists, nothing happens and no message is shown.
                var dbCust = db.Customers.Find(cust.Id);
                if (dbCust != null)
                {
                    dbCust.Actif = !dbCust.Actif;
                    db.SaveChanges();
                    // Asks for the "dashboard" and "receivables" snapshots to be refreshed, since
                    // archiving changes which dues count as active.
                    CloudSync.RequestSnapshotRefresh(
                        new[] { "dashboard", "receivables" });

                    // Falls back to "Administrateur" when no user is logged in.
                    string adminName = CurrentSession.CurrentUser?.Nom ?? "Administrateur";
                    LoggerService.Log("CLIENTS", $"Client #{dbCust.Id} ({dbCust.Nom}) {actionName} par {adminName}");

                    FeedbackMessage = $"Le client « {dbCust.Nom} » a été {(dbCust.Actif ? "réactivé" : "archivé")} avec succès.";
                    await LoadAllDataAsync();
                    CustomerChanged?.Invoke();
                }
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "ToggleCustomerStatus");
                // The error text is shown to the user as well as logged; the list is not reloaded
                // in this case.
                if (ShowMessageAsync != null) await ShowMessageAsync($"Erreur lors de la mise à jour du statut : {ex.Message}");
            }
        }

        [RelayCommand]
        private async Task CashPaymentAsync(Customer? target)
        {
            var cust = target ?? SelectedCustomer;
            if (cust == null) return;

            if (!CanCashPayment)
            {
                if (ShowMessageAsync != null) await ShowMessageAsync("Accès refusé : Votre profil ne vous autorise pas à encaisser des règlements.");
                return;
            }

            // Uses the merged amount due from the last load, so a customer owing only an opening
            // balance can still pay.
            if (cust.SoldeDu <= 0)
            {
                if (ShowMessageAsync != null) await ShowMessageAsync($"Le client « {cust.Nom} » n'a aucun solde dû.");
                return;
            }

            if (ShowCustomerPaymentDialogAsync != null)
            {
                var receipt = await ShowCustomerPaymentDialogAsync(cust);
                if (receipt != null)
                {
                    // The amount is formatted with no decimals and the FCFA label.
                    FeedbackMessage = $"Règlement de {receipt.MontantTotal:N0} FCFA encaissé avec succès pour « {cust.Nom} ».";
                    await LoadAllDataAsync();
                    CustomerChanged?.Invoke();

                    // The success dialog opens only after the reload, so the list behind it
                    // already shows the new balance.
                    if (ShowReceiptSuccessDialogAsync != null)
                    {
                        await ShowReceiptSuccessDialogAsync(receipt);
                    }
                }
            }
        }

        [RelayCommand]
        private async Task ViewCustomerDetailAsync(Customer? target)
        {
            var cust = target ?? SelectedCustomer;
            if (cust == null) return;

            if (ShowCustomerDetailDialogAsync != null)
            {
                await ShowCustomerDetailDialogAsync(cust);
                // Reloads after the dialog closes, since changes made from the detail view would
                // otherwise not show in the list.
                await LoadAllDataAsync();
            }
        }

        [RelayCommand]
        private void NewSaleForCustomer(Customer? target)
        {
            var cust = target ?? SelectedCustomer;
            // No rights check is done here; the handler receives the customer as it was at the
            // last load.
            if (cust != null) RequestNewSaleForCustomer?.Invoke(cust);
        }

        [RelayCommand]
        private async Task ExportListPdfAsync()
        {
            if (!CanExportCustomers)
            {
                if (ShowMessageAsync != null) await ShowMessageAsync("Accès refusé : Votre profil ne vous autorise pas à exporter des documents.");
                return;
            }
            if (ExportCustomersListPdfAsync != null)
            {
                // Only the filter is described in the label; search text and sort are not part of
                // it.
                string filterLabel = SelectedFilterIndex switch
                {
                    1 => "Avec solde dû",
                    2 => "Archivés",
                    _ => "Tous les clients actifs"
                };
                // Every filtered customer is exported, not only the current page.
                await ExportCustomersListPdfAsync(_allFilteredCustomers, filterLabel);
            }
        }
    }
}
