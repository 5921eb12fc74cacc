using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Cloud;
using Mon_Gestionnaire_Pro.Services.Distribution;
using Mon_Gestionnaire_Pro.Services.Help;
using Mon_Gestionnaire_Pro.Services.Localization;
using Mon_Gestionnaire_Pro.Services.ProjectSupport;
using Mon_Gestionnaire_Pro.Services.Security;
using Mon_Gestionnaire_Pro.ViewModels;
using Xunit;

namespace Mon_Gestionnaire_Pro.Tests;

/// <summary>Fresh data folders, the login screen with the cloud offline, and the settings kept around the tests that change them.</summary>
internal static class ShellData
{
    public static string Tag() => Guid.NewGuid().ToString("N")[..8];

    public static string Folder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mgp-shell-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>The base of a new data folder, its schema built as at start-up (tables, then the migration chain).</summary>
    public static Func<AppDbContext> NewDataFolder()
    {
        var path = Path.Combine(Folder(), "gestionnaire.db");
        Func<AppDbContext> open = () => new AppDbContext(new DbContextOptionsBuilder<AppDbContext>().UseSqlite($"Data Source={path}").Options);
        using var db = open();
        db.Database.EnsureCreated();
        AppDbContext.MigrateSchema(db);
        return open;
    }

    /// <summary>The first administrator of a new data folder.</summary>
    public static (Func<AppDbContext> Db, string Email, string Key) NewCompany(string password)
    {
        var open = NewDataFolder();
        using var db = open();
        var email = $"admin.{Tag()}@test.local";
        return (open, email, FirstRunService.CreateAdministrator(db, "Admin Shell", email, password, password).recoveryKey);
    }

    /// <summary>The login screen as the window wires it, the cloud unreachable.</summary>
    public static LoginViewModel Login(Func<AppDbContext>? db, LoginPreferences? preferences = null) =>
        new(db, preferences ?? new LoginPreferences(Path.Combine(Folder(), "connexion.json")), formation: false,
            cloudLogin: (_, _) => Task.FromResult(new CloudLoginResponse(false, Error: "Serveur Cloud injoignable.", Code: "NETWORK_ERROR", IsNetworkError: true)))
        {
            CloudBootstrapAsync = (_, _, _, _, _) => Task.FromResult(new CloudLoginBootstrapResult(false, false, true, null, null)),
            CloudChangePasswordAsync = (_, _, _) => Task.FromResult<(bool, string?, string?, bool)>((false, null, null, true)),
        };

    /// <summary>Keeps every setting in memory; the returned action puts them back and saves them to the shared base.</summary>
    public static Action KeepSettings()
    {
        var props = typeof(AppConfig).GetProperties(BindingFlags.Public | BindingFlags.Static)
            .Where(p => p.CanRead && p.SetMethod?.IsPublic == true).ToArray();
        var values = props.Select(p => p.GetValue(null)).ToArray();
        return () =>
        {
            for (var i = 0; i < props.Length; i++) props[i].SetValue(null, values[i]);
            AppConfig.SaveToDatabase();
        };
    }

    /// <summary>A user made by the administrator from Paramètres › Utilisateurs (temporary password).</summary>
    public static async Task<(string Email, string Password)> AddUser(string role)
    {
        CurrentSession.CurrentUser = SecurityData.Admin();
        var email = $"{role.ToLowerInvariant()}.{Tag()}@test.local";
        var add = new AddUserViewModel { Nom = role + " Shell", Email = email, Role = role, Password = "Provisoire2024" };
        await add.SaveCommand.ExecuteAsync(null);
        Assert.False(add.HasError, add.ErrorMessage);
        return (email, "Provisoire2024");
    }
}

[Collection("Global")]
public class ShellTests
{
    /// <summary>The main window works on the program's base: it exists before any test opens it.</summary>
    public ShellTests() => _ = TestEnvironment.Db();

