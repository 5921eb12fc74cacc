using Avalonia;
using Avalonia.Controls;

namespace Mon_Gestionnaire_Pro.Common
{
    /// <summary>
    /// Propriété attachée donnant le type de badge sémantique (état/statut) d'une bordure,
    /// utilisée par les styles pour choisir la palette du badge.
    /// </summary>
    public static class ThemeTone
    {
        /// <summary>
        /// The default is null, meaning no badge type. It is registered for Border only, so styles
        /// can target bordered badges alone.
        /// </summary>
        public static readonly AttachedProperty<string?> BadgeProperty =
            AvaloniaProperty.RegisterAttached<Border, string?>("Badge", typeof(ThemeTone), null);

        public static string? GetBadge(Border border) => border.GetValue(BadgeProperty);
        public static void SetBadge(Border border, string? value) => border.SetValue(BadgeProperty, value);
    }
}
