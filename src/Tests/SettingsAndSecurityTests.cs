/*
 * Tests that settings and users are saved, searched, locked and unlocked, and that backups,
 * restores, the audit hash chain, the health report, the support bundle and signed update
 * manifests behave as required. SecurityData supplies the shared pieces: one active administrator,
 * found or created under a lock, unique tags, private SQLite connections and fresh temporary
 * folders. The settings tests change the static AppConfig and CurrentSession, so they snapshot the
 * values they touch and write them back to the shared base in a finally block. Tests that restore
 * or tamper with data work on files in fresh temporary folders rather than on the shared base.
 */
using System.Net.Sockets;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Distribution;
using Mon_Gestionnaire_Pro.Services.ProjectSupport;
using Mon_Gestionnaire_Pro.Services.Security;
using Mon_Gestionnaire_Pro.ViewModels;
using Xunit;

namespace Mon_Gestionnaire_Pro.Tests;

/// <summary>Data for the settings and security tests: an administrator, unique tags, side databases.</summary>
internal static class SecurityData
{
    /// <summary>
    /// Eight upper-case hex characters from a new GUID, such as "3F2A9C1B", so names and e-mails
    /// made by different tests do not collide.
    /// </summary>
    public static string Tag() => Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();

    /// <summary>The active administrator, made through the first-run path when the database has none.</summary>
    private static readonly object Gate = new();

    public static User Admin()
    {
        // The lock keeps two tests in this process from both finding no administrator and both
        // running the first-run creation.
        lock (Gate) return FindOrCreateAdmin();
    }

    private static User FindOrCreateAdmin()
    {
        using var db = TestEnvironment.Db();
        var admin = db.Users.FirstOrDefault(u => u.Role == "Administrateur" && u.Actif);
        if (admin != null) return admin;
        // CreateAdministrator returns a tuple, and only its admin part is used here. If creation
        // is refused with InvalidOperationException, the administrator is read back instead, and
        // First throws if there is still none.
        try { return FirstRunService.CreateAdministrator(db, "Admin Sécurité", "admin.securite@test.local", "Securite#2024-Test", "Securite#2024-Test").admin; }
        catch (InvalidOperationException) { return db.Users.First(u => u.Role == "Administrateur" && u.Actif); }
    }

    /// <summary>
    /// Pooling is off, so disposing the context closes the SQLite connection and releases the file.
    /// The tests can then open, replace or read files they have just restored or copied.
    /// </summary>
    public static AppDbContext Open(string path) =>
        new(new DbContextOptionsBuilder<AppDbContext>().UseSqlite($"Data Source={path};Pooling=False").Options);

    /// <summary>A unique customer; an account exists too, since a restore refuses a base without one.</summary>
    public static Customer Customer()
    {
        // Only the side effect is needed: an administrator account must exist before the customer
        // is saved, and the returned user is ignored.
        Admin();
        using var db = TestEnvironment.Db();
        var c = new Customer { Nom = "Client " + Tag() };
        db.Customers.Add(c);
        db.SaveChanges();
        return c;
    }

    /// <summary>
    /// Each call creates a new directory under the system temp path and returns its full path.
    /// Nothing here deletes it.
    /// </summary>
    public static string Folder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mgp-sec-" + Guid.NewGuid().ToString("N"))).FullName;
}

/// <summary>A fact that is skipped when the server stand-in (https://127.0.0.1:5443) does not answer.</summary>
public sealed class ServerFactAttribute : FactAttribute
{
    /// <summary>
    /// Runs each time the attribute is created. A connection that does not finish within 2000 ms
    /// sets one Skip message. A failure raised by the connect, such as a refused connection
    /// surfacing through Wait, sets the other.
    /// </summary>
    public ServerFactAttribute()
    {
        try { using var tcp = new TcpClient(); if (!tcp.ConnectAsync("127.0.0.1", 5443).Wait(2000)) Skip = "Serveur de remplacement muet sur 127.0.0.1:5443."; }
        catch (Exception) { Skip = "Serveur de remplacement injoignable sur 127.0.0.1:5443."; }
    }
}

