/*
 * Holds the data for a product's stock card over an optional period and for a check of stock
 * consistency. StockCardRow wraps one StockMovement with the running stock after it and forwards
 * the movement's display properties. StockCard groups those rows with stored opening, closing and
 * total figures. StockDiscrepancy compares the current stock with an expected value and words the
 * correction, and StockCheckResult collects those discrepancies.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>Une ligne du kardex de stock (avec solde cumulé).</summary>
public class StockCardRow
{
    /// <summary>
    /// Must be assigned before any forwarding property below is read, since they all dereference
    /// Movement.
    /// </summary>
    public StockMovement Movement { get; set; } = null!;
    /// <summary>Stock du produit à la suite de ce mouvement.</summary>
    public decimal StockProgressif { get; set; }

    public string FormattedDate => Movement.FormattedDate;
    public string MotifLabel => Movement.MotifLabel;
    public string MotifBadgeBg => Movement.MotifBadgeBg;
    public string MotifBadgeFg => Movement.MotifBadgeFg;
    public string VariationDisplay => Movement.VariationDisplay;
    public string VariationColor => Movement.VariationColor;
    public string SourceDisplay => Movement.SourceDisplay;
    public string UserName => Movement.UserName;
    public string MotifDisplay => Movement.MotifDisplay;
    public string VariantLabel => Movement.VariantLabel;
    /// <summary>Stock après le mouvement — n'a de sens que pour une variante nommée. Sinon « — ».</summary>
    public string VariantStockDisplay => (Movement.Variant != null && !string.IsNullOrWhiteSpace(Movement.Variant.Libelle))
        ? Qty.Format(Movement.StockApres) : "—";
}

/// <summary>Kardex (fiche d'inventaire) d'un produit sur une période.</summary>
public class StockCard
{
    public Product Product { get; set; } = null!;
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    public decimal StockInitial { get; set; }
    public decimal StockFinal { get; set; }
    public decimal TotalEntrees { get; set; }
    public decimal TotalSorties { get; set; }
    /// <summary>Écart avec le stock réel actuel (0 = cohérent).</summary>
    public decimal EcartAvecStockActuel { get; set; }
    /// <summary>
    /// True for any nonzero gap, whether the current stock is above or below the computed one.
    /// </summary>
    public bool HasEcart => EcartAvecStockActuel != 0;
    public List<StockCardRow> Rows { get; set; } = new();
    /// <summary>
    /// The pattern chooses the text from which bounds are set, which is why the null-forgiving
    /// accesses cannot fail; for example From set and To null gives "Depuis le " plus the formatted
    /// From date.
    /// </summary>
    public string PeriodeDisplay => (From, To) switch
    {
        (null, null) => "Depuis l'origine",
        (_, null) => "Depuis le " + AppConfig.FormatDate(From!.Value),
        (null, _) => "Jusqu'au " + AppConfig.FormatDate(To!.Value),
        _ => "Du " + AppConfig.FormatDate(From!.Value) + " au " + AppConfig.FormatDate(To!.Value)
    };
}

/// <summary>Résultat de la vérification d'un produit : stock actuel vs. somme des mouvements.</summary>
public class StockDiscrepancy
{
    public int ProductId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Reference { get; set; } = string.Empty;
    public int? VariantId { get; set; }
    public bool TracksSerialNumbers { get; set; }
    public decimal StockActuel { get; set; }
    public decimal StockAttendu { get; set; }
    /// <summary>
    /// Actual minus expected: actual 12 and expected 10 give 2, shown signed through Qty.Signed.
    /// </summary>
    public decimal Ecart => StockActuel - StockAttendu;
    public string Controle => TracksSerialNumbers ? "Numéros de série « En stock »" : "Somme des mouvements";
    public string EcartDisplay => Qty.Signed(Ecart);
    /// <summary>
    /// For serial-tracked products the stock itself is moved to the expected value; otherwise the
    /// stock stays and an adjustment movement of Ecart is described.
    /// </summary>
    public string Correction => TracksSerialNumbers
        ? $"Le stock passera de {Qty.Format(StockActuel)} à {Qty.Format(StockAttendu)}"
        : $"Un mouvement de reprise de {EcartDisplay} sera ajouté (stock inchangé : {Qty.Format(StockActuel)})";
}

public class StockCheckResult
{
    public int ProductsChecked { get; set; }
    public List<StockDiscrepancy> Discrepancies { get; set; } = new();
    /// <summary>
    /// True whenever the list is empty, whatever ProductsChecked holds, including zero.
    /// </summary>
    public bool IsConforme => Discrepancies.Count == 0;
}
