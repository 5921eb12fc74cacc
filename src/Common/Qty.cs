using System;
using System.Globalization;

namespace Mon_Gestionnaire_Pro.Common;

/// <summary>
/// Source unique des règles de quantité physique.
/// </summary>
public static class Qty
{
    public const int MaxDecimals = 3;

    /// <summary>Number format of HT/TTC amounts in invoice tables (two decimals).</summary>
    public const string HtTtc = "N2";

    /// <summary>
    /// Dividing by 1 with 28 decimal places removes trailing zeros from the scale: 2.500m becomes
    /// 2.5m.
    /// </summary>
    public static decimal Normalize(decimal quantity) => quantity / 1.0000000000000000000000000000m;

    /// <summary>
    /// Midpoints round away from zero: 1.0005 at 3 decimals gives 1.001. More than 3 decimals is
    /// brought down to 3.
    /// </summary>
    public static decimal Round(decimal quantity, int decimals) =>
        Normalize(Math.Round(quantity, Math.Clamp(decimals, 0, MaxDecimals), MidpointRounding.AwayFromZero));

    /// <summary>
    /// Indique si la quantité a plus de décimales que le nombre permis.
    /// </summary>
    public static bool ExceedsDecimals(decimal quantity, int decimals) =>
        Math.Round(quantity, Math.Clamp(decimals, 0, MaxDecimals)) != quantity;

    /// <summary>Pas de saisie d'une unité décimale, par exemple 0,01 kg.</summary>
    public static decimal Step(int decimals) => Math.Clamp(decimals, 0, MaxDecimals) switch
    {
        0 => 1m,
        1 => 0.1m,
        2 => 0.01m,
        _ => 0.001m
    };

    /// <summary>
    /// The result shows at most 3 decimals with group separators in the current culture; 1234.5
    /// prints as "1,234.5" under en-US.
    /// </summary>
    public static string Format(decimal quantity) =>
        Normalize(quantity).ToString("#,0.###", CultureInfo.CurrentCulture);

    /// <summary>
    /// Ajoute l'unité après la quantité, sans afficher « Unité » quand l'unité est
    /// vide ou vaut l'unité par défaut.
    /// </summary>
    public static string Format(decimal quantity, string? unit)
    {
        return string.IsNullOrWhiteSpace(unit) || IsDefaultUnit(unit)
            ? Format(quantity)
            : Format(quantity) + " " + unit;
    }

    /// <summary>
    /// Zero and negative values get no plus sign; a negative value keeps its own minus sign.
    /// </summary>
    public static string Signed(decimal quantity) =>
        quantity > 0 ? "+" + Format(quantity) : Format(quantity);

    /// <summary>Format de saisie selon le nombre de décimales permis.</summary>
    public static string InputFormat(int decimals) =>
        decimals > 0 ? "0." + new string('#', Math.Clamp(decimals, 1, MaxDecimals)) : "0";

    public static bool TryParse(string? text, out decimal quantity)
    {
        quantity = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;

        // Plain, non-breaking and narrow spaces are removed and a comma becomes a point, so "1
        // 234,5" parses as 1234.5. Because commas become points, "1,234.5" yields two points and
        // the parse fails.
        var normalized = text.Trim().Replace(" ", string.Empty).Replace("\u00A0", string.Empty)
            .Replace("\u202F", string.Empty).Replace(',', '.');
        return decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out quantity);
    }

    public static string DecimalsError(string article, string unit, int decimals)
    {
        return decimals > 0
            ? $"« {article} » se mesure en {unit} avec {decimals} décimale(s) au plus."
            : $"« {article} » se compte à l'unité ({(string.IsNullOrWhiteSpace(unit) ? "Unité" : unit)}) : la quantité doit être un nombre entier.";
    }

    private static bool IsDefaultUnit(string unit) =>
        unit.Equals("Unité", StringComparison.OrdinalIgnoreCase) ||
        unit.Equals("Unite", StringComparison.OrdinalIgnoreCase);
}
