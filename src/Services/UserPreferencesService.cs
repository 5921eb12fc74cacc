using System;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Localization;
using Mon_Gestionnaire_Pro.Services.Performance;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Préférences d'affichage propres à chaque utilisateur : thème (clair/sombre),
/// taille de police, langue, préférences de notification.
/// </summary>
/// <remarks>
/// Tant qu'il n'a jamais enregistré ses préférences, l'utilisateur utilise les
/// réglages de l'entreprise (AppConfig.Theme / Langue) — rien ne change. Dès qu'il
/// enregistre les siennes, elles sont propres à sa session.
/// </remarks>
public static class UserPreferencesService
{
    public const string Francais = "Français";
    public const string Anglais = "English";

    /// <summary>
    /// With no user, the company theme is returned; otherwise the user's stored value, falling back
    /// to the company theme until one is saved.
    /// </summary>
    public static string Theme(User? user, AppDbContext? db = null)
    {
        if (user == null) return AppConfig.Theme;
        return SettingsStore.Get(Key(user.Id, "Theme"), AppConfig.Theme, db);
    }

    public static string FontSize(User? user, AppDbContext? db = null)
    {
        if (user == null) return AppConfig.FontSizeOption;
        return SettingsStore.Get(Key(user.Id, "FontSize"), AppConfig.FontSizeOption, db);
    }

    public static string Language(User? user, AppDbContext? db = null)
    {
        // Unlike Theme and FontSize, the language is read through the localization service, so db
        // is not used here.
        return LocalizationService.ToDisplayName(
            LocalizationService.Instance.GetSavedLanguageFor(user));
    }

    /// <summary>
    /// Theme and font size go to the settings store under per-user keys, while the language is
    /// saved by the localization service.
    /// </summary>
    public static void Save(User user, string theme, string fontSize, string language, AppDbContext? db = null)
    {
        SettingsStore.Set(Key(user.Id, "Theme"), theme, db);
        SettingsStore.Set(Key(user.Id, "FontSize"), fontSize, db);
        LocalizationService.Instance.SaveLanguagePreference(user, language);
    }

    /// <summary>Applique à l'application les préférences de l'utilisateur (thème, taille de police, langue) ; à utiliser à la connexion.</summary>
    public static void ApplyFor(User? user)
    {
        // Any failure is logged and swallowed so that login continues with the settings already in
        // place.
        try
        {
            // With no user the company theme is applied; the workstation theme file is not
            // rewritten.
            AppConfig.ApplyThemeVariant(Theme(user));
            AppConfig.ApplyFontSize(FontSize(user));
            LocalizationService.Instance.ApplySavedLanguageFor(user);
        }
        catch (Exception ex) { LoggerService.LogException(ex, nameof(UserPreferencesService) + ".ApplyFor"); }
    }

    /// <summary>
    /// For example, user 7 and "Theme" give the key "Pref.7.Theme".
    /// </summary>
    private static string Key(int userId, string name) => $"Pref.{userId}.{name}";

    public const string NotifyBackupOld = "NotifySauvegardeAncienne";

    public const string NotifyUpdate = "NotifyMiseAJour";

    public const string NotifyExpiry = "NotifyPeremption";

    /// <summary>
    /// Notifications are on by default: with no user, or with nothing stored, the result is true;
    /// any stored value other than "True" turns it off.
    /// </summary>
    public static bool GetNotify(User? user, string name, AppDbContext? db = null)
        => user == null || SettingsStore.Get(Key(user.Id, name), "True", db) == "True";

    public static void SetNotify(User user, string name, bool value, AppDbContext? db = null)
        => SettingsStore.Set(Key(user.Id, name), value ? "True" : "False", db);
}