/// <summary>
/// Tests in the same xUnit collection do not run in parallel with each other. That matters because
/// these tests change the static AppConfig and CurrentSession.
/// </summary>
[Collection("Global")]
public class SettingsAndUsersTests
{
    [Fact] // J62, J62b, J71: settings saved from three tabs are read back after a restart (reload from the database)
    public void Settings_SaveAndComeBackAfterRestart()
    {
        CurrentSession.CurrentUser = SecurityData.Admin();
        var tag = SecurityData.Tag();
        // Snapshot of the eleven values this test changes or clears. The finally block assigns
        // them back in the same order.
        var before = (AppConfig.CompanyName, AppConfig.FormeJuridique, AppConfig.SecteurActivite, AppConfig.Adresse, AppConfig.Telephone,
            AppConfig.Email, AppConfig.Rccm, AppConfig.ReminderPaymentInfo, AppConfig.ReportsRetentionDays, AppConfig.AutoLogoutMinutes, AppConfig.PasswordExpirationDays);
        try
        {
            // Each save is made with a different tab selected, so the test covers the fields of
            // each of the three tabs being written when that tab is active.
            var vm = new SettingsViewModel { SelectedTabIndex = SettingsViewModel.TabEntreprise };
            vm.CompanyName = "Boutique " + tag; vm.FormeJuridique = "SARL"; vm.SecteurActivite = "Commerce";
            vm.Adresse = "Rue " + tag; vm.Telephone = "0102030405"; vm.Email = "contact@" + tag.ToLowerInvariant() + ".ci"; vm.Rccm = "CI-ABJ-" + tag;
            vm.SaveChangesCommand.Execute(null);
            Assert.False(vm.SaveStatusIsError, vm.SaveStatusMessage);

            vm.SelectedTabIndex = SettingsViewModel.TabModules;
            vm.ReminderPaymentInfo = "Orange Money " + tag;
            vm.ReportsRetentionDays = 123;
            vm.SaveChangesCommand.Execute(null);
            Assert.False(vm.SaveStatusIsError, vm.SaveStatusMessage);

            vm.SelectedTabIndex = SettingsViewModel.TabSecurite;
            // The setting is chosen by its label. After the reload it must come back as the same
            // label, so the label maps to AutoLogoutMinutes and back.
            vm.SelectedAutoLogout = "15 minutes";
            vm.PasswordExpirationDays = 90;
            vm.SaveChangesCommand.Execute(null);
            Assert.False(vm.SaveStatusIsError, vm.SaveStatusMessage);

            // Restart: the values in memory are lost, then read again from the database at start-up.
            (AppConfig.CompanyName, AppConfig.Rccm, AppConfig.Adresse, AppConfig.ReminderPaymentInfo) = ("", "", "", "");
            (AppConfig.ReportsRetentionDays, AppConfig.AutoLogoutMinutes, AppConfig.PasswordExpirationDays) = (0, 0, 0);
            // The values were blanked first, so the new view model can only show the expected ones
            // if LoadFromDatabase read them from the base.
            AppConfig.LoadFromDatabase();
            var again = new SettingsViewModel();
            Assert.Equal(("Boutique " + tag, "CI-ABJ-" + tag, "Rue " + tag), (again.CompanyName, again.Rccm, again.Adresse));
            Assert.Equal(("Orange Money " + tag, 123), (again.ReminderPaymentInfo, again.ReportsRetentionDays));
            Assert.Equal(("15 minutes", 90), (again.SelectedAutoLogout, again.PasswordExpirationDays));
        }
        finally
        {
            (AppConfig.CompanyName, AppConfig.FormeJuridique, AppConfig.SecteurActivite, AppConfig.Adresse, AppConfig.Telephone,
                AppConfig.Email, AppConfig.Rccm, AppConfig.ReminderPaymentInfo, AppConfig.ReportsRetentionDays, AppConfig.AutoLogoutMinutes, AppConfig.PasswordExpirationDays) = before;
            // Writes the restored snapshot to the shared base as well, so later tests do not read
            // this test's company name or retention days.
            AppConfig.SaveToDatabase();
        }
    }