    [Fact] // J1, J2: a new data folder starts on the start choice; the wizard, step by step, creates the company and its administrator with a recovery key, who is signed in and lands on the dashboard
    public async Task NewDataFolder_WizardCreatesCompanyAndAdmin_WhoLandsOnDashboard()
    {
        var restore = ShellData.KeepSettings();
        var termsFileBefore = FirstRunService.TermsPreAccepted;
        try
        {
            var db = ShellData.NewDataFolder();
            using (var fresh = db()) Assert.True(FirstRunService.IsFirstRun(fresh)); // LoginView → StartChoiceWindow
            FirstRunService.RecordTermsAcceptance();                                  // terms accepted in the start choice
            Assert.True(FirstRunService.TermsPreAccepted);

            StartChoice? finished = null;
            var wizard = new WelcomeWizardViewModel(db) { RequestFinish = c => finished = c };
            await wizard.NextCommand.ExecuteAsync(null);
            Assert.Equal((1, true), (wizard.Step, wizard.HasError));                 // company name required
            var company = "Boutique " + ShellData.Tag();
            (wizard.CompanyName, wizard.CompanyEmail) = (company, $"contact.{ShellData.Tag()}@test.local");
            await wizard.NextCommand.ExecuteAsync(null);
            Assert.Equal((2, wizard.CompanyEmail), (wizard.Step, wizard.AdminEmail));

            (wizard.AdminName, wizard.Password, wizard.ConfirmPassword) = ("Awa Kouassi", "Boutique2024", "Boutique2025");
            await wizard.NextCommand.ExecuteAsync(null);
            Assert.False(wizard.AdminCreated);                                        // passwords differ
            wizard.ConfirmPassword = "Boutique2024";
            await wizard.NextCommand.ExecuteAsync(null);
            Assert.True(wizard.AdminCreated, wizard.ErrorMessage);
            Assert.Matches("^([2-9A-HJ-NP-Z]{4}-){5}[2-9A-HJ-NP-Z]{4}$", wizard.RecoveryKey);
            Assert.Equal((2, ""), (wizard.Step, wizard.Password));                    // stays on the key, password field cleared
            await wizard.NextCommand.ExecuteAsync(null);
            Assert.Equal((2, true), (wizard.Step, wizard.HasError));                 // key not acknowledged
            wizard.RecoveryKeySaved = true;
            await wizard.NextCommand.ExecuteAsync(null);
            Assert.False(wizard.CanGoBack);                                           // no way back to the account form
            wizard.BackupFrequency = "Hebdomadaire";
            await wizard.NextCommand.ExecuteAsync(null);
            (wizard.Currency, wizard.DateFormat) = ("EUR", "YYYY-MM-DD");
            await wizard.NextCommand.ExecuteAsync(null);
            await wizard.NextCommand.ExecuteAsync(null);
            Assert.Equal(6, wizard.Step);
            wizard.FinishCommand.Execute(null);
            Assert.Equal(StartChoice.NouvelleEntreprise, finished);
            Assert.True(AppConfig.TermsAccepted);

            using (var made = db())
            {
                Assert.False(FirstRunService.IsFirstRun(made));                      // the next start goes to the login
                var admin = made.Users.Single();
                Assert.Equal(("Administrateur", wizard.AdminEmail), (admin.Role, admin.Email));
                Assert.True(PasswordHelper.VerifyRecoveryKey(wizard.RecoveryKey, admin.RecoveryKeyHash));
                var settings = made.Settings.AsNoTracking().ToDictionary(s => s.Key, s => s.Value);
                Assert.Equal((company, "Hebdomadaire", "EUR", "YYYY-MM-DD"),
                    (settings["CompanyName"], settings["AutoBackupFrequency"], settings["Currency"], settings["DateFormat"]));
            }

            // LoginView signs the new administrator in with the password the wizard kept once.
            var login = ShellData.Login(db);
            var opened = false;
            login.RequestOpenMainWindowAction = () => opened = true;
            Assert.Equal(company, login.CompanyDisplayName);
            (login.Email, login.Password) = (wizard.Admin!.Email, wizard.ConsumeAdminPassword());
            await login.LoginCommand.ExecuteAsync(null);
            Assert.True(opened, login.ErrorAnnouncement);
            Assert.Equal("", wizard.ConsumeAdminPassword());
            Assert.Equal(6, new MainViewModel().SelectedNavIndex);                    // Tableau de bord
        }
        finally
        {
            if (!termsFileBefore) File.Delete(FirstRunService.TermsFilePath);
            restore();
        }
    }

