/*
 * Models returns of goods to suppliers and the credit that can follow. A SupplierReturn groups
 * SupplierReturnLine items, each tied to a product with an optional variant and serial number, and
 * can have one SupplierCreditNote whose lines point back to return lines. The credit can be
 * imputed on purchases through SupplierCreditAllocation or paid back, which SupplierRefundReceived
 * records. Statuses, reasons and sources are string constants whose display helpers turn known
 * values into accented labels and pass unknown ones through unchanged. Estimated totals are summed
 * from the lines in memory, so Lines must be loaded for them to mean anything.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Models;

// Retours fournisseurs : des articles renvoyés au fournisseur, pouvant donner lieu à un avoir fournisseur.
public static class SupplierReturnStatus
{
    public const string Envoye = "Envoye";
    public const string AvoirEnregistre = "AvoirEnregistre";
    /// <summary>Retour annulé.</summary>
    public const string Annule = "Annule";
    public static readonly string[] All = [Envoye, AvoirEnregistre, Annule];
    /// <summary>
    /// Stored values carry no accents and Display adds them; any unknown status is returned
    /// unchanged.
    /// </summary>
    public static string Display(string statut) => statut switch { Envoye => "Envoyé", AvoirEnregistre => "Avoir enregistré", Annule => "Annulé", _ => statut };
}

public static class SupplierReturnMotif
{
    public const string ProduitDefectueux = "Produit défectueux";
    public const string ErreurLivraison = "Erreur de livraison";
    public const string ProduitNonConforme = "Produit non conforme";
    public const string Autre = "Autre";
    public static readonly string[] All = [ProduitDefectueux, ErreurLivraison, ProduitNonConforme, Autre];
}

/// <summary>Provenance de l'article retourné : pris en stock, ou défectueux.</summary>
public static class SupplierReturnSource
{
    public const string EnStock = "EnStock";
    public const string Defectueux = "Defectueux";
    /// <summary>
    /// Every value other than Defectueux, including an unknown or empty one, reads as in stock.
    /// </summary>
    public static string Display(string source) => source == Defectueux ? "Défectueux" : "En stock";
    /// <summary>
    /// Maps a return source to serial-number status text: Defectueux gives "Défectueux" and
    /// anything else gives "En stock", the same strings Display returns.
    /// </summary>
    public static string SerialStatusFor(string source) => source == Defectueux ? "Défectueux" : "En stock";
}

public class SupplierReturn
{
    public int Id { get; set; }
    public string Numero { get; set; } = string.Empty;
    public DateTime Date { get; set; } = DateTime.Now;
    public string Motif { get; set; } = SupplierReturnMotif.ProduitDefectueux;
    public string Statut { get; set; } = SupplierReturnStatus.Envoye;

    public int SupplierId { get; set; }
    public Supplier Supplier { get; set; } = null!;

    public string? Commentaire { get; set; }

    public int? ReceptionId { get; set; }
    public PurchaseReception? Reception { get; set; }

    public int? UserId { get; set; }
    public User? User { get; set; }
    public string? Notes { get; set; }

    /// <summary>Avoir fournisseur associé ; null tant qu'il n'est pas saisi.</summary>
    public SupplierCreditNote? CreditNote { get; set; }

    public ICollection<SupplierReturnLine> Lines { get; set; } = new List<SupplierReturnLine>();

    [NotMapped] public string FormattedDate => AppConfig.FormatDate(Date);
    [NotMapped] public string SupplierName => Supplier?.Name ?? "Fournisseur";
    /// <summary>
    /// Sums Quantite in technical units, so with fractional quantities it is not a piece count. It
    /// is zero when Lines is empty or not loaded.
    /// </summary>
    [NotMapped] public decimal NombreArticles => Lines.Sum(l => l.Quantite);
    /// <summary>
    /// Adds line totals that are each already rounded, so the result can differ from rounding the
    /// sum of the exact products.
    /// </summary>
    [NotMapped] public decimal MontantHTEstime => Lines.Sum(l => l.TotalHTEstime);
    [NotMapped] public string FormattedMontantHTEstime => AppConfig.FormatAmount(MontantHTEstime);
    [NotMapped] public string StatutDisplay => SupplierReturnStatus.Display(Statut);
    [NotMapped] public string StatutBadgeBg => Statut switch { SupplierReturnStatus.Envoye => "#E0EDFE", SupplierReturnStatus.AvoirEnregistre => "#DCFCE7", _ => "#F1F5F9" };
    [NotMapped] public string StatutBadgeFg => Statut switch { SupplierReturnStatus.Envoye => "#0066FF", SupplierReturnStatus.AvoirEnregistre => "#15803D", _ => "#64748B" };
    [NotMapped] public bool IsEnvoye => Statut == SupplierReturnStatus.Envoye;
    /// <summary>Lorsqu'il est faux, les montants de l'avoir sont masqués.</summary>
    [NotMapped] public bool ShowCreditAmounts { get; set; } = true;

    /// <summary>Montant TTC de l'avoir fournisseur, ou « — » tant qu'il n'est pas enregistré.</summary>
    [NotMapped] public string AvoirTtcDisplay => CreditNote is { } c ? (ShowCreditAmounts ? AppConfig.FormatAmount(c.TotalTTC) : "Masqué") : "—";
}

/// <summary>Une ligne d'un retour fournisseur ; <see cref="Quantite"/> est en unité technique.</summary>
public class SupplierReturnLine : IVariantLine
{
    public int Id { get; set; }
    public int ReturnId { get; set; }
    public SupplierReturn Return { get; set; } = null!;

    public int ProductId { get; set; }
    public Product Product { get; set; } = null!;
    public int? VariantId { get; set; }
    public ProductVariant? Variant { get; set; }
    public int? SerialNumberId { get; set; }
    public SerialNumber? SerialNumber { get; set; }

    [QuantityColumn]
    public decimal Quantite { get; set; } = 1;
    /// <summary>
    /// Stored as plain text; SourceDisplay and SupplierReturnSource treat any value other than
    /// Defectueux as in stock.
    /// </summary>
    public string Source { get; set; } = SupplierReturnSource.EnStock;

    /// <summary>Coût d'acquisition unitaire HT estimé au moment du retour.</summary>
    public decimal CoutUnitaireHTEstime { get; set; }
    /// <summary>Taux de TVA de l'avoir fournisseur, figé ligne par ligne.</summary>
    public decimal TauxTVA { get; set; } = 18;

    /// <summary>
    /// Rounds to whole units using Math.Round's default banker's rounding. For example, 3 × 1250.5
    /// = 3751.5 becomes 3752, while 1 × 2.5 becomes 2.
    /// </summary>
    [NotMapped] public decimal TotalHTEstime => Math.Round(Quantite * CoutUnitaireHTEstime);
    /// <summary>
    /// Uses the variant's full name only when the product is loaded and has variants, and the
    /// variant is loaded with a non-empty label. Otherwise it uses the product name, or "Article"
    /// when Product is null; ProductReference applies the same test.
    /// </summary>
    [NotMapped] public string ProductName => Product is { HasVariants: true } p && Variant is { } v && !string.IsNullOrEmpty(v.Libelle) ? v.FullName(p) : Product?.Name ?? "Article";
    /// <summary>Référence de l'article ou de sa variante.</summary>
    [NotMapped] public string ProductReference => Product is { HasVariants: true } && Variant is { } v && !string.IsNullOrEmpty(v.Libelle) ? v.Reference : Product?.Reference ?? "—";
    [NotMapped] public string SerialNumberDisplay => SerialNumber?.Numero ?? "—";
    [NotMapped] public string SourceDisplay => SupplierReturnSource.Display(Source);
    [NotMapped] public string FormattedCoutUnitaire => AppConfig.FormatAmount(CoutUnitaireHTEstime);
    [NotMapped] public string FormattedTotalHTEstime => AppConfig.FormatAmount(TotalHTEstime);
}

/// <summary>Avoir fournisseur : crédit imputable sur achats futurs ou remboursé par le fournisseur.</summary>
public class SupplierCreditNote
{
    public int Id { get; set; }
    public string Numero { get; set; } = string.Empty;
    /// <summary>Numéro de l'avoir attribué par le fournisseur.</summary>
    public string NumeroFournisseur { get; set; } = string.Empty;
    public DateTime Date { get; set; } = DateTime.Now;

    public int SupplierId { get; set; }
    public Supplier Supplier { get; set; } = null!;
    public int ReturnId { get; set; }
    public SupplierReturn Return { get; set; } = null!;

    /// <summary>
    /// Stored totals; nothing in this class derives them from Lines.
    /// </summary>
    public decimal TotalHT { get; set; }
    public decimal TotalTVA { get; set; }
    public decimal TotalTTC { get; set; }
    /// <summary>Portion imputée sur achats.</summary>
    public decimal MontantImpute { get; set; }
    /// <summary>
    /// Stored next to MontantImpute rather than computed, so this class does not guarantee how the
    /// two relate to TotalTTC.
    /// </summary>
    public decimal CreditNonImpute { get; set; }

    public int? UserId { get; set; }
    public User? User { get; set; }
    public string? Notes { get; set; }

    public ICollection<SupplierCreditNoteLine> Lines { get; set; } = new List<SupplierCreditNoteLine>();
    public ICollection<SupplierCreditAllocation> Allocations { get; set; } = new List<SupplierCreditAllocation>();

    [NotMapped] public string FormattedDate => AppConfig.FormatDate(Date);
    [NotMapped] public string SupplierName => Supplier?.Name ?? "Fournisseur";
    [NotMapped] public string FormattedTotalHT => AppConfig.FormatAmount(TotalHT);
    [NotMapped] public string FormattedTotalTVA => AppConfig.FormatAmount(TotalTVA);
    [NotMapped] public string FormattedTotalTTC => AppConfig.FormatAmount(TotalTTC);
    [NotMapped] public string FormattedMontantImpute => AppConfig.FormatAmount(MontantImpute);
    [NotMapped] public string FormattedCreditNonImpute => AppConfig.FormatAmount(CreditNonImpute);
}

public class SupplierCreditNoteLine
{
    public int Id { get; set; }
    public int CreditNoteId { get; set; }
    public SupplierCreditNote CreditNote { get; set; } = null!;
    /// <summary>
    /// Points to the return line being credited; the HT, TVA and TTC amounts below are stored for
    /// that line.
    /// </summary>
    public int ReturnLineId { get; set; }
    public SupplierReturnLine ReturnLine { get; set; } = null!;

    public decimal MontantHT { get; set; }
    public decimal MontantTVA { get; set; }
    public decimal MontantTTC { get; set; }
}

/// <summary>Part de l'avoir imputée sur un achat précis du fournisseur.</summary>
public class SupplierCreditAllocation
{
    public int Id { get; set; }
    public int CreditNoteId { get; set; }
    public SupplierCreditNote CreditNote { get; set; } = null!;
    /// <summary>Type de la pièce sur laquelle l'avoir est imputé.</summary>
    public string SourceType { get; set; } = "Reception";
    /// <summary>
    /// Has no navigation property and is meaningful only together with SourceType, the same scheme
    /// as SupplierPaymentAllocation.
    /// </summary>
    public int SourceId { get; set; }
    public decimal Montant { get; set; }
}

/// <summary>Remboursement reçu d'un fournisseur, au même titre qu'un <c>SupplierPayment</c> pour un paiement émis.</summary>
public class SupplierRefundReceived
{
    /// <summary>
    /// Holds three modes, none of them cash; the default Mode, Virement, is one of them.
    /// </summary>
    public static readonly string[] Modes = ["Mobile Money", "Virement", "Chèque"];
    public int Id { get; set; }
    public string Numero { get; set; } = string.Empty;
    public DateTime Date { get; set; } = DateTime.Now;

    public int SupplierId { get; set; }
    public Supplier Supplier { get; set; } = null!;
    /// <summary>Avoir fournisseur à l'origine du remboursement ; null si le remboursement n'est pas rattaché à un avoir précis.</summary>
    public int? CreditNoteId { get; set; }
    public SupplierCreditNote? CreditNote { get; set; }

    public string Mode { get; set; } = "Virement";
    public string? Operateur { get; set; }
    public decimal Montant { get; set; }
    public string? Reference { get; set; }

    public int? TreasuryAccountId { get; set; }
    public Account? TreasuryAccount { get; set; }

    public int? UserId { get; set; }
    public User? User { get; set; }

    [NotMapped] public string FormattedDate => AppConfig.FormatDate(Date);
    [NotMapped] public string FormattedMontant => AppConfig.FormatAmount(Montant);
    /// <summary>
    /// Unlike SupplierPayment.ModeDisplay, every other mode is shown exactly as stored, with no
    /// mapping helper.
    /// </summary>
    [NotMapped] public string ModeDisplay => Mode == "Mobile Money" && !string.IsNullOrWhiteSpace(Operateur) ? $"{Mode} ({Operateur})" : Mode;
}
