/*
 * Backs the stock screen: it holds the KPI figures, the search, filter, sort and paging state, the
 * rows of the current page and the chart data, and offers commands bound to the view. The view
 * plugs in its dialogs through the Func and Action properties; each command checks the current
 * user's permission and the callback, awaits the dialog, and reloads the data when the dialog
 * reports a change. The permission flags are read from CurrentSession on each access, so
 * OnUserChanged re-raises them and moves back to tab 0 if the current tab becomes forbidden. The
 * three tab view models report edits through DataChanged, which reloads everything and then raises
 * StockChanged for the other modules.
 */
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class StockViewModel : ViewModelBase
    {
        // KPIs affichés en haut (source unique = DashboardCenterService)
        [ObservableProperty] private string _formattedStockValue = "0 FCFA";
        [ObservableProperty] private decimal _totalProductsInStock;
        [ObservableProperty] private int _alertProductsCount;
        [ObservableProperty] private int _expiringLotsCount;
        [ObservableProperty] private int _activeCategoriesCount;

        // Recherche & filtres
        [ObservableProperty] private string _searchQuery = string.Empty;
        [ObservableProperty] private ObservableCollection<string> _categories = new ObservableCollection<string>();
        /// <summary>
        /// The same text is put first in Categories by LoadFilterOptionsAsync and restored by
        /// ResetFilters, so the default selection stays valid after the list is rebuilt.
        /// </summary>
        [ObservableProperty] private string _selectedCategory = "Toutes les catégories";
        [ObservableProperty] private ObservableCollection<string> _suppliers = new ObservableCollection<string>();
        [ObservableProperty] private string _selectedSupplier = "Tous les fournisseurs";
        /// <summary>
        /// FilterByAlerts and FilterByDefective write "En alerte" and DefectiveFilter into
        /// FilterStatut, so those values must stay in this list for the selection to show.
        /// </summary>
        [ObservableProperty] private ObservableCollection<string> _statusOptions = new ObservableCollection<string>
        {
            "Tous", "Bon", "Faible", "Presque épuisé", "Rupture", "En alerte", DefectiveFilter, NeverInventoriedFilter
        };

        [ObservableProperty] private bool _isAdvancedFiltersVisible;
        /// <summary>
        /// Kept as constants so that the option list and FilterByDefective use exactly the same
        /// text.
        /// </summary>
        public const string DefectiveFilter = "Avec stock défectueux";
        public const string NeverInventoriedFilter = "Jamais inventorié";

        // Onglets centraux
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsProductsTab), nameof(IsMovementsTab), nameof(IsInventoriesTab), nameof(IsExpiriesTab))]
        private int _selectedTabIndex;

        // VM dédiés aux onglets « Mouvements de stock » et « Inventaires »
        public StockMovementsJournalViewModel Movements { get; } = new StockMovementsJournalViewModel();
        public InventoriesViewModel Inventories { get; } = new InventoriesViewModel();
        public ExpiriesViewModel Expiries { get; } = new ExpiriesViewModel();

        // Filtres avancés
        [ObservableProperty] private int? _filterMinStock;
        [ObservableProperty] private int? _filterMaxStock;
        [ObservableProperty] private decimal? _filterMinPrice;
        [ObservableProperty] private decimal? _filterMaxPrice;
        [ObservableProperty] private string _filterStatut = "Tous";

        // Tri & Pagination
        [ObservableProperty] private string _sortColumn = "Name";
        /// <summary>
        /// Sort flips this when the same column is clicked again and resets it to ascending when
        /// the column changes.
        /// </summary>
        [ObservableProperty] private bool _sortDescending;
        /// <summary>
        /// One-based. GoToPage rejects any value outside 1..TotalPages.
        /// </summary>
        [ObservableProperty] private int _currentPage = 1;
        [ObservableProperty] private int _pageSize = 10;
        [ObservableProperty] private int _totalFilteredCount;
        /// <summary>
        /// Starts at 1 so that BuildPageNumbers yields a single "1" button before anything has
        /// loaded.
        /// </summary>
        [ObservableProperty] private int _totalPages = 1;
        [ObservableProperty] private string _displayRangeText = "Affichage de 0 à 0 sur 0 produits";
        [ObservableProperty] private ObservableCollection<PageNumberItem> _pageItems = new ObservableCollection<PageNumberItem>();
        [ObservableProperty] private bool _canGoPrevious;
        [ObservableProperty] private bool _canGoNext;

        [ObservableProperty] private bool _isLoading;
        [ObservableProperty] private bool _isEmptyCatalog;
        [ObservableProperty] private bool _isNoResults;

        [ObservableProperty] private bool _isSelectAll;
        /// <summary>
        /// Set to true only while UpdateSelectAllState writes IsSelectAll, then set back to false.
        /// </summary>
        private bool _isUpdatingSelectAllInternally;

        [ObservableProperty] private ObservableCollection<ProductStockItemViewModel> _pagedItems = new ObservableCollection<ProductStockItemViewModel>();
        [ObservableProperty] private ProductStockItemViewModel _selectedItem;

        // Côté droit : donut + top alertes
        [ObservableProperty] private ObservableCollection<DonutSlice> _chartSlices = new ObservableCollection<DonutSlice>();
        [ObservableProperty] private ObservableCollection<CategoryLegendItem> _categoryLegends = new ObservableCollection<CategoryLegendItem>();
        [ObservableProperty] private string _chartCenterQuantityText = "0";
        [ObservableProperty] private ObservableCollection<AlertProductItem> _topAlertProducts = new ObservableCollection<AlertProductItem>();

        // Dernières entrées de stock
        [ObservableProperty] private ObservableCollection<RecentStockEntryItem> _recentEntries = new ObservableCollection<RecentStockEntryItem>();
        [ObservableProperty] private bool _hasRecentEntries;

        /// <summary>
        /// The indexes 0 to 3 match the cases in CanOpenTab and LoadCurrentTabAsync.
        /// </summary>
        public bool IsProductsTab => SelectedTabIndex == 0;
        public bool IsMovementsTab => SelectedTabIndex == 1;
        public bool IsInventoriesTab => SelectedTabIndex == 2;
        public bool IsExpiriesTab => SelectedTabIndex == 3;

        // Permissions
        public bool CanSeeMovementsTab => Common.CurrentSession.CurrentUser?.CanAccessStockMovements ?? false;
        public bool CanSeeInventoriesTab => Common.CurrentSession.CurrentUser?.CanAccessInventories ?? false;
        /// <summary>
        /// The expiries tab has no flag of its own: CanOpenTab gates index 3 with
        /// CanSeeMovementsTab.
        /// </summary>
        public bool ShowTabSelector => CanSeeMovementsTab || CanSeeInventoriesTab;
        public bool CanAdjustStock => Common.CurrentSession.CurrentUser?.CanAdjustStock ?? false;

        /// <summary>Callback fourni par la vue : ouvre la fenêtre d'ajustement et renvoie true si appliqué.</summary>
        public Func<int?, Task<bool>> ShowAdjustmentDialogAsync { get; set; }

        /// <summary>Callback fourni par la vue : ouvre la fiche produit avec historique des mouvements.</summary>
        public Func<int, Task> ShowStockCardAsync { get; set; }

        [RelayCommand]
        private async Task OpenWarehouses()
        {
            // The callback is optional. RefreshAfterWarehouses still runs when OpenWarehousesAsync
            // is null.
            if (OpenWarehousesAsync != null)
                await OpenWarehousesAsync();
            RefreshAfterWarehouses?.Invoke();
        }

        /// <summary>Callback fourni par la vue : ouvre la fenêtre de gestion des entrepôts.</summary>
        public Func<Task> OpenWarehousesAsync { get; set; }

        /// <summary>Demande de rechargement des filtres après édition des entrepôts.</summary>
        public Action RefreshAfterWarehouses { get; set; }

        /// <summary>Déclenché quand une modification de stock rend les autres modules obsolètes
        /// (produits, tableau de bord, navigation).</summary>
        public event Action StockChanged;

        /// <summary>
        /// Any index not listed, including 0, is allowed.
        /// </summary>
        private bool CanOpenTab(int index) => index switch
        {
            1 => CanSeeMovementsTab,
            2 => CanSeeInventoriesTab,
            3 => CanSeeMovementsTab,
            _ => true,
        };

        [RelayCommand]
        public void SetTab(string tab)
        {
            // The parameter comes as a string from the view. Text that is not a number and
            // forbidden tabs are silently ignored; for example "2" without inventory rights leaves
            // the tab as it is.
            if (int.TryParse(tab, out int index) && CanOpenTab(index))
                SelectedTabIndex = index;
        }

        /// <summary>
        /// Tab 0 has nothing to load here. The expiries tab calls LoadAsync, while the other two
        /// call SafeLoadAsync.
        /// </summary>
        private Task LoadCurrentTabAsync() => SelectedTabIndex switch
        {
            1 => Movements.SafeLoadAsync(),
            2 => Inventories.SafeLoadAsync(),
            3 => Expiries.LoadAsync(),
            _ => Task.CompletedTask
        };

        /// <summary>
        /// The user argument is not used: every flag is read again from CurrentSession.
        /// Notifications are sent before the tab check, so the bindings already show the new rights
        /// when the tab falls back.
        /// </summary>
        private void OnUserChanged(Models.User user)
        {
            OnPropertyChanged(nameof(CanSeeMovementsTab));
            OnPropertyChanged(nameof(CanSeeInventoriesTab));
            OnPropertyChanged(nameof(ShowTabSelector));
            // Rafraîchit aussi la colonne d'actions de la liste des produits.
            OnPropertyChanged(nameof(CanAdjustStock));
            OnPropertyChanged(nameof(CanImport));
            OnPropertyChanged(nameof(CanCreateSupplierReturns));
            OnPropertyChanged(nameof(CanScrapStock));
            Movements.NotifyPermissionsChanged();
            Inventories.NotifyPermissionsChanged();
            // Un onglet inaccessible pour le nouvel utilisateur revient à la liste.
            if (!CanOpenTab(SelectedTabIndex))
                SelectedTabIndex = 0;
        }

        private async Task OnStockChangedAsync()
        {
            // The event is raised only after the reload completes. If ReloadAllAsync throws, the
            // exception reaches the caller and StockChanged is not raised.
            await ReloadAllAsync();
            StockChanged?.Invoke();
        }

        /// <summary>Ouvre l'ajustement de stock — bouton d'une ligne de la liste, ou du panneau détail.</summary>
        [RelayCommand]
        private async Task AdjustStock(ProductStockItemViewModel item)
        {
            if (!CanAdjustStock || ShowAdjustmentDialogAsync == null)
                return;

            // With a null item the dialog receives a null id, so it opens without a product given.
            // The data is reloaded only when the dialog returns true.
            if (await ShowAdjustmentDialogAsync(item?.Id))
                await OnStockChangedAsync();
        }

        [RelayCommand]
        private async Task OpenStockCard(ProductStockItemViewModel item)
        {
            // When called without a parameter, for example from the detail panel, the current
            // selection is used.
            item ??= SelectedItem;
            if (item != null && ShowStockCardAsync != null)
                await ShowStockCardAsync(item.Id);
        }

        // ▼▼▼ CYCLE DES RETOURS / MISES AU REBUT ▼▼▼
        public bool CanCreateSupplierReturns => Common.CurrentSession.CurrentUser?.CanCreateSupplierReturns ?? false;
        public bool CanScrapStock => Common.CurrentSession.CurrentUser?.CanScrapStock ?? false;

        public Func<Product, Task<bool>> ShowSupplierReturnDialogAsync { get; set; }
        public Func<Product, Task<bool>> ShowScrapDialogAsync { get; set; }

        [RelayCommand]
        private async Task ReturnToSupplier(ProductStockItemViewModel item)
        {
            item ??= SelectedItem;
            if (item == null || !CanCreateSupplierReturns || ShowSupplierReturnDialogAsync == null)
                return;

            // A confirmed return reloads the data but does not raise StockChanged, unlike
            // AdjustStock.
            if (await ShowSupplierReturnDialogAsync(item.Product))
                await ReloadAllAsync();
        }

        [RelayCommand]
        private async Task Scrap(ProductStockItemViewModel item)
        {
            item ??= SelectedItem;
            if (item == null || !CanScrapStock || ShowScrapDialogAsync == null)
                return;

            // The dialog is not opened when the product has no defective units. The message
            // appears only if the view provided ShowMessageAsync.
            if (!item.HasDefective)
            {
                if (ShowMessageAsync != null)
                    await ShowMessageAsync($"« {item.Name} » n'a aucune unité défectueuse à mettre au rebut.");
                return;
            }

            if (await ShowScrapDialogAsync(item.Product))
                await ReloadAllAsync();
        }
        // ▲▲▲ FIN CYCLE DES RETOURS / MISES AU REBUT ▲▲▲

        // Callbacks fournis par la vue (fenêtres d'édition réutilisées)
        public Func<Task<bool>> ShowAddProductDialogAsync { get; set; }
        public Func<Product, Task<bool>> ShowEditProductDialogAsync { get; set; }
        public Func<Product, Task> ShowSerialNumbersDialogAsync { get; set; }
        public Func<string, Task<bool>> ConfirmAsync { get; set; }
        public Func<string, Task> ShowMessageAsync { get; set; }
        public Func<Task> ExportStockPdfAsync { get; set; }

        /// <summary>
        /// Demande de rechargement complet (produits + filtres) à la page pour les éléments
        /// qui vivent hors du VM (ex. mode d'affichage « Grid » de la liste), à brancher par la vue.
        /// </summary>
        public Action RequestReloadAction { get; set; }

        // ▼▼▼ IMPORT ▼▼▼
        /// <summary>Callback fourni par la vue : ouvre l'assistant d'import.</summary>
        public Func<Task> RequestImportAsync { get; set; }

        /// <summary>
        /// The rule is delegated to ImportService, using the current session user.
        /// </summary>
        public bool CanImport => Services.Import.ImportService.CanImport(Common.CurrentSession.CurrentUser);

        [RelayCommand]
        private async Task Import()
        {
            if (CanImport && RequestImportAsync != null)
                await RequestImportAsync();
        }
        // ▲▲▲ FIN IMPORT ▲▲▲

        public StockViewModel()
        {
            // The lambdas drop the Task returned by OnStockChangedAsync, so the handlers do not
            // wait for the reload.
            Movements.DataChanged += () => OnStockChangedAsync();
            Inventories.DataChanged += () => OnStockChangedAsync();
            Expiries.DataChanged += () => OnStockChangedAsync();

            Common.CurrentSession.UserChanged += OnUserChanged;
            // UserUpdated may fire outside the UI thread, so it is posted to the dispatcher, while
            // UserChanged is handled directly.
            Common.CurrentSession.UserUpdated += u => Avalonia.Threading.Dispatcher.UIThread.Post(() => OnUserChanged(u));

            // Not awaited: the constructor returns at once, and the data arrives as each step of
            // the load completes.
            LoadInitialDataAsync();
        }

        private void RefreshFromFirstPage()
        {
            // The page goes back to 1 before reloading, because new criteria can give fewer pages
            // than the old page number.
            CurrentPage = 1;
            LoadPagedDataAsync();
        }

        [RelayCommand]
        public async Task LoadInitialDataAsync()
        {
            // The loads run one after another, in this order; each one waits for the previous one.
            await LoadFilterOptionsAsync();
            await LoadSummaryKpisAsync();
            await LoadRightPanelDataAsync();
            await LoadPagedDataAsync();
        }

        private async Task LoadFilterOptionsAsync()
        {
            try
            {
                // A new context is created for each call and disposed when the method ends.
                using var db = new AppDbContext();

                // Noms via le cache (aucun aller/retour SQLite).
                var cats = await Task.Run(() => ReferenceCache.Categories(db).ToList());

                // Empty or null supplier names are excluded. Distinct and OrderBy run inside the
                // database query.
                var supps = await db.Products
                    .AsNoTracking()
                    .Where(p => !string.IsNullOrEmpty(p.SupplierName))
                    .Select(p => p.SupplierName)
                    .Distinct()
                    .OrderBy(s => s)  // ORDRE ALPHABÉTIQUE EN SQL
                    .ToListAsync();

                // The "all" entry is added first so it stays at the top of the list.
                var catList = new List<string> { "Toutes les catégories" };
                catList.AddRange(cats);  // PAS DE .OrderBy() EN MÉMOIRE
                Categories = new ObservableCollection<string>(catList);

                var suppList = new List<string> { "Tous les fournisseurs" };
                suppList.AddRange(supps);  // PAS DE .OrderBy() EN MÉMOIRE
                Suppliers = new ObservableCollection<string>(suppList);
            }
            catch (Exception ex)
            {
                // On error the exception is logged, and Categories and Suppliers keep their
                // previous contents.
                LoggerService.LogException(ex, "StockViewModel.LoadFilterOptionsAsync");
            }
        }

        private static (string color, IBrush brush) GetCategoryColor(string category, int index)
        {
            // The name is trimmed and lowercased, and accented and unaccented spellings both
            // match. Unknown categories cycle through six colors by position; for example index 8
            // gives 8 % 6 = 2, the third color.
            string color = category.Trim().ToLowerInvariant() switch
            {
                "ordinateurs" => "#0066FF",
                "imprimantes" => "#38BDF8",
                "écrans" or "ecrans" => "#06B6D4",
                "consommables" => "#F59E0B",
                "apple" => "#EC4899",
                "onduleurs" => "#6366F1",
                "réseaux" or "reseaux" => "#8B5CF6",
                "stockage" => "#10B981",
                "périphériques" or "peripheriques" => "#F97316",
                _ => (index % 6) switch
                {
                    0 => "#0066FF",
                    1 => "#38BDF8",
                    2 => "#F59E0B",
                    3 => "#8B5CF6",
                    4 => "#EC4899",
                    _ => "#10B981"
                }
            };
            return (color, new SolidColorBrush(Color.Parse(color)));
        }

        /// <summary>
        /// Builds the page buttons. Ellipses use PageNumber -1, which GoToPage rejects. With 10
        /// pages and page 5 current, the result is 1 … 4 5 6 … 10; with page 1 current it is 1 2 …
        /// 10; with page 10 current it is 1 … 9 10.
        /// </summary>
        private void BuildPageNumbers()
        {
            var list = new List<PageNumberItem>();
            // Up to seven pages, every number is shown and no ellipsis is used.
            if (TotalPages <= 7)
            {
                for (int i = 1; i <= TotalPages; i++)
                    list.Add(new PageNumberItem { PageNumber = i, IsCurrent = i == CurrentPage, Text = i.ToString() });
            }
            else
            {
                list.Add(new PageNumberItem { PageNumber = 1, IsCurrent = CurrentPage == 1, Text = "1" });
                if (CurrentPage > 3) list.Add(new PageNumberItem { PageNumber = -1, Text = "..." });

                // Start and end are clamped to 2..TotalPages-1, so the window never repeats the
                // first or last button.
                int start = Math.Max(2, CurrentPage - 1);
                int end = Math.Min(TotalPages - 1, CurrentPage + 1);
                for (int i = start; i <= end; i++)
                    list.Add(new PageNumberItem { PageNumber = i, IsCurrent = i == CurrentPage, Text = i.ToString() });

                if (CurrentPage < TotalPages - 2) list.Add(new PageNumberItem { PageNumber = -1, Text = "..." });
                list.Add(new PageNumberItem { PageNumber = TotalPages, IsCurrent = CurrentPage == TotalPages, Text = TotalPages.ToString() });
            }
            PageItems = new ObservableCollection<PageNumberItem>(list);
        }

        [RelayCommand]
        private void GoToPage(int pageNumber)
        {
            // Clicking the current page, or an ellipsis (-1), does nothing, so no reload is
            // triggered.
            if (pageNumber < 1 || pageNumber > TotalPages || pageNumber == CurrentPage) return;
            CurrentPage = pageNumber;
            LoadPagedDataAsync();
        }

        [RelayCommand]
        private void PreviousPage()
        {
            // CanGoPrevious and CanGoNext are not computed here. These commands only move the page
            // by one and reload it.
            if (CanGoPrevious) { CurrentPage--; LoadPagedDataAsync(); }
        }

        [RelayCommand]
        private void NextPage()
        {
            if (CanGoNext) { CurrentPage++; LoadPagedDataAsync(); }
        }

        [RelayCommand]
        private void Sort(string column)
        {
            if (SortColumn == column) SortDescending = !SortDescending;
            else { SortColumn = column; SortDescending = false; }
            // The load is started without being awaited.
            LoadPagedDataAsync();
        }

        [RelayCommand]
        private void ToggleAdvancedFilters() => IsAdvancedFiltersVisible = !IsAdvancedFiltersVisible;

        [RelayCommand]
        private void ResetFilters()
        {
            // Sorting, the tab and the visibility of the advanced filters are kept as they are.
            SearchQuery = string.Empty;
            SelectedCategory = "Toutes les catégories";
            SelectedSupplier = "Tous les fournisseurs";
            FilterStatut = "Tous";
            FilterMinStock = null;
            FilterMaxStock = null;
            FilterMinPrice = null;
            FilterMaxPrice = null;
            CurrentPage = 1;
            LoadPagedDataAsync();
        }

        /// <summary>Cliquer sur la tuile « Produits défectueux » : filtre la liste sur les produits concernés.</summary>
        public void FilterByDefective()
        {
            // Unlike FilterByAlerts, it neither resets CurrentPage nor calls LoadPagedDataAsync
            // itself.
            IsAdvancedFiltersVisible = true;
            FilterStatut = DefectiveFilter;
        }

        [RelayCommand]
        public void FilterByAlerts()
        {
            FilterStatut = "En alerte";
            CurrentPage = 1;
            LoadPagedDataAsync();
        }

        private void UpdateSelectAllState()
        {
            // On an empty page, All() would return true and tick the box, so the state is left
            // unchanged.
            if (PagedItems.Count == 0) return;
            _isUpdatingSelectAllInternally = true;
            IsSelectAll = PagedItems.All(i => i.IsSelected);
            _isUpdatingSelectAllInternally = false;
        }

        [RelayCommand]
        private async Task AddProduct()
        {
            // After a confirmed add, the VM data is reloaded and so are the view elements outside
            // the VM (RequestReloadAction).
            if (ShowAddProductDialogAsync != null)
            {
                if (await ShowAddProductDialogAsync())
                {
                    await ReloadAllAsync();
                    RequestReloadAction?.Invoke();
                }
            }
        }
    }
}
