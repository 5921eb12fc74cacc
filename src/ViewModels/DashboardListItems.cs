/*
 * Plain display rows for a dashboard: page-number buttons, low-stock alerts, recent stock entries
 * and category legend entries. The alert and recent-entry rows wrap a model object and recompute
 * their strings on every read. They raise no change notifications, so bindings update only when a
 * new row is built.
 */
using System;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public class PageNumberItem
    {
        public int PageNumber { get; set; }
        public bool IsCurrent { get; set; }
        public string Text { get; set; } = string.Empty;
    }
    public class AlertProductItem
    {
        /// <summary>
        /// Must be set before any computed property is read; null! only silences the nullable
        /// warning, so an earlier read throws.
        /// </summary>
        public Product Product { get; set; } = null!;
        public string Name => Product.Name;
        public decimal Quantity => Product.Quantity;
        public decimal StockMinimum => Product.StockMinimum;
        public string StockSubtitle => $"Stock : {Qty.Format(Quantity)} (min {Qty.Format(StockMinimum)})";
        /// <summary>
        /// Zero or negative quantity counts as out of stock; any positive quantity gets the low
        /// badge, with no check against StockMinimum here.
        /// </summary>
        public string BadgeText => Quantity <= 0 ? "● Rupture" : "▲ Faible";
        public string BadgeBg => "#FEE2E2";
        public string BadgeFg => Quantity <= 0 ? "#991B1B" : "#B91C1C";
        public string? ImagePath => Product.ImagePath;
        public bool HasImage => Product.HasImage;
        /// <summary>
        /// Blank or one-character names fall back to "PR"; "clavier" gives "CL".
        /// </summary>
        public string ProductIcon => string.IsNullOrWhiteSpace(Name) || Name.Length < 2 ? "PR" : Name.Substring(0, 2).ToUpperInvariant();
    }

    public class RecentStockEntryItem
    {
        public StockMovement Movement { get; set; } = null!;
        public string ProductName => Movement.Product?.Name ?? "Article";
        /// <summary>
        /// Falls back to "unités" when the product is missing, its unit is empty, or the unit is
        /// "Unité"; unit "kg" yields "+ &lt;formatted quantity&gt; kg".
        /// </summary>
        public string QuantiteText => "+ " + Qty.Format(Movement.Quantite) + " " + (Movement.Product?.UniteMesure is { Length: > 0 } u && u != "Unité" ? u : "unités");
        public string FormattedDate => Movement.DateMouvement.ToString("dd/MM/yyyy HH:mm");
        public string? ImagePath => Movement.Product?.ImagePath;
        public bool HasImage => Movement.Product != null && Movement.Product.HasImage;
        public string ProductIcon => string.IsNullOrWhiteSpace(ProductName) || ProductName.Length < 2 ? "PR" : ProductName.Substring(0, 2).ToUpperInvariant();
    }

    public class CategoryLegendItem
    {
        public string Name { get; set; } = string.Empty;
        public string FormattedPercentage { get; set; } = "0%";
        public Avalonia.Media.IBrush Brush { get; set; } = Avalonia.Media.Brushes.DodgerBlue;
    }
}
