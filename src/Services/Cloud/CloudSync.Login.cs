using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

public static partial class CloudSync
{
    /// <summary>
    /// Rattachement à la connexion : quand il est demandé (ou que le poste n'est pas appairé), appaire ce
    /// poste avec les identifiants de l'utilisateur et active la synchronisation, puis tire les données de
    /// l'entreprise (complètement quand le rattachement est demandé). Une coupure réseau n'est pas un refus.
    /// </summary>
    public static async Task<CloudLoginBootstrapResult> EnsurePairedAndBootstrapAtLoginAsync(
        string email, string password, string? tenantId, bool activateIfPossible,
        Action<string>? onProgress = null, CancellationToken ct = default)
    {
        if (AppEnvironment.IsFormation)
            return new CloudLoginBootstrapResult(false, false, false, null, null);

        var installation = CloudInstallation.Current;
        if (activateIfPossible || !installation.IsPaired)
        {
            onProgress?.Invoke("Rattachement de ce poste au Cloud…");
            if (!await TryAutoPairOrRegisterAsync(email, password, ct, tenantId))
                return new CloudLoginBootstrapResult(false, false, false, null,
                    LastAutoPairError ?? "Le rattachement de ce poste au Cloud a échoué.");
            installation = CloudInstallation.Current;
        }
        if (!installation.IsPaired || installation.Revoked)
            return new CloudLoginBootstrapResult(false, false, false, null, installation.RevokedMessage);

        try
        {
            onProgress?.Invoke("Téléchargement des données de l'entreprise…");
            using var api = CreateClient(installation);
            var outcome = await CloudPullService.PullFromCloudAsync(api, DbFactory, onProgress, ct, activateIfPossible);
            DataPulled?.Invoke(outcome);
            return new CloudLoginBootstrapResult(true, true, false, null, null, outcome);
        }
        catch (CloudApiException ex)
        {
            AddDiagnostic("Téléchargement à la connexion : " + ex.Message);
            return new CloudLoginBootstrapResult(true, false, ex.IsNetwork, ex.Code, ex.DisplayMessage);
        }
    }
}
