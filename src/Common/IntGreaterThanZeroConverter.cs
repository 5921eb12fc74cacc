using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace Mon_Gestionnaire_Pro.Common;

/// <summary>Vrai quand le nombre lié est strictement positif (ex. afficher une liste non vide).</summary>
public class IntGreaterThanZeroConverter : IValueConverter
{
    public static readonly IntGreaterThanZeroConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value != null && System.Convert.ToDecimal(value, CultureInfo.InvariantCulture) > 0;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
