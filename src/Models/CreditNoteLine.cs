using System.ComponentModel.DataAnnotations.Schema;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Models;

/// <summary>
/// État de la marchandise retournée.
/// </summary>
public static class CreditNoteLineEtat
{
    /// <summary>Marchandise revendable.</summary>
    public const string Revendable = "Revendable";
    /// <summary>Marchandise défectueuse non revendable (litige, garantie constructeur).</summary>
    public const string Defectueux = "Défectueux";
    /// <summary>Rebut total — marchandise non réintégrée dans le stock revendable.</summary>
    public const string Rebut = "Rebut";

    /// <summary>
    /// This array holds the states in list order; the badge colours below cover exactly these three
    /// values.
    /// </summary>
    public static readonly string[] All =
    [
        Revendable, Defectueux, Rebut
    ];
}

public class CreditNoteLine : IVariantLine
{
    public int Id { get; set; }
    public int CreditNoteId { get; set; }
    public CreditNote? CreditNote { get; set; }

    public int SaleLineId { get; set; }
    public SaleLine? SaleLine { get; set; }

    public int ProductId { get; set; }
    public Product? Product { get; set; }

    /// <summary>Variante du produit, null si le produit n'en a pas.</summary>
    public int? VariantId { get; set; }
    public ProductVariant? Variant { get; set; }

    /// <summary>Numéro de série, null si la ligne n'en a pas.</summary>
    public int? SerialNumberId { get; set; }
    public SerialNumber? SerialNumber { get; set; }

    /// <summary>
    /// A fractional quantity is allowed, and the default is 1.
    /// </summary>
    [QuantityColumn]
    public decimal Quantite { get; set; } = 1m;
    public decimal TotalHT { get; set; }
    public decimal TotalTVA { get; set; }
    public decimal TotalTTC { get; set; }
    public decimal CoutUnitaire { get; set; }

    /// <summary>
    /// État de la marchandise retournée (pilote l'affichage d'une pastille colorée).
    /// Par défaut "Revendable".
    /// </summary>
    public string EtatRetour { get; set; } = CreditNoteLineEtat.Revendable;

    // ---------- Affichage nom/référence/PU ----------
    [NotMapped]
    public string ProductName
    {
        get
        {
            // A product with variants shows the variant name only when a labelled variant is
            // loaded; otherwise it uses the sale line's name. Product is known to be non-null
            // inside this branch.
            if (Product?.HasVariants == true)
            {
                if (Variant is not null && !string.IsNullOrEmpty(Variant.Libelle))
                    return Variant.FullName(Product);
                return SaleLine?.EffectiveProductName ?? Product.Name;
            }
            // When Product is not loaded, the name comes from the sale line, and "Article" is used
            // as the last resort.
            return Product?.Name ?? SaleLine?.EffectiveProductName ?? "Article";
        }
    }

    [NotMapped]
    public string ProductReference
    {
        get
        {
            if (Product?.HasVariants == true)
            {
                // Same order as ProductName: labelled variant first, then the sale line reference,
                // then the product reference.
                if (Variant is not null && !string.IsNullOrEmpty(Variant.Libelle))
                    return Variant.Reference;
                return SaleLine?.EffectiveReference ?? Product.Reference;
            }
            return Product?.Reference ?? SaleLine?.EffectiveReference ?? "—";
        }
    }

    [NotMapped]
    public string SerialNumberDisplay => SerialNumber?.Numero ?? "—";

    /// <summary>Prix unitaire TTC du retour (calculé, jamais saisi).</summary>
    [NotMapped]
    public decimal PrixUnitaireRetour => Quantite > 0 ? System.Math.Round(TotalTTC / Quantite, 2) : 0;

    /// <summary>Alias explicite TTC pour l'affichage.</summary>
    [NotMapped]
    public decimal PrixUnitaireTTC => PrixUnitaireRetour;

    [NotMapped]
    public string FormattedPrixUnitaireRetour => AppConfig.FormatAmount(PrixUnitaireRetour);
    [NotMapped]
    public string FormattedTotalTTC => AppConfig.FormatAmount(TotalTTC);
    [NotMapped]
    public string FormattedTotalHT => AppConfig.FormatAmount(TotalHT);
    [NotMapped]
    public string FormattedTotalTVA => AppConfig.FormatAmount(TotalTVA);

    /// <summary>Couleur de fond du badge "État".</summary>
    [NotMapped]
    public string EtatBadgeBg => EtatRetour switch
    {
        CreditNoteLineEtat.Revendable => "#DCFCE7",
        CreditNoteLineEtat.Defectueux => "#FEF3C7",
        CreditNoteLineEtat.Rebut => "#FEE2E2",
        _ => "#F1F5F9"
    };

    /// <summary>Couleur foreground du badge "État".</summary>
    [NotMapped]
    public string EtatBadgeFg => EtatRetour switch
    {
        CreditNoteLineEtat.Revendable => "#15803D",
        CreditNoteLineEtat.Defectueux => "#D97706",
        CreditNoteLineEtat.Rebut => "#DC2626",
        _ => "#475569"
    };
}
