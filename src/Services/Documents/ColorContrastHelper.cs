/*
 * Turns user-entered hex colour strings into RGB values and uses WCAG-style relative luminance to
 * decide two things: whether text on that colour should be white, and whether the colour is too
 * pale to print on white paper. ParseHex feeds GetRelativeLuminance, which both ShouldUseWhiteText
 * and GetContrastWithWhite use, and IsTooLightForPrint builds on the contrast value. Bad input
 * does not throw here: parsing falls back to blue (0, 102, 255), which is the same colour as the
 * default #0066FF.
 */
namespace Mon_Gestionnaire_Pro.Services.Documents;

using System.Globalization;

public static class ColorContrastHelper
{
    public static bool IsValidHex(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return false;
        // Trim runs before TrimStart, so surrounding spaces and any number of leading '#' are
        // accepted; for example, " ##abc " is checked as "abc".
        var clean = hex.Trim().TrimStart('#');
        if (clean.Length != 3 && clean.Length != 6) return false;
        foreach (var c in clean)
        {
            if (!Uri.IsHexDigit(c))
                return false;
        }
        return true;
    }

    public static string NormalizeHexOrDefault(string? hex, string fallback = "#0066FF")
    {
        if (!IsValidHex(hex)) return fallback;
        var clean = hex!.Trim().TrimStart('#').ToUpperInvariant();

        if (clean.Length == 3)
        {
            // Three-digit shorthand doubles each digit, so "abc" becomes "AABBCC".
            clean = $"{clean[0]}{clean[0]}{clean[1]}{clean[1]}{clean[2]}{clean[2]}";
        }

        return "#" + clean;
    }

    public static (byte R, byte G, byte B) ParseHex(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex))
            return (0, 102, 255); // fallback bleu

        var clean = hex.Trim().TrimStart('#');

        if (clean.Length == 3)
        {
            clean = $"{clean[0]}{clean[0]}{clean[1]}{clean[1]}{clean[2]}{clean[2]}";
        }

        // Only the digit count is checked before parsing; a non-hex pair fails TryParse and ends
        // on the same blue fallback below.
        if (clean.Length != 6)
            return (0, 102, 255);

        if (byte.TryParse(clean.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var r) &&
            byte.TryParse(clean.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var g) &&
            byte.TryParse(clean.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b))
        {
            return (r, g, b);
        }

        return (0, 102, 255);
    }

    public static double GetRelativeLuminance(byte r, byte g, byte b)
    {
        // Each channel is scaled to 0–1 and linearised from sRGB before weighting, so the result
        // runs from 0 for black to 1 for white.
        double rn = AdjustChannel(r / 255.0);
        double gn = AdjustChannel(g / 255.0);
        double bn = AdjustChannel(b / 255.0);

        return 0.2126 * rn + 0.7152 * gn + 0.0722 * bn;
    }

    private static double AdjustChannel(double c)
    {
        return c <= 0.03928 ? (c / 12.92) : Math.Pow((c + 0.055) / 1.055, 2.4);
    }

    public static bool ShouldUseWhiteText(string? hexColor)
    {
        var (r, g, b) = ParseHex(hexColor);
        // For the fallback blue, green 0.4 linearises to about 0.133; times 0.7152, plus 0.0722
        // for full blue, gives about 0.167, which is below the threshold, so text is white.
        double luminance = GetRelativeLuminance(r, g, b);

        // Seuil ajusté : Si la luminance est faible (< 0.38), le fond est sombre -> texte blanc
        return luminance < 0.38;
    }

    public static double GetContrastWithWhite(string? hexColor)
    {
        var (r, g, b) = ParseHex(hexColor);
        double luminance = GetRelativeLuminance(r, g, b);
        // This is the contrast ratio of white against the colour, (1 + 0.05) / (L + 0.05); it is 1
        // for white, 21 for black and about 4.8 for the fallback blue.
        return 1.05 / (luminance + 0.05);
    }

    public static bool IsTooLightForPrint(string? hexColor, out string warning)
    {
        var contrast = GetContrastWithWhite(hexColor);
        // A ratio below 2.5 means luminance above 0.37, a slightly lower cut-off than the 0.38
        // used by ShouldUseWhiteText.
        if (contrast < 2.5)
        {
            warning = "Attention : cette couleur est très claire. À l'impression sur papier blanc, les titres risquent d'être peu lisibles.";
            return true;
        }
        warning = string.Empty;
        return false;
    }
}
