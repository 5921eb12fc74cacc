using SkiaSharp;

namespace Mon_Gestionnaire_Pro.Common;

/// <summary>Couleurs des graphiques du tableau de bord (LiveCharts / SkiaSharp).</summary>
public static class DashChartHelpers
{
    /// <summary>Couleur « #RRGGBB » avec une opacité optionnelle (0–255).</summary>
    public static SKColor Hex(string hex, byte alpha = 255) => SKColor.Parse(hex).WithAlpha(alpha);

    /// <summary>Couleur d'une tranche de risque de stock dormant selon son libellé.</summary>
    public static string DeadstockColor(string? risque)
    {
        var r = (risque ?? string.Empty).ToLowerInvariant();
        if (r.Contains("élev") || r.Contains("eleve") || r.Contains("fort") || r.Contains("critique")) return "#E63946";
        if (r.Contains("moy")) return "#F4A261";
        return "#26A69A";
    }
}
