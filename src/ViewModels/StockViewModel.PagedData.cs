/*
 * Loads one page of stocked products (ItemType "Stocke") for the stock list. It builds a single EF
 * Core query from the search text, category, supplier, stock status and numeric range filters,
 * counts the matches, clamps the current page, sorts, and fetches only that page. It then adds
 * defective serial counts, variant stock summaries and last inventory dates to each row, using
 * batched queries keyed by the page's product ids. Finally it publishes the rows with the range
 * text, navigation flags and page numbers. IsLoading blocks overlapping runs, and any exception is
 * shown through ShowMessageAsync when that delegate is set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Avalonia.Platform.Storage;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class StockViewModel : ViewModelBase
    {
        /// <summary>
        /// A call made while a load is running returns at once and is not queued, so a filter
        /// change during a load needs another call afterwards.
        /// </summary>
        public async Task LoadPagedDataAsync()
        {
            if (IsLoading) return;
            IsLoading = true;

            try
            {
                // A new context is created for each load and disposed when the method exits.
                // AsNoTracking means the loaded products are not change-tracked by it.
                using var db = new AppDbContext();

                var query = db.Products.AsNoTracking()
                    .Where(product => product.ItemType == "Stocke");

                var searchTerm = SearchQuery;

                if (!string.IsNullOrWhiteSpace(searchTerm))
                {
                    // The term and each compared column are lowercased so matching ignores case.
                    // For example, " ABC " becomes "abc" and matches a name "xAbCy". Besides
                    // product fields, a product also matches through any of its serial numbers,
                    // its variants' reference, barcode or label when HasVariants, or its lot
                    // numbers when TracksLots.
                    var term = searchTerm.Trim().ToLower();
                    query = query.Where(product =>
                        product.Name.ToLower().Contains(term) ||
                        product.Reference.ToLower().Contains(term) ||
                        (product.CodeBarre != null && product.CodeBarre.ToLower().Contains(term)) ||
                        db.SerialNumbers.Any(s => s.ProductId == product.Id && s.Numero.ToLower().Contains(term)) ||
                        (product.HasVariants &&
                            db.ProductVariants.Any(v =>
                                v.ProductId == product.Id &&
                                (v.Reference.ToLower().Contains(term) ||
                                 (v.CodeBarre != null && v.CodeBarre.ToLower().Contains(term)) ||
                                 v.Libelle.ToLower().Contains(term)))) ||
                        (product.TracksLots && db.ProductLots.Any(l => l.ProductId == product.Id && l.Numero.ToLower().Contains(term))));
                }

                // Selecting a category also matches its subcategories. "Outils" matches "Outils"
                // and "Outils > Main", but not "Outillage". The "all" sentinel texts turn these
                // filters off.
                if (!string.IsNullOrWhiteSpace(SelectedCategory) && SelectedCategory != "Toutes les catégories")
                {
                    var subPrefix = SelectedCategory + " > ";
                    query = query.Where(product => product.Categorie == SelectedCategory || product.Categorie.StartsWith(subPrefix));
                }

                if (!string.IsNullOrWhiteSpace(SelectedSupplier) && SelectedSupplier != "Tous les fournisseurs")
                {
                    query = query.Where(product => product.SupplierName == SelectedSupplier);
                }

                if (!string.IsNullOrWhiteSpace(FilterStatut) && FilterStatut != "Tous")
                {
                    // Statuses are measured against StockMinimum. With a minimum of 10, Presque
                    // épuisé is 0 < qty <= 5, Faible is 5 < qty <= 10 and Bon is qty > 10. Variant
                    // checks count only variants that are not archived and have a non-empty label.
                    switch (FilterStatut)
                    {
                        case "Rupture":
                            // A product with positive stock still counts as Rupture when any
                            // active labelled variant is at or below zero.
                            query = query.Where(product => product.Quantity <= 0m || (product.HasVariants && db.ProductVariants.Any(v => v.ProductId == product.Id && !v.IsArchived && v.Libelle != "" && v.Quantity <= 0m)));
                            break;
                        case "Presque épuisé":
                            query = query.Where(product => product.Quantity > 0m && product.Quantity <= product.StockMinimum / 2m);
                            break;
                        case "Faible":
                            query = query.Where(product => product.Quantity > product.StockMinimum / 2m && product.Quantity <= product.StockMinimum);
                            break;
                        case "Bon":
                            // A variant's threshold falls back to the product's StockMinimum when
                            // its own is null. A product at 20 with minimum 10 is not Bon if one
                            // variant without its own minimum holds 8.
                            query = query.Where(product => product.Quantity > product.StockMinimum &&
                                !(product.HasVariants && db.ProductVariants.Any(v => v.ProductId == product.Id && !v.IsArchived && v.Libelle != "" && v.Quantity <= (v.StockMinimum ?? product.StockMinimum))));
                            break;
                        case "En alerte":
                            // Covers every product-level quantity at or below the minimum,
                            // including zero and negative, plus any product with a variant in
                            // alert.
                            query = query.Where(product => product.Quantity <= product.StockMinimum ||
                                (product.HasVariants && db.ProductVariants.Any(v => v.ProductId == product.Id && !v.IsArchived && v.Libelle != "" && v.Quantity <= (v.StockMinimum ?? product.StockMinimum))));
                            break;
                        case DefectiveFilter:
                            // Either the StockDefectueux counter or any serial number marked
                            // "Défectueux" qualifies.
                            query = query.Where(product => product.StockDefectueux > 0m || db.SerialNumbers.Any(s => s.ProductId == product.Id && s.Statut == "Défectueux"));
                            break;
                        case NeverInventoriedFilter:
                            // Keeps products with no counted line (QuantiteComptee set) in any
                            // count whose Statut is "Valide".
                            query = query.Where(product => !db.InventoryCountLines.Any(l => l.ProductId == product.Id && l.QuantiteComptee != null && l.Count.Statut == "Valide"));
                            break;
                    }
                }

                // The range bounds are inclusive, and all active filters combine with AND.
                if (FilterMinStock.HasValue)
                {
                    query = query.Where(product => product.Quantity >= FilterMinStock.Value);
                }

                if (FilterMaxStock.HasValue)
                {
                    query = query.Where(product => product.Quantity <= FilterMaxStock.Value);
                }

                if (FilterMinPrice.HasValue)
                {
                    query = query.Where(product => product.Price >= FilterMinPrice.Value);
                }

                if (FilterMaxPrice.HasValue)
                {
                    query = query.Where(product => product.Price <= FilterMaxPrice.Value);
                }

                // The count runs on the filtered query before paging, so it reflects every match,
                // not just one page.
                TotalFilteredCount = await query.CountAsync();

                // IsNoResults tells an empty filter result apart from a catalog that is empty
                // (IsEmptyCatalog).
                IsNoResults = TotalFilteredCount == 0 && !IsEmptyCatalog;
                // With 45 matches and PageSize 20, Ceiling(2.25) gives 3 pages. With 0 matches it
                // gives 0, which is raised to 1.
                TotalPages = (int)Math.Ceiling(TotalFilteredCount / (double)PageSize);
                if (TotalPages < 1)
                {
                    TotalPages = 1;
                }

                // The upper clamp comes first. Because TotalPages is at least 1, the page always
                // ends up within 1..TotalPages, even after filters shrink the result (page 5
                // becomes 3).
                if (CurrentPage > TotalPages)
                {
                    CurrentPage = TotalPages;
                }

                if (CurrentPage < 1)
                {
                    CurrentPage = 1;
                }

                var column = SortColumn;
                var descending = SortDescending;
                IQueryable<Product> sortedQuery;
                switch (column)
                {
                    case "Name":
                        sortedQuery = descending ? query.OrderByDescending(product => product.Name) : query.OrderBy(product => product.Name);
                        break;
                    case "Reference":
                        sortedQuery = descending ? query.OrderByDescending(product => product.Reference) : query.OrderBy(product => product.Reference);
                        break;
                    case "Categorie":
                        sortedQuery = descending ? query.OrderByDescending(product => product.Categorie) : query.OrderBy(product => product.Categorie);
                        break;
                    case "SupplierName":
                        sortedQuery = descending ? query.OrderByDescending(product => product.SupplierName) : query.OrderBy(product => product.SupplierName);
                        break;
                    case "Quantity":
                        sortedQuery = descending ? query.OrderByDescending(product => product.Quantity) : query.OrderBy(product => product.Quantity);
                        break;
                    case "StockMinimum":
                        sortedQuery = descending ? query.OrderByDescending(product => product.StockMinimum) : query.OrderBy(product => product.StockMinimum);
                        break;
                    case "Price":
                        sortedQuery = descending ? query.OrderByDescending(product => product.Price) : query.OrderBy(product => product.Price);
                        break;
                    default:
                        // An unknown column sorts by Name ascending and ignores SortDescending.
                        sortedQuery = query.OrderBy(product => product.Name);
                        break;
                }

                // Ordering is applied before Skip/Take so page boundaries are stable. For example,
                // page 3 with PageSize 20 skips 40 rows.
                var pagedProducts = await sortedQuery
                    .Skip((CurrentPage - 1) * PageSize)
                    .Take(PageSize)
                    .ToListAsync();

                // Defective serial counts are fetched in one grouped query, only for
                // serial-tracked products on this page. An empty id list skips the database call.
                var serialProductIds = pagedProducts.Where(product => product.TracksSerialNumbers).Select(product => product.Id).ToList();
                var serialDefectiveCounts = serialProductIds.Count == 0
                    ? new Dictionary<int, int>()
                    : await db.SerialNumbers.AsNoTracking()
                        .Where(s => serialProductIds.Contains(s.ProductId) && s.Statut == "Défectueux")
                        .GroupBy(s => s.ProductId)
                        .Select(g => new { ProductId = g.Key, Count = g.Count() })
                        .ToDictionaryAsync(x => x.ProductId, x => x.Count);

                var variantProductIds = pagedProducts.Where(product => product.HasVariants).Select(product => product.Id).ToList();
                // Active labelled variants of the page's products are loaded and grouped in
                // memory. Empty counts quantity <= 0. Low counts quantity <= the variant's own
                // minimum, or <= 0 when it has none, so Empty variants are also Low. Quantities 0,
                // 3, 8 with minimums null, 5, 5 give Empty 1, Low 2, Total 3.
                var variantSummary = variantProductIds.Count == 0
                    ? new Dictionary<int, (int Empty, int Low, int Total)>()
                    : (await db.ProductVariants.AsNoTracking()
                        .Where(v => variantProductIds.Contains(v.ProductId) && !v.IsArchived && v.Libelle != "")
                        .Select(v => new { v.ProductId, v.Quantity, StockMinimum = v.StockMinimum })
                        .ToListAsync())
                        .GroupBy(v => v.ProductId)
                        .ToDictionary(
                            g => g.Key,
                            g => (Empty: g.Count(v => v.Quantity <= 0), Low: g.Count(v => v.Quantity <= (v.StockMinimum ?? 0)), Total: g.Count()));

                // Dates are looked up per product id below, and a product without an entry gets a
                // null date.
                var lastInventoryDates = await InventoryService.GetLastInventoryDatesAsync(db, pagedProducts.Select(product => product.Id).ToList());

                var pagedItems = new List<ProductStockItemViewModel>();
                foreach (var product in pagedProducts)
                {
                    // Each row's selection change recomputes the select-all state.
                    var item = new ProductStockItemViewModel(product)
                    {
                        OnSelectionChanged = _ => UpdateSelectAllState()
                    };

                    // Serial-tracked products show their count of defective serial numbers, or 0
                    // when none. Other products show the StockDefectueux counter.
                    item.DefectiveCount = product.TracksSerialNumbers
                        ? (serialDefectiveCounts.TryGetValue(product.Id, out var serialCount) ? serialCount : 0)
                        : product.StockDefectueux;
                    item.LastInventoryDate = lastInventoryDates.TryGetValue(product.Id, out var inventoryDate) ? inventoryDate : null;

                    // Products without a summary entry keep the item's default variant counts.
                    if (variantSummary.TryGetValue(product.Id, out var vs))
                    {
                        item.VariantsInRupture = vs.Empty;
                        item.VariantsLow = vs.Low;
                        item.VariantCount = vs.Total;
                    }

                    pagedItems.Add(item);
                }

                // The list is replaced by a new collection instead of being modified in place.
                PagedItems = new ObservableCollection<ProductStockItemViewModel>(pagedItems);

                if (TotalFilteredCount == 0)
                {
                    DisplayRangeText = "Affichage de 0 à 0 sur 0 produits";
                }
                else
                {
                    // Page 3 of 45 with PageSize 20 gives "41 à 45 sur 45". N0 formats the total
                    // with the current culture's group separators.
                    var start = ((CurrentPage - 1) * PageSize) + 1;
                    var end = Math.Min(CurrentPage * PageSize, TotalFilteredCount);
                    DisplayRangeText = $"Affichage de {start} à {end} sur {TotalFilteredCount:N0} produits";
                }

                // These flags come from the clamped page, so the first and last pages disable
                // their buttons.
                CanGoPrevious = CurrentPage > 1;
                CanGoNext = CurrentPage < TotalPages;
                BuildPageNumbers();

                // The flag is raised only around this reset, which marks the IsSelectAll change as
                // internal for code that checks _isUpdatingSelectAllInternally.
                _isUpdatingSelectAllInternally = true;
                IsSelectAll = false;
                _isUpdatingSelectAllInternally = false;
            }
            catch (Exception ex)
            {
                // Any error ends the load without replacing PagedItems. When ShowMessageAsync is
                // null, the error is not reported.
                if (ShowMessageAsync != null)
                {
                    await ShowMessageAsync("Erreur de chargement des produits : " + ex.Message);
                }
            }
            finally
            {
                // Resetting in finally keeps a failed load from blocking every later call.
                IsLoading = false;
            }
        }
    }
}
