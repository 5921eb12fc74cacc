/*
 * Maps a boolean check result either to a theme brush or to a glyph for report views. Four preset
 * instances share one private constructor: three resolve a success or danger theme key with a hex
 * fallback, and Glyph returns its text directly.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace Mon_Gestionnaire_Pro.Common;

public sealed class ReportCheckBrushConverter : IValueConverter
{
    public static readonly ReportCheckBrushConverter Background = new("SuccessBg", "DangerBg", "#DCFCE7", "#FEE2E2");
    public static readonly ReportCheckBrushConverter Border = new("SuccessBorder", "DangerBorder", "#86EFAC", "#FCA5A5");
    public static readonly ReportCheckBrushConverter Foreground = new("SuccessFg", "DangerFg", "#166534", "#B91C1C");
    public static readonly ReportCheckBrushConverter Glyph = new("✓", "⚠", "✓", "⚠", text: true);

    private readonly string _ok;
    private readonly string _ko;
    private readonly string _okFallback;
    private readonly string _koFallback;
    private readonly bool _text;

    /// <summary>
    /// ok and ko are theme keys, or literal text when text is true; the fallback hex colours are
    /// used only when the key is missing from the current theme, so Glyph never uses them.
    /// </summary>
    private ReportCheckBrushConverter(string ok, string ko, string okFallback, string koFallback, bool text = false)
    {
        _ok = ok;
        _ko = ko;
        _okFallback = okFallback;
        _koFallback = koFallback;
        _text = text;
    }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Anything but a boxed true, including null or the string "True", counts as false and
        // takes the ko side.
        var isTrue = value is bool b && b;
        if (_text)
        {
            return isTrue ? _ok : _ko;
        }

        return ThemeBrushResolver.Resolve(isTrue ? _ok : _ko, isTrue ? _okFallback : _koFallback);
    }

    /// <summary>
    /// One-way only; views must not bind these converters back.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
