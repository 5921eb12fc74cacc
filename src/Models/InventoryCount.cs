/*
 * Models an inventory counting session with its per-product lines and scanned serial units, plus
 * string constants for session status, session type and line state. Status and type are plain
 * strings compared against these constants, and unknown values get a fallback label or color
 * rather than an error. A line counts as counted once QuantiteComptee has a value. Its Ecart is
 * stored rather than computed here, while InventoryLineStatus derives the filter state from the
 * line on each call.
 */
using Mon_Gestionnaire_Pro.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Mon_Gestionnaire_Pro.Models;

public static class InventoryCountStatus
{
    public const string EnCours = "EnCours";
    public const string Valide = "Valide";
    public const string Annule = "Annule";

    /// <summary>
    /// An unknown status string is returned unchanged, so a bad value shows as-is instead of
    /// throwing.
    /// </summary>
    public static string Label(string statut) => statut switch
    {
        EnCours => "En cours",
        Valide => "Validé",
        Annule => "Annulé",
        _ => statut
    };
}

public static class InventoryCountType
{
    public const string Complet = "Complet";
    public const string ParCategorie = "Par catégorie";
    public const string ParEmplacement = "Par emplacement";

    public static readonly string[] All = { Complet, ParCategorie, ParEmplacement };
}

/// <summary>
/// An inventory counting session: the theoretical stock is snapshotted when the
/// session is opened, then compared with the counted (physical) stock.
/// </summary>
public class InventoryCount
{
    public int Id { get; set; }
    public string Numero { get; set; } = string.Empty;
    public DateTime DateOuverture { get; set; } = DateTime.Now;

    public string Type { get; set; } = InventoryCountType.Complet;
    public string? Perimetre { get; set; }

    public bool ComptageAveugle { get; set; } = true;
    public string Statut { get; set; } = InventoryCountStatus.EnCours;

    public int? UserId { get; set; }
    public User? User { get; set; }

    public DateTime? DateValidation { get; set; }
    public int? ValidePar { get; set; }
    public string? Notes { get; set; }

    public ICollection<InventoryCountLine> Lines { get; set; } = new List<InventoryCountLine>();

    [NotMapped] public bool IsEnCours => Statut == InventoryCountStatus.EnCours;
    [NotMapped] public bool IsValide => Statut == InventoryCountStatus.Valide;
    [NotMapped] public string StatutDisplay => InventoryCountStatus.Label(Statut);

    /// <summary>
    /// Any status other than EnCours or Valide, including Annule, gets the fallback colors.
    /// </summary>
    [NotMapped]
    public string StatutBadgeBg => Statut switch
    {
        InventoryCountStatus.EnCours => "#E0EDFE",
        InventoryCountStatus.Valide => "#DCFCE7",
        _ => "#F1F5F9"
    };

    [NotMapped]
    public string StatutBadgeFg => Statut switch
    {
        InventoryCountStatus.EnCours => "#0066FF",
        InventoryCountStatus.Valide => "#15803D",
        _ => "#64748B"
    };

    /// <summary>
    /// For a full count Perimetre is ignored. Otherwise it follows the type, so a category session
    /// on Boissons reads "Par catégorie : Boissons", and a null Perimetre leaves nothing after the
    /// colon.
    /// </summary>
    [NotMapped]
    public string PerimetreDisplay => Type == InventoryCountType.Complet
        ? "Tous les produits actifs"
        : $"{Type} : {Perimetre}";

    [NotMapped] public string FormattedDateOuverture => AppConfig.FormatDateTime(DateOuverture);
    [NotMapped] public string FormattedDateValidation => DateValidation.HasValue ? AppConfig.FormatDateTime(DateValidation.Value) : "—";
    [NotMapped] public string AveugleDisplay => ComptageAveugle ? "Oui" : "Non";

    /// <summary>
    /// These counters and UserName are unmapped and settable, never loaded from the database; until
    /// a caller fills them the progress reads "0 / 0".
    /// </summary>
    [NotMapped] public int NombreProduits { get; set; }
    [NotMapped] public int NombreComptes { get; set; }
    [NotMapped] public string ProgressionDisplay => $"{NombreComptes} / {NombreProduits}";
    [NotMapped] public string UserName { get; set; } = string.Empty;
}

public class InventoryCountLine : IVariantLine
{
    public int Id { get; set; }

    public int CountId { get; set; }
    public InventoryCount? Count { get; set; }

    public int ProductId { get; set; }
    public Product? Product { get; set; }

    [QuantityColumn] public decimal StockTheoriqueInstantane { get; set; }
    /// <summary>
    /// Null means not yet counted; a count of zero is a real count, so EstCompte is then true.
    /// </summary>
    [QuantityColumn] public decimal? QuantiteComptee { get; set; }
    public DateTime? DateComptage { get; set; }

    [QuantityColumn] public decimal Ecart { get; set; }
    public decimal CoutUnitaire { get; set; }
    public string? Commentaire { get; set; }
    public bool ARecompter { get; set; }

    [NotMapped] public bool EstCompte => QuantiteComptee.HasValue;
    /// <summary>
    /// Rounds to whole units using Math.Round's default to-even rule. Ecart -2.5 at cost 1500 gives
    /// -3750, and a product of 0.5 becomes 0 while 1.5 becomes 2.
    /// </summary>
    [NotMapped] public decimal ValeurEcart => Math.Round(Ecart * CoutUnitaire, 0);

    public int? VariantId { get; set; }
    public ProductVariant? Variant { get; set; }
}

/// <summary>
/// Statut de comptage d'une ligne, lisible côté vue (utilisé par le filtre).
/// Calculé à partir de <see cref="InventoryCountLine"/> plutôt que stocké en colonne.
/// </summary>
public static class InventoryLineStatus
{
    public const string ACompter = "À compter";
    public const string Compte = "Compté";
    public const string ARecompter = "À recompter";

    public static string For(InventoryCountLine line)
    {
        // The recount flag outranks the counted state, so a line with a quantity but ARecompter
        // set still shows À recompter.
        if (line.ARecompter) return ARecompter;
        return line.EstCompte ? Compte : ACompter;
    }
}

/// <summary>
/// Scan of one serialized unit during an inventory count.
/// <see cref="Trouve"/> confirms the unit was physically found.
/// </summary>
public class InventoryCountSerial : IVariantLine
{
    public int Id { get; set; }

    public int CountId { get; set; }
    public InventoryCount? Count { get; set; }

    /// <summary>Denormalized from SerialNumber.ProductId for quick filtering.</summary>
    public int ProductId { get; set; }

    public int SerialNumberId { get; set; }
    public SerialNumber? SerialNumber { get; set; }

    /// <summary>True when the serial was physically found and scanned.</summary>
    public bool Trouve { get; set; }
    public DateTime? DateScan { get; set; }
    public int? VariantId { get; set; }
    public ProductVariant? Variant { get; set; }
}
