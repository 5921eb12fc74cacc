using Mon_Gestionnaire_Pro.Services.Localization;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Textes traduits des vues construites en code : la clé est lue dans la langue courante.
/// </summary>
internal static class Tr
{
    /// <summary>Libellé d'une clé (bouton, titre).</summary>
    public static string L(string key) => LocalizationService.Instance.Get(key);

    /// <summary>Texte d'une clé (phrase d'aide ou de message).</summary>
    public static string T(string key) => LocalizationService.Instance.Get(key);
}
