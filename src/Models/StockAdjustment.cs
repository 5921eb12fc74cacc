using Mon_Gestionnaire_Pro.Common;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Mon_Gestionnaire_Pro.Models;

/// <summary>
/// Here the stored value is the French display text itself. Renaming a constant's text orphans rows
/// already saved with the old text.
/// </summary>
public static class StockAdjustmentMotif
{
    public const string Perte = "Perte";
    public const string Casse = "Casse";
    public const string Vol = "Vol";
    public const string CorrectionInventaire = "Correction d'inventaire";
    public const string DonEchantillon = "Don ou échantillon";
    public const string Retrouve = "Retrouvé";
    public const string RepriseDonnees = "Reprise de données";
    public const string Autre = "Autre";
    public const string Peremption = "Perte — produit périmé";

    /// <summary>
    /// Peremption is placed before Autre so that Autre stays last in the picker.
    /// </summary>
    public static readonly string[] All =
    {
        Perte, Casse, Vol, CorrectionInventaire, DonEchantillon, Retrouve, RepriseDonnees, Peremption, Autre
    };

    /// <summary>Motifs proposés dans le sens « retrait du stock ».</summary>
    public static readonly string[] Retrait =
    {
        Perte, Casse, Vol, DonEchantillon, Peremption, Autre
    };

    /// <summary>Motifs proposés dans le sens « ajout au stock ».</summary>
    public static readonly string[] Ajout =
    {
        Retrouve, Autre
    };
}

/// <summary>
/// Ajustement manuel du stock (perte, casse, correction d'inventaire…).
/// </summary>
public class StockAdjustment : IVariantLine
{
    /// <summary>
    /// Manual stock correction on one product, optionally one variant or one serial unit.
    /// </summary>
    public int Id { get; set; }
    public string Numero { get; set; } = string.Empty;
    /// <summary>
    /// Local time from DateTime.Now, set at construction.
    /// </summary>
    public DateTime Date { get; set; } = DateTime.Now;

    public int ProductId { get; set; }
    public Product? Product { get; set; }

    /// <summary>
    /// Optional serial unit targeted by the adjustment.
    /// </summary>
    public int? SerialNumberId { get; set; }
    public SerialNumber? SerialNumber { get; set; }

    /// <summary>
    /// Signed quantity moved (positive = added to stock, negative = removed).
    /// </summary>
    [QuantityColumn]
    public decimal QuantiteDelta { get; set; }

    /// <summary>
    /// Defaults to Autre, which is valid in both the Retrait and Ajout lists.
    /// </summary>
    public string Motif { get; set; } = StockAdjustmentMotif.Autre;
    public string? Commentaire { get; set; }

    /// <summary>
    /// Unit cost at the moment of the adjustment.
    /// </summary>
    public decimal CoutUnitaire { get; set; }

    /// <summary>
    /// Stock value impact. Signed (negative = value removed from stock).
    /// </summary>
    public decimal ValeurDelta { get; set; }

    /// <summary>
    /// Optional traceability link to the inventory count that generated this adjustment.
    /// </summary>
    public int? InventoryCountId { get; set; }
    public InventoryCount? InventoryCount { get; set; }

    public int? UserId { get; set; }
    public User? User { get; set; }

    public int? AutorisePar { get; set; }

    [NotMapped]
    public string FormattedDate => AppConfig.FormatDateTime(Date);

    [NotMapped]
    public string QuantiteDisplay => Qty.Signed(QuantiteDelta);

    [NotMapped]
    public string FormattedValeur => AppConfig.FormatAmount(ValeurDelta);

    /// <summary>The specific variant being adjusted (null = base product).</summary>
    public int? VariantId { get; set; }
    public ProductVariant? Variant { get; set; }
}
