using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace Mon_Gestionnaire_Pro.Common;

/// <summary>
/// Hauteur d'une barre de graphique (0 à 140 px) pour un montant, sur une échelle logarithmique
/// afin que les petits et les grands montants restent visibles dans la même zone.
/// </summary>
public sealed class AmountToHeightConverter : IValueConverter
{
    public static readonly AmountToHeightConverter Instance = new();

    private const double MaxHeight = 140;

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var amount = value switch
        {
            decimal d => (double)d,
            double d => d,
            float f => f,
            int i => i,
            long l => l,
            _ => 0d
        };
        if (amount <= 0) return 0d;
        // 10 milliards et plus remplissent la zone ; 1 000 donne environ 42 px.
        return Math.Min(MaxHeight, Math.Log10(1 + amount) * MaxHeight / 10);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
