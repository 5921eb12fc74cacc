using System.Globalization;
using System.Text;

namespace Mon_Gestionnaire_Pro.Services.Import;

/// <summary>
/// Fonctions de texte partagées par les adaptateurs de fichiers et la reconnaissance des colonnes :
/// nettoyage des espaces insécables, clé de rapprochement (casse et accents repliés), en-tête
/// dégarni de ses parenthèses, téléphone sans ses séparateurs, neutralisation des formules.
/// </summary>
public static class ImportText
{
    /// <summary>
    /// Remplace les espaces insécables (insécable, fine insécable, fine) par des espaces
    /// ordinaires et retire les blancs autour de la valeur.
    /// </summary>
    public static string Clean(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // Spreadsheets often keep non-breaking spaces, for example "15 000" written with U+202F.
        // Trim does not turn them into plain spaces, so later comparisons would fail without this
        // replacement.
        return value.Replace('\u00A0', ' ').Replace('\u202F', ' ').Replace('\u2009', ' ').Trim();
    }

    /// <summary>
    /// Clé de rapprochement d'un nom ou d'un en-tête : minuscules, sans accents,
    /// alphanumérique seulement — « Catégorie 1 » et « Catégorie principale » restent distincts.
    /// </summary>
    public static string Key(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        StringBuilder sb = new(value.Length);
        // FormD splits "é" into "e" plus a combining mark, so skipping the marks folds accents.
        // For example, "Catégorie 1" becomes "categorie1".
        string normalized = value.Normalize(NormalizationForm.FormD);
        for (int i = 0; i < normalized.Length; i++)
        {
            char c = normalized[i];
            // Spaces, apostrophes, hyphens and symbols are dropped as well, so "Code-barres" and
            // "code barres" give the same key.
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            if (char.IsLetterOrDigit(c))
            {
                sb.Append(char.ToLowerInvariant(c));
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Clé d'en-tête pour la reconnaissance des colonnes : ce qui est entre parenthèses
    /// (unité, exemple, consigne : « Délai de livraison (jours) ») est ignoré. Si rien ne reste,
    /// la clé de l'en-tête entier est rendue.
    /// </summary>
    public static string HeaderKey(string? header)
    {
        string raw = header ?? string.Empty;
        StringBuilder sb = new(raw.Length);
        int depth = 0;
        foreach (char ch in raw)
        {
            if (ch == '(')
            {
                depth++;
                continue;
            }

            if (ch == ')')
            {
                // A stray ")" must not push the depth below zero, or everything after it would be
                // hidden. An unclosed "(" hides the rest of the header.
                depth = Math.Max(0, depth - 1);
                continue;
            }

            if (depth == 0)
            {
                sb.Append(ch);
            }
        }

        string clean = Key(sb.ToString());
        // A header made only of a parenthesis, such as "(jours)", would be empty without this
        // fallback. It then keeps the whole text instead, giving "jours".
        return clean.Length > 0 ? clean : Key(raw);
    }

    /// <summary>
    /// Chiffres du téléphone, sans séparateurs ni symbole (clé de rapprochement secondaire des
    /// clients, qui n'ont pas de nom unique).
    /// </summary>
    public static string Phone(string? value) =>
        new((value ?? string.Empty).Where(char.IsDigit).ToArray());

    /// <summary>
    /// Indique si la valeur commence, après les blancs de tête, par un caractère qu'un tableur
    /// interpréterait comme une formule (<c>=</c>, <c>+</c>, <c>-</c> ou <c>@</c>).
    /// </summary>
    public static bool IsFormulaLike(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        // A formula can follow leading whitespace, so the check looks past it. The value returned
        // by Neutralize keeps those blanks, with the apostrophe placed before them.
        string trimmed = value.TrimStart(' ', '\t', '\r', '\n');
        return trimmed.Length > 0 && trimmed[0] is '=' or '+' or '-' or '@';
    }

    /// <summary>Valeur relayée telle quelle (vide si absente) ou, si elle ressemble à une formule, neutralisée (préfixe <c>'</c>).</summary>
    public static string Neutralize(string? value) =>
        IsFormulaLike(value) ? "'" + value : value ?? string.Empty;
}
