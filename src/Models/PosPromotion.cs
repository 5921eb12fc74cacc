using System;
using System.ComponentModel.DataAnnotations.Schema;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Models;

/// <summary>
/// Promotion automatique de caisse. Type : "Pourcentage", "MontantFixe" (remise par article),
/// "XachetesYofferts" (BuyQuantity achetés, FreeQuantity offerts) ou "PrixDegressif"
/// (PromoUnitPrice dès MinQuantity). Ciblée sur un article (ProductId) ou une catégorie, sinon
/// sur tout le catalogue ; bornée par DateDebut / DateFin.
/// </summary>
public class PosPromotion
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = "Pourcentage";
    public bool Actif { get; set; } = true;
    public DateTime? DateDebut { get; set; }
    public DateTime? DateFin { get; set; }
    public int? ProductId { get; set; }
    public string? Categorie { get; set; }
    public decimal DiscountPercent { get; set; }
    public decimal DiscountAmount { get; set; }
    public int BuyQuantity { get; set; } = 3;
    public int FreeQuantity { get; set; } = 1;
    [QuantityColumn] public decimal MinQuantity { get; set; } = 1;
    public decimal PromoUnitPrice { get; set; }
    public int Priorite { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>Active et dans sa période (dates comprises, au jour près).</summary>
    public bool IsActiveAt(DateTime at) =>
        Actif
        && (!DateDebut.HasValue || at.Date >= DateDebut.Value.Date)
        && (!DateFin.HasValue || at.Date <= DateFin.Value.Date);

    [NotMapped]
    public string TypeLabel => Type switch
    {
        "Pourcentage" => "Remise %",
        "MontantFixe" => "Remise montant",
        "XachetesYofferts" => "X achetés, Y offerts",
        "PrixDegressif" => "Prix dégressif",
        _ => Type
    };

    [NotMapped]
    public string RuleSummary => Type switch
    {
        "Pourcentage" => $"-{DiscountPercent:G29} %" + (MinQuantity > 1 ? $" dès {Qty.Format(MinQuantity)}" : ""),
        "MontantFixe" => $"-{AppConfig.FormatAmount(DiscountAmount)} / article" + (MinQuantity > 1 ? $" dès {Qty.Format(MinQuantity)}" : ""),
        "XachetesYofferts" => $"{BuyQuantity} achetés + {FreeQuantity} offert(s)",
        "PrixDegressif" => $"{AppConfig.FormatAmount(PromoUnitPrice)} / u dès {Qty.Format(MinQuantity)}",
        _ => string.Empty
    };

    [NotMapped]
    public string PeriodSummary => (DateDebut, DateFin) switch
    {
        (null, null) => "Permanente",
        ({ } d, null) => $"Dès le {d:dd/MM/yyyy}",
        (null, { } f) => $"Jusqu'au {f:dd/MM/yyyy}",
        ({ } d, { } f) => $"{d:dd/MM/yyyy} → {f:dd/MM/yyyy}"
    };
}
