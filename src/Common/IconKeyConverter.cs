/*
 * Looks up a theme resource by the bound key and returns it only when it is a Geometry, so an icon
 * shape can be bound by name. A blank key, no running application or a non-Geometry resource gives
 * null.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Mon_Gestionnaire_Pro.Common;

/// <summary>Clé de ressource d'icône ("IconCash"…) → Geometry du thème courant, ou rien.</summary>
public class IconKeyConverter : IValueConverter
{
    public static readonly IconKeyConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var key = value?.ToString();
        if (string.IsNullOrWhiteSpace(key) || Application.Current is not { } app)
            return null;
        // The lookup passes the current theme variant, so light and dark dictionaries can supply
        // different shapes.
        return app.TryFindResource(key, app.ActualThemeVariant, out var found) && found is Geometry geometry
            ? geometry
            : null;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
