/*
 * Loads the current user's theme, font size and language from UserPreferencesService and lets the
 * user change them. Theme and language changes are previewed right away without being persisted.
 * Save stores the choices for that user, persists the language, reapplies the user's preferences
 * and raises RequestClose with true. Cancel reapplies the stored preferences, which undoes any
 * preview, and raises RequestClose with false.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Localization;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Préférences PERSONNELLES de l'utilisateur courant (thème, police, langue),
/// stockées par compte via <see cref="UserPreferencesService"/>.
/// </summary>
public partial class MyPreferencesViewModel : ViewModelBase
{
    public string UserName => CurrentSession.CurrentUser?.Nom ?? string.Empty;

    public ObservableCollection<string> Themes { get; } = new() { "Clair", "Sombre", "Automatique" };
    public ObservableCollection<string> FontSizes { get; } = new() { "Petite", "Normale", "Grande" };
    public ObservableCollection<string> Languages { get; } = new() { "Français", "English" };

    [ObservableProperty]
    private string _selectedTheme;

    [ObservableProperty]
    private string _selectedFontSize;

    [ObservableProperty]
    private string _selectedLanguage;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    public event Action<bool>? RequestClose;

    public MyPreferencesViewModel()
    {
        var user = CurrentSession.CurrentUser;
        // The backing fields are set directly, not through the generated properties, so the change
        // handlers do not run here and opening the window applies no preview.
        _selectedTheme = UserPreferencesService.Theme(user);
        _selectedFontSize = UserPreferencesService.FontSize(user);
        _selectedLanguage = UserPreferencesService.Language(user);
    }

    // Aperçu INSTANTANÉ à chaque changement de sélection. Le persistant par
    // utilisateur, lui, ne se fait qu'au "Enregistrer".
    partial void OnSelectedThemeChanged(string value)
        => AppConfig.ApplyThemeVariant(value, persistWorkstation: false);

    /// <summary>
    /// Font size has no change handler, so a new size gets no preview and is only applied through
    /// ApplyFor after saving.
    /// </summary>
    partial void OnSelectedLanguageChanged(string value)
        => LocalizationService.Instance.SetLanguage(value, persist: false);

    [RelayCommand]
    private void Save()
    {
        var user = CurrentSession.CurrentUser;
        if (user == null)
        {
            ErrorMessage = "Aucun utilisateur connecté.";
            return;
        }
        try
        {
            // The order matters: the choices are stored for the user first, then the language is
            // persisted, and ApplyFor then reapplies everything from the stored values.
            UserPreferencesService.Save(user, SelectedTheme, SelectedFontSize, SelectedLanguage);
            LocalizationService.Instance.SetLanguage(SelectedLanguage, persist: true);
            UserPreferencesService.ApplyFor(user);

            RequestClose?.Invoke(true);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "MyPreferencesViewModel.Save");
            // When saving fails, RequestClose is not raised, so the window stays open and shows
            // the message, and the previewed theme and language stay applied.
            ErrorMessage = UserError.From(ex, "Vos préférences n'ont pas pu être enregistrées");
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        // This reapplies the stored preferences, which reverts any theme or language preview made
        // since the window opened.
        UserPreferencesService.ApplyFor(CurrentSession.CurrentUser);
        RequestClose?.Invoke(false);
    }
}
