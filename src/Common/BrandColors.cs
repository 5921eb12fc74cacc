using Avalonia.Media;

namespace Mon_Gestionnaire_Pro.Common;

/// <summary>
/// Jeu unique de couleurs du logo Mon Gestionnaire Pro : bleu « M »,
/// vert « P », bleu nuit socle.
/// </summary>
public static class BrandColors
{
    // Chaînes Hex brutes pour les usages qui n'acceptent que des chaînes.
    public const string NavyHex = "#0F1F3A";
    /// <summary>
    /// These hex strings must stay in step with the Color fields below, which are parsed from them.
    /// </summary>
    public const string BlueHex = "#1F5BD6";
    public const string GreenHex = "#084C42";
    public const string NavyDeepHex = "#0A1428";
    public const string BlueHoverHex = "#1A4DB6";
    public const string BluePressedHex = "#163F96";
    public const string BlueOnDarkHex = "#7EA6F4";

    /// <summary>
    /// Parsed once at type initialisation; a malformed hex string would make the first use of
    /// BrandColors throw.
    /// </summary>
    public static readonly Color Navy = Color.Parse(NavyHex);
    public static readonly Color Blue = Color.Parse(BlueHex);
    public static readonly Color Green = Color.Parse(GreenHex);
    public static readonly Color NavyDeep = Color.Parse(NavyDeepHex);
    public static readonly Color BlueHover = Color.Parse(BlueHoverHex);
    public static readonly Color BluePressed = Color.Parse(BluePressedHex);
    public static readonly Color BlueOnDark = Color.Parse(BlueOnDarkHex);
}
