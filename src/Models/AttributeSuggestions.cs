/*
 * Provides suggested values for product variant attributes, grouped by activity code, plus a small
 * colour-name to hex lookup. For filters the static table by the given codes and merges rows that
 * share an attribute name. ColorFor passes the value through ProductCategory.Normalize and
 * compares the result with lowercase keys; any other result gives null.
 */
namespace Mon_Gestionnaire_Pro.Models;

//2.5.1
/// <summary>Jeu de valeurs pré-remplies pour les attributs de variante courants, indépendamment du code-barres ni du nom, selon son/ses secteur(s).</summary>
public static class AttributeSuggestions
{
    /// <summary>
    /// Each row pairs one activity code with one attribute. Several rows may share an attribute
    /// name across codes. Row order sets the order of For's output and the order in which values
    /// are merged.
    /// </summary>
    public static readonly (string Codes, string Attribute, string[] Values)[] All =
    {
        ("informatique", "Couleur", new[] { "Noir", "Blanc", "Gris", "Bleu", "Rouge", "Jaune" }),
        ("informatique", "Capacité", new[] { "128 Go", "256 Go", "512 Go", "1 To" }),

        ("boutique", "Taille", new[] { "XS", "S", "M", "L", "XL", "XXL" }),
        ("boutique", "Pointure", new[] { "36", "37", "38", "39", "40", "41", "42", "43", "44", "45", "46" }),
        ("boutique", "Couleur", new[] { "Noir", "Blanc", "Rouge", "Bleu", "Vert", "Jaune", "Rose", "Gris" }),

        ("alimentation", "Format", new[] { "33 cl", "50 cl", "1,5 L" }),
        ("alimentation", "Taille", new[] { "Petite", "Moyenne", "Grande" }),

        ("restaurant", "Format", new[] { "33 cl", "50 cl", "1,5 L" }),
        ("restaurant", "Taille", new[] { "Petite", "Moyenne", "Grande" }),

        ("beaute", "Teinte", new[] { "Clair", "Médium", "Foncé" }),
        ("beaute", "Contenance", new[] { "30 ml", "50 ml", "100 ml" }),

        ("quincaillerie", "Dimension", new[] { "Petit", "Moyen", "Grand" }),
        ("quincaillerie", "Couleur", new[] { "Blanc", "Noir", "Gris", "Rouge", "Bleu" }),
    };

    //2.6.3 — code hex d'une valeur de couleur courante (palette minimale), null si inconnue
    public static string? ColorFor(string? value) => ProductCategory.Normalize(value) switch
    {
        "noir" => "#111827",
        "blanc" => "#F9FAFB",
        "gris" => "#9CA3AF",
        "bleu" => "#2563EB",
        "rouge" => "#DC2626",
        "jaune" => "#FACC15",
        "vert" => "#16A34A",
        "rose" => "#EC4899",
        "orange" => "#F97316",
        "violet" => "#7C3AED",
        "marron" => "#92400E",
        "beige" => "#E7D8B1",
        _ => null,
    };

    /// <summary>Suggestions groupées par attribut (ordre du jeu "All"), fusionnées sur tous les codes d'activité donnés (insensible à la casse).</summary>
    public static List<(string Attribute, List<string> Values)> For(IEnumerable<string> activityCodes)
    {
        // Codes are compared ignoring case, so "Boutique" matches "boutique", and duplicate codes
        // collapse into one.
        var codes = activityCodes.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var result = new List<(string, List<string>)>();
        foreach (var s in All.Where(s => codes.Contains(s.Codes)))
        {
            var attribute = s.Attribute;
            // Attribute names are compared exactly, with case, using ==.
            var existing = result.FindIndex(r => r.Item1 == attribute);
            // The first occurrence copies the values into a new list, so later merges never alter
            // the shared table arrays. For example, with informatique and boutique, Couleur starts
            // with six values and boutique then adds only Vert and Rose.
            if (existing < 0) result.Add((attribute, s.Values.ToList()));
            else foreach (var v in s.Values.Where(v => !result[existing].Item2.Contains(v))) result[existing].Item2.Add(v);
        }
        // An empty or unmatched set of codes yields an empty list.
        return result;
    }
}
