/*
 * Chooses the background or foreground brush of a supplier status badge from its status text,
 * through ThemeBrushResolver with a hex fallback. The two preset instances differ only by the
 * _background flag. SupplierStatusConverters re-exposes them, together with IsActive, as
 * IValueConverter fields for XAML.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace Mon_Gestionnaire_Pro.Common;

/// <summary>
/// Badges d'état des fournisseurs : les couleurs sont lues dans le thème
/// courant, avec des valeurs Hex de repli. "Suspendu" et "Archivé" ont
/// leur teinte propre ; toute autre valeur prend la teinte active.
/// </summary>
public sealed class SupplierStatusBrushConverter : IValueConverter
{
    public static readonly SupplierStatusBrushConverter Background
        = new(background: true);

    public static readonly SupplierStatusBrushConverter Foreground
        = new(background: false);

    private readonly bool _background;

    private SupplierStatusBrushConverter(bool background)
    {
        _background = background;
    }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Statuses are matched exactly and case-sensitively, so null, "suspendu" or any unknown
        // text falls through to the success colours.
        var status = value?.ToString();

        if (_background)
        {
            return status switch
            {
                "Suspendu" => ThemeBrushResolver.Resolve("WarningBg", "#FEF3C7"),
                "Archivé" => ThemeBrushResolver.Resolve("NeutralBadgeBg", "#E8EEF5"),
                _ => ThemeBrushResolver.Resolve("SuccessBg", "#DCFCE7")
            };
        }

        return status switch
        {
            "Suspendu" => ThemeBrushResolver.Resolve("WarningFg", "#92400E"),
            "Archivé" => ThemeBrushResolver.Resolve("NeutralBadgeFg", "#334155"),
            _ => ThemeBrushResolver.Resolve("SuccessFg", "#166534")
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();

    /// <summary>
    /// IsActive is a SupplierActiveConverter instance, exposed beside the brushes so bindings find
    /// all supplier converters in one place.
    /// </summary>
    public static readonly SupplierActiveConverter IsActive = new();
}

public static class SupplierStatusConverters
{
    /// <summary>
    /// Reading these fields first initializes SupplierStatusBrushConverter's static fields, so they
    /// are never null here.
    /// </summary>
    public static readonly IValueConverter Background = SupplierStatusBrushConverter.Background;
    public static readonly IValueConverter Foreground = SupplierStatusBrushConverter.Foreground;
    public static readonly IValueConverter IsActive = SupplierStatusBrushConverter.IsActive;
}
