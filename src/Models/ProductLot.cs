namespace Mon_Gestionnaire_Pro.Models;

using Mon_Gestionnaire_Pro.Common;
using System;

/// <summary>Etat d'un lot selon sa date limite; date inconnue est un etat explicite.</summary>
public static class LotStatus
{
    public const string Valide = "Valide";
    public const string BientotPerime = "Bientôt périmé";
    public const string Perime = "Périmé";
    public const string ARegulariser = "À régulariser";

    /// <summary>
    /// Any status other than the three listed, including Valide, gets the green colours.
    /// </summary>
    public static string Background(string status) => status switch
    {
        Perime => "#FEE2E2",        // rouge pâle
        BientotPerime => "#FFEDD5", // orange pâle
        ARegulariser => "#F1F5F9",
        _ => "#DCFCE7"              // vert pâle
    };

    public static string Foreground(string status) => status switch
    {
        Perime => "#B91C1C",
        BientotPerime => "#C2410C",
        ARegulariser => "#475569",
        _ => "#15803D"
    };
}

/// <summary>
/// Politique de vente d'un article perissable apres sa date limite.
/// Defaut Bloquer ; Avertir et Autoriser existent pour les cas legitimes.
/// </summary>
public static class ExpiredLotPolicy
{
    public const string Bloquer = "Bloquer";
    public const string Avertir = "Avertir";
    public const string Autoriser = "Autoriser";

    public static readonly string[] All = { Bloquer, Avertir, Autoriser };

    /// <summary>
    /// Any unknown or empty policy is shown as the Bloquer default.
    /// </summary>
    public static string Label(string policy) => policy switch
    {
        Avertir => "Avertir (le vendeur confirme)",
        Autoriser => Autoriser,
        _ => "Bloquer (par défaut)"
    };
}

/// <summary>
/// Lot physique reçu dans le magasin. ProductId + VariantId identifient
/// l'article/variante ; Numero + NumeroKey portent le numero de lot
/// (NumeroKey = forme normalisee pour la recherche).
/// </summary>
public class ProductLot
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    public int VariantId { get; set; }
    public ProductVariant? Variant { get; set; }

    public string Numero { get; set; } = string.Empty;
    public string NumeroKey { get; set; } = string.Empty;
    public DateTime? DateExpiration { get; set; }
    public bool IsDateUnknown { get; set; }
    public DateTime? DateFabrication { get; set; }
    public DateTime DateReception { get; set; } = DateTime.Now;
    [QuantityColumn]
    public decimal Quantity { get; set; }
    public DateTime DateCreation { get; set; } = DateTime.Now;

    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public string ExpirationDisplay => IsDateUnknown
        ? "Date inconnue (à régulariser)"
        : DateExpiration.HasValue ? DateExpiration.Value.ToString("dd/MM/yyyy") : "Date inconnue (à régulariser)";

    /// <summary>
    /// Time of day is dropped on both dates, so a lot expiring today gives 0 days and is not yet
    /// expired. IsDateUnknown overrides a stored date.
    /// </summary>
    public int? DaysLeft(DateTime today) => IsDateUnknown || !DateExpiration.HasValue
        ? null
        : (int)(DateExpiration.Value.Date - today.Date).TotalDays;

    /// <summary>
    /// A null result from an unknown date is not below zero, so an undated lot never counts as
    /// expired.
    /// </summary>
    public bool IsExpired(DateTime today) => DaysLeft(today) is < 0;

    /// <summary>
    /// Checks run in order: unknown date, then expired, then inside alertDays. With alertDays 30,
    /// 30 days left is still "Bientôt périmé" and 31 days left is "Valide".
    /// </summary>
    public string Status(DateTime today, int alertDays)
    {
        var days = DaysLeft(today);
        if (days is null) return LotStatus.ARegulariser;
        if (days < 0) return LotStatus.Perime;
        if (days <= alertDays) return LotStatus.BientotPerime;
        return LotStatus.Valide;
    }
}
/// <summary>
/// Detail d'un mouvement sur un lot. Un mouvement de 10 unites peut
/// consommer 4 du lot A et 6 du lot B : c'est materialise ici.
/// Quantity > 0 pour une entree physique, < 0 pour une sortie physique.
/// </summary>
public class StockMovementLot
{
    public int Id { get; set; }
    public int StockMovementId { get; set; }
    public StockMovement? StockMovement { get; set; }
    public int LotId { get; set; }
    public ProductLot? Lot { get; set; }
    [QuantityColumn]
    public decimal Quantity { get; set; }
    public int? SaleLineId { get; set; }
    public SaleLine? SaleLine { get; set; }
}

/// <summary>
/// Ligne de comptage d'un lot dans un inventaire physique.
/// LotId null = quantite comptee sans lot identifie.
/// </summary>
public class InventoryCountLot
{
    public int Id { get; set; }
    public int CountLineId { get; set; }
    public InventoryCountLine? CountLine { get; set; }
    public int? LotId { get; set; }
    public ProductLot? Lot { get; set; }
    public string Numero { get; set; } = string.Empty;
    public DateTime? DateExpiration { get; set; }
    [QuantityColumn]
    public decimal StockTheorique { get; set; }
    [QuantityColumn]
    public decimal? QuantiteComptee { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public decimal Ecart => (QuantiteComptee ?? StockTheorique) - StockTheorique;
}
