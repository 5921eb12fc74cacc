using System.Globalization;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Localization;
using Mon_Gestionnaire_Pro.ViewModels;
using Xunit;

namespace Mon_Gestionnaire_Pro.Tests;

[Collection("Global")]
public class CommonTests
{
    /// <summary>A new account with the given role, made from the users screen by the administrator.</summary>
    private static async Task<User> NewUser(string role)
    {
        CurrentSession.CurrentUser = SecurityData.Admin();
        var email = $"{role.ToLowerInvariant()}.{SecurityData.Tag().ToLowerInvariant()}@test.local";
        var add = new AddUserViewModel { Nom = role + " Préférences", Email = email, Role = role, Password = "Prefs2024ok" };
        await add.SaveCommand.ExecuteAsync(null);
        Assert.False(add.HasError, add.ErrorMessage);
        using var db = TestEnvironment.Db();
        return db.Users.Single(u => u.Email == email);
    }

    /// <summary>French number formatting puts (narrow) no-break spaces between thousands.</summary>
    private static string Norm(string text) => text.Replace('\u202F', ' ').Replace('\u00A0', ' ');

    [Fact] // J14: a user's theme, font size and language are saved from "Mes préférences", come back after a restart and the language is applied at sign-in; Cancel undoes a preview
    public async Task MyPreferences_SavedPerUser_ReappliedAtSignInAfterRestart()
    {
        var loc = LocalizationService.Instance;
        var startLanguage = loc.GetSavedLanguageFor(null);
        var user = await NewUser("Vendeur");
        try
        {
            CurrentSession.CurrentUser = user;
            var vm = new MyPreferencesViewModel();
            Assert.Equal((AppConfig.Theme, AppConfig.FontSizeOption), (vm.SelectedTheme, vm.SelectedFontSize)); // nothing of his own yet: the company's
            bool? closed = null;
            vm.RequestClose += saved => closed = saved;
            (vm.SelectedTheme, vm.SelectedFontSize, vm.SelectedLanguage) = ("Sombre", "Grande", "English");
            Assert.True(loc.IsEnglish);                                                         // previewed at once
            vm.SaveCommand.Execute(null);
            Assert.True(closed, vm.ErrorMessage);

            // The company language is set back to French (Settings), then a restart: the login screen shows the company's
            // language, and signing in applies the account's own.
            loc.SetLanguage(LocalizationService.French, persist: true);
            CurrentSession.CurrentUser = null;
            AppConfig.LoadFromDatabase();
            loc.ApplySavedLanguageFor(null);
            Assert.True(loc.IsFrench);
            using (var db = TestEnvironment.Db()) CurrentSession.CurrentUser = db.Users.Single(u => u.Id == user.Id);
            UserPreferencesService.ApplyFor(CurrentSession.CurrentUser);                        // as MainViewModel does at sign-in
            Assert.Equal(LocalizationService.English, loc.CurrentLanguage);
            Assert.Equal(("Cancel", "DD/MM/YYYY"), (loc.Get("Common.Cancel"), DateFormatLabelConverter.Label("DD/MM/YYYY")));
            Assert.Equal(("Font size", "Dashboard"),                                             // the windows' labels, from UiTexts.tsv
                (loc.Get("MyPreferences.Text_Taille_de_police"), loc.TranslateText("Tableau de bord")));

            var again = new MyPreferencesViewModel();
            Assert.Equal(("Sombre", "Grande", "English"), (again.SelectedTheme, again.SelectedFontSize, again.SelectedLanguage));
            again.SelectedLanguage = "Français";
            Assert.Equal(("Annuler", "JJ/MM/AAAA"), (loc.Get("Common.Cancel"), DateFormatLabelConverter.Label("DD/MM/YYYY")));
            Assert.Equal("Thème", loc.Get("MyPreferences.Text_Theme"));
            again.CancelCommand.Execute(null);
            Assert.True(loc.IsEnglish);                                                         // the unsaved preview is undone
        }
        finally
        {
            loc.SetLanguage(startLanguage, persist: true);
            CurrentSession.CurrentUser = null;
        }
    }

