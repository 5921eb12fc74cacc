/*
 * Wraps a Product as one stock-list row, passing its fields through with fallbacks for blank
 * category or supplier, and derives status labels, badge text and hex colour pairs from quantity,
 * minimum stock and variant counts. Defective, inventory and variant figures are settable
 * properties filled after construction. Selection goes through the generated IsSelected property,
 * whose change hook forwards this item to the OnSelectionChanged callback.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class ProductStockItemViewModel : ObservableObject
{
    public Product Product { get; }

    /// <summary>
    /// Generates the IsSelected property; any change in its value runs OnIsSelectedChanged.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    public int Id => Product.Id;
    public string Name => Product.Name;
    public string Reference => Product.Reference;
    public string Categorie => string.IsNullOrWhiteSpace(Product.Categorie) ? "Général" : Product.Categorie;
    /// <summary>Libellé du fournisseur.</summary>
    public string SupplierName => string.IsNullOrWhiteSpace(Product.SupplierName) ? "—" : Product.SupplierName;
    public decimal Quantity => Product.Quantity;
    public decimal StockMinimum => Product.StockMinimum;
    public decimal Price => Product.Price;
    public decimal PrixAchat => Product.PrixAchat;
    public bool TracksSerialNumbers => Product.TracksSerialNumbers;
    public string? ImagePath => Product.ImagePath;
    public bool HasImage => Product.HasImage;
    /// <summary>
    /// Upper-cases the first two characters, so "souris" gives "SO"; blank or one-character names
    /// give "PR".
    /// </summary>
    public string ProductIcon => string.IsNullOrWhiteSpace(Name) || Name.Length < 2 ? "PR" : Name[..2].ToUpperInvariant();
    public string FormattedPrice => $"{Price:N0} FCFA";

    /// <summary>
    /// Branches are tested in order: empty stock, then variant alert, then half the minimum, then
    /// the minimum. With minimum 10, quantity 4 is at or below 5 and gives "Presque épuisé", while
    /// quantity 7 gives "Faible".
    /// </summary>
    public string StatutText => Quantity <= 0 ? "Rupture" :
        HasVariantAlert ? "Variante en alerte" :
        Quantity <= StockMinimum / 2 ? "Presque épuisé" :
        Quantity <= StockMinimum ? "Faible" : "Bon";

    /// <summary>
    /// Uses the same branch order as StatutText, so each label matches its badge.
    /// </summary>
    public string StatutBadgeText => Quantity <= 0 ? "● Rupture" :
        HasVariantAlert ? "▲ Variante en alerte" :
        Quantity <= StockMinimum / 2 ? "◆ Presque épuisé" :
        Quantity <= StockMinimum ? "▲ Faible" : "✓ Bon";

    /// <summary>
    /// Shares StatutText's branch order; variant alert and near-empty use the same background.
    /// </summary>
    public string StatutBg => Quantity <= 0 ? "#FEE2E2" :
        HasVariantAlert ? "#FFEDD5" :
        Quantity <= StockMinimum / 2 ? "#FFEDD5" :
        Quantity <= StockMinimum ? "#FEE2E2" : "#DCFCE7";

    public string StatutFg => Quantity <= 0 ? "#991B1B" :
        HasVariantAlert ? "#C2410C" :
        Quantity <= StockMinimum / 2 ? "#C2410C" :
        Quantity <= StockMinimum ? "#B91C1C" : "#15803D";

    /// <summary>
    /// Trims and lower-cases the category, so accented and unaccented spellings share a colour;
    /// unknown names, including the "Général" fallback, take the default.
    /// </summary>
    public string CategorieBg => Categorie.Trim().ToLowerInvariant() switch
    {
        "ordinateurs" => "#DBEAFE", "imprimantes" => "#F3E8FF", "écrans" or "ecrans" => "#CFFAFE",
        "consommables" => "#FFEDD5", "apple" => "#FFE4E6", "onduleurs" => "#E0E7FF",
        "réseaux" or "reseaux" => "#EDE9FE", "stockage" => "#CCFBF1", "périphériques" or "peripheriques" => "#FEF3C7", "accessoires" => "#F1F5F9", _ => "#E0F2FE"
    };

    public string CategorieFg => Categorie.Trim().ToLowerInvariant() switch
    {
        "ordinateurs" => "#1D4ED8", "imprimantes" => "#7E22CE", "écrans" or "ecrans" => "#0E7490",
        "consommables" => "#C2410C", "apple" => "#BE123C", "onduleurs" => "#4338CA",
        "réseaux" or "reseaux" => "#6D28D9", "stockage" => "#0F766E", "périphériques" or "peripheriques" => "#B45309", "accessoires" => "#334155", _ => "#0369A1"
    };

    /// <summary>
    /// Receives this item each time IsSelected changes.
    /// </summary>
    public Action<ProductStockItemViewModel>? OnSelectionChanged { get; set; }

    public ProductStockItemViewModel(Product product)
    {
        Product           = product;
    }

    public decimal DefectiveCount { get; set; }
    public bool HasDefective      => DefectiveCount > 0;

    public DateTime? LastInventoryDate { get; set; }
    public string LastInventoryDisplay => LastInventoryDate.HasValue
        ? $"Dernier inventaire : {Common.AppConfig.FormatDate(LastInventoryDate.Value)}"
        : "Dernier inventaire : jamais inventorié";

    public string DefectiveBadge  => $"Défectueux : {DefectiveCount}";

    public int VariantCount { get; set; }
    public int VariantsInRupture { get; set; }
    public int VariantsLow { get; set; }
    /// <summary>
    /// Only true while the product itself has stock, so empty stock always reports "Rupture"
    /// whatever the variant counts.
    /// </summary>
    private bool HasVariantAlert => Quantity > 0 && VariantsInRupture + VariantsLow > 0;
    public bool HasVariantSummary => VariantCount > 0;
    /// <summary>
    /// Three variants with one in rupture and none low gives "3 variante(s) — 1 en rupture".
    /// </summary>
    public string VariantSummary => VariantCount == 0
        ? string.Empty
        : $"{VariantCount} variante(s)" +
          (VariantsInRupture > 0 ? $" — {VariantsInRupture} en rupture" : string.Empty) +
          (VariantsLow > 0 ? $" — {VariantsLow} en stock bas" : string.Empty);

    partial void OnIsSelectedChanged(bool value) => OnSelectionChanged?.Invoke(this);
}