    [Fact] // J6, J13: a wrong password is refused and counted; the right one opens the main window; logout (after confirming) ends the session and the login screen comes back with the remembered e-mail
    public async Task Login_WrongPasswordRefused_RightOneOpensMain_LogoutBackToLogin()
    {
        var (db, email, _) = ShellData.NewCompany("Connexion2024");
        var preferences = new LoginPreferences(Path.Combine(ShellData.Folder(), "connexion.json"));
        var login = ShellData.Login(db, preferences);
        var opened = 0;
        login.RequestOpenMainWindowAction = () => opened++;
        (login.Email, login.Password, login.RememberEmail) = (email, "Mauvais2024", true);
        await login.LoginCommand.ExecuteAsync(null);
        Assert.Equal((0, true, true, ""), (opened, login.HasError, login.PasswordInvalid, login.Password));
        using (var check = db()) Assert.Equal(1, check.Users.Single().FailedLoginCount);

        login.Password = "Connexion2024";
        await login.LoginCommand.ExecuteAsync(null);
        Assert.Equal(1, opened);
        Assert.Equal(email, CurrentSession.CurrentUser?.Email);

        var main = new MainViewModel();
        var loggedOut = false;
        main.RequestLogoutAction = () => loggedOut = true;
        main.ConfirmAsync = _ => Task.FromResult(false);
        await main.LogoutCommand.ExecuteAsync(null);
        Assert.Equal((false, email), (loggedOut, CurrentSession.CurrentUser?.Email));
        main.ConfirmAsync = _ => Task.FromResult(true);
        await main.LogoutCommand.ExecuteAsync(null);
        Assert.True(loggedOut);
        Assert.Null(CurrentSession.CurrentUser);

        var again = ShellData.Login(db, preferences);                                 // App.OpenLogin(fromLogout: true)
        Assert.Equal((email, true, false), (again.Email, again.FocusPasswordFirst, again.IsLocked));
    }

    [Fact] // J8: five wrong passwords lock the administrator on the login screen; a wrong key is refused; the right key sets a new password, issues a new key and lifts the lock
    public async Task RecoveryKey_ResetsLockedAdministratorPassword()
    {
        var (db, email, key) = ShellData.NewCompany("Oublie2024");
        var login = ShellData.Login(db);
        var opened = false;
        login.RequestOpenMainWindowAction = () => opened = true;
        login.Email = email;
        for (var i = 0; i < LoginService.MaxFailures; i++)
        {
            login.Password = "Mauvais" + i + "x";
            await login.LoginCommand.ExecuteAsync(null);
        }
        Assert.True(login.IsLocked);
        Assert.False(login.CanSubmit);

        login.OpenForgotPasswordCommand.Execute(null);
        Assert.Equal((true, true, email), (login.IsRecoveryMode, login.HasRecoveryKey, login.RecoveryEmail));
        (login.RecoveryKey, login.RecoveryNewPassword, login.RecoveryConfirmPassword) = (PasswordHelper.GenerateRecoveryKey(), "Nouveau2024", "Nouveau2024");
        await login.ExecuteRecoveryCommand.ExecuteAsync(null);
        Assert.Equal((false, true), (login.IsRecoverySuccess, login.HasError));

        (login.RecoveryKey, login.RecoveryNewPassword, login.RecoveryConfirmPassword) = (key.ToLowerInvariant().Replace("-", ""), "Nouveau2024", "Nouveau2024");
        await login.ExecuteRecoveryCommand.ExecuteAsync(null);
        Assert.True(login.IsRecoverySuccess, login.ErrorAnnouncement);
        Assert.False(login.IsLocked);
        var newKey = login.NewGeneratedRecoveryKey;
        Assert.NotEqual(key, newKey);

        login.BackToLoginCommand.Execute(null);
        login.Password = "Nouveau2024";
        await login.LoginCommand.ExecuteAsync(null);
        Assert.True(opened, login.ErrorAnnouncement);
        using var check = db();
        var admin = check.Users.Single();
        Assert.False(PasswordHelper.VerifyRecoveryKey(key, admin.RecoveryKeyHash));   // the old key no longer works
        Assert.True(PasswordHelper.VerifyRecoveryKey(newKey, admin.RecoveryKeyHash));
    }

