/*
 * Immutable pair of a display name and a hex colour string.
 */
namespace Mon_Gestionnaire_Pro.ViewModels;

public record PresetColor(string Name, string Hex);
