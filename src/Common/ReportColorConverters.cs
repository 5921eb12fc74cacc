using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Mon_Gestionnaire_Pro.Common;

/// <summary>Couleurs des cartes d'un état (<see cref="Services.Reports.ReportCard.Color"/>, « #RRGGBB »).</summary>
public static class ReportColorConverters
{
    /// <summary>Fond pâle de la pastille : la couleur de la carte à 12 % d'opacité.</summary>
    public static readonly IValueConverter Tint = new FuncValueConverter<string?, IBrush?>(hex =>
        Color.TryParse(hex, out var c) ? new SolidColorBrush(Color.FromArgb(0x1F, c.R, c.G, c.B)) : null);

    /// <summary>Couleur pleine de la carte (icône, valeur) ; l'encre neutre par défaut (#0F172A) n'est pas posée : la valeur garde le texte du thème qu'elle hérite.</summary>
    public static readonly IValueConverter Foreground = new FuncValueConverter<string?, object?>(hex =>
        hex == "#0F172A" ? BindingOperations.DoNothing : Color.TryParse(hex, out var c) ? new SolidColorBrush(c) : null);
}
