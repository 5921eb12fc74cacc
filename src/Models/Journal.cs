/*
 * Defines the journal codes and the journal entity keyed by its text Code, with badge colors
 * chosen per code for display.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Mon_Gestionnaire_Pro.Models;

public static class JournalCodes
{
    public const string Ventes = "VT";
    public const string Achats = "AC";
    public const string Caisse = "CAI";
    public const string Banque = "BQ";
    public const string MobileMoney = "MM";
    public const string OperationsDiverses = "OD";
    public const string A_Nouveaux = "AN";
    /// <summary>
    /// Both names hold the same code, so either one matches in the switches below, and All lists it
    /// only once.
    /// </summary>
    public const string ANouveaux = "AN";

    /// <summary>
    /// A subset of All; the sales, purchases, cash and opening journals are left out of it.
    /// </summary>
    public static readonly string[] ManualAllowed = { Banque, MobileMoney, OperationsDiverses };
    public static readonly string[] All = { Ventes, Achats, Caisse, Banque, MobileMoney, OperationsDiverses, A_Nouveaux };
}

/// <summary>
/// Un journal comptable (VENTES / ACHATS / CAISSE / BANQUE / MOBILE MONEY / OPERATIONS DIVERSES / A-NOUVEAUX).
/// </summary>
public class Journal
{
    // Le Code est la clé primaire (texte).
    [System.ComponentModel.DataAnnotations.Key]
    public string Code { get; set; } = string.Empty;

    public string Libelle { get; set; } = string.Empty;

    /// <summary>
    /// A journal with Code BQ and Libelle Banque displays as "[BQ] Banque".
    /// </summary>
    [NotMapped]
    public string DisplayCodeAndName => $"[{Code}] {Libelle}";

    /// <summary>
    /// Codes outside JournalCodes fall back to neutral colors instead of failing.
    /// </summary>
    [NotMapped]
    public string BadgeBg => Code switch
    {
        JournalCodes.Ventes => "#DCFCE7",
        JournalCodes.Achats => "#FEE2E2",
        JournalCodes.Caisse => "#FEF3C7",
        JournalCodes.Banque => "#DBEAFE",
        JournalCodes.MobileMoney => "#E0E7FF",
        JournalCodes.OperationsDiverses => "#F3E8FF",
        JournalCodes.A_Nouveaux => "#E2E8F0",
        _ => "#F1F5F9"
    };

    [NotMapped]
    public string BadgeFg => Code switch
    {
        JournalCodes.Ventes => "#15803D",
        JournalCodes.Achats => "#B91C1C",
        JournalCodes.Caisse => "#B45309",
        JournalCodes.Banque => "#1D4ED8",
        JournalCodes.MobileMoney => "#4338CA",
        JournalCodes.OperationsDiverses => "#7E22CE",
        JournalCodes.A_Nouveaux => "#475569",
        _ => "#0F172A"
    };
}
