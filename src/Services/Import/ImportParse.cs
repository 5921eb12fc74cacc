using System.Globalization;

namespace Mon_Gestionnaire_Pro.Services.Import;

/// <summary>
/// Lecture des valeurs d'une cellule : montants en FCFA, quantités, mesures, Oui / Non, dates et
/// taux. Chaque lecture dit si la valeur se lit ; une valeur illisible n'est jamais remplacée par
/// une valeur par défaut.
/// </summary>
public static class ImportParse
{
    private static readonly string[] CurrencySuffixes = { "FCFA", "F CFA", "CFA", "XOF", "F" };

    private static readonly string[] DateFormats =
    {
        "dd/MM/yyyy", "d/M/yyyy", "dd/MM/yyyy HH:mm:ss", "d/M/yyyy H:mm:ss", "dd/MM/yyyy HH:mm",
        "dd-MM-yyyy", "d-M-yyyy", "dd.MM.yyyy",
        "yyyy-MM-dd", "yyyy-M-d", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy/MM/dd"
    };

    private static readonly HashSet<string> Yes = new(StringComparer.Ordinal) { "oui", "o", "yes", "y", "vrai", "true", "1", "x" };
    private static readonly HashSet<string> No = new(StringComparer.Ordinal) { "non", "n", "no", "faux", "false", "0" };

    /// <summary>Un montant positif en FCFA : « 15000 », « 15 000 » ou « 15 000 FCFA ».</summary>
    public static bool TryAmount(string raw, out decimal value, out string? error)
    {
        string text = ImportText.Clean(raw);
        foreach (string suffix in CurrencySuffixes)
        {
            if (text.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                text = text[..^suffix.Length].TrimEnd();
                break;
            }
        }

        if (!TryNumber(text, out value))
        {
            error = "un montant en FCFA est attendu (15000, 15 000 ou 15 000 FCFA)";
            return false;
        }

        if (value < 0)
        {
            error = "un montant positif ou nul est attendu";
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>Une quantité : un nombre entier positif ou nul.</summary>
    public static bool TryQuantity(string raw, out int value, out string? error)
    {
        value = 0;
        if (!TryNumber(ImportText.Clean(raw), out decimal number))
        {
            error = "un nombre entier positif est attendu";
            return false;
        }

        if (number < 0 || number != decimal.Truncate(number) || number > int.MaxValue)
        {
            error = "un nombre entier positif est attendu";
            return false;
        }

        value = (int)number;
        error = null;
        return true;
    }

    /// <summary>Une mesure : un nombre décimal positif ou nul (virgule ou point).</summary>
    public static bool TryMeasure(string raw, out decimal value, out string? error)
    {
        if (!TryNumber(ImportText.Clean(raw), out value) || value < 0)
        {
            error = "un nombre positif est attendu (12 ou 12,5)";
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>« Oui » ou « Non », en toutes lettres ou abrégé, sans égard à la casse ni aux accents.</summary>
    public static bool TryBool(string raw, out bool value)
    {
        string key = ImportText.Key(raw);
        value = Yes.Contains(key);
        return value || No.Contains(key);
    }

    /// <summary>Une date jj/mm/aaaa ou aaaa-mm-jj.</summary>
    public static bool TryDate(string raw, out DateTime value)
    {
        string text = ImportText.Clean(raw);
        if (DateTime.TryParseExact(text, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out value))
        {
            return true;
        }

        return DateTime.TryParse(text, CultureInfo.GetCultureInfo("fr-FR"), DateTimeStyles.AllowWhiteSpaces, out value);
    }

    /// <summary>Un taux en pourcentage, de 0 à 100 : « 18 », « 18 % » ou « 18,5 ».</summary>
    public static bool TryPercent(string raw, out decimal value)
    {
        string text = ImportText.Clean(raw).TrimEnd('%').TrimEnd();
        return TryNumber(text, out value) && value >= 0 && value <= 100;
    }

    /// <summary>
    /// Un nombre écrit à la française ou à l'anglaise : les espaces séparent les milliers, la
    /// virgule ou le point marque les décimales ; quand les deux figurent, le dernier est le
    /// séparateur décimal.
    /// </summary>
    private static bool TryNumber(string text, out decimal value)
    {
        value = 0m;
        string compact = new(text.Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (compact.Length == 0)
        {
            return false;
        }

        int comma = compact.LastIndexOf(',');
        int point = compact.LastIndexOf('.');
        if (comma >= 0 && point >= 0)
        {
            char thousands = comma > point ? '.' : ',';
            compact = compact.Replace(thousands.ToString(), string.Empty);
        }

        compact = compact.Replace(',', '.');
        return decimal.TryParse(compact, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
            CultureInfo.InvariantCulture, out value);
    }
}
