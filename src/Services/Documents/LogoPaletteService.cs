namespace Mon_Gestionnaire_Pro.Services.Documents;

using SkiaSharp;

/// <summary>Couleurs proposées pour les documents : principale et secondaire (teinte claire).</summary>
public sealed record LogoColorScheme(string Primary, string Secondary);

/// <summary>
/// Couleurs du logo de l'entreprise : extraction des teintes dominantes (sans noir, blanc ni
/// gris), teintes claires et lisibilité du texte sur une couleur.
/// </summary>
public static class LogoPaletteService
{
    /// <summary>Mélange la couleur avec du blanc : 0 la garde, 1 donne du blanc.</summary>
    public static string Tint(string hex, double amount)
    {
        var (r, g, b) = ColorContrastHelper.ParseHex(hex);
        amount = Math.Clamp(amount, 0, 1);
        byte Mix(byte c) => (byte)Math.Round(c + (255 - c) * amount);
        return ToHex(Mix(r), Mix(g), Mix(b));
    }

    /// <summary>
    /// Couleurs dominantes du logo, de la plus présente à la moins présente, au plus
    /// <paramref name="maxColors"/>. Les pixels transparents, presque noirs, presque blancs ou
    /// gris sont ignorés ; les couleurs trop proches ne comptent qu'une fois.
    /// </summary>
    public static List<string> ExtractPalette(string? path, int maxColors)
    {
        var result = new List<string>();
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) || maxColors <= 0) return result;

        using var bitmap = SKBitmap.Decode(path);
        if (bitmap is null) return result;

        // Au plus ~160 x 160 points lus, quelle que soit la taille du logo.
        int step = Math.Max(1, Math.Max(bitmap.Width, bitmap.Height) / 160);
        var buckets = new Dictionary<int, (long R, long G, long B, int Count)>();
        for (int y = 0; y < bitmap.Height; y += step)
        {
            for (int x = 0; x < bitmap.Width; x += step)
            {
                var c = bitmap.GetPixel(x, y);
                if (c.Alpha < 128) continue;
                int max = Math.Max(c.Red, Math.Max(c.Green, c.Blue));
                int min = Math.Min(c.Red, Math.Min(c.Green, c.Blue));
                if (max < 40 || min > 225 || max - min < 40) continue;
                int key = (c.Red >> 5) << 6 | (c.Green >> 5) << 3 | (c.Blue >> 5);
                buckets.TryGetValue(key, out var s);
                buckets[key] = (s.R + c.Red, s.G + c.Green, s.B + c.Blue, s.Count + 1);
            }
        }

        var kept = new List<(byte R, byte G, byte B)>();
        foreach (var s in buckets.Values.OrderByDescending(v => v.Count))
        {
            var color = ((byte)(s.R / s.Count), (byte)(s.G / s.Count), (byte)(s.B / s.Count));
            if (kept.Any(k => Distance(k, color) < 60)) continue;
            kept.Add(color);
            result.Add(ToHex(color.Item1, color.Item2, color.Item3));
            if (result.Count >= maxColors) break;
        }
        return result;
    }

    /// <summary>
    /// Propose la couleur principale (la première couleur du logo lisible sur papier blanc, sinon
    /// la première) et sa teinte claire en secondaire ; null sans couleur.
    /// </summary>
    public static LogoColorScheme? Suggest(IReadOnlyList<string> palette)
    {
        var valid = palette.Where(ColorContrastHelper.IsValidHex)
            .Select(h => ColorContrastHelper.NormalizeHexOrDefault(h)).ToList();
        if (valid.Count == 0) return null;
        var primary = valid.FirstOrDefault(h => ColorContrastHelper.GetContrastWithWhite(h) >= 2.5) ?? valid[0];
        return new LogoColorScheme(primary, Tint(primary, 0.92));
    }

    /// <summary>Couleur du texte posé sur <paramref name="hex"/> : blanc sur fond sombre, sinon foncé.</summary>
    public static string TextColorOn(string hex)
        => ColorContrastHelper.ShouldUseWhiteText(hex) ? "#FFFFFF" : "#111827";

    /// <summary>Rapport de contraste entre deux couleurs (1 à 21).</summary>
    public static double Contrast(string hexA, string hexB)
    {
        double la = Luminance(hexA), lb = Luminance(hexB);
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    private static double Luminance(string hex)
    {
        var (r, g, b) = ColorContrastHelper.ParseHex(hex);
        return ColorContrastHelper.GetRelativeLuminance(r, g, b);
    }

    private static double Distance((byte R, byte G, byte B) a, (byte R, byte G, byte B) b)
        => Math.Sqrt(Math.Pow(a.R - b.R, 2) + Math.Pow(a.G - b.G, 2) + Math.Pow(a.B - b.B, 2));

    private static string ToHex(byte r, byte g, byte b) => $"#{r:X2}{g:X2}{b:X2}";
}
