using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Mon_Gestionnaire_Pro.Services.Localization;

namespace Mon_Gestionnaire_Pro.Common;

/// <summary>
/// Converter pour afficher le complément anglais SYSCOHADA en mode anglais.
/// 
/// En mode français : retourne la valeur de texte complète telle quelle (avec le terme français).
/// En mode anglais : ajoute le complément anglais entre parenthèses, s'il existe
/// et n'est pas déjà présent dans le texte.
/// </summary>
public sealed class SyscohadaLabelConverter : IValueConverter
{
    /// <summary>
    /// Shared instance so views can reference the converter statically; it holds no state.
    /// </summary>
    public static readonly SyscohadaLabelConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A null value stays null so the binding shows nothing rather than an empty label.
        if (value == null) return null;

        string text = value.ToString() ?? "";
        // The language is read on every call, so an already bound label changes only when its
        // binding is re-evaluated.
        bool isFrench = LocalizationService.Instance.IsFrench;

        if (isFrench)
        {
            // En français, on retourne tel quel
            return text;
        }

        // En anglais : trouver le complément anglais pour ce texte
        string? code = parameter?.ToString();
        // The converter parameter carries the account code; it may be null, and the lookup then
        // works from the text alone.
        string englishSupplement = SyscohadaTranslator.GetEnglishSupplement(code, text);

        // The supplement is skipped when the text already contains it in parentheses, so a label
        // is never glossed twice.
        if (!string.IsNullOrWhiteSpace(englishSupplement) &&
            !text.Contains("(" + englishSupplement + ")", StringComparison.OrdinalIgnoreCase))
        {
            return text + " (" + englishSupplement + ")";
        }

        return text;
    }

    /// <summary>
    /// Returns the displayed text unchanged, gloss included.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value;
}