    [Fact] // J62: amounts and dates follow the currency and date format saved in the settings, after a restart; a non-administrator's change is refused and dropped
    public async Task Formats_FollowCurrencyAndDateFormatSettings()
    {
        var before = (AppConfig.Currency, AppConfig.DateFormat);
        var culture = CultureInfo.CurrentCulture;
        var seller = await NewUser("Vendeur");
        var date = new DateTime(2025, 3, 5, 14, 7, 0);
        try
        {
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("fr-FR");
            (AppConfig.Currency, AppConfig.DateFormat) = ("EUR", "YYYY-MM-DD");
            Assert.True(AppConfig.SaveSettingsAs(SecurityData.Admin()));
            (AppConfig.Currency, AppConfig.DateFormat) = ("FCFA", "DD/MM/YYYY");             // restart: read again at start-up
            AppConfig.LoadFromDatabase();
            Assert.Equal(("€", "1 234 567,50 €", "1 234 567,50"),
                (AppConfig.CurrencyLabel, Norm(AppConfig.FormatAmount(1234567.5m)), Norm(AppConfig.FormatNumber(1234567.5m))));
            Assert.Equal(("2025-03-05", "2025-03-05 à 14:07"), (AppConfig.FormatDate(date), AppConfig.FormatDateTime(date)));

            AppConfig.Currency = "USD";
            Assert.Throws<UnauthorizedAccessException>(() => AppConfig.SaveSettingsAs(seller));
            Assert.Equal("EUR", AppConfig.Currency);                                          // the refused edit is dropped

            (AppConfig.Currency, AppConfig.DateFormat) = ("USD", "MM/DD/YYYY");
            Assert.Equal(("$1 234 567,50", "03/05/2025"), (Norm(AppConfig.FormatAmount(1234567.5m)), AppConfig.FormatDate(date)));
            (AppConfig.Currency, AppConfig.DateFormat) = ("FCFA", "DD/MM/YYYY");
            Assert.Equal(("FCFA", "1 234 568 FCFA"), (AppConfig.CurrencyLabel, Norm(AppConfig.FormatAmount(1234567.5m))));
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");                 // a computer whose date separator is "."
            Assert.Equal("05/03/2025", AppConfig.FormatDate(date));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
            (AppConfig.Currency, AppConfig.DateFormat) = before;
            AppConfig.SaveKeys(null, ("Currency", before.Currency), ("DateFormat", before.DateFormat));
        }
    }

    [Fact] // J62 (date pickers): the pickers read the culture's short date pattern, which follows the date format setting on any computer, even set from a task; the culture's separator stays
    public async Task DatePickers_FollowTheDateFormatSetting()
    {
        var before = AppConfig.DateFormat;
        var culture = CultureInfo.CurrentCulture;
        try
        {
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");                 // a computer in month/day order
            AppConfig.DateFormat = "DD/MM/YYYY";
            Assert.Equal("05/03/2025", new DateTime(2025, 3, 5).ToString("d"));
            await Task.Run(() => AppConfig.DateFormat = "YYYY-MM-DD");                         // set from a task, as at sign-in
            Assert.Equal(("2025-03-05", "05/03/2025"), (new DateTime(2025, 3, 5).ToString("d"), new DateTime(2025, 3, 5).ToString("dd/MM/yyyy"))); // the lists keep their separator
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
            AppConfig.DateFormat = before;
        }
    }

    [Theory] // J62 (documents): amounts in words on invoices and receipts follow the French rules
    [InlineData(71, "soixante et onze")]
    [InlineData(80, "quatre-vingts")]
    [InlineData(91, "quatre-vingt-onze")]
    [InlineData(80_000, "quatre-vingt mille")]
    [InlineData(200_300, "deux cent mille trois cents")]
    [InlineData(1_000_000, "un million")]
    [InlineData(280_021_001, "deux cent quatre-vingts millions vingt et un mille un")]
    public void AmountInWords_French(long amount, string words)
        => Assert.Equal(words + " FCFA", NumberToWordsConverter.Convert(amount, "FCFA"));

    [Fact]
    public void AmountInWords_SentenceWithDecimalsSignAndLanguage()
    {
        Assert.Equal("Arrêté(e) le présent document (Facture) à la somme de : moins mille deux cent cinquante virgule cinquante EUR",
            NumberToWordsConverter.ToFullSentence(-1250.5m, "EUR", "Facture"));
        Assert.Equal("Amount in words: seventy-one thousand one hundred one USD",
            NumberToWordsConverter.ToFullSentence(71_101m, "USD", null, "en"));
    }

    [Theory] // J14: badges keep their colour meaning in both themes: tone names, palette colours and any other colour by its hue
    [InlineData(" Danger ", ThemeTone.Danger)]
    [InlineData("#DCFCE7", ThemeTone.Success)]
    [InlineData("#ff8800", ThemeTone.Warning)]
    [InlineData("#cc0000", ThemeTone.Danger)]
    [InlineData("#8000ff", ThemeTone.Purple)]
    [InlineData("#00aaff", ThemeTone.Info)]
    [InlineData("#808890", ThemeTone.Neutral)]
    [InlineData("rouge", ThemeTone.Neutral)]
    public void ThemeTone_NormalizesToneOrColour(string raw, string tone)
        => Assert.Equal(tone, ThemeTone.NormalizeTone(raw));
}
