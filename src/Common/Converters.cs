using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;
using System.Globalization;
using Mon_Gestionnaire_Pro.Services.Localization;

namespace Mon_Gestionnaire_Pro.Common;

/// <summary>
/// Résout un jeton de thème ("NavyInk", "DangerBg"…) en pinceau du thème
/// courant, avec une couleur Hex de repli. Une valeur Hex ("#RRGGBB") reste
/// passée telle quelle.
/// </summary>
internal static class ThemeBrushResolver
{
    public static IBrush Resolve(string resourceKey, string fallbackHex)
    {
        // Looks up the key for the current theme variant, so a light or dark theme gives its own
        // brush. Without a running application the fallback is used.
        if (Application.Current is { } app &&
            app.TryFindResource(resourceKey, app.ActualThemeVariant, out var found) &&
            found is IBrush brush)
        {
            return brush;
        }

        // A new brush is made on every call; fallbackHex must be a colour that Color.Parse
        // accepts.
        return new SolidColorBrush(Color.Parse(fallbackHex));
    }

    public static object ResolveTokenOrHex(string value)
    {
        // Null or blank input is returned unchanged.
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        var text = value.Trim();
        // A value starting with '#' is never looked up as a resource. An unknown token comes back
        // as the trimmed text, for the binding to handle.
        if (!text.StartsWith('#') &&
            Application.Current is { } app &&
            app.TryFindResource(text, app.ActualThemeVariant, out var found) &&
            found is IBrush brush)
        {
            return brush;
        }

        return text;
    }
}

/// <summary>
/// Convertisseurs génériques partagés par les vues.
///
/// BoolToString lit ses libellés dans le paramètre sous la forme
/// "TexteVrai|TexteFaux" (ou "TexteVrai:TexteFaux") et les traduit.
///
/// BoolToColor lit ses couleurs dans le paramètre sous la forme
/// "VraiHex|FauxHex" : un Hex "#RRGGBB" reste passé tel quel, un nom de jeton
/// de thème ("SuccessFg", "DangerFg"...) est résolu via ThemeBrushResolver.
/// </summary>
public class BoolToStringConverter : IValueConverter
{
    public static readonly BoolToStringConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Anything other than a bool true, including null, counts as false.
        var isTrue = value is bool b && b;

        if (parameter is string s)
        {
            // Both '|' and ':' split the parameter, so a label that itself contains one of them is
            // cut there. Example: "Actif:Inactif" gives "Actif" or "Inactif".
            var parts = s.Split('|', ':');
            if (parts.Length >= 2)
            {
                var frCode = isTrue ? parts[0] : parts[1];
                
                // Traduction du libellé selon la langue active
                return LocalizationService.Instance.TranslateText(frCode);
            }
        }

        // Without a usable parameter the default labels are Oui and Non, before translation.
        var frOui = isTrue ? "Oui" : "Non";
        return LocalizationService.Instance.TranslateText(frOui);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

public class BoolToColorConverter : IValueConverter
{
    public static readonly BoolToColorConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var isTrue = value is bool b && b;

        if (parameter is string s)
        {
            // Splits on ':' as well as '|', so a value such as "#RRGGBB:#RRGGBB" also works.
            var parts = s.Split(':', '|');
            if (parts.Length >= 2)
            {
                var token = isTrue ? parts[0] : parts[1];
                return ThemeBrushResolver.ResolveTokenOrHex(token);
            }
        }

        return isTrue
            ? ThemeBrushResolver.Resolve("SuccessFg", "#166534")
            : ThemeBrushResolver.Resolve("TextMuted", "#59697E");
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Couleur selon l'égalité (sans tenir compte de la casse) de la valeur avec une chaîne donnée.
/// Prend un paramètre de forme "Val|CouleurVrai|CouleurFaux" ; une couleur
/// non reconnue est renvoyée telle quelle.
/// </summary>
public class StringMatchToColorConverter : IValueConverter
{
    public static readonly StringMatchToColorConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var str = value?.ToString() ?? string.Empty;

        if (parameter is string s)
        {
            var parts = s.Split('|');
            if (parts.Length >= 3)
            {
                // Example: "Payé|#166534|Gray" gives a green brush when the value is "PAYÉ", and
                // otherwise the unparsed string "Gray".
                var diffInfo = string.Equals(str, parts[0], StringComparison.OrdinalIgnoreCase)
                    ? parts[1]
                    : parts[2];

                if (Color.TryParse(diffInfo, out var color))
                {
                    return new SolidColorBrush(color);
                }

                return diffInfo;
            }
        }

        // Without a parameter of at least three parts, the original value is returned unconverted.
        return value;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Affiche un format de date (DD/MM/YYYY...) avec les lettres françaises
/// (JJ/MM/AAAA) lorsque l'interface n'est pas en anglais.
/// </summary>
public class DateFormatLabelConverter : IValueConverter
{
    public static readonly DateFormatLabelConverter Instance = new();

    public static string Label(string? code)
    {
        var db = code ?? "";
        if (LocalizationService.Instance.IsEnglish)
        {
            return db;
        }
        // Example: "DD/MM/YYYY" becomes "JJ/MM/AAAA"; "MM" is the same in both languages and is
        // left as is.
        return db.Replace("DD", "JJ").Replace("YYYY", "AAAA");
    }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Label(value?.ToString());

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
