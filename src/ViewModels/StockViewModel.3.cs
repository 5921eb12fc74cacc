using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Linq.Expressions;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Data;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Views;
using Mon_Gestionnaire_Pro.Common;


namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class StockViewModel : ViewModelBase
{
    [ObservableProperty] private bool isNoResults;

    [ObservableProperty] private bool isSelectAll;

    [ObservableProperty]
    private ObservableCollection<ProductStockItemViewModel> pagedItems;

    [ObservableProperty]
    private ProductStockItemViewModel? selectedItem;

    [ObservableProperty]
    private ObservableCollection<DonutSlice> chartSlices;

    [ObservableProperty]
    private ObservableCollection<CategoryLegendItem> categoryLegends;

    [ObservableProperty]
    private string chartCenterQuantityText;

    [ObservableProperty]
    private ObservableCollection<AlertProductItem> topAlertProducts;

    [ObservableProperty]
    private ObservableCollection<RecentStockEntryItem> recentEntries;

    [ObservableProperty]
    private bool hasRecentEntries;

    /// <summary>
    /// Every filter change goes back to the first page, since the current page number may not exist
    /// in the new result set.
    /// </summary>
    partial void OnSearchQueryChanged(string value) => RefreshFromFirstPage();

    partial void OnSelectedCategoryChanged(string value) => RefreshFromFirstPage();

    partial void OnSelectedSupplierChanged(string value) => RefreshFromFirstPage();

    partial void OnSelectedTabIndexChanged(int value)
    {
        // Not awaited, so switching tabs does not block the UI thread.
        LoadCurrentTabAsync();
    }

    partial void OnFilterStatutChanged(string value) => RefreshFromFirstPage();

    partial void OnFilterMinStockChanged(int? value) => RefreshFromFirstPage();

    partial void OnFilterMaxStockChanged(int? value) => RefreshFromFirstPage();

    partial void OnFilterMinPriceChanged(decimal? value) => RefreshFromFirstPage();

    partial void OnFilterMaxPriceChanged(decimal? value) => RefreshFromFirstPage();

    partial void OnIsSelectAllChanged(bool value)
    {
        // Guards against a feedback loop: when UpdateSelectAllState sets IsSelectAll to mirror the
        // items, this handler must not push that value back onto every item.
        if (_isUpdatingSelectAllInternally) return;
        foreach (var item in PagedItems)
            item.IsSelected = value;
    }

    private void OnItemSelectionChanged(ProductStockItemViewModel item)
    {
        UpdateSelectAllState();
    }

    [RelayCommand]
    private async Task OpenWarehouses()
    {
        var dlg = new Views.WarehousesDialog();
        await MainWindow.ShowModalAsync(dlg);
    }

    [RelayCommand]
    private void SetTab(string tabIndex)
    {
        // Throws if the command parameter is not an integer string.
        SelectedTabIndex = int.Parse(tabIndex);
    }

    [RelayCommand]
    private async Task AdjustStock(ProductStockItemViewModel? item)
    {
        if (item == null) return;
        var dlg = new AdjustStockDialog(item.Product.Id);
        var result = await OwnerWindow.ShowModalAsync(dlg);
        // Data reloads only when the dialog reports a confirmed change; cancelling leaves the list
        // untouched.
        if (result == true)
        {
            await LoadInitialData();
            // Re-selects the same row object after reload so the user keeps focus on the product
            // they acted on.
            SelectedItem = item;
        }
    }

    [RelayCommand]
    private async Task OpenStockCard(ProductStockItemViewModel? item)
    {
        if (item == null) return;
        var dlg = new StockCardDialog(item.Product);
        await OwnerWindow.ShowModalAsync(dlg);
    }

    [RelayCommand]
    private async Task ReturnToSupplier(ProductStockItemViewModel? item)
    {
        if (item == null) return;
        var dlg = new ReturnToSupplierDialog(item.Product);
        var result = await OwnerWindow.ShowModalAsync(dlg);
        if (result == true)
        {
            await LoadInitialData();
            SelectedItem = item;
        }
    }

    [RelayCommand]
    private async Task Scrap(ProductStockItemViewModel? item)
    {
        if (item == null) return;
        var dlg = new ScrapDialog(item.Product.Id);
        var result = await OwnerWindow.ShowModalAsync(dlg);
        if (result == true)
        {
            await LoadInitialData();
            SelectedItem = item;
        }
    }

    [RelayCommand]
    private async Task Import()
    {
        if (!await AppSessionService.VerifyActionPinAsync(PermissionKeys.StockImport))
            return;

        var dlg = new ImportExportDialog();
        await MainWindow.ShowModalAsync(dlg);
    }

    [RelayCommand]
    public async Task LoadInitialDataAsync()
    {
        IsLoading = true;
        Debug.WriteLine($"LoadInitialDataAsync: Starting... PageSize={PageSize}");
        try
        {
            using var db = new AppDbContext();
            var swTotal = Stopwatch.StartNew();

            // The base query keeps only active, non-consumable products; deleted products are
            // hidden because DeleteProduct clears IsActive rather than removing the row.
            var query = db.Products
                .AsNoTracking()
                .Include(p => p.Category)
                .Include(p => p.Supplier)
                .Where(p => p.IsActive && !p.IsConsumable);

            if (!string.IsNullOrEmpty(SelectedCategory) && SelectedCategory != AllCategories)
                query = query.Where(p => p.Category != null && p.Category.Name == SelectedCategory);

            if (!string.IsNullOrEmpty(SelectedSupplier) && SelectedSupplier != AllSuppliers)
                query = query.Where(p => p.Supplier != null && p.Supplier.Name == SelectedSupplier);

            if (!string.IsNullOrEmpty(SearchQuery))
            {
                var term = $"%{SearchQuery}%";
                var subPrefix = $"{SearchQuery}%";
                var sw2 = Stopwatch.StartNew();
                var filtered = ApplySearchFilter(query, term, subPrefix);
                TotalItems = await filtered.CountAsync();
                Debug.WriteLine($"  -> Found {TotalItems} items matching '{SearchQuery}' in {sw2.ElapsedMilliseconds}ms");
            }
            else
            {
                TotalItems = await query.CountAsync();
                Debug.WriteLine($"  -> Total items: {TotalItems}");
            }

            // Clamps the page after the count changes, so a filter that shrinks the result set
            // never leaves the view past the last page; with zero results TotalPages is 0 and the
            // page falls back to 1.
            if (CurrentPage > TotalPages) CurrentPage = TotalPages > 0 ? TotalPages : 1;

            // The paged query rebuilds every filter inline from the trimmed search text, so the
            // count taken above and the rows loaded below come from separately built queries.
            var search = SearchQuery?.Trim();
            // Category and supplier filters are skipped when the selection is empty or equals the
            // "all" sentinel, matching the conditional filters applied before the count.
            var orderedQuery = BuildOrderedQuery(
                db.Products
                    .AsNoTracking()
                    .Include(p => p.Category)
                    .Include(p => p.Supplier)
                    .Where(p => p.IsActive && !p.IsConsumable)
                    .Where(p => string.IsNullOrEmpty(SelectedCategory) || SelectedCategory == AllCategories || (p.Category != null && p.Category.Name == SelectedCategory))
                    .Where(p => string.IsNullOrEmpty(SelectedSupplier) || SelectedSupplier == AllSuppliers || (p.Supplier != null && p.Supplier.Name == SelectedSupplier))
                    .Where(p => string.IsNullOrEmpty(search)
                        || ((p.Name ?? "").ToLower().Contains(search.ToLower()))
                        || ((p.Reference ?? "").ToLower().Contains(search.ToLower()))
                        || ((p.Barcode ?? "").ToLower().Contains(search.ToLower())))
            );

            // Out-of-stock mode recounts after its own filter, replacing the total computed above,
            // so paging follows the narrower result set.
            if (IsOutOfStockFilter)
            {
                var sw = Stopwatch.StartNew();
                var filtered = ApplyOosQuery(orderedQuery);
                TotalItems = await filtered.CountAsync();
                // Skip uses a one-based page: page 3 with PageSize 20 skips 40 rows and takes the
                // next 20.
                var page = await filtered
                    .Skip((CurrentPage - 1) * PageSize)
                    .Take(PageSize)
                    .ToListAsync();
                // Average costs are fetched in one batch for just the ids on this page rather than
                // per product.
                var prices = await CalculateAverageCumpBatchAsync(page.Select(p => p.Id).ToList());
                PagedItems = new ObservableCollection<ProductStockItemViewModel>(
                    page.Select(p =>
                    {
                        // A product missing from the batch result leaves cumpResult at its
                        // default, so its prices come out as the default price rather than
                        // failing.
                        prices.TryGetValue(p.Id, out var cumpResult);
                        // The TTC price adds VAT on top of the HT price: 100 HT at a TvaRate of 20
                        // gives 100 + 100 * 20 / 100 = 120.
                        return new ProductStockItemViewModel(p) { CmupHt = cumpResult.Price, CmupTtc = cumpResult.Price + (cumpResult.Price * (decimal)p.TvaRate / 100m) };
                    })
                );
                // Recomputed after PagedItems is replaced, because the select-all checkbox must
                // reflect the new page's items.
                UpdateSelectAllState();
                HasActiveFilter = !string.IsNullOrEmpty(SearchQuery) ||
                                  (SelectedCategory != null && SelectedCategory != AllCategories) ||
                                  (SelectedSupplier != null && SelectedSupplier != AllSuppliers) ||
                                  HasAdvancedFilters;
                // The empty-results state shows only when filters are active, so an empty
                // catalogue with no filters is not reported as "no results".
                IsNoResults = TotalItems == 0 && HasActiveFilter;
                Debug.WriteLine($"  -> Loaded {PagedItems.Count} out-of-stock items in {sw.ElapsedMilliseconds}ms");
            }
            else
            {
                var sw = Stopwatch.StartNew();
                var filtered = ApplySqlQuery(orderedQuery);
                // Recounts after ApplySqlQuery so TotalItems reflects the advanced filters, not
                // just the search count taken earlier.
                TotalItems = await filtered.CountAsync();
                var page = await filtered
                    .Skip((CurrentPage - 1) * PageSize)
                    .Take(PageSize)
                    .ToListAsync();
                var prices = await CalculateAverageCumpBatchAsync(page.Select(p => p.Id).ToList());
                PagedItems = new ObservableCollection<ProductStockItemViewModel>(
                    page.Select(p =>
                    {
                        prices.TryGetValue(p.Id, out var cumpResult);
                        return new ProductStockItemViewModel(p) { CmupHt = cumpResult.Price, CmupTtc = cumpResult.Price + (cumpResult.Price * (decimal)p.TvaRate / 100m) };
                    })
                );
                UpdateSelectAllState();

                HasActiveFilter = !string.IsNullOrEmpty(SearchQuery) ||
                                   (SelectedCategory != null && SelectedCategory != AllCategories) ||
                                   (SelectedSupplier != null && SelectedSupplier != AllSuppliers) ||
                                   HasAdvancedFilters;
                IsNoResults = TotalItems == 0 && HasActiveFilter;
                Debug.WriteLine($"  -> Loaded {PagedItems.Count} items for page {CurrentPage} in {sw.ElapsedMilliseconds}ms");
            }
            Debug.WriteLine($"Total Load time: {swTotal.ElapsedMilliseconds}ms");

            // Category and supplier lists and the secondary table data reload after the page, on
            // every load including paging and sorting.
            LoadCategories();
            LoadSuppliers();
            LoadDroppedTableData();
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"LoadInitialDataAsync ERROR: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void GoToPage(int page)
    {
        if (page >= 1 && page <= TotalPages)
        {
            CurrentPage = page;
            // Fire-and-forget; the page number is set first so the load reads the new value.
            _ = LoadInitialDataAsync();
        }
    }

    [RelayCommand]
    private void PreviousPage()
    {
        if (CurrentPage > 1)
        {
            CurrentPage--;
            _ = LoadInitialDataAsync();
        }
    }

    [RelayCommand]
    private void NextPage()
    {
        if (CurrentPage < TotalPages)
        {
            CurrentPage++;
            _ = LoadInitialDataAsync();
        }
    }

    [RelayCommand]
    private void Sort(string column)
    {
        if (SortColumn == column)
        {
            SortDescending = !SortDescending;
        }
        else
        {
            SortColumn = column;
            SortDescending = false;
        }
        // A new sort order goes back to page 1, because the rows on the current page change
        // completely.
        CurrentPage = 1;
        _ = LoadInitialDataAsync();
    }

    [RelayCommand]
    private void ToggleAdvancedFilters()
    {
        IsAdvancedFiltersExpanded = !IsAdvancedFiltersExpanded;
    }

    [RelayCommand]
    private void ResetFilters()
    {
        SearchQuery = string.Empty;
        SelectedCategory = AllCategories;
        SelectedSupplier = AllSuppliers;
        FilterStatut = "Tous";
        FilterMinStock = null;
        FilterMaxStock = null;
        FilterMinPrice = null;
        FilterMaxPrice = null;
        CurrentPage = 1;
        _ = LoadInitialDataAsync();
    }

    [RelayCommand]
    private void FilterByAlerts()
    {
        FilterStatut = "Alertes";
        CurrentPage = 1;
        _ = LoadInitialDataAsync();
    }

    [RelayCommand]
    private async Task AddProduct()
    {
        // The licence check runs before the PIN prompt, so the user is not asked for a PIN for an
        // action the licence would refuse anyway.
        var licenseError = LicenseService.ValidateWriteAccess();
        if (licenseError != null) { LicenseErrorMessage = licenseError; return; }
        
        if (!await AppSessionService.VerifyActionPinAsync(PermissionKeys.ProductsManage)) return;
        var dlg = new AddProductDialog();
        // The dialog result is discarded; the list reloads whether the dialog was saved or
        // cancelled.
        _ = Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktopAdd
            ? await dlg.ShowDialog<bool>(desktopAdd.MainWindow!)
            : false;
        await LoadInitialDataAsync();
    }

    [RelayCommand]
    private async Task EditProduct(ProductStockItemViewModel? item)
    {
        var licenseError = LicenseService.ValidateWriteAccess();
        if (licenseError != null) { LicenseErrorMessage = licenseError; return; }
        
        if (!await AppSessionService.VerifyActionPinAsync(PermissionKeys.ProductsManage)) return;
        // The null check comes after the PIN prompt, so a PIN can be asked even when no row is
        // selected.
        if (item == null) return;
        var dlg = new AddProductDialog(item.Product);
        _ = Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktopEdit
            ? await dlg.ShowDialog<bool>(desktopEdit.MainWindow!)
            : false;
        await LoadInitialDataAsync();
    }

    [RelayCommand]
    private async Task OpenSerialNumbers(ProductStockItemViewModel? item)
    {
        if (item == null) return;
        var dlg = new SerialNumberDialog(item.Product);
        await OwnerWindow.ShowModalAsync(dlg);
        // Reloads unconditionally because serial number edits can change the stock counts shown.
        await LoadInitialDataAsync();
    }

    [RelayCommand]
    private async Task DeleteProduct(ProductStockItemViewModel? item)
    {
        var licenseError = LicenseService.ValidateWriteAccess();
        if (licenseError != null) { LicenseErrorMessage = licenseError; return; }
        
        if (!await AppSessionService.VerifyActionPinAsync(PermissionKeys.ProductsDelete)) return;
        if (item == null) return;
        var db = new AppDbContext();
        var product = await db.Products.FindAsync(item.Product.Id);
        // Soft delete: the product stays in the database with IsActive set to false, which the
        // list query then excludes.
        if (product != null) { product.IsActive = false; await db.SaveChangesAsync(); }
        await LoadInitialDataAsync();
    }

    [RelayCommand]
    private async Task ExportPdf()
    {
        if (!await AppSessionService.VerifyActionPinAsync(PermissionKeys.StockExport))
            return;

        var dlg = new ImportExportDialog();
        // When the view model has no MainWindow, the dialog is owned by the MainWindow resolved
        // from the application services.
        if (MainWindow != null)
            await MainWindow.ShowModalAsync(dlg);
        else
            await dlg.ShowDialog<object?>(AppHost.Services.GetService(typeof(MainWindow)) as Window
                ?? (AppHost.Services.GetService(typeof(MainWindow)) as Window)!);
    }
}
