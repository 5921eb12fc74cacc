using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Mon_Gestionnaire_Pro.Themes;

/// <summary>
/// Palettes de couleurs de l’application : variantes <see cref="Avalonia.Styling.ThemeVariant.Default"/>
/// (clair) et <see cref="Avalonia.Styling.ThemeVariant.Dark"/>.
/// </summary>
public class AppTheme : ResourceDictionary
{
    /// <summary>
    /// Fills this dictionary from the paired AXAML; without this call, every theme brush key is
    /// missing.
    /// </summary>
    public AppTheme() => AvaloniaXamlLoader.Load(this);
}
