namespace Mon_Gestionnaire_Pro.Models;

/// <summary>
/// Types de fichiers pouvant être importés dans Mon Gestionnaire Pro.
/// </summary>
public static class ImportType
{
    /// <summary>
    /// Stored values are these constant strings; renaming one breaks rows already saved with the
    /// old value.
    /// </summary>
    public const string Produits = "Produits";
    public const string NumerosSerie = "NumerosSerie";
    public const string GarantiesHistorique = "GarantiesHistorique";
    public const string Fournisseurs = "Fournisseurs";
    public const string Clients = "Clients";
    public const string SoldesClients = "SoldesClients";
    public const string SoldesFournisseurs = "SoldesFournisseurs";

    /// <summary>Retourne le libelle affiché d'un type à partir de sa valeur interne.</summary>
    public static string Label(string type) => type switch
    {
        Produits => "Produits",
        NumerosSerie => "Numéros de série",
        GarantiesHistorique => "Garanties historiques",
        Fournisseurs => "Fournisseurs",
        Clients => "Clients",
        SoldesClients => "Soldes clients",
        SoldesFournisseurs => "Soldes fournisseurs",
        _ => type ?? string.Empty
    };

    /// <summary>
    /// Same order as the constants; a new type must be added to both this list and Label.
    /// </summary>
    public static readonly string[] All =
    [
        Produits,
        NumerosSerie,
        GarantiesHistorique,
        Fournisseurs,
        Clients,
        SoldesClients,
        SoldesFournisseurs
    ];
}
