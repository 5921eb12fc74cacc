using System.Collections.Generic;
using System.Linq;

namespace Mon_Gestionnaire_Pro.Models;

/// <summary>
/// Champs optionnels du catalogue produit.
/// </summary>
public static class CatalogFields
{
    // Informations complémentaires
    public const string Marque = "Marque";

    // Technique et vente
    public const string Garantie = "Garantie";
    /// <summary>
    /// These key strings are likely persisted, so renaming a value would orphan saved settings.
    /// </summary>
    public const string Emplacement = "Emplacement";
    public const string NumerosSerie = "NumerosSerie";
    public const string Fournisseur = "Fournisseur";
    public const string CodeBarre = "CodeBarre";

    // Restauration — textes libres, rien de plus
    public const string Options = "Options";
    public const string Composition = "Composition";
    public const string Lots = "Lots";

    /// <summary>Champs activés pour un nouveau catalogue vierge.</summary>
    public static readonly string[] Standard =
    {
        Marque, Garantie, Emplacement, NumerosSerie, Fournisseur, CodeBarre,
    };

    /// <summary>Champs hors socle standard.</summary>
    public static readonly string[] OptIn = { Options, Composition, Lots };

    /// <summary>
    /// Standard comes first and then OptIn, giving 9 keys. The order follows the two arrays.
    /// </summary>
    public static readonly string[] All = Standard.Concat(OptIn).ToArray();

    /// <summary>
    /// État par défaut d'un champ selon les activités choisies :
    /// les options et la composition sont réservées à la restauration,
    /// les lots à la restauration, l'alimentation et la beauté ;
    /// tous les autres champs sont visibles.
    /// </summary>
    public static bool DefaultVisible(string field, IEnumerable<string> activityCodes)
    {
        // Activity codes are compared case-insensitively. With an empty sequence, Options,
        // Composition and Lots are hidden while every other field stays visible.
        var codes = activityCodes.ToHashSet(System.StringComparer.OrdinalIgnoreCase);
        return field switch
        {
            Options or Composition => codes.Contains(ActivityTemplate.Restaurant),
            Lots => codes.Contains(ActivityTemplate.Restaurant)
                    || codes.Contains(ActivityTemplate.Alimentation)
                    || codes.Contains(ActivityTemplate.Beaute),
            _ => true,
        };
    }

    /// <summary>
    /// An unknown key is returned unchanged as its own label.
    /// </summary>
    public static string Label(string key) => key switch
    {
        Marque => "Marque / Fabricant",
        Garantie => Garantie,
        Emplacement => "Emplacement / Rayon",
        NumerosSerie => "Suivi par numéros de série",
        Fournisseur => "Fournisseur principal",
        CodeBarre => "Code-barres",
        Options => "Options et accompagnements",
        Composition => "Composition (ingrédients consommés)",
        Lots => "Suivi par lots et dates de péremption",
        _ => key,
    };
}
