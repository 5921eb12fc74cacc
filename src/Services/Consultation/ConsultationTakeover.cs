/*
 * Lets this device take over a shop as its principal, either by restoring the newest cloud backup
 * or by starting a fresh local database. Refusal and NewBaseRefusal run their checks in a fixed
 * order and return the first localized reason, or null when the step may go ahead. PairAsync
 * applies one of them, gets a takeover code through the consultation service, records that
 * service's server URL on the installation, then pairs with the local legal versions.
 * CreateNewBaseAsync builds the database, first administrator and configuration, then activates
 * sync, and deletes the database files if any step fails. RestoreLatestAsync restores the backup
 * with the latest CreatedAt.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Cloud;
using Mon_Gestionnaire_Pro.Services.Distribution;
using Mon_Gestionnaire_Pro.Services.Localization;

namespace Mon_Gestionnaire_Pro.Services.Consultation;

/// <summary>
/// Reprise de l'activité d'une boutique — le changement d'appareil sans fichier à copier.
/// </summary>
public static class ConsultationTakeover
{
    /// <summary>Propriétaire ou administrateur, boutique active, hors formation → vrai.</summary>
    public static bool IsAllowed(TenantInfo? tenant) =>
        tenant is { Role: "Proprietaire" or "Administrateur" } && tenant.Status == "active"
        && !AppEnvironment.IsFormation;

    /// <summary>Motif du refus, ou <c>null</c> si la boutique peut devenir principal (§4).</summary>
    public static string? Refusal(TenantInfo? tenant)
    {
        // The first failing check decides the message, so formation mode is reported even when the
        // tenant is null.
        if (AppEnvironment.IsFormation) return LocalizationService.Instance.Get("Takeover.Impossible_formation");
        if (!CloudSecretStore.Current.IsSupported) return "Le stockage protégé des secrets n'est pas encore disponible sur ce système : le cloud ne peut pas y être activé.";
        if (tenant is not { Role: "Proprietaire" or "Administrateur" }) return LocalizationService.Instance.Get("Takeover.Reserve_proprietaire_admin");
        if (tenant.Status != "active") return LocalizationService.Instance.Get("Takeover.Boutique_non_active");
        // A takeover needs something to restore; a shop with no cloud backup can only use the
        // new-base path.
        if (tenant.LastCloudBackupAt is null) return LocalizationService.Instance.Get("Takeover.Pas_de_sauvegarde_cloud");
        return null;
    }

    /// <summary>Vrai quand la boutique a un principal mais aucune sauvegarde cloud.</summary>
    public static bool RequiresEmptyConfirmation(TenantInfo? tenant) => tenant?.LastCloudBackupAt is null && tenant?.Principal is not null;

    /// <summary>Motif du refus de premier principal, ou <c>null</c> si l'assistant peut créer cette boutique.</summary>
    public static string? NewBaseRefusal(TenantInfo? tenant, bool confirmEmpty = false)
    {
        if (AppEnvironment.IsFormation) return LocalizationService.Instance.Get("Takeover.Impossible_formation");
        if (!CloudSecretStore.Current.IsSupported) return "Le stockage protégé des secrets n'est pas encore disponible sur ce système : le cloud ne peut pas y être activé.";
        if (tenant is not { Role: "Proprietaire" or "Administrateur" }) return LocalizationService.Instance.Get("Takeover.Reserve_boutique");
        if (tenant.Status != "active") return LocalizationService.Instance.Get("Takeover.Boutique_non_active");
        // Only an active principal blocks; a recorded but inactive one lets the check continue.
        if (tenant.Principal is { IsActive: true }) return LocalizationService.Instance.Get("Takeover.Principal_deja_actif");
        if (tenant.LastCloudBackupAt is not null) return LocalizationService.Instance.Get("Takeover.Sauvegarde_existe");
        // An existing local database is never replaced by a new empty one.
        if (System.IO.File.Exists(AppDbContext.DatabasePath)) return LocalizationService.Instance.Get("Takeover.Base_existante_gardee");
        // Example: a principal is recorded and LastCloudBackupAt is null, so
        // RequiresEmptyConfirmation is true and the caller must pass confirmEmpty as true.
        if (RequiresEmptyConfirmation(tenant) && !confirmEmpty) return LocalizationService.Instance.Get("FileRestore.NouvelleBaseRefusee");
        return null;
    }

    /// <summary>
    /// Returns the administrator key produced by FirstRunService.CreateAdministrator.
    /// </summary>
    public static async Task<string> CreateNewBaseAsync(CloudConfigurationService.Received? configuration,
        string fallbackName,
        string adminName, string email, string password, string confirmation)
    {
        // This check sits outside the try so an existing database is refused without reaching the
        // catch, which would delete it.
        if (System.IO.File.Exists(AppDbContext.DatabasePath))
            throw new CloudApiException(LocalizationService.Instance.Get("Takeover.Base_existante_gardee"), 0, "BASE_EXISTANTE", null, false, null);

        // A device id must already be on the installation; it is read before any file is created,
        // so a missing one leaves nothing to clean up.
        string? t = CloudInstallation.Current.DeviceId;
        if (t is null) throw new CloudApiException(LocalizationService.Instance.Get("Takeover.Non_appaire"), 0, "NON_APPAIRE", null, false, null);
        string deviceId = t;

        try
        {
            AppDbContext.InitializeDatabase();
            string key;
            await using (var db = new AppDbContext())
            {
                var (admin, adminKey) = FirstRunService.CreateAdministrator(db, adminName, email, password, confirmation);
                // The key is copied out because the deconstructed variables only live inside the
                // using block.
                key = adminKey;
                // With no received configuration, default data is passed along with fallbackName.
                await CloudConfigurationService.ApplyAsync(db, admin, configuration?.Data ?? default, fallbackName);
                FirstRunService.ApplyPendingTermsAcceptance(db);
            }

            // Activation runs after the first context is disposed and opens its own contexts
            // through the factory.
            await new CloudSyncEngine(() => new AppDbContext()).ActivateAsync(deviceId);
            return key;
        }
        catch
        {
            // Clearing the SQLite pools releases pooled connections so the files can be deleted;
            // the -wal and -shm companions go too, leaving a clean state for a retry.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            foreach (string chemin in new[] { AppDbContext.DatabasePath, AppDbContext.DatabasePath + "-wal", AppDbContext.DatabasePath + "-shm" })
                if (System.IO.File.Exists(chemin)) System.IO.File.Delete(chemin);
            throw;
        }
    }

    /// <summary>Vrai si ce poste porte déjà le rattachement de principal pour cette boutique.</summary>
    public static bool IsPairedAsPrincipal(string tenantId)
    {
        // Without the installation file the answer is false, without reading
        // CloudInstallation.Current.
        if (!System.IO.File.Exists(CloudInstallation.FilePath)) return false;
        var installation = CloudInstallation.Current;
        return installation.IsPaired && !installation.Revoked
            && installation.TenantId == tenantId;
    }

    /// <summary>Se rattache comme principal : code de reprise auprès du serveur, puis appairage.</summary>
    public static async Task PairAsync(ConsultationService consultation, string tenantId, string deviceName,
                                       CancellationToken ct = default, bool newBase = false, bool confirmEmpty = false)
    {
        if (IsPairedAsPrincipal(tenantId))
            throw new CloudApiException(LocalizationService.Instance.Get("Takeover.Deja_principal"), 0, "DEJA_PRINCIPAL", null, false, null);

        // newBase chooses which refusal rules apply; confirmEmpty only matters on the new-base
        // path.
        string? refus = newBase ? NewBaseRefusal(consultation.Tenant, confirmEmpty) : Refusal(consultation.Tenant);
        if (refus is not null) throw new CloudApiException(refus, 0, "REPRISE_IMPOSSIBLE", null, false, null);

        // The code is requested before any local change, so a server failure leaves the
        // installation untouched.
        string code = await consultation.TakeoverCodeAsync(tenantId, ct);

        // L'URL du serveur de consultation est persistée pour l'installation.
        CloudInstallation.Update(i => i.ServerUrl = consultation.ServerUrl);

        var legal = CloudLegal.Load();
        await CloudSync.PairAsync(code, deviceName, legal.TermsVersion, legal.PrivacyVersion, ct);
    }

    /// <summary>Restaure la sauvegarde la plus récente, déverrouillée par un secret.</summary>
    /// <remarks>
    /// Sans base initialisée, on en crée une vierge — c'est l'état attendu sur un appareil neuf ;
    /// la restauration remplace ensuite ce fichier.
    /// </remarks>
    public static async Task<CloudRestoreOutcome> RestoreLatestAsync(string secret, bool isRecoveryKey,
                                                                     IProgress<string>? progress = null,
                                                                     CancellationToken ct = default)
    {
        // On a new device a blank database is created first; the restore then replaces that file.
        if (!System.IO.File.Exists(AppDbContext.DatabasePath))
            AppDbContext.InitializeDatabase();

        using var api = CloudSync.CreateClient();
        // Example: backups created at 10:00 and 12:00 give the 12:00 one; an empty list throws
        // CloudBackupException.
        var latest = (await api.ListBackupsAsync(ct)).OrderByDescending(b => b.CreatedAt).FirstOrDefault()
                     ?? throw new CloudBackupException(LocalizationService.Instance.Get("Takeover.Aucune_sauvegarde"));

        return await CloudBackupService.RestoreFromCloudAsync(api, latest, secret, isRecoveryKey, progress, ct);
    }
}