    [Fact] // J7, J12: a Vendeur's first login asks for a new password before the main window, which opens on Ventes
    public async Task Vendeur_FirstLoginChangesPassword_LandsOnVentes()
    {
        var (email, temporary) = await ShellData.AddUser("Vendeur");
        var tenant = AppConfig.CloudTenantId;
        AppConfig.CloudTenantId = string.Empty;                                        // a computer not paired to the cloud, which refuses the attach
        var login = ShellData.Login(null);
        login.CloudBootstrapAsync = (_, _, _, _, _) => Task.FromResult(new CloudLoginBootstrapResult(false, false, false, null, "Le rattachement de ce poste au Cloud a échoué."));
        var opened = false;
        login.RequestOpenMainWindowAction = () => opened = true;
        (login.Email, login.Password) = (email, temporary);
        await login.LoginCommand.ExecuteAsync(null);
        Assert.True(login.IsMustChangePasswordMode, login.ErrorAnnouncement);
        Assert.False(opened);

        (login.ForcedNewPassword, login.ForcedConfirmPassword) = ("court", "court");
        await login.SaveForcedPasswordCommand.ExecuteAsync(null);
        Assert.Equal((false, true), (opened, login.HasError));
        (login.ForcedNewPassword, login.ForcedConfirmPassword) = ("Vendeuse2024", "Vendeuse2024");
        await login.SaveForcedPasswordCommand.ExecuteAsync(null);
        AppConfig.CloudTenantId = tenant;
        Assert.True(opened, login.ErrorAnnouncement);
        Assert.Equal(("Vendeur", false), (CurrentSession.CurrentUser?.Role, CurrentSession.CurrentUser?.MustChangePassword));
        Assert.Equal(1, new MainViewModel().SelectedNavIndex);                        // Ventes

        using var db = TestEnvironment.Db();
        Assert.Equal(LoginStatus.Success, LoginService.Authenticate(db, email, "Vendeuse2024", DateTime.UtcNow).Status);
    }

    [Fact] // J12: the sidebar shows each role only its pages, and navigation refuses the others with a message
    public async Task Sidebar_ShowsAndOpensOnlyThePagesOfTheRole()
    {
        var allowed = new Dictionary<string, int[]>
        {
            ["Vendeur"] = [0, 1, 2, 5, 6, 8, 10],
            ["Comptable"] = [1, 3, 4, 5, 6, 7, 8, 9, 10, 12],
        };
        foreach (var (role, pages) in allowed)
        {
            var (email, _) = await ShellData.AddUser(role);
            using (var db = TestEnvironment.Db()) CurrentSession.CurrentUser = db.Users.AsNoTracking().Single(u => u.Email == email);
            var main = new MainViewModel();
            var refused = 0;
            main.ShowMessageAsync = _ => { refused++; return Task.CompletedTask; };
            bool[] shown = [main.CanAccessStock, main.CanAccessSales, main.CanAccessStock, main.CanAccessSettings, main.CanAccessPurchases,
                main.CanAccessCustomers, main.CanAccessDashboard, main.CanAccessSuppliers, main.CanAccessCash, main.CanAccessAccounting,
                main.CanAccessReports, main.CanAccessSupport, main.CanAccessMiscOperations]; // buttons of MainWindow.axaml, by index
            Assert.Equal(Enumerable.Range(0, 13).Select(pages.Contains), shown);
            foreach (var page in Enumerable.Range(0, 13).Where(p => p != 9))            // Comptabilité is gated by the sidebar only
            {
                await main.SelectNavCommand.ExecuteAsync(page.ToString());
                Assert.True(pages.Contains(page) == (main.SelectedNavIndex == page), $"{role} → page {page}");
            }
            Assert.Equal(12 - pages.Count(p => p != 9), refused);
        }
    }