    [Fact] // J62: the text size stored by the first-run wizard shows in Paramètres; another one chosen there comes back after a restart
    public void Settings_TextSizeShownAndKeptAfterRestart()
    {
        CurrentSession.CurrentUser = SecurityData.Admin();
        var before = AppConfig.FontSizeOption;
        try
        {
            AppConfig.FontSizeOption = "Normale"; // as the first-run wizard stores it
            var vm = new SettingsViewModel { SelectedTabIndex = SettingsViewModel.TabGeneral };
            // The value stored by the wizard must match one of the options offered, or the
            // selector would show nothing.
            Assert.Contains(vm.SelectedFontSize, vm.FontSizes);

            vm.SelectedFontSize = vm.FontSizes[^1];
            vm.SaveChangesCommand.Execute(null);
            Assert.False(vm.SaveStatusIsError, vm.SaveStatusMessage);
            // Blanking before the reload proves that the last option comes back from the base.
            AppConfig.FontSizeOption = "";
            AppConfig.LoadFromDatabase();
            var again = new SettingsViewModel();
            Assert.Equal(vm.FontSizes[^1], again.SelectedFontSize);
        }
        finally
        {
            AppConfig.FontSizeOption = before;
            AppConfig.SaveToDatabase();
        }
    }

    [Fact] // issue 38: the settings search lists cards by title or setting label, ignoring case and accents; choosing one opens its tab
    public void SettingsSearch_ListsCardsAndOpensTheChosenOne()
    {
        CurrentSession.CurrentUser = SecurityData.Admin();
        var vm = new SettingsViewModel { SelectedTabIndex = SettingsViewModel.TabGeneral };
        string? highlighted = null;
        vm.RequestHighlightCard = card => highlighted = card;
        // A one-letter query must give no results.
        vm.SettingsSearchText = "l";
        Assert.False(vm.HasSearchResults);
        // "echeances" is typed without accents and must still find exactly one card, the
        // notifications card.
        vm.SettingsSearchText = "echeances";
        Assert.Equal("CardNotifications", Assert.Single(vm.SearchResults).Card);
        vm.SettingsSearchText = "LOGO";
        // A result displays as the label, two spaces, a middle dot, two spaces, then the tab name.
        var logo = Assert.Single(vm.SearchResults, r => r.Display == "Logo  ·  Entreprise");
        vm.OpenSearchResultCommand.Execute(logo);
        // Opening a result switches to the result's tab and passes its card name to
        // RequestHighlightCard. It also clears the search text, which hides the results.
        Assert.Equal((SettingsViewModel.TabEntreprise, "CardLogo", "", false),
            (vm.SelectedTabIndex, highlighted, vm.SettingsSearchText, vm.HasSearchResults));
    }

    [Fact] // J71: a user is created, locked after five wrong passwords (even the right one is refused), unlocked from the users screen; a lock also ends by itself after fifteen minutes
    public async Task User_CreatedLockedAfterFiveFailuresAndUnlocked()
    {
        CurrentSession.CurrentUser = SecurityData.Admin();
        var email = $"vendeur.{SecurityData.Tag().ToLowerInvariant()}@test.local";
        var add = new AddUserViewModel { Nom = "Vendeur Test", Email = email, Role = "Vendeur", Password = "Vente2024ok" };
        await add.SaveCommand.ExecuteAsync(null);
        Assert.False(add.HasError, add.ErrorMessage);

        using var db = TestEnvironment.Db();
        var now = DateTime.UtcNow;
        // Starts at 1, so with MaxFailures at 5 this makes four failures. Each one returns the
        // generic InvalidOrLocked status, not Locked.
        for (var i = 1; i < LoginService.MaxFailures; i++)
            Assert.Equal(LoginStatus.InvalidOrLocked, LoginService.Authenticate(db, email, "mauvais" + i, now).Status);
        // The fifth failure sets the lock end to exactly the time passed in plus LockDuration.
        Assert.Equal(now + LoginService.LockDuration, LoginService.Authenticate(db, email, "mauvais5", now).LockedUntilUtc);
        // Fourteen minutes later, the upper-cased e-mail and the right password still give Locked.
        // The e-mail is matched regardless of case, and the lock still holds.
        Assert.Equal(LoginStatus.Locked, LoginService.Authenticate(db, email.ToUpperInvariant(), "Vente2024ok", now.AddMinutes(14)).Status);

        var user = db.Users.AsNoTracking().Single(u => u.Email == email);
        // A user created by an administrator with a set password must change it at first login.
        Assert.True(user.MustChangePassword);
        Assert.Equal(5, user.FailedLoginCount);
        // Only an administrator may unlock.
        using (var other = TestEnvironment.Db())
            Assert.Throws<UnauthorizedAccessException>(() => LoginService.Unlock(other, user.Id, user));

        // Unlocks as the administrator placed in CurrentSession at the start of the test.
        await new SettingsViewModel().UnlockUserCommand.ExecuteAsync(user);
        using var after = TestEnvironment.Db();
        Assert.Equal(LoginStatus.Success, LoginService.Authenticate(after, email, "Vente2024ok", now).Status);

        // Five more failures lock the account again, with the same time stamp.
        for (var i = 0; i < LoginService.MaxFailures; i++) LoginService.Authenticate(after, email, "faux", now);
        Assert.Equal(LoginStatus.Locked, LoginService.Authenticate(after, email, "Vente2024ok", now).Status);
        // Sixteen minutes later the lock has run out and the right password works without any
        // unlock. This relies on LockDuration being under sixteen minutes.
        Assert.Equal(LoginStatus.Success, LoginService.Authenticate(after, email, "Vente2024ok", now.AddMinutes(16)).Status);
    }
}

