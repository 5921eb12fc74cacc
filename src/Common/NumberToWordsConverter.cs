/*
 * Spells out an amount in words for printed documents, in French unless the language code starts
 * with en. Every public entry point goes through the private Convert, which splits the rounded
 * amount into a whole part and two-digit cents and spells each in one language; ToFullSentence
 * wraps the result in a closing sentence. French works top-down, recursing for billion, milliard
 * and million, then handles thousands, then FrenchBelowThousand and FrenchBelowHundred, which take
 * a final flag for the plural rules.
 */
using System;
using System.Collections.Generic;

namespace Mon_Gestionnaire_Pro.Common;

/// <summary>
/// Montant en toutes lettres pour les documents (« Arrêté à la somme de … »), en français ou
/// en anglais. La partie décimale, s'il y en a une, suit « virgule » / « point ».
/// </summary>
public static class NumberToWordsConverter
{
    private static readonly string[] FrUnits =
    {
        "zéro", "un", "deux", "trois", "quatre", "cinq", "six", "sept", "huit", "neuf", "dix",
        "onze", "douze", "treize", "quatorze", "quinze", "seize", "dix-sept", "dix-huit", "dix-neuf"
    };

    /// <summary>
    /// Indexes 7 and 9 repeat the words of 6 and 8 because seventies and nineties are built on them
    /// by adding ten plus the unit from FrUnits.
    /// </summary>
    private static readonly string[] FrTens =
        { "", "", "vingt", "trente", "quarante", "cinquante", "soixante", "soixante", "quatre-vingt", "quatre-vingt" };

    private static readonly string[] EnUnits =
    {
        "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten",
        "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen"
    };