    [Fact] // J9: only an administrator may start a new company from the login screen; the base is then archived and the next start is a first run
    public async Task NewCompanyFromLogin_AdminOnly_ArchivesAndStartsOver()
    {
        var restore = ShellData.KeepSettings();
        try
        {
            var (db, email, _) = ShellData.NewCompany("Nouvelle2024");
            var login = ShellData.Login(db);
            var requested = false;
            login.RequestNewInstallationAction = () => requested = true;
            login.ConfirmAsync = _ => Task.FromResult(true);
            (login.Email, login.Password) = (email, "Mauvaise2024");
            await login.StartNewInstallationCommand.ExecuteAsync(null);
            Assert.Equal((false, true), (requested, login.HasError));

            (login.Email, login.Password) = (email, "Nouvelle2024");
            await login.StartNewInstallationCommand.ExecuteAsync(null);
            Assert.True(requested, login.ErrorAnnouncement);

            using var context = db();                                                  // LoginView.StartNewInstallationAsync
            var path = context.Database.GetDbConnection().DataSource;
            FirstRunService.ResetForNewCompany(context);
            Assert.True(FirstRunService.IsFirstRun(context));
            var archive = Assert.Single(Directory.GetFiles(Path.Combine(Path.GetDirectoryName(path)!, "archives"), "gestionnaire_*.db"));
            using var archived = new AppDbContext(new DbContextOptionsBuilder<AppDbContext>().UseSqlite($"Data Source={archive}").Options);
            Assert.Equal(email, archived.Users.Single().Email);
        }
        finally { restore(); }
    }

    [Fact] // J3: a backup restored from the start choice over the new data folder's base is read at once, without a restart
    public async Task StartChoiceRestore_ReadAtOnceWithoutRestart()
    {
        var (company, email, _) = ShellData.NewCompany("Restaure2024");
        string backup;
        using (var db = company()) backup = db.Database.GetDbConnection().DataSource;  // a company's base kept as a file (.db)
        var open = ShellData.NewDataFolder();
        string path;
        using (var db = open())
        {
            Assert.True(FirstRunService.IsFirstRun(db));                                // the start choice has read the new base
            path = db.Database.GetDbConnection().DataSource;
        }
        var restore = new FileRestoreService(path, ShellData.Folder(), ShellData.Folder());
        using (var prepared = await restore.PreparerAsync(backup))
            await restore.InstallerAsync(prepared, confirmer: true, confirmerEcrasement: true);
        using (var db = open()) Assert.Equal(email, db.Users.Single().Email);          // the login that follows reads the restored one
    }

    [Fact] // J15: the terms window reads the full terms in French and in English, their essential clauses highlighted
    public void Terms_FullTextInFrenchAndEnglish()
    {
        var loc = LocalizationService.Instance;
        var language = loc.CurrentLanguage;
        try
        {
            foreach (var (code, title) in new[] { (LocalizationService.French, "CONDITIONS D'UTILISATION"), (LocalizationService.English, "TERMS OF USE") })
            {
                loc.SetLanguage(code, persist: false);
                var segments = ProjectSupportService.ParseTermsSegments(ProjectSupportService.ReadTermsOfUseRich());
                Assert.Equal(title, segments.First(s => s.Kind == TermsTextKind.DocumentTitle).Text.Trim());
                Assert.True(segments.Count(s => s.Kind == TermsTextKind.SectionHeader) >= 4 && segments.Count(s => s.Kind == TermsTextKind.Important) >= 4, code);
            }
        }
        finally { loc.SetLanguage(language, persist: false); }
    }

    [Fact] // J15: what's new is shown once, after an update only (not on the first run, not twice)
    public void WhatsNew_ShownOnceAfterAnUpdate()
    {
        using var db = ShellData.NewDataFolder()();
        Assert.Null(UpdateService.ConsumeWhatsNew(db, "0.9.0"));
        var news = UpdateService.ConsumeWhatsNew(db, "1.0.0");
        Assert.Equal("1.0.0", news?.Version);
        Assert.Contains("Première version", news!.Notes);
        Assert.Null(UpdateService.ConsumeWhatsNew(db, "1.0.0"));
    }

    [Fact] // J82: the help centre finds a topic by its heading, ignoring accents, and by its text; every sidebar page has its help
    public void HelpCentre_SearchFindsTopics_AndEachPageHasHelp()
    {
        var byHeading = HelpService.Search("securite sauvegardes");
        Assert.Equal(("09-sauvegardes-securite", 10), (byHeading[0].Topic.Id, byHeading[0].Score));
        var byText = Assert.Single(HelpService.Search("stock de depart"));
        Assert.Equal(HelpService.DemarrerTopic, byText.Topic.Id);
        Assert.DoesNotContain("**", byText.Excerpt);
        Assert.Empty(HelpService.Search("a"));

        for (var page = 0; page < 13; page++)
            Assert.False(string.IsNullOrWhiteSpace(HelpService.ForNavIndex(page)?.Markdown), HelpService.PageNames[page]);
    }
}