public class BackupAuditAndUpdateTests
{
    [Fact] // J73, J75: a manual backup is written and checked, passes the isolated restore test, and restores to the state it holds
    public async Task ManualBackup_WrittenTestedAndRestored()
    {
        var kept = SecurityData.Customer();
        var folder = SecurityData.Folder();
        // The backup is taken between two customers. A correct restore therefore holds the first
        // customer and not the second.
        var record = await BackupService.CreateBackupAsync("Manuelle", "Sauvegarde manuelle demandée par l'utilisateur", folder);
        var later = SecurityData.Customer();

        Assert.True(File.Exists(record.CheminLocal));
        // The file name ends with an eight-digit and a six-digit stamp, then the backup kind.
        Assert.Matches(@"MonGestionnairePro-\d{8}-\d{6}-Manuelle\.bak$", record.CheminLocal);
        Assert.True(record.IntegriteOk);
        // The stored hash must equal one computed again from the file on disk.
        Assert.Equal(BackupService.ComputeFileSha256(record.CheminLocal), record.Sha256);

        var report = await BackupService.TestBackupAsync(record.Id);
        Assert.True(report.IsSuccess, report.Message);

        // The target file does not exist yet. Plain confirmation is enough, and no safety copy is
        // made, so InstallerAsync returns null.
        var target = Path.Combine(SecurityData.Folder(), "gestionnaire.db");
        var restore = new FileRestoreService(target, SecurityData.Folder(), folder);
        using (var prepared = await restore.PreparerAsync(record.CheminLocal))
            Assert.Null(await restore.InstallerAsync(prepared, confirmer: true));
        // Opened without pooling, so the restored file is read fresh and released on dispose.
        using var restored = SecurityData.Open(target);
        Assert.True(restored.Customers.Any(c => c.Nom == kept.Nom));
        Assert.False(restored.Customers.Any(c => c.Nom == later.Nom));
    }

    [Fact] // J74, J75: an encrypted backup restores only with its password; over an existing base only when confirmed, after a safety copy
    public async Task EncryptedBackup_RestoresOnlyWithItsPassword()
    {
        var kept = SecurityData.Customer();
        var folder = SecurityData.Folder();
        var record = await BackupService.CreateBackupAsync("Manuelle", "Sauvegarde chiffrée", folder, password: "Chiffre#2024");
        Assert.True(record.Chiffree);

        var target = Path.Combine(SecurityData.Folder(), "gestionnaire.db");
        // Any existing file counts as a current base. Overwriting it then needs the extra
        // confirmation and produces a safety copy.
        File.WriteAllText(target, "base actuelle");
        var restore = new FileRestoreService(target, SecurityData.Folder(), folder);
        Assert.True(await restore.EstChiffreAsync(record.CheminLocal));
        // Each refusal has its own code. A missing password and a wrong password are told apart
        // before anything is installed.
        Assert.Equal("MotDePasseRequis", (await Assert.ThrowsAsync<FileRestoreException>(() => restore.PreparerAsync(record.CheminLocal))).Code);
        Assert.Equal("MotDePasseIncorrect", (await Assert.ThrowsAsync<FileRestoreException>(() => restore.PreparerAsync(record.CheminLocal, "Mauvais#2024"))).Code);

        using (var prepared = await restore.PreparerAsync(record.CheminLocal, "Chiffre#2024"))
        {
            Assert.Equal("ConfirmationRequise", (await Assert.ThrowsAsync<FileRestoreException>(() => restore.InstallerAsync(prepared, confirmer: true))).Code);
            // With both confirmations the install goes ahead and returns the path of the safety
            // copy of the replaced file.
            var safety = await restore.InstallerAsync(prepared, confirmer: true, confirmerEcrasement: true);
            Assert.True(File.Exists(safety));
        }
        using var restored = SecurityData.Open(target);
        Assert.True(restored.Customers.Any(c => c.Nom == kept.Nom));
    }

