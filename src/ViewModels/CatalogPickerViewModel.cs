/*
 * Backs a product picker: it loads sellable, non-archived products into a full list, then filters
 * that list by the search text into the Items collection bound by the view. Each product gets one
 * cached item view model, so the IsSelected tick on it survives filtering. Confirming reports the
 * ticked products through ProductsConfirmed, and cancelling raises RequestClose.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class CatalogPickerItemViewModel : ObservableObject
    {
        public Product Product { get; }

        /// <summary>
        /// Wraps one product for display. All display properties are read from Product on each
        /// access.
        /// </summary>
        public CatalogPickerItemViewModel(Product product)
        {
            Product = product;
        }

        /// <summary>
        /// Null name, reference and category fall back to fixed placeholder labels so the row never
        /// shows an empty cell.
        /// </summary>
        public string Name => Product.Name ?? "Sans nom";
        public string Reference => Product.Reference ?? "—";
        public string Categorie => Product.Categorie ?? "Général";
        public decimal PrixVente => Product.Price;
        /// <summary>
        /// N0 formats with thousands grouping and no decimals under the current culture, so 1500.4
        /// gives "1,500 FCFA".
        /// </summary>
        public string FormattedPrixVente => $"{PrixVente:N0} FCFA";
        
        public decimal Quantity => Product.Quantity;
        
        public string StockDisplay
        {
            get
            {
                // Products that are not stocked show "Service" whatever their quantity.
                if (!Product.IsStocked) return "Service";
                return Common.Qty.Format(Quantity) + " en stock";
            }
        }

        public string StockBadgeBg 
        {
            get 
            {
                // Stocked products use three levels: for example, quantity 6 is in the first band,
                // 5 and 0.5 are in the second, and 0 or a negative quantity is in the third.
                if (Product.IsStocked)
                {
                    if (Quantity > 5) return "#DCFCE7"; // Green
                    if (Quantity > 0) return "#FEF3C7"; // Yellow
                    return "#FEE2E2"; // Red
                }
                return "#EFF6FF"; // Blue
            }
        }

        public string StockBadgeFg
        {
            get 
            {
                if (Product.IsStocked)
                {
                    if (Quantity > 5) return "#15803D";
                    if (Quantity > 0) return "#D97706";
                    return "#DC2626";
                }
                return "#1D4ED8";
            }
        }

        /// <summary>
        /// ConfirmSelection reads this tick through the cache, so it is the only selection state.
        /// </summary>
        [ObservableProperty]
        private bool _isSelected;
    }

    public partial class CatalogPickerViewModel : ViewModelBase
    {
        /// <summary>
        /// ProductsConfirmed carries the ticked products; the view model raises RequestClose only
        /// from Cancel.
        /// </summary>
        public event Action<List<Product>>? ProductsConfirmed;
        public event Action? RequestClose;

        private List<Product> _allProducts = new();

        /// <summary>
        /// Holds one item view model per product, created the first time a filter pass yields that
        /// product.
        /// </summary>
        private readonly Dictionary<Product, CatalogPickerItemViewModel> _itemCache = new();

        [ObservableProperty]
        private string _searchText = string.Empty;

        [ObservableProperty]
        private ObservableCollection<CatalogPickerItemViewModel> _items = new();

        public CatalogPickerViewModel()
        {
            LoadProducts();
        }

        /// <summary>
        /// Takes sellable, non-archived products ordered by name. If loading fails, the message
        /// goes to the console and the previous list and Items stay as they were.
        /// </summary>
        public void LoadProducts()
        {
            try
            {
                using var db = new AppDbContext();
                _allProducts = db.Products
                    .Where(p => !p.IsArchived && p.CanBeSold)
                    .OrderBy(p => p.Name)
                    .ToList();
                
                // Reapplies the current search text to the freshly loaded list.
                ApplyFilter();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Erreur catalogue: {ex.Message}");
            }
        }

        private void ApplyFilter()
        {
            var query = _allProducts.AsEnumerable();

            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // Matching is a case-insensitive substring test on name, reference, barcode or
                // category, so "abc" matches a reference "XABC1". Null fields never match.
                var search = SearchText.Trim().ToLowerInvariant();
                query = query.Where(p => 
                    (p.Name?.ToLowerInvariant().Contains(search) == true) ||
                    (p.Reference?.ToLowerInvariant().Contains(search) == true) ||
                    (p.CodeBarre?.ToLowerInvariant().Contains(search) == true) ||
                    (p.Categorie?.ToLowerInvariant().Contains(search) == true));
            }

            var result = query.Select(p =>
            {
                if (!_itemCache.TryGetValue(p, out var vm))
                {
                    vm = new CatalogPickerItemViewModel(p);
                    _itemCache[p] = vm;
                }
                return vm;
            }).ToList();
            // Items is replaced as a whole, but item view models are reused per product so
            // IsSelected ticks survive filter passes.
            Items = new ObservableCollection<CatalogPickerItemViewModel>(result);
        }

        /// <summary>
        /// Every keystroke reruns the filter over the in-memory list without going back to the
        /// database.
        /// </summary>
        partial void OnSearchTextChanged(string value)
        {
            ApplyFilter();
        }

        [RelayCommand]
        private void ConfirmSelection()
        {
            // Ticked products are returned even when the current search hides them.
            var selected = _allProducts.Where(p => _itemCache.TryGetValue(p, out var i) && i.IsSelected).ToList();
            ProductsConfirmed?.Invoke(selected);
        }

        [RelayCommand]
        private void Cancel()
        {
            RequestClose?.Invoke();
        }
    }
}
