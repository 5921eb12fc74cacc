/*
 * Maps stored stock-movement reason codes to display labels and badge colors. All gives the full
 * set of codes.
 */
namespace Mon_Gestionnaire_Pro.Models;

/// <summary>
/// Canonical business reason of a stock movement. Stored as a stable code so it
/// survives a label rename; use <see cref="Label"/> for the UI text.
/// </summary>
public static class StockMovementMotif
{
    public const string Reception           = "Reception";
    public const string Vente               = "Vente";
    public const string RetourClient        = "RetourClient";
    public const string RetourFournisseur   = "RetourFournisseur";
    public const string Ajustement          = "Ajustement";
    public const string StockInitial        = "StockInitial";
    public const string Autre               = "Autre";
    public const string Consommation        = "Consommation";
    public const string Transfert           = "Transfert";

    /// <summary>
    /// Null or unrecognised codes map to Autre. That same fallback also serves Autre itself, since
    /// it has no arm of its own.
    /// </summary>
    public static string Label(string? code) => code switch
    {
        Reception         => "Réception",
        Vente             => "Vente",
        RetourClient      => "Retour client",
        RetourFournisseur => "Retour fournisseur",
        Ajustement        => "Ajustement",
        StockInitial      => "Stock initial",
        Consommation      => "Consommation",
        Transfert         => "Transfert",
        _                 => Autre
    };

    /// <summary>
    /// Transfert has no arm here or in BadgeFg, so it shares the neutral fallback colors with
    /// Autre, null and unknown codes.
    /// </summary>
    public static string BadgeBg(string? code) => code switch
    {
        Reception         => "#DCFCE7",
        Vente             => "#E0EDFE",
        RetourClient      => "#CFFAFE",
        RetourFournisseur => "#F3E8FF",
        Ajustement        => "#FFEDD5",
        StockInitial      => "#E0E7FF",
        Consommation      => "#FEF3C7",
        _                 => "#F1F5F9"
    };

    public static string BadgeFg(string? code) => code switch
    {
        Reception         => "#15803D",
        Vente             => "#0066FF",
        RetourClient      => "#0E7490",
        RetourFournisseur => "#7E22CE",
        Ajustement        => "#C2410C",
        StockInitial      => "#4338CA",
        Consommation      => "#B45309",
        _                 => "#64748B"
    };

    /// <summary>
    /// Holds all nine codes but not in declaration order: Consommation follows Vente, and Transfert
    /// sits just before Autre at the end.
    /// </summary>
    public static readonly string[] All =
    {
        Reception, Vente, Consommation, RetourClient, RetourFournisseur,
        Ajustement, StockInitial, Transfert, Autre
    };
}
