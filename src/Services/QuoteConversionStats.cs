using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Statistiques de conversion des devis.
/// </summary>
public sealed record QuoteConversionStats(
    int Emis,
    int Convertis,
    int Acceptes,
    int Refuses,
    int Expires,
    int EnCours,
    decimal MontantEmis,
    decimal MontantConverti)
{
    /// <summary>% des devis émis convertis en facture (0-100).</summary>
    public decimal TauxTransformation => Emis == 0
        ? 0m
        : Math.Round(100m * Convertis / Emis, 1);
}
