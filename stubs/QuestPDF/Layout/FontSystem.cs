// Stand-in for QuestPDF (not served by any registry here): fonts come from the machine (DejaVu on Linux,
// package fonts-dejavu-core) through a PDFsharp font resolver.
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Infrastructure;

namespace QuestPDF.Layout;

internal static class FontSystem
{
    public static readonly TextStyle BaseStyle = new()
    {
        Size = 12,
        FontColor = Color.FromHex("#000000"),
        FontFamily = "DejaVu Sans",
        FontWeight = 400,
        IsItalic = false,
        HasUnderline = false,
        HasStrikethrough = false,
        LineHeight = 1,
        LetterSpacing = 0,
    };

    private static readonly object Sync = new();
    private static bool _installed;
    private static readonly Dictionary<(string, float, bool, bool, bool, bool), XFont> Cache = new();

    public static void EnsureInstalled()
    {
        lock (Sync)
        {
            if (_installed) return;
            if (GlobalFontSettings.FontResolver is null)
                GlobalFontSettings.FontResolver = new MachineFontResolver();
            _installed = true;
        }
    }

    public static XFont GetFont(TextStyle s)
    {
        EnsureInstalled();
        // This stub has only two weights: 600 and above is drawn bold and anything lower is
        // regular. QuestPDF passes the full weight range from Thin to Black on to the font, so
        // intermediate weights can look different there.
        bool bold = (s.FontWeight ?? 400) >= 600;
        bool italic = s.IsItalic ?? false;
        bool underline = s.HasUnderline ?? false;
        bool strike = s.HasStrikethrough ?? false;
        float size = Math.Max(0.5f, s.Size ?? 12);
        string family = MachineFontResolver.FamilyFor(s.FontFamily);
        var key = (family, size, bold, italic, underline, strike);
        lock (Sync)
        {
            if (Cache.TryGetValue(key, out var font)) return font;
            var style = XFontStyleEx.Regular;
            if (bold) style |= XFontStyleEx.Bold;
            if (italic) style |= XFontStyleEx.Italic;
            if (underline) style |= XFontStyleEx.Underline;
            if (strike) style |= XFontStyleEx.Strikeout;
            font = new XFont(family, size, style, new XPdfFontOptions(PdfFontEncoding.Unicode));
            Cache[key] = font;
            return font;
        }
    }
}

/// <summary>Maps every family name the program asks for onto the machine's DejaVu faces.</summary>
internal sealed class MachineFontResolver : IFontResolver
{
    private static readonly string[] Directories =
    {
        "/usr/share/fonts/truetype/dejavu",
        "/usr/share/fonts/dejavu",
        "/usr/share/fonts/TTF",
        "/usr/local/share/fonts",
    };

    /// <summary>
    /// Any family name becomes one of three DejaVu faces by keyword, so an unknown name never
    /// fails. For example, "Georgia" gives DejaVu Serif, "Consolas" gives DejaVu Sans Mono and
    /// "Microsoft Sans Serif" gives DejaVu Sans. QuestPDF instead looks the family up by name among
    /// the fonts available to it.
    /// </summary>
    public static string FamilyFor(string? requested)
    {
        var name = (requested ?? "").ToLowerInvariant();
        if (name.Contains("mono") || name.Contains("courier") || name.Contains("consol"))
            return "DejaVu Sans Mono";
        if ((name.Contains("serif") && !name.Contains("sans")) || name.Contains("times") || name.Contains("georgia")
            || name.Contains("cambria") || name.Contains("garamond"))
            return "DejaVu Serif";
        return "DejaVu Sans";
    }

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
    {
        var family = FamilyFor(familyName).Replace(" ", "");
        var suffix = (bold, italic) switch
        {
            (true, true) => family == "DejaVuSerif" ? "-BoldItalic" : "-BoldOblique",
            (true, false) => "-Bold",
            (false, true) => family == "DejaVuSerif" ? "-Italic" : "-Oblique",
            _ => ""
        };
        var face = family + suffix;
        if (Find(face) is null) face = Find(family + (bold ? "-Bold" : "")) is not null ? family + (bold ? "-Bold" : "") : "DejaVuSans" + (bold ? "-Bold" : "");
        bool simulateBold = bold && !face.Contains("Bold");
        bool simulateItalic = italic && !(face.Contains("Oblique") || face.Contains("Italic"));
        return new FontResolverInfo(face, simulateBold, simulateItalic);
    }

    public byte[]? GetFont(string faceName)
    {
        var path = Find(faceName) ?? Find("DejaVuSans")
            ?? throw new FileNotFoundException("No DejaVu font found on this machine (install fonts-dejavu-core).");
        return File.ReadAllBytes(path);
    }

    private static string? Find(string face)
    {
        foreach (var dir in Directories)
        {
            var path = Path.Combine(dir, face + ".ttf");
            if (File.Exists(path)) return path;
        }
        return null;
    }
}
