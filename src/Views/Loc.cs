using Mon_Gestionnaire_Pro.Services.Localization;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>Texte traduit d'une clé, pour les vues construites en code.</summary>
internal static class Loc
{
    public static string T(string key) => LocalizationService.Instance.Get(key);
}
