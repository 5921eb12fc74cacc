using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Mon_Gestionnaire_Pro.Services.Localization;

namespace Mon_Gestionnaire_Pro.Common;

/// <summary>
/// Translates stored French / English interface values (enums coming from the
/// database) into the active UI language. Unknown values are returned as-is so
/// customer data and custom entries remain untouched.
/// </summary>
public sealed class DbLabelConverter : IValueConverter
{
    public static readonly DbLabelConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is null)
        {
            return null;
        }

        // Any value, such as an enum, is converted through ToString before being translated.
        string? text = value.ToString();
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        // The converter parameter is passed through as a string and can be used as a lookup hint.
        return LocalizationService.Instance.TranslateDbValue(text, parameter?.ToString());
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value;
}
