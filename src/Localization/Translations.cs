using Mon_Gestionnaire_Pro.Services.Localization;

namespace Mon_Gestionnaire_Pro.Localization
{
    /// <summary>Accès court aux textes par clé (voir LocalizationService).</summary>
    public static class Translations
    {
        public static string Get(string key) => LocalizationService.Instance.Get(key);

        public static string Format(string key, params object[] args) => LocalizationService.Instance.Format(key, args);
    }
}
