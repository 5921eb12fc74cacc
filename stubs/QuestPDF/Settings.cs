// Stand-in for QuestPDF (not served by any registry here): process-wide settings the program sets.
using QuestPDF.Infrastructure;

namespace QuestPDF;

public static class Settings
{
    /// <summary>Recorded as set; this stand-in draws the same with any value.</summary>
    public static LicenseType? License { get; set; }

    /// <summary>Fonts always come from the machine here (see <c>Layout.FontResolver</c>).</summary>
    public static bool UseSystemFonts { get; set; } = true;

    /// <summary>When false, a character the font lacks is drawn with the font's substitute glyph.</summary>
    public static bool ThrowOnMissingTextGlyphs { get; set; }

    /// <summary>When false, an unknown font family falls back to the machine's sans font.</summary>
    public static bool ThrowOnMissingFontFamilies { get; set; }
}
