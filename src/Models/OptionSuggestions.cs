namespace Mon_Gestionnaire_Pro.Models;

/// <summary>
/// Groupes d'options pré-remplis proposés par l'aide à l'installation du catalogue, selon le ou
/// les types d'activité (même principe que <see cref="AttributeSuggestions"/>).
/// </summary>
public static class OptionSuggestions
{
    /// <summary>Un groupe proposé : son nom, le nombre de choix permis et ses choix.</summary>
    public sealed record Suggestion(string Group, int Min, int Max, List<string> Choices);

    public static readonly (string Codes, string Group, int Min, int Max, string[] Choices)[] All =
    {
        ("restaurant", "Sauce", 0, 1, new[] { "Tomate", "Arachide", "Graine", "Piment" }),
        ("restaurant", "Cuisson", 1, 1, new[] { "Saignant", "À point", "Bien cuit" }),
        ("restaurant", "Suppléments", 0, 3, new[] { "Œuf", "Fromage", "Oignons" }),
    };

    /// <summary>Suggestions des codes d'activité donnés (insensible à la casse), fusionnées par nom de groupe.</summary>
    public static List<Suggestion> For(IEnumerable<string> activityCodes)
    {
        var codes = activityCodes.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var result = new List<Suggestion>();
        foreach (var s in All.Where(s => codes.Contains(s.Codes)))
        {
            var existing = result.FindIndex(r => r.Group == s.Group);
            if (existing < 0) result.Add(new Suggestion(s.Group, s.Min, s.Max, s.Choices.ToList()));
            else foreach (var c in s.Choices.Where(c => !result[existing].Choices.Contains(c))) result[existing].Choices.Add(c);
        }
        return result;
    }
}
