/*
 * Holds the persisted shapes for money paid out outside stock movements. Supplier payments can be
 * split across pieces through SupplierPaymentAllocation, and non-stock expenses are classed by
 * ExpenseCategory, with payment modes and statuses kept as string constants. Each entity stores
 * its amounts as entered and adds NotMapped properties that format dates and amounts through
 * AppConfig and build labels from navigation properties. When a navigation such as Supplier or
 * Category is not loaded, those labels fall back to placeholder text instead of failing.
 */
using Mon_Gestionnaire_Pro.Common;
using System.ComponentModel.DataAnnotations.Schema;

namespace Mon_Gestionnaire_Pro.Models;

/// <summary>Paiement versé à un fournisseur, éventuellement réparti entre plusieurs achats.</summary>
public class SupplierPayment
{
    public int Id { get; set; }
    public string Numero { get; set; } = string.Empty;
    public DateTime Date { get; set; } = DateTime.Now;
    public int SupplierId { get; set; }
    public Supplier? Supplier { get; set; }

    /// <summary>
    /// Mode is free text; "Mobile Money" and "CreditFournisseur" are the only values given special
    /// treatment in this class.
    /// </summary>
    public string Mode { get; set; } = "Espèces";
    public string? Operateur { get; set; }        // Utile pour Mobile Money
    public decimal Montant { get; set; }
    public string? Reference { get; set; }

    public int? TreasuryAccountId { get; set; }
    public Account? TreasuryAccount { get; set; }
    public int? CashSessionId { get; set; }
    public CashSession? CashSession { get; set; }

    public int? UserId { get; set; }
    public User? User { get; set; }
    public string? Notes { get; set; }

    [NotMapped] public string FormattedDate => AppConfig.FormatDate(Date);
    [NotMapped] public string FormattedMontant => AppConfig.FormatAmount(Montant);
    [NotMapped] public string SupplierName => Supplier?.Name ?? "Fournisseur";
    /// <summary>
    /// A Mobile Money payment with an operator shows as "Mobile Money (X)". Every other case,
    /// including Mobile Money with a blank operator, goes through SupplierPaymentMode.Display.
    /// </summary>
    [NotMapped] public string ModeDisplay => Mode == "Mobile Money" && !string.IsNullOrWhiteSpace(Operateur) ? $"{Mode} ({Operateur})" : SupplierPaymentMode.Display(Mode);
    /// <summary>
    /// True only for the exact stored text "CreditFournisseur"; the comparison is case-sensitive.
    /// </summary>
    [NotMapped] public bool IsCompensation => Mode == "CreditFournisseur";
    [NotMapped] public string ReferenceDisplay => !string.IsNullOrWhiteSpace(Reference) ? Reference : "—";
    /// <summary>
    /// Not persisted, so it is empty after every load until the caller fills it.
    /// </summary>
    [NotMapped] public string PiecesReglees { get; set; } = string.Empty; // Rempli à la volée pour l'affichage

    /// <summary>
    /// Each allocation carries the part of Montant imputed on one piece; nothing in this class
    /// checks that the allocations add up to Montant.
    /// </summary>
    public ICollection<SupplierPaymentAllocation> Allocations { get; set; } = new List<SupplierPaymentAllocation>();
}

/// <summary>Part d'un paiement fournisseur imputée sur une pièce.</summary>
public class SupplierPaymentAllocation
{
    public int Id { get; set; }
    public int PaymentId { get; set; }
    public SupplierPayment Payment { get; set; } = null!;
    /// <summary>
    /// SourceId is a plain number with no navigation property, so it is only meaningful together
    /// with SourceType.
    /// </summary>
    public string SourceType { get; set; } = "Reception";
    public int SourceId { get; set; }
    public decimal Montant { get; set; }
}

// =====================================================
//  DÉPENSES HORS STOCK
// =====================================================

/// <summary>Catégorie de dépense éditable, rattachée à un compte comptable.</summary>
public class ExpenseCategory
{
    public int Id { get; set; }
    public string Libelle { get; set; } = string.Empty;
    public int AccountId { get; set; }
    public Account? Account { get; set; }
    public bool Actif { get; set; } = true;

    /// <summary>
    /// Appends the account number in parentheses only when Account is loaded, e.g. "Loyer (622)";
    /// otherwise it returns just the label. ToString returns the same text, so controls that show
    /// items through ToString display it too.
    /// </summary>
    [NotMapped] public string DisplayText => Account != null ? $"{Libelle} ({Account.Numero})" : Libelle;
    public override string ToString() => DisplayText;

    /// <summary>Catégories proposées par défaut.</summary>
    public static readonly (string Libelle, string AccountNumero)[] Defaults =
    [
        ("Loyer", "622"), ("Électricité et eau", "605"), ("Télécom", "628"),
        ("Transport sur achats", "611"), ("Transport sur ventes", "612"),
        ("Salaires", "661"), ("Charges sociales", "664"),
        ("Frais bancaires", "631"), ("Assurance", "625"), ("Publicité", "627"),
        ("Entretien", "624"), ("Impôts et taxes", "641"), ("Autre", "658"),
    ];
}

public static class ExpensePaymentMode
{
    public const string Especes = "Espèces";
    public const string MobileMoney = "Mobile Money";
    public const string Virement = "Virement";
    public const string Cheque = "Chèque";
    /// <summary>
    /// Shares its stored text with ExpenseStatus.APayer, so the same string appears both as a
    /// payment mode and as a status.
    /// </summary>
    public const string APayer = "APayer";