    [Fact] // J68: the hash chain verifies, then reports the row changed behind its back (trigger dropped, row edited)
    public async Task AuditChain_VerifiesThenReportsAChangedRow()
    {
        var copy = Path.Combine(SecurityData.Folder(), "copie.db");
        // The test tampers with a verified snapshot copy, so the shared base's audit chain is not
        // damaged.
        await BackupService.CreateVerifiedSnapshotAsync(copy);
        using var db = SecurityData.Open(copy);
        var first = AuditService.Log("Securite", "TEST", "Première ligne " + SecurityData.Tag(), context: db);
        var second = AuditService.Log("Securite", "TEST", "Seconde ligne", context: db);
        // Each new row's PrevHash is the Hash of the row logged before it.
        Assert.Equal(first.Hash, second.PrevHash);
        var ok = AuditService.VerifyIntegrity(db);
        Assert.True(ok.IsValid, ok.ErrorMessage);

        // The trigger blocks updates to AuditLogs. Dropping it lets the next statement edit a row
        // directly in the database, without going through the application.
        db.Database.ExecuteSqlRaw("DROP TRIGGER trg_audit_no_update;");
        // ExecuteSql turns the interpolated Id into a SQL parameter instead of pasting it into the
        // text.
        db.Database.ExecuteSql($"UPDATE AuditLogs SET Resume = 'Ligne falsifiée' WHERE Id = {first.Id}");
        var broken = AuditService.VerifyIntegrity(db);
        Assert.False(broken.IsValid);
        Assert.Equal(first.Id, broken.FaultyLogId);
        // The edited row is named as the faulty one. The row count is unchanged, because nothing
        // was added or removed.
        Assert.Equal(ok.TotalCount, broken.TotalCount);

        // J69: the general health check reports the broken chain, and its report is exported as a PDF.
        var health = await SystemHealthService.RunGeneralHealthCheckAsync(db);
        // The broken chain appears as an Error on the "chaine_audit" check and makes the overall
        // status an Error.
        Assert.Equal(HealthStatus.Error, health.Checks.Single(c => c.Id == "chaine_audit").Status);
        Assert.Equal(HealthStatus.Error, health.GlobalStatus);
        var pdf = Path.Combine(SecurityData.Folder(), "sante.pdf");
        SystemHealthService.ExportHealthReportPdf(health, pdf);
        // A PDF file begins with the four ASCII bytes "%PDF".
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(pdf), 0, 4));
    }

    [Fact] // J80: the support bundle holds the diagnostic, health report and masked logs, never the database; admin only
    public async Task SupportBundle_HoldsMaskedLogsAndNoData()
    {
        var admin = SecurityData.Admin();
        var logs = SecurityData.Folder();
        // One line names a customer and an amount, and the other holds an e-mail address. None of
        // these may survive into the bundle.
        File.WriteAllLines(Path.Combine(logs, "app_20260101.log"),
            ["[VENTE] 2026-01-01 10:00:00 — Vente à « Kouassi Awa » de 15 000 FCFA", "[SUPPORT] 2026-01-01 10:00:01 — Envoi à awa@boutique.ci"]);
        using var db = TestEnvironment.Db();
        // A null user is refused with UnauthorizedAccessException.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => SupportService.CreateBundleAsync(db, null, logs, logs));

        var zip = await SupportService.CreateBundleAsync(db, admin, SecurityData.Folder(), logs);
        using var archive = System.IO.Compression.ZipFile.OpenRead(zip);
        Assert.Contains(archive.Entries, e => e.FullName == "sante-systeme.txt");
        // The bundle must contain no database or backup file.
        Assert.DoesNotContain(archive.Entries, e => e.Name.EndsWith(".db") || e.Name.EndsWith(".bak"));
        using var reader = new StreamReader(archive.GetEntry("journaux/app_20260101.log")!.Open());
        var log = reader.ReadToEnd();
        // The log is copied under "journaux/" with its message text replaced by the masked marker.
        Assert.Contains(SupportService.MaskedMessage, log);
        Assert.DoesNotContain("Kouassi", log);
        Assert.DoesNotContain("15 000", log);
        Assert.DoesNotContain("awa@boutique.ci", log);
    }

    [Fact] // J81: the support page is for administrators; support details from a manifest not signed by the publisher are refused
    public void ProjectSupport_RefusesDetailsNotSignedByThePublisher()
    {
        using var db = TestEnvironment.Db();
        Assert.Throws<UnauthorizedAccessException>(() => ProjectSupportService.LoadForPage(db, new User { Role = "Vendeur", Actif = true }));
        var before = ProjectSupportService.LoadForPage(db, SecurityData.Admin());

        // The key pair is freshly generated, so the signature cannot match the embedded publisher
        // key.
        var (privateKey, _) = UpdateSignature.GenerateKeyPair();
        var manifest = new UpdateManifest
        {
            Version = "99.0.0", Support = new SupportInfo
            {
                PaymentUrl = "https://paystack.shop/essai", SupportTextVersion = 99, Bank = new SupportBankInfo { Beneficiaire = "Autre", Banque = "Banque" }
            }
        };
        UpdateSignature.SignManifest(manifest, privateKey);
        // The manifest is checked against the embedded public key. A refusal must leave the stored
        // support details as they were.
        var outcome = ProjectSupportService.ApplyManifest(manifest, Convert.FromBase64String(UpdateService.EmbeddedPublicKey), db);
        Assert.Equal(SupportUpdateStatus.Refusee, outcome.Status);
        Assert.Contains("signature du manifeste invalide", outcome.Message);

        var after = ProjectSupportService.LoadForPage(db, SecurityData.Admin());
        Assert.False(after.FromSignedManifest);
        Assert.Equal(before.Info.PaymentUrl, after.Info.PaymentUrl);
    }

    [ServerFact] // J79: the check reaches the server stand-in, downloads its manifest and refuses its signature
    public async Task UpdateCheck_RefusesTheServerManifestSignature()
    {
        // Downloads the manifest from the local server. The check must end with the signature code
        // and report no update available.
        var result = await UpdateService.CheckAsync(new UpdateOptions { ManifestUrl = "https://127.0.0.1:5443/updates/manifest.json" });
        Assert.Equal((UpdateStatus.Refusee, UpdateService.CodeSignature), (result.Status, result.Code));
        Assert.False(result.IsAvailable);
    }

    [Fact] // J79: a manifest signed with the matching key is accepted; any signed field changed afterwards is refused
    public void UpdateManifest_SignatureAcceptsOnlyTheSignedContent()
    {
        var (privateKey, publicKey) = UpdateSignature.GenerateKeyPair();
        var manifest = new UpdateManifest
        {
            Version = "99.0.0", InstallerUrl = "https://127.0.0.1:5443/updates/setup.exe", Size = 87,
            Sha256 = new string('a', 64), Notes = "Essai"
        };
        UpdateSignature.SignManifest(manifest, privateKey);
        var options = new UpdateOptions { PublicKey = publicKey, CurrentVersion = "1.0.0" };
        // Going through ToJson and Parse keeps the signature valid. Version 99.0.0 is newer than
        // 1.0.0, so the update is reported as available.
        Assert.Equal(UpdateStatus.Disponible, UpdateService.Evaluate(UpdateManifest.Parse(manifest.ToJson()), options).Status);

        // Changing a signed field after signing makes the same signature fail, and the manifest is
        // refused with the signature code.
        manifest.InstallerUrl = "https://127.0.0.1:5443/updates/autre.exe";
        Assert.Equal(UpdateService.CodeSignature, UpdateService.Evaluate(manifest, options).Code);
    }
}
