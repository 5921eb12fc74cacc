namespace Mon_Gestionnaire_Pro.Services.Distribution;

/// <summary>Informations de l'entreprise saisies dans l'assistant de premier lancement.</summary>
public sealed class CompanyInfo
{
    /// <summary>
    /// Every text field starts as an empty string rather than null. Only LogoSourcePath is
    /// nullable.
    /// </summary>
    public string Nom { get; set; } = string.Empty;
    public string FormeJuridique { get; set; } = string.Empty;
    public string Secteur { get; set; } = string.Empty;
    public string Adresse { get; set; } = string.Empty;
    public string Telephone { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Ncc { get; set; } = string.Empty;
    public string Rccm { get; set; } = string.Empty;
    public string SiteWeb { get; set; } = string.Empty;
    public string CapitalSocial { get; set; } = string.Empty;
    public string RegimeImposition { get; set; } = string.Empty;
    public string CentreImpots { get; set; } = string.Empty;
    public string? LogoSourcePath { get; set; }
}
