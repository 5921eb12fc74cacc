/*
 * Holds a fixed catalog of certified-invoicing systems and of countries, where each country points
 * to one system by its code. Lookups ignore case and fall back to the first list entry instead of
 * returning null, so SystemFor, which chains Country then System, always returns a system.
 */
namespace Mon_Gestionnaire_Pro.Services.Fiscal;

/// <summary>
/// Système de facturation certifiée d'une administration fiscale, avec les URL d'API
/// par défaut et les indications utiles à sa mise en service.
/// </summary>
public sealed record FiscalSystemInfo(
    string Code,
    string Name,
    string Authority,
    string TaxpayerIdLabel,
    bool IsIntegrated,
    string? DefaultTestUrl,
    string? DefaultProductionUrl,
    string Notes);

public sealed record FiscalCountry(string IsoCode, string Name, string SystemCode)
{
    /// <summary>
    /// Returning only Name replaces the record's default text, which would list every property.
    /// </summary>
    public override string ToString() => Name;
}

public static class FiscalCatalog
{
    /// <summary>
    /// These codes are what FiscalCountry.SystemCode and System() match against; a code with no
    /// Systems entry resolves to None.
    /// </summary>
    public const string None = "AUCUN";
    public const string Fne = "FNE";
    public const string EMecef = "EMECEF";

    /// <summary>
    /// The first entry, None, is what System returns for a null or unknown code.
    /// </summary>
    public static readonly IReadOnlyList<FiscalSystemInfo> Systems =
    [
        new(None, "Aucune certification", "—", "N° contribuable", false, null, null,
            "Les factures sont émises par le logiciel sans certification par l'administration fiscale."),
        new(Fne, "FNE — Facture normalisée électronique", "DGI Côte d'Ivoire", "NCC", true,
            "http://54.247.95.108/ws", null,
            "Chaque vente et chaque avoir sont certifiés par la plateforme FNE de la DGI "
            + "(référence, code QR de vérification, sticker). 1) Inscription sur l'environnement de test "
            + "(http://54.247.95.108) ; 2) clé d'API dans l'onglet « Paramétrage » de l'espace FNE ; "
            + "3) factures de test (vente, avoir) envoyées en spécimens à support.fne@dgi.gouv.ci ; "
            + "4) après validation, la DGI transmet l'URL de production et la clé de production "
            + "(visible du seul gestionnaire principal)."),
        new(EMecef, "e-MECeF — Machine électronique certifiée de facturation", "DGI Bénin", "IFU", true,
            "https://developper.impots.bj/sygmef-emcf", "https://sygmef.impots.bj/emcf",
            "Chaque vente est enregistrée puis confirmée auprès de l'e-MCF de la DGI "
            + "(code MECeF/DGI, code QR, NIM). Le jeton d'accès se demande sur le portail "
            + "e-MECeF de la DGI ; la production s'ouvre après la réussite des tests."),
    ];

    /// <summary>
    /// Countries[0], Côte d'Ivoire, is the fallback in Country, so a null or unmatched ISO code
    /// resolves to FNE.
    /// </summary>
    public static readonly IReadOnlyList<FiscalCountry> Countries =
    [
        new("CI", "Côte d'Ivoire", Fne),
        new("BJ", "Bénin", EMecef),
        new("BF", "Burkina Faso", None),
        new("CM", "Cameroun", None),
        new("CD", "RD Congo", None),
        new("GA", "Gabon", None),
        new("GN", "Guinée", None),
        new("ML", "Mali", None),
        new("NE", "Niger", None),
        new("SN", "Sénégal", None),
        new("TG", "Togo", None),
        new("XX", "Autre pays", None),
    ];

    /// <summary>
    /// Country("bj") matches "BJ" and returns Bénin, while Country("FR") returns Côte d'Ivoire.
    /// </summary>
    public static FiscalCountry Country(string? iso)
        => Countries.FirstOrDefault(c => string.Equals(c.IsoCode, iso, StringComparison.OrdinalIgnoreCase))
           ?? Countries[0];

    public static FiscalSystemInfo System(string? code)
        => Systems.FirstOrDefault(s => string.Equals(s.Code, code, StringComparison.OrdinalIgnoreCase))
           ?? Systems[0];

    /// <summary>
    /// SystemFor("SN") finds Sénégal, mapped to None, and returns the no-certification entry;
    /// SystemFor(null) returns FNE.
    /// </summary>
    public static FiscalSystemInfo SystemFor(string? countryIso) => System(Country(countryIso).SystemCode);
}
