using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>Option de coût d'un numéro de série sorti, identifié par son id.</summary>
public class ReturnSerialOption
{
    public int Id { get; init; }
    public string Numero { get; init; } = string.Empty;
    public decimal Cost { get; init; }
    public bool IsEstimated { get; init; }
    /// <summary>
    /// IsEstimated only changes the label, never Cost itself.
    /// </summary>
    public string CostDisplay => IsEstimated
        ? AppConfig.FormatAmount(Cost) + " (coût estimé)"
        : AppConfig.FormatAmount(Cost);
}

/// <summary>
/// Une ligne du bon de retour : un article (ou une déclinaison) précis à retourner. Hors
/// versement, c'est un produit physique d'<c>Articles</c> ou un lot non-série (Source "EnStock"/"Lot") ;
/// depuis un versement (<c>Source</c> à Dépôt-vente/Occasions/Réparations), c'est un article désigné
/// fongible, sans produit ni déclinaison.
/// </summary>
public class ReturnLineRow
{
    /// <summary>Produit concerné — renseigné hors versement, null depuis un versement (pas d'article d'<c>Articles</c>).</summary>
    public Product? Product { get; init; }
    /// <summary>Déclinaison concernée, null si le produit n'en a pas.</summary>
    public ProductVariant? Variant { get; init; }
    /// <summary>Lot dont la quantité est restituée — renseigné uniquement pour un lot non-série, null pour un article physique ou un article de versement.</summary>
    public int? LotId { get; init; }
    /// <summary>Libellé du lot restitué (numéro de lot) — null pour un article physique.</summary>
    public string? LotLabel { get; init; }
    /// <summary>
    /// Origine de l'article — hors versement : "EnStock" (article physique) ou "Lot" (lot non-série) ;
    /// depuis un versement : le type de vieux stock lui-même, inchangé (<see cref="SupplierReturnSource"/>).
    /// </summary>
    public string Source { get; init; } = "EnStock";
    public decimal Quantite { get; init; }
    /// <summary>
    /// UnitCost and IsEstimated can be reassigned after construction. The display properties are
    /// recomputed on every read, so they reflect the current values.
    /// </summary>
    public decimal UnitCost { get; set; }
    public bool IsEstimated { get; set; }
    /// <summary>Numéros de série disponibles.</summary>
    public List<ReturnSerialOption> Serials { get; init; } = new();

    // ============== Affichages ==============
    public string ProductLabel => (Product is null
        ? SupplierReturnSource.Display(Source)
        : Variant != null
        ? $"{Variant.FullName(Product)} ({Variant.Reference})"
        : $"{Product.Name} ({Product.Reference})") + (LotLabel is not null ? $" — lot {LotLabel}" : string.Empty);
    public string SourceDisplay => SupplierReturnSource.Display(Source);

    /// <summary>
    /// When at least one serial is listed, Total sums the serial costs and ignores Quantite and
    /// UnitCost.
    /// </summary>
    public bool HasSerials => Serials.Count > 0;
    /// <summary>
    /// With an empty Serials list, this yields only the "N° de série : " prefix.
    /// </summary>
    public string SerialsDisplay => "N° de série : " + string.Join(", ", Serials.Select(s => s.Numero));

    /// <summary>Total rapide avant validation (la valorisation exacte est recalculée à la validation).</summary>
    public decimal Total => HasSerials ? Serials.Sum(s => s.Cost) : Math.Round(Quantite * UnitCost);

    /// <summary>
    /// Serials can each carry a different cost, so no single unit cost is shown. "(PUMP)" marks a
    /// UnitCost flagged as estimated.
    /// </summary>
    public string CostDisplay => HasSerials
        ? (Serials.Any(s => s.IsEstimated) ? "Selon le numéro (dont coût estimé)" : "Selon le numéro")
        : (IsEstimated ? AppConfig.FormatAmount(UnitCost) + " (PUMP)" : AppConfig.FormatAmount(UnitCost));

    /// <summary>
    /// Total rounds Quantite × UnitCost to a whole amount with Math.Round's default to-even
    /// midpoint rule. For example, 2 × 1.25 = 2.5 gives 2, and 3 × 12.5 = 37.5 gives 38. Serial
    /// costs are summed without rounding.
    /// </summary>
    public string TotalDisplay => AppConfig.FormatAmount(Total);
}
