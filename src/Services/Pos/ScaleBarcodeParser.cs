using System;
using System.Globalization;

namespace Mon_Gestionnaire_Pro.Services.Pos;

/// <summary>Type de valeur encodée dans un code à barres balance (PLU EAN-13).</summary>
public enum ScaleBarcodeKind
{
    /// <summary>Poids en kilogrammes.</summary>
    WeightKg,
    /// <summary>Montant encaissé (prix imprimé sur l'étiquette).</summary>
    PriceAmount
}

/// <summary>Résultat de décodage d'un code balance (PLU + poids ou montant).</summary>
public sealed record ScaleBarcodeResult(
    string PluCode,
    string Prefix,
    ScaleBarcodeKind Kind,
    decimal Value,
    string RawInput);

/// <summary>
/// Décodage des codes à barres balance : EAN-13 20–25 (poids g) et 26–29 (montant), PLU 4 ou 5 chiffres,
/// format manuel 12345*1.250 (PLU*kg).
/// </summary>
public static class ScaleBarcodeParser
{
    /// <summary>Vérifie la clé de contrôle EAN-13.</summary>
    public static bool ValidateEan13Checksum(string code)
    {
        if (string.IsNullOrEmpty(code) || code.Length != 13)
            return false;

        int sum = 0;
        for (int i = 0; i < 12; i++)
        {
            char c = code[i];
            if (c is < '0' or > '9')
                return false;
            int digit = c - '0';
            // EAN-13 weights digits from the left: even positions ×1, odd positions ×3.
            sum += (i % 2 == 0) ? digit : digit * 3;
        }

        char last = code[12];
        if (last is < '0' or > '9')
            return false;

        // The outer modulo turns a sum already ending in 0 into check digit 0 rather than 10.
        int check = (10 - (sum % 10)) % 10;
        return last - '0' == check;
    }

    /// <summary>Calcule la clé de contrôle EAN-13 à partir de 12 chiffres.</summary>
    public static char ComputeEan13CheckDigit(string first12Digits)
    {
        if (string.IsNullOrEmpty(first12Digits) || first12Digits.Length != 12)
            throw new ArgumentException("12 chiffres requis pour calculer la clé EAN-13.", nameof(first12Digits));

        int sum = 0;
        for (int i = 0; i < 12; i++)
        {
            // Digits are not validated here; a non-digit character gives a wrong check digit
            // instead of an error.
            int digit = first12Digits[i] - '0';
            sum += (i % 2 == 0) ? digit : digit * 3;
        }

        int check = (10 - (sum % 10)) % 10;
        return (char)('0' + check);
    }

    /// <summary>
    /// Parse une entrée scanner ou saisie manuelle.
    /// EAN-13 : 20–25 = poids en grammes, 26–29 = montant encaissé.
    /// </summary>
    /// <param name="pluLength">Longueur PLU EAN (4 ou 5 chiffres, défaut 5).</param>
    public static bool TryParse(string rawInput, out ScaleBarcodeResult? result,
        string currency = "FCFA", int pluLength = 5)
    {
        result = null;
        if (string.IsNullOrWhiteSpace(rawInput))
            return false;

        string input = rawInput.Trim();

        // Format manuel PLU*kg (ex. 12345*1.250)
        int starIndex = input.IndexOf('*');
        // The star must have text on both sides; otherwise the input falls through to EAN parsing.
        if (starIndex > 0 && starIndex < input.Length - 1)
        {
            string plu = input[..starIndex].Trim();
            string weightPart = input[(starIndex + 1)..].Trim().Replace(',', '.');
            // Weights are accepted only above 0 and up to 10 000 kg; a comma is accepted as the
            // decimal separator.
            if (!string.IsNullOrWhiteSpace(plu)
                && decimal.TryParse(weightPart, NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture, out var weightKg)
                && weightKg > 0 && weightKg <= 10_000m)
            {
                result = new ScaleBarcodeResult(plu, "*", ScaleBarcodeKind.WeightKg,
                    weightKg, input);
                return true;
            }
        }

        if (input.Length != 13 || !ValidateEan13Checksum(input))
            return false;

        if (!int.TryParse(input[..2], NumberStyles.None, CultureInfo.InvariantCulture, out int prefixNum))
            return false;

        // 20–25 : poids en grammes
        // 26–29 : montant encaissé
        if (prefixNum is < 20 or > 29)
            return false;

        // Any length other than 4 is treated as 5.
        int pluLen = pluLength == 4 ? 4 : 5;
        string prefix = input[..2];
        string pluCode = input.Substring(2, pluLen);
        // The 12 data digits hold 2 of prefix, the PLU, and the value; with a 5-digit PLU the
        // value takes 5 digits, with a 4-digit PLU it takes 6.
        int valueLength = 10 - pluLen;
        // A value of zero is rejected, so an empty label does not produce a zero line.
        if (!int.TryParse(input.Substring(2 + pluLen, valueLength), NumberStyles.None,
                CultureInfo.InvariantCulture, out int encodedFromScale) || encodedFromScale <= 0)
            return false;

        if (prefixNum <= 25)
        {
            // Grams to kilograms: an encoded value of 01250 gives 1.250 kg.
            decimal weightKg = encodedFromScale / 1_000m;
            result = new ScaleBarcodeResult(pluCode, prefix, ScaleBarcodeKind.WeightKg,
                weightKg, input);
            return true;
        }

        string currencyCode = (currency ?? "FCFA").Trim().ToUpperInvariant();
        // This currency list must stay the same as the one in ComputeWeightLinePrice; the listed
        // currencies read the encoded amount in cents, and all others read it as whole units.
        bool hasCents = currencyCode is
            "EUR" or "USD" or "GBP" or "CAD" or "MAD" or "TND" or "$" or "£" or "€";
        decimal amountEncaisse = hasCents ? encodedFromScale / 100m : encodedFromScale;
        result = new ScaleBarcodeResult(pluCode, prefix, ScaleBarcodeKind.PriceAmount,
            amountEncaisse, input);
        return true;
    }

    /// <summary>Calcule le total ligne pour un produit pesé.</summary>
    public static decimal ComputeWeightLinePrice(decimal pricePerKg, decimal weightKg,
        string currency = "FCFA")
    {
        bool isMultiCurrency = (currency ?? "FCFA").Trim().ToUpperInvariant() is
            "EUR" or "USD" or "GBP" or "CAD" or "MAD" or "TND" or "$" or "£" or "€";

        // Two decimals for the listed currencies and whole units for all others, with midpoints
        // rounded away from zero; e.g. 1 500 × 0.333 = 499.5, which becomes 500.
        return isMultiCurrency
            ? Math.Round(pricePerKg * weightKg, 2, MidpointRounding.AwayFromZero)
            : Math.Round(pricePerKg * weightKg, 0, MidpointRounding.AwayFromZero);
    }
}