    public static readonly string[] All = [Especes, MobileMoney, Virement, Cheque, APayer];

    /// <summary>
    /// Only APayer gets a different label; every other mode is returned unchanged, because its
    /// stored text already reads as the label.
    /// </summary>
    public static string Display(string? mode) => mode switch
    {
        APayer => "À payer",
        _ => mode!,
    };
}

public static class ExpenseStatus
{
    public const string Payee = "Payee";
    public const string APayer = "APayer";
    public const string PartiellementPayee = "PartiellementPayee";
    public const string Annulee = "Annulee";

    public static readonly string[] All = [Payee, APayer, PartiellementPayee, Annulee];

    /// <summary>
    /// Unknown status values are returned as they are, so a value missing from the switch still
    /// shows something.
    /// </summary>
    public static string Display(string statut) => statut switch
    {
        Payee => "Payée",
        APayer => "À payer",
        PartiellementPayee => "Partiellement payée",
        Annulee => "Annulée",
        _ => statut,
    };
}

/// <summary>Dépense rattachée à une catégorie et éventuellement à un fournisseur (sans article, donc hors stock).</summary>
public class Expense
{
    public int Id { get; set; }
    public string Numero { get; set; } = string.Empty;
    public DateTime Date { get; set; } = DateTime.Now;
    public int CategoryId { get; set; }
    public ExpenseCategory? Category { get; set; }
    /// <summary>Fournisseur enregistré : `null` lorsque le bénéficiaire est occasionnel.</summary>
    public int? SupplierId { get; set; }
    public Supplier? Supplier { get; set; }
    /// <summary>Bénéficiaire saisi librement quand il n'est pas enregistré comme fournisseur : cf. <see cref="Supplier"/>.</summary>
    public string? NomBeneficiaire { get; set; }
    public string Libelle { get; set; } = string.Empty;
    public string? NumeroPiece { get; set; }
    /// <summary>
    /// HT, TVA rate, TVA amount and TTC are four separate stored columns. This class never computes
    /// one from the others, so any consistency between them comes from the code that sets them.
    /// </summary>
    public decimal MontantHT { get; set; }
    public decimal TauxTVA { get; set; }
    public decimal MontantTVA { get; set; }
    public decimal MontantTTC { get; set; }
    public string ModeReglement { get; set; } = ExpensePaymentMode.Especes;
    public string? Operateur { get; set; }

    public int? TreasuryAccountId { get; set; }
    public Account? TreasuryAccount { get; set; }

    public string? Reference { get; set; }
    public string? PieceJustificative { get; set; } // Chemin de la pièce scannée (facture/reçu)
    public DateTime? DateEcheance { get; set; }
    public string Statut { get; set; } = ExpenseStatus.Payee;

    public int? CashSessionId { get; set; }
    public CashSession? CashSession { get; set; }
    public int? UserId { get; set; }
    public User? User { get; set; }
    public string? Notes { get; set; }

    [NotMapped] public string FormattedDate => AppConfig.FormatDate(Date);
    [NotMapped] public string CategorieDisplay => Category?.Libelle ?? "—";
    /// <summary>
    /// A loaded Supplier takes precedence over the free-text name, which is used only when not
    /// blank; with neither, a dash is shown. If SupplierId is set but Supplier is not loaded, the
    /// label falls back as if there were no supplier.
    /// </summary>
    [NotMapped] public string BeneficiaireDisplay => Supplier?.Name ?? (!string.IsNullOrWhiteSpace(NomBeneficiaire) ? NomBeneficiaire : "—");
    [NotMapped] public string FormattedHT => AppConfig.FormatAmount(MontantHT);
    [NotMapped] public string FormattedTVA => AppConfig.FormatAmount(MontantTVA);
    [NotMapped] public string FormattedTTC => AppConfig.FormatAmount(MontantTTC);
    /// <summary>
    /// Follows the same rule as SupplierPayment.ModeDisplay, except that the other modes go through
    /// ExpensePaymentMode.Display, which turns APayer into "À payer".
    /// </summary>
    [NotMapped] public string ModeDisplay => ModeReglement == ExpensePaymentMode.MobileMoney && !string.IsNullOrWhiteSpace(Operateur)
        ? $"{ModeReglement} ({Operateur})" : ExpensePaymentMode.Display(ModeReglement);
    [NotMapped] public string StatutDisplay => ExpenseStatus.Display(Statut);
    /// <summary>
    /// Annulee and any unknown status share the default badge colors, and StatutBadgeFg uses the
    /// same mapping.
    /// </summary>
    [NotMapped] public string StatutBadgeBg => Statut switch
    {
        ExpenseStatus.Payee => "#DCFCE7",
        ExpenseStatus.APayer => "#E0EDFE",
        ExpenseStatus.PartiellementPayee => "#FEF3C7",
        _ => "#F1F5F9",
    };
    [NotMapped] public string StatutBadgeFg => Statut switch
    {
        ExpenseStatus.Payee => "#15803D",
        ExpenseStatus.APayer => "#0066FF",
        ExpenseStatus.PartiellementPayee => "#D97706",
        _ => "#64748B",
    };
    [NotMapped] public bool IsAnnulee => Statut == ExpenseStatus.Annulee;

    /// <summary>Vrai lorsqu'une pièce justificative est rattachée et encore présente sur disque.</summary>
    [NotMapped] public bool HasPieceJustificative => !string.IsNullOrWhiteSpace(PieceJustificative) && File.Exists(PieceJustificative);
}
