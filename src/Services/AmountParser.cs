using System.Globalization;
using System.Linq;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Lecture d'un montant saisi : « 12 500 », « 12 500 F », « 1,5 » ou « 1.5 ». Zéro si le texte
/// ne contient rien d'analysable.
/// </summary>
public static class AmountParser
{
    public static decimal Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        // Spaces, currency and other characters are dropped; a comma is the decimal separator.
        var cleaned = new string(text.Where(c => char.IsDigit(c) || c == ',' || c == '.' || c == '-').ToArray()).Replace(',', '.');
        return decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : 0;
    }
}
