/*
 * Carries one donut-chart slice: label, amount, share, and its colour both as a brush and as a hex
 * string.
 */
using Avalonia.Media;

namespace Mon_Gestionnaire_Pro.Common;

public class DonutSlice
{
    public string           Label      { get; set; } = string.Empty;
    public decimal          Value      { get; set; }
    /// <summary>
    /// Set separately; nothing here derives it from Value.
    /// </summary>
    public double           Percentage { get; set; }
    public IBrush           Brush      { get; set; } = Brushes.DodgerBlue;
    public string           ColorHex   { get; set; } = "#0066FF";

    // Pourcentage formaté pour l'affichage (une décimale au plus)
    public string FormattedPercentage => $"{Percentage:0.#}%";
}
