namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// État de la licence du poste. Aucune licence n'est enregistrée sur le poste : le logiciel
/// fonctionne en période d'essai, et aucun module payant n'est actif.
/// </summary>
public sealed class LicenseService
{
    public const string Trial = "Trial";

    /// <summary>Licence en vigueur (type « Trial » pour la période d'essai).</summary>
    public sealed class LicenseData
    {
        public string Type { get; init; } = Trial;
    }

    /// <summary>Licence du poste ; sans licence enregistrée, c'est l'essai.</summary>
    public static LicenseData GetCurrentLicense() => new() { Type = Trial };

    public bool IsTrial => GetCurrentLicense().Type == Trial;

    /// <summary>Un module payant n'est actif qu'avec une licence qui l'inclut : jamais en essai.</summary>
    public bool IsModuleActif(string module) => !IsTrial;
}