    private static readonly string[] EnTens =
        { "", "", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety" };

    /// <summary>Montant en lettres suivi de la devise : « cent mille FCFA ».</summary>
    public static string Convert(decimal amount, string currency) => Convert(amount, currency, "fr");

    public static string ConvertToFrenchCurrency(decimal amount) => Convert(amount, AppConfig.Currency, "fr");

    /// <summary>Phrase complète : « Arrêté(e) le présent document (Facture) à la somme de : … ».</summary>
    public static string ToFullSentence(decimal amount, string currency, string? documentType, string? language = "fr")
    {
        bool english = IsEnglish(language);
        string words = Convert(amount, currency, language);
        // A blank document type selects the shorter sentence without the document name.
        string doc = string.IsNullOrWhiteSpace(documentType) ? string.Empty : documentType.Trim();
        if (english)
            return doc.Length == 0
                ? $"Amount in words: {words}"
                : $"This {doc} is closed at the sum of: {words}";
        return doc.Length == 0
            ? $"Arrêté à la somme de : {words}"
            : $"Arrêté(e) le présent document ({doc}) à la somme de : {words}";
    }

    /// <summary>
    /// Null gives French; leading spaces are ignored, so "en-US" and " EN" both select English.
    /// </summary>
    private static bool IsEnglish(string? language)
        => language != null && language.Trim().StartsWith("en", StringComparison.OrdinalIgnoreCase);

    private static string Convert(decimal amount, string currency, string? language)
    {
        bool english = IsEnglish(language);
        bool negative = amount < 0;
        // The sign is taken first and the value rounded to cents before splitting: 1234.56 gives
        // whole 1234 and cents 56, spelled "mille deux cent trente-quatre virgule cinquante-six";
        // zero cents add nothing.
        amount = Math.Abs(Math.Round(amount, 2));
        long whole = (long)Math.Truncate(amount);
        int cents = (int)((amount - whole) * 100);

        string text = english ? English(whole) : French(whole);
        if (cents > 0)
            text += (english ? " point " : " virgule ") + (english ? English(cents) : French(cents));
        if (negative)
            text = (english ? "minus " : "moins ") + text;
        return string.IsNullOrWhiteSpace(currency) ? text : text + " " + currency.Trim();
    }

    private static string French(long n)
    {
        if (n == 0) return FrUnits[0];
        var parts = new List<string>();
        (long value, string singular, string plural)[] scales =
        {
            (1_000_000_000_000, "billion", "billions"),
            (1_000_000_000, "milliard", "milliards"),
            (1_000_000, "million", "millions")
        };
        foreach (var (value, singular, plural) in scales)
        {
            if (n >= value)
            {
                // The count before each scale is itself spelled by French and decides the plural:
                // 2 000 000 gives "deux millions".
                long count = n / value;
                parts.Add(French(count) + " " + (count > 1 ? plural : singular));
                n %= value;
            }
        }
        if (n >= 1000)
        {
            // What remains here is below one million, so the count is at most 999 and fits an int.
            // It is spelled with final false, so 200 000 reads "deux cent mille" and 80 000 reads
            // "quatre-vingt mille".
            long thousands = n / 1000;
            // « mille » est invariable et ne prend pas « un » devant.
            parts.Add(thousands == 1 ? "mille" : FrenchBelowThousand((int)thousands, false) + " mille");
            n %= 1000;
        }
        if (n > 0)
            parts.Add(FrenchBelowThousand((int)n, true));
        return string.Join(" ", parts);
    }

    private static string FrenchBelowThousand(int n, bool final)
    {
        var parts = new List<string>();
        int hundreds = n / 100;
        int rest = n % 100;
        if (hundreds > 0)
        {
            // One hundred is plain "cent", never "un cent".
            string cent = hundreds == 1 ? "cent" : FrUnits[hundreds] + " cent";
            // « cents » au pluriel seulement en fin de nombre : deux cents, mais deux cent mille.
            if (hundreds > 1 && rest == 0 && final) cent += "s";
            parts.Add(cent);
        }
        if (rest > 0)
            parts.Add(FrenchBelowHundred(rest, final));
        return string.Join(" ", parts);
    }

    private static string FrenchBelowHundred(int n, bool final)
    {
        if (n < 20) return FrUnits[n];
        int tens = n / 10;
        int units = n % 10;
        if (tens == 7 || tens == 9)
        {
            // 70-79 et 90-99 : soixante-dix…, quatre-vingt-dix…
            string baseWord = FrTens[tens];
            // sub = 10 + units picks dix to dix-neuf: 75 gives "soixante-quinze" and 91
            // "quatre-vingt-onze"; only 71 takes "et".
            int sub = 10 + units;
            if (tens == 7 && units == 1) return baseWord + " et onze";
            return baseWord + "-" + FrUnits[sub];
        }
        // Eighty takes the plural s only when it stands alone at the end of a number; 81 to 89
        // join the unit with a hyphen and no "et".
        if (tens == 8)
            return units == 0 ? (final ? "quatre-vingts" : "quatre-vingt") : "quatre-vingt-" + FrUnits[units];
        if (units == 0) return FrTens[tens];
        if (units == 1) return FrTens[tens] + " et un";
        return FrTens[tens] + "-" + FrUnits[units];
    }

    private static string English(long n)
    {
        if (n == 0) return EnUnits[0];
        var parts = new List<string>();
        (long value, string name)[] scales =
        {
            (1_000_000_000_000, "trillion"), (1_000_000_000, "billion"), (1_000_000, "million"), (1000, "thousand")
        };
        foreach (var (value, name) in scales)
        {
            if (n >= value)
            {
                // English uses the same top-down split with no plurals and no "and": 1 234 567
                // gives "one million two hundred thirty-four thousand five hundred sixty-seven".
                parts.Add(English(n / value) + " " + name);
                n %= value;
            }
        }
        if (n >= 100)
        {
            parts.Add(EnUnits[n / 100] + " hundred");
            n %= 100;
        }
        if (n > 0)
        {
            // Below twenty the word comes straight from EnUnits; above that, the tens word gets a
            // hyphenated unit only when the unit is not zero.
            parts.Add(n < 20 ? EnUnits[n] : EnTens[n / 10] + (n % 10 > 0 ? "-" + EnUnits[n % 10] : ""));
        }
        return string.Join(" ", parts);
    }
}
