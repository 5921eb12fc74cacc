using Mon_Gestionnaire_Pro.Services.Localization;

namespace Mon_Gestionnaire_Pro.Common
{
    /// <summary>Texte d'une clé dans la langue courante, le français du code servant de texte source.</summary>
    public static class AppText
    {
        public static string GetCurrent(string key, string french)
        {
            var loc = LocalizationService.Instance;
            return loc.GetResourceDictionary(loc.CurrentLanguage).TryGetValue(key, out var text)
                ? text
                : loc.TranslateText(french);
        }
    }
}
