/*
 * Drives cloud sign-up, pairing, sync, backup, owner consultation and member management against a
 * local server at StandIn.Url, skipping those tests with a reason when it does not answer its
 * status endpoint. Codes sent by email are read back from that server's mail.log, and device
 * secrets go to an in-memory store installed through CloudSecretStore.Current. Each server test
 * resets this computer's pairing and installation identity and then signs up a fresh shop. A
 * second computer is simulated by another API client paired with the owner's credentials and,
 * where needed, a SQLite copy of this computer's database. Dispose runs after each test: it
 * unpairs and disables sync before restoring the previous secret store.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Cloud;
using Mon_Gestionnaire_Pro.Services.Consultation;
using Xunit;

namespace Mon_Gestionnaire_Pro.Tests;

/// <summary>Coffre de secrets en mémoire, branché par CloudSecretStore.Current (hors Windows le programme refuse d'en garder).</summary>
internal sealed class MemorySecretStore : ICloudSecretStore
{
    /// <summary>
    /// Every access is locked because the sync loop and the tests may read or write secrets from
    /// different threads.
    /// </summary>
    private readonly Dictionary<string, byte[]> _items = new();
    public bool IsSupported => true;
    /// <summary>
    /// Saving and loading both copy the array, so a caller that changes or clears its bytes cannot
    /// alter what is stored.
    /// </summary>
    public void Save(string name, byte[] secret) { lock (_items) _items[name] = secret.ToArray(); }
    public byte[]? Load(string name) { lock (_items) return _items.TryGetValue(name, out var v) ? v.ToArray() : null; }
    public void Delete(string name) { lock (_items) _items.Remove(name); }
}

/// <summary>Le serveur de remplacement (stubs/Server) : adresse, codes envoyés par e-mail (mail.log).</summary>
internal static class StandIn
{
    public const string Url = "https://127.0.0.1:5443";
    /// <summary>
    /// The same password serves for every shop signed up here and for the owner's later logins.
    /// </summary>
    public const string Password = "Cloud#2024-Test";
    /// <summary>
    /// Sent as both terms fields in sign-up and pairing requests.
    /// </summary>
    public const string Terms = "2026-11";

    /// <summary>Raison de sauter un test quand le serveur ne répond pas à /api/status, sinon null.</summary>
    public static readonly Lazy<string?> Unreachable = new(() =>
    {
        // Lazy runs this probe once per test run. Wait returns false if the status call has not
        // completed within 10 seconds, which yields a skip reason. A failed call surfaces through
        // Wait as an AggregateException, so GetBaseException gives its inner message.
        try
        {
            using var api = new CloudApiClient(Url);
            return api.GetStatusAsync().Wait(TimeSpan.FromSeconds(10)) ? null : $"Serveur de remplacement muet sur {Url}/api/status (lancez stubs/Server/start.sh).";
        }
        catch (Exception ex)
        {
            return $"Serveur de remplacement injoignable sur {Url}/api/status (lancez stubs/Server/start.sh) : {ex.GetBaseException().Message}";
        }
    });

    /// <summary>
    /// CallerFilePath fills source with this file's compile-time path. Directories are searched
    /// upward from there, then from the build output and the working directory, and the first one
    /// containing stubs/Server gives the mail log path. If none matches, the method throws.
    /// </summary>
    private static string MailLog([CallerFilePath] string source = "")
    {
        foreach (var start in new[] { Path.GetDirectoryName(source), AppContext.BaseDirectory, Environment.CurrentDirectory })
            for (var dir = start == null ? null : new DirectoryInfo(start); dir != null; dir = dir.Parent)
                if (Directory.Exists(Path.Combine(dir.FullName, "stubs", "Server")))
                    return Path.Combine(dir.FullName, "stubs", "Server", "mail.log");
        throw new InvalidOperationException("stubs/Server introuvable.");
    }

    /// <summary>Dernier code envoyé par e-mail à cette adresse.</summary>
    public static string CodeFor(string email)
    {
        // Takes the last matching line, so a resent code wins over earlier ones. The space after
        // the address stops a longer address with the same prefix from matching. If no line
        // matches, Last throws.
        var line = File.ReadLines(MailLog()).Last(l => l.Contains("to=" + email + " ") && l.Contains(" code="));
        // Captures the run of non-space characters after " code=".
        return Regex.Match(line, @" code=(\S+)").Groups[1].Value;
    }

    /// <summary>
    /// Counts mail log lines to the address that contain the text, such as "Invitation". Tests use
    /// fresh addresses, so counts start at zero.
    /// </summary>
    public static int Mails(string email, string text) => File.ReadLines(MailLog()).Count(l => l.Contains("to=" + email + " ") && l.Contains(text));
}

/// <summary>Test qui a besoin du serveur de remplacement : sauté, avec la raison, s'il ne répond pas.</summary>
public sealed class CloudServerFactAttribute : FactAttribute
{
    /// <summary>
    /// Setting Skip in the constructor makes xUnit report the test as skipped with the probe's
    /// reason, and the Lazy keeps every attribute from probing again.
    /// </summary>
    public CloudServerFactAttribute() { if (StandIn.Unreachable.Value is { } why) Skip = why; }
}

/// <summary>
/// Shares the "Global" collection because these tests change process-wide state: the current secret
/// store, the installation file and the sync loop.
/// </summary>
[Collection("Global")]
public class CloudTests : IDisposable
{
    /// <summary>
    /// Static, so secrets saved during sign-up in one step remain readable to later calls in the
    /// same test and to Dispose.
    /// </summary>
    private static readonly MemorySecretStore Secrets = new();
    /// <summary>
    /// Captured when xUnit builds the instance for a test, and put back at the end of Dispose.
    /// </summary>
    private readonly ICloudSecretStore _previousStore = CloudSecretStore.Current;

    /// <summary>Ce poste ressort sans appairage ni synchronisation active pour les autres tests.</summary>
    public void Dispose()
    {
        _ = TestEnvironment.Db();
        // The shared store must be current before clearing the pairing, so the secrets saved by
        // the test are the ones removed.
        CloudSecretStore.Current = Secrets;
        CloudSync.ClearStalePairingForTenantSwitch();
        CloudInstallation.Update(i => i.Backup = new());
        // Dispose is synchronous, so the engine is disabled by blocking on the task; this must
        // finish before the previous store is restored.
        new CloudSyncEngine(CloudSync.DbFactory).DisableAsync().GetAwaiter().GetResult();
        CloudSecretStore.Current = _previousStore;
    }

    /// <summary>
    /// Pairs the owner's email with the pairing returned by sign-up.
    /// </summary>
    private sealed record Shop(string Email, PairingResult Pairing);

    /// <summary>Ce poste, remis à zéro, crée une boutique par l'inscription du programme avec le code reçu par e-mail.</summary>
    private static async Task<(Shop Shop, CloudSignupRequest Request, string ChallengeId)> StartSignupAsync()
    {
        _ = TestEnvironment.Db();
        CloudSecretStore.Current = Secrets;
        CloudSync.ClearStalePairingForTenantSwitch();
        // A new installation id and an empty backup section make this computer look like a fresh
        // install pointed at the test server.
        CloudInstallation.Update(i => { i.ServerUrl = StandIn.Url; i.InstallationId = Guid.NewGuid().ToString("D"); i.Backup = new(); });
        // The tag makes the shop name and the owner email unique on the server, so each test signs
        // up a new shop.
        var tag = SalesData.Tag();
        var email = $"proprio-{tag.ToLowerInvariant()}@test.local";
        var request = new CloudSignupRequest("Boutique " + tag, "SARL", "Côte d'Ivoire", "Abidjan", "Gérant " + tag, "0700000000",
            email, "Caisse principale", CloudInstallation.Current.InstallationId, AppConfig.AppVersion, StandIn.Terms, StandIn.Terms);
        // The server emails a code to the owner and returns the challenge that the confirmation
        // must quote.
        var challenge = await CloudSync.StartSignupAsync(request);
        // The Shop has no pairing yet; SignUpAsync adds it with a with-expression after
        // confirming.
        return (new Shop(email, null!), request, challenge.ChallengeId);
    }

    private static async Task<Shop> SignUpAsync()
    {
        var (shop, request, challengeId) = await StartSignupAsync();
        // Confirms with the code read from the mail log, which pairs this computer and stores its
        // device secret.
        var pairing = await CloudSync.ConfirmSignupAsync(request, challengeId, StandIn.CodeFor(shop.Email), StandIn.Password);
        return shop with { Pairing = pairing };
    }

    /// <summary>Un autre ordinateur de la boutique : autre installation, appairé avec le compte du propriétaire.</summary>
    private static async Task<(CloudApiClient Api, PairingResult Pairing)> SecondComputerAsync(Shop shop)
    {
        var api = new CloudApiClient(StandIn.Url);
        // Uses a new random installation id, so the server sees a different computer joining the
        // owner's shop.
        var pairing = await api.AutoPairWithCredentialsAsync(shop.Email, StandIn.Password, Guid.NewGuid().ToString("D"),
            "Caisse 2", AppConfig.AppVersion, StandIn.Terms, StandIn.Terms);
        // Later calls on this client authenticate as the new device. The caller owns the client
        // and disposes it.
        api.SetDevice(pairing.DeviceId, pairing.DeviceSecret);
        return (api, pairing);
    }

    /// <summary>La base du second ordinateur : une copie de la base de ce poste à cet instant.</summary>
    private static Func<AppDbContext> CopyOfDatabase()
    {
        // SQLite's online backup copies the live database into a temporary file. Pooling is off so
        // both files are released when the connections are disposed.
        var path = Path.Combine(Path.GetTempPath(), $"mgp-poste2-{Guid.NewGuid():N}.db");
        using (var source = new SqliteConnection($"Data Source={AppDbContext.DatabasePath};Pooling=False"))
        using (var target = new SqliteConnection($"Data Source={path};Pooling=False"))
        {
            source.Open();
            target.Open();
            source.BackupDatabase(target);
        }
        var options = new DbContextOptionsBuilder<AppDbContext>().UseSqlite($"Data Source={path}").Options;
        // Each call builds a new context on the copy, in the factory form that the pull service
        // and assertions expect.
        return () => new AppDbContext(options);
    }

    // J76 — inscription avec le code reçu par e-mail : un mauvais code est refusé, le bon appaire ce poste (principal).
    [CloudServerFact]
    public async Task SignupWithEmailedCodePairsThisComputer()
    {
        var (shop, request, challengeId) = await StartSignupAsync();
        // A wrong code fails with the server's CODE_INVALIDE code and leaves this computer
        // unpaired.
        var wrong = await Assert.ThrowsAsync<CloudApiException>(() => CloudSync.ConfirmSignupAsync(request, challengeId, "FAUX", StandIn.Password));
        Assert.Equal("CODE_INVALIDE", wrong.Code);
        Assert.False(CloudInstallation.Current.IsPaired);

        // The same challenge is still accepted after the failed attempt.
        var pairing = await CloudSync.ConfirmSignupAsync(request, challengeId, StandIn.CodeFor(shop.Email), StandIn.Password);

        var installation = CloudInstallation.Current;
        // The pairing is kept in the installation: the device id, the "principal" role, and the
        // tenant both there and in AppConfig.
        Assert.Equal(pairing.DeviceId, installation.DeviceId);
        Assert.Equal("principal", installation.DeviceRole);
        Assert.Equal(pairing.TenantId, installation.TenantId);
        Assert.Equal(pairing.TenantId, AppConfig.CloudTenantId);
        // The device secret is saved in the current secret store under "secret-poste".
        Assert.Equal(pairing.DeviceSecret, CloudSecretStore.LoadText("secret-poste"));
        using var api = CloudSync.CreateClient();
        // The server identifies the client built from the stored pairing as this device.
        Assert.Equal(pairing.DeviceId, (await api.GetEventsStateAsync()).DeviceId);
    }

    // J76 — hors Windows le coffre du programme refuse le secret de poste : le cloud ne s'active pas.
    [Fact]
    public async Task UnsupportedSecretStoreKeepsTheCloudOff()
    {
        // UnsupportedSecretStore refuses to hold secrets; the finally block puts the shared store
        // back.
        CloudSecretStore.Current = new UnsupportedSecretStore();
        try
        {
            CloudSync.ClearStalePairingForTenantSwitch();
            var request = new CloudSignupRequest("Boutique", "SARL", "CI", "Abidjan", "Gérant", "07", "x@test.local", "Caisse",
                CloudInstallation.Current.InstallationId, AppConfig.AppVersion, StandIn.Terms, StandIn.Terms);
            // Both sign-up and pairing by code fail with a CloudApiException, and no pairing is
            // recorded.
            await Assert.ThrowsAsync<CloudApiException>(() => CloudSync.StartSignupAsync(request));
            await Assert.ThrowsAsync<CloudApiException>(() => CloudSync.PairAsync("CODE", "Caisse", StandIn.Terms, StandIn.Terms));
            Assert.False(CloudInstallation.Current.IsPaired);
        }
        finally { CloudSecretStore.Current = Secrets; }
    }

    // J77 — une vente part en événement (boîte d'envoi → envoi) et un second ordinateur la tire dans sa base.
    [CloudServerFact]
    public async Task SaleIsPushedAsEventAndPulledBySecondComputer()
    {
        var shop = await SignUpAsync();
        var engine = new CloudSyncEngine(CloudSync.DbFactory);
        // Activates sync for this device; the finally block disables it even when an assertion
        // fails.
        await engine.ActivateAsync(shop.Pairing.DeviceId);
        try
        {
            // The copy is taken before the sale, so the second computer can only get the sale by
            // pulling it from the cloud.
            var secondDb = CopyOfDatabase();
            var product = SalesData.Product(10);
            var sale = await SalesData.SellAsync(await SalesData.AdminAsync(), product, 2, null, "Espèces");

            using (var api = CloudSync.CreateClient())
                await engine.SendPendingAsync(api);
            using (var db = TestEnvironment.Db())
                Assert.Equal(OutboxStatus.Acquitte, db.OutboxEvents.AsNoTracking()
                    .Single(e => e.Type == "sale.completed" && e.Payload.Contains(sale.SaleUid)).Status);

            var (api2, pairing2) = await SecondComputerAsync(shop);
            using (api2)
            {
                Assert.Equal("secondaire", pairing2.Role);
                // Forcing a bootstrap makes the pull read the shop's data from the start instead
                // of from a saved position.
                var outcome = await CloudPullService.PullFromCloudAsync(api2, secondDb, null, CancellationToken.None, forceBootstrap: true);
                Assert.True(outcome.SalesUpserted >= 1);
            }
            using var db2 = secondDb();
            // The pulled sale is found by its uid. Its number, total and line quantity must match
            // what was sold here.
            var pulled = db2.Sales.Include(s => s.Lines).Single(s => s.SaleUid == sale.SaleUid);
            Assert.Equal(sale.Numero, pulled.Numero);
            Assert.Equal(2360m, pulled.Total);
            Assert.Equal(2m, pulled.Lines.Single(l => l.ProductReference == product.Reference).Quantite);
        }
        finally { await engine.DisableAsync(); }
    }

    // J77 — des enregistrements de module tirés deux fois (points d'une vente inconnue ici, règlement sans mode, consigne) ne sont gardés qu'une fois.
    [CloudServerFact]
    public async Task ModuleRecordsPulledTwiceAreKeptOnce()
    {
        var shop = await SignUpAsync();
        var customer = SalesData.Customer();
        var sale = await SalesData.SellAsync(await SalesData.AdminAsync(), SalesData.Product(10), 1, customer, null);
        // The copy is taken after the sale, so the customer and the sale exist on the second
        // computer for the pushed records to refer to.
        var secondDb = CopyOfDatabase();
        var at = DateTime.UtcNow.AddMinutes(-5);
        // A sale number that neither database contains, used by the loyalty and deposit records.
        var elsewhere = "V-AILLEURS-" + SalesData.Tag();
        // Each record gets a unique id, its type plus a tag, and a JSON payload serialized from an
        // anonymous object with camelCase names.
        CloudCatalogModuleRecordPushDto Record(string type, object payload) => new(type, type + "-" + SalesData.Tag(), System.Text.Json.JsonSerializer.Serialize(payload));
        using (var api = CloudSync.CreateClient())
            await api.PushCatalogAsync(new CloudCatalogPushRequest(ModuleRecords:
            [
                Record("LoyaltyTransaction", new { customerName = customer.Nom, saleNumero = elsewhere, type = "Gain", pointsDelta = 10m, createdAtUtc = at }),
                Record("CustomerPayment", new { saleNumero = sale.Numero, mode = "", montant = 500m, dateUtc = at }),
                Record("PackagingDeposit", new { customerName = customer.Nom, saleNumero = elsewhere, itemLabel = "Casier", quantity = 1, unitDeposit = 1000m, totalAmount = 1000m, type = "Consigne", createdAtUtc = at }),
            ]));
        var (api2, _) = await SecondComputerAsync(shop);
        using (api2)
            for (var pull = 0; pull < 2; pull++)
                await CloudPullService.PullFromCloudAsync(api2, secondDb, null, CancellationToken.None, forceBootstrap: true);
        using var db2 = secondDb();
        // Exactly one loyalty transaction and one deposit are kept for the customer. The payment
        // total is expected to equal the single pushed 500.
        Assert.Equal(1, db2.LoyaltyTransactions.Count(t => t.CustomerId == customer.Id));
        Assert.Equal(500m, db2.Sales.Single(s => s.Id == sale.Id).MontantPaye);
        Assert.Equal(1, db2.PackagingDeposits.Count(d => d.CustomerId == customer.Id));
    }

    // J77 / J76 — un ordinateur révoqué depuis un autre poste : la boucle de synchronisation le constate et s'arrête.
    [CloudServerFact]
    public async Task RevokedComputerStopsSyncing()
    {
        var shop = await SignUpAsync();
        var (api2, _) = await SecondComputerAsync(shop);
        using (api2)
        {
            var computers = await api2.ListComputersAsync();
            // The second computer revokes the first one, identified by the device id from its
            // pairing.
            await api2.RevokeComputerAsync(computers!.Devices.Single(d => d.Id == shop.Pairing.DeviceId).Id, false);
        }
        try
        {
            await CloudSync.ActivateAsync();
            // Polls at most 100 times every 200 ms, about 20 seconds, for the loop to notice the
            // revocation. The finally block stops the loop either way.
            for (var i = 0; i < 100 && !CloudInstallation.Current.Revoked; i++) await Task.Delay(200);
        }
        finally { CloudSync.Stop(); }

        Assert.True(CloudInstallation.Current.Revoked);
        // After revocation, sync is disabled in the stored state, and the server rejects the old
        // device as revoked.
        Assert.False((await new CloudSyncEngine(CloudSync.DbFactory).GetStateAsync())!.Enabled);
        using var api = CloudSync.CreateClient();
        Assert.True((await Assert.ThrowsAsync<CloudApiException>(() => api.GetEventsStateAsync())).IsAccessRevoked);
    }

    // J78 — sauvegarde chiffrée envoyée par blocs, vérifiée par le serveur ; restaurable avec la phrase secrète
    // ou la clé de récupération, refusée avec une autre phrase ou sans phrase sur un autre poste.
    [CloudServerFact]
    public async Task CloudBackupUploadsInChunksAndRestoresOnlyWithItsPassphrase()
    {
        var shop = await SignUpAsync();
        const string passphrase = "une phrase secrète de test";
        // Prepare returns a draft holding the recovery key; Commit makes the backup configuration
        // active.
        var draft = CloudBackupService.Prepare(passphrase);
        CloudBackupService.Commit(draft);
        Assert.True(CloudBackupService.IsConfigured);

        var marker = "TE-" + SalesData.Tag();
        using (var db = TestEnvironment.Db())
        {
            // Données peu compressibles : la sauvegarde dépasse un bloc du serveur (512 Kio).
            db.Settings.Add(new AppSetting { Key = marker, Value = Convert.ToBase64String(RandomNumberGenerator.GetBytes(900_000)) });
            db.SaveChanges();
        }
        using var api = CloudSync.CreateClient();
        string backupId;
        try
        {
            // The finally block removes the marker row whether or not the backup succeeds, so
            // afterwards it exists only inside the backup.
            backupId = await CloudBackupService.BackupNowAsync(CloudSync.DbFactory, api, new CloudSyncEngine(CloudSync.DbFactory), CloudBackupService.ReasonManual, null);
        }
        finally
        {
            using var db = TestEnvironment.Db();
            db.Settings.Where(s => s.Key == marker).ExecuteDelete();
        }
        var status = await api.GetBackupStatusAsync(backupId);
        Assert.Equal("complete", status!.Status);
        // The server reports the backup complete in at least two chunks, and the local
        // installation records the backup as successful.
        Assert.True(status.TotalChunks >= 2);
        Assert.Equal("Réussie", CloudInstallation.Current.Backup.LastBackupStatus);
        var backup = (await api.ListBackupsAsync()).Single(b => b.BackupId == backupId);

        var work = Path.Combine(Path.GetTempPath(), "mgp-cloud-restore-" + Guid.NewGuid().ToString("N"));
        // Decrypts twice, once with the passphrase and once with the recovery key and its flag
        // set. Each copy goes into a folder named "False" or "True" after the flag.
        foreach (var (secret, recovery) in new[] { (passphrase, false), (draft.RecoveryKey, true) })
        {
            var restored = await CloudBackupService.DownloadAndDecryptAsync(api, backup, Path.Combine(work, recovery.ToString()), secret, recovery, null, CancellationToken.None);
            // Opens each decrypted file read-only and expects the marker row, proving the copy
            // holds the data as it was at backup time.
            using var check = new SqliteConnection($"Data Source={restored};Pooling=False;Mode=ReadOnly");
            check.Open();
            using var cmd = check.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM Settings WHERE Key = $k";
            cmd.Parameters.AddWithValue("$k", marker);
            Assert.Equal(1L, (long)cmd.ExecuteScalar()!);
        }
        Directory.Delete(work, true);

        // Mauvaise phrase : la restauration échoue avant de toucher la base de ce poste.
        await Assert.ThrowsAsync<CloudBackupException>(() => CloudBackupService.RestoreFromCloudAsync(api, backup, "une autre phrase secrète", false));
        // Un autre poste, sans la clé enregistrée ici, ne restaure pas sans phrase.
        CloudSecretStore.Current = new MemorySecretStore();
        try
        {
            await Assert.ThrowsAsync<CloudBackupException>(() => CloudBackupService.DownloadAndDecryptAsync(api, backup, Path.Combine(work, "sans"), null, false, null, CancellationToken.None));
        }
        finally { CloudSecretStore.Current = Secrets; }
    }

    // Restauration cloud d'une sauvegarde de ce même poste, sans capture : la numérotation du poste reprend
    // après celle du fichier restauré, sans réutiliser ses numéros.
    [Fact]
    public async Task CloudRestoreOfThisComputersBackupKeepsItsSequence()
    {
        var copy = CopyOfDatabase();
        var device = Guid.NewGuid().ToString("D");
        string path;
        using (var db = copy())
        {
            path = db.Database.GetDbConnection().DataSource;
            // Uses the state row with id 1, adding it when the copy has none, so the file carries
            // this device and a next sequence of 40.
            var state = db.CloudStates.FirstOrDefault(s => s.Id == 1) ?? db.CloudStates.Add(new CloudStateRow { Id = 1 }).Entity;
            state.DeviceId = device;
            state.NextDeviceSeq = 40;
            db.SaveChanges();
        }
        // Clears pooled connections so the restore sees the saved file. The second call releases
        // the file before it is deleted.
        SqliteConnection.ClearAllPools();
        // Giving the installation the same device id as the file makes the restore treat it as
        // this computer's own backup.
        CloudInstallation.Update(i => i.DeviceId = device);
        // Restores the file with the cloud as source and no capture, as a cloud restore does.
        await CloudRestoreBridge.ApplyAsync(path, null, new CloudRestoreRequest(CloudRestoreRequest.SourceCloud, DateTime.Now, "b", null));
        using (var db = copy())
            Assert.True(db.OutboxEvents.Where(e => e.DeviceId == device).Min(e => e.DeviceSeq) >= 40);
        SqliteConnection.ClearAllPools();
        File.Delete(path);
    }

    private static async Task<ConsultationService> OwnerSignInAsync(Shop shop)
    {
        var folder = Path.Combine(Path.GetTempPath(), "mgp-consultation-" + Guid.NewGuid().ToString("N"));
        // Consultation keeps its session in a new temporary folder with two empty memory stores,
        // apart from this computer's secrets.
        var consultation = new ConsultationService(new ConsultationStore(folder, new MemorySecretStore(), new MemorySecretStore()));
        consultation.SetServerUrl(StandIn.Url);
        // Login has two steps: password first, then the code emailed to the owner for that
        // challenge.
        var challenge = await consultation.StartLoginAsync(shop.Email, StandIn.Password);
        await consultation.CompleteLoginAsync(challenge.ChallengeId, StandIn.CodeFor(shop.Email), false, "Téléphone du gérant");
        // Refreshing loads the published snapshots that the tests read.
        await consultation.RefreshAsync();
        return consultation;
    }

    // J5 — le propriétaire se connecte à la consultation (mot de passe + code reçu par e-mail) et lit l'instantané publié par le poste.
    [CloudServerFact]
    public async Task OwnerLogsInWithEmailedCodeAndReadsSnapshot()
    {
        var shop = await SignUpAsync();
        using (var api = CloudSync.CreateClient())
            Assert.Contains(SnapshotKinds.Dashboard, await CloudSnapshotService.PublishAsync(CloudSync.DbFactory, api, [SnapshotKinds.Dashboard]));

        using var consultation = await OwnerSignInAsync(shop);
        Assert.Equal(ConsultationConnection.Online, consultation.Connection);
        Assert.Equal(shop.Pairing.TenantId, consultation.Tenant!.TenantId);
        Assert.True(consultation.Snapshots.ContainsKey(SnapshotKinds.Dashboard));
        // The home page built from the snapshots must not be blocked and must carry the snapshot
        // time.
        var page = ConsultationPages.Build("accueil", consultation.Snapshots, consultation.Tenant);
        Assert.Null(page.Blocking);
        Assert.NotNull(page.AsOfUtc);
        Assert.NotEqual(ConsultationPages.NotYet, page.Cards[0].Value); // CA du jour TTC : un montant lu dans l'instantané
    }

    // J4 — sur un nouvel ordinateur, le propriétaire connecté à la consultation reprend la boutique : ce poste devient
    // le principal, l'ancien principal perd l'accès.
    [CloudServerFact]
    public async Task OwnerTakesOverAsMainComputerFromConsultation()
    {
        var shop = await SignUpAsync();
        // A backup is configured and made before the takeover, so the shop has one in the cloud.
        CloudBackupService.Commit(CloudBackupService.Prepare("une phrase secrète de test"));
        using (var api = CloudSync.CreateClient())
            await CloudBackupService.BackupNowAsync(CloudSync.DbFactory, api, new CloudSyncEngine(CloudSync.DbFactory), CloudBackupService.ReasonManual, null);
        // Kept to show that the old principal's credentials stop working after the takeover.
        var oldSecret = shop.Pairing.DeviceSecret;

        // Nouvel ordinateur : autre installation, pas encore appairée.
        CloudSync.ClearStalePairingForTenantSwitch();
        CloudInstallation.Update(i => i.InstallationId = Guid.NewGuid().ToString("D"));
        using var consultation = await OwnerSignInAsync(shop);
        // A null refusal means consultation allows this computer to take over the shop.
        Assert.Null(ConsultationTakeover.Refusal(consultation.Tenant));
        await ConsultationTakeover.PairAsync(consultation, consultation.Tenant!.TenantId, "Nouveau poste");

        var installation = CloudInstallation.Current;
        Assert.Equal(shop.Pairing.TenantId, installation.TenantId);
        Assert.Equal("principal", installation.DeviceRole);
        // The new principal has its own device id, and the old device is refused as revoked.
        Assert.NotEqual(shop.Pairing.DeviceId, installation.DeviceId);
        using var old = new CloudApiClient(StandIn.Url);
        old.SetDevice(shop.Pairing.DeviceId, oldSecret);
        Assert.True((await Assert.ThrowsAsync<CloudApiException>(() => old.GetEventsStateAsync())).IsAccessRevoked);
    }

    // J72 — membres : invitation (e-mail du cloud), suspension (compte local désactivé), rétablissement, renvoi, révocation.
    [CloudServerFact]
    public async Task MembersAreInvitedSuspendedReactivatedAndRevoked()
    {
        await SignUpAsync();
        var email = $"vendeur-{SalesData.Tag().ToLowerInvariant()}@test.local";
        int localId;
        using (var db = TestEnvironment.Db())
        {
            // A local account with the same email, whose active flag should follow the cloud
            // member's status.
            var user = new User { Nom = "Vendeur cloud", Email = email, Role = "Vendeur", MotDePasseHash = "x" };
            db.Users.Add(user);
            db.SaveChanges();
            localId = user.Id;
        }
        // Inviting returns Sent, and exactly one invitation mail is logged for the new address.
        Assert.Equal(CloudInviteOutcome.Sent, await CloudMembersService.InviteAsync(email, "Vendeur cloud", "Vendeur", null, "fr"));
        Assert.Equal(1, StandIn.Mails(email, "Invitation"));

        string memberId;
        using (var api = CloudSync.CreateClient())
            memberId = (await api.ListMembersAsync())!.Single(m => m.Email == email).Id;

        // Suspending disables the matching local account and caches the status by email in the
        // installation.
        Assert.Equal(CloudMembersService.StatusSuspended, (await CloudMembersService.ActAsync(memberId, "suspend", CloudSync.DbFactory, null)).Status);
        using (var db = TestEnvironment.Db())
            Assert.False(db.Users.AsNoTracking().Single(u => u.Id == localId).Actif);
        Assert.Equal(CloudMembersService.StatusSuspended, CloudInstallation.Current.MemberStatuses[email]);

        // Reactivating returns the invited status, and resending logs a second invitation mail.
        Assert.Equal(CloudMembersService.StatusInvited, (await CloudMembersService.ActAsync(memberId, "reactivate", CloudSync.DbFactory, null)).Status);
        await CloudMembersService.ActAsync(memberId, "resend", CloudSync.DbFactory, null);
        Assert.Equal(2, StandIn.Mails(email, "Invitation"));
        // Revoking is reflected both in the returned status and in the cached member statuses.
        Assert.Equal(CloudMembersService.StatusRevoked, (await CloudMembersService.ActAsync(memberId, "revoke", CloudSync.DbFactory, null)).Status);
        Assert.Equal(CloudMembersService.StatusRevoked, CloudInstallation.Current.MemberStatuses[email]);
    }

    // J76 — Paramètres › Cloud : l'écran inscrit la boutique avec le code reçu par e-mail (conditions livrées avec le
    // programme, mauvais code dit en clair), puis l'onglet ouvert lit les ordinateurs liés.
    [CloudServerFact]
    public async Task CloudSettingsScreenSignsUpWithEmailedCode()
    {
        _ = TestEnvironment.Db();
        CloudSecretStore.Current = Secrets;
        CloudSync.ClearStalePairingForTenantSwitch();
        // The same reset as StartSignupAsync, done by hand because the screen drives the sign-up
        // here.
        CloudInstallation.Update(i => { i.ServerUrl = StandIn.Url; i.InstallationId = Guid.NewGuid().ToString("D"); i.Backup = new(); });
        AppConfig.CloudTenantId = string.Empty; // a new company: the screen offers the signup, not the join of a known one
        var email = $"ecran-{SalesData.Tag().ToLowerInvariant()}@test.local";
        var screen = new ViewModels.CloudSettingsViewModel { SignupEmail = email, SignupPassword = StandIn.Password, SignupPasswordConfirm = StandIn.Password };
        try
        {
            await screen.StartSignupCommand.ExecuteAsync(null);
            // If no code was sent, the screen's message explains why in the assertion output.
            Assert.True(screen.SignupCodeSent, screen.Message);

            screen.SignupCode = "FAUX";
            // The test enters both passwords again before each confirmation.
            screen.SignupPassword = screen.SignupPasswordConfirm = StandIn.Password;
            await screen.ConfirmSignupCommand.ExecuteAsync(null);
            Assert.True(screen.MessageIsError);
            // The wrong-code error must be shown as a readable message, without the raw
            // "CloudError" text.
            Assert.DoesNotContain("CloudError", screen.Message);

            screen.SignupCode = StandIn.CodeFor(email);
            screen.SignupPassword = screen.SignupPasswordConfirm = StandIn.Password;
            await screen.ConfirmSignupCommand.ExecuteAsync(null);
            Assert.Equal("principal", CloudInstallation.Current.DeviceRole);

            // The settings start on the general tab; selecting the Cloud tab is what loads its
            // list of linked computers.
            var settings = new ViewModels.SettingsViewModel { SelectedTabIndex = ViewModels.SettingsViewModel.TabGeneral };
            settings.SelectTabCommand.Execute("Cloud");
            // Waits up to about ten seconds for the list, which loads in the background.
            for (var i = 0; i < 100 && settings.Cloud.LinkedComputers.Count == 0; i++) await Task.Delay(100);
            Assert.Contains(settings.Cloud.LinkedComputers, c => c.IsCurrent);
        }
        finally { CloudSync.Stop(); }
    }

    // J4/J77 — la connexion suit la boucle : ouverte avant son premier cycle, elle passe à « Cloud : synchronisé ».
    [CloudServerFact]
    public async Task LoginFollowsTheCloudLoop()
    {
        // The login view model is created before sign-up, so it must follow the cloud loop that is
        // started afterwards.
        var login = ShellData.Login(null);
        try
        {
            await SignUpAsync();
            await CloudSync.ActivateAsync();
            // Polls at most 100 times at 100 ms for the first sync cycle to mark the state as
            // synchronised; the finally block stops the loop.
            for (var i = 0; i < 100 && login.CloudState != ViewModels.LoginCloudState.Synchronise; i++) await Task.Delay(100);
            Assert.Equal("Cloud : synchronisé", login.CloudStatusText);
        }
        finally { CloudSync.Stop(); }
    }
}
