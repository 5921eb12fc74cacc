using System.Globalization;
using System.Text;

namespace Mon_Gestionnaire_Pro.Models;

/// <summary>
/// A product category with at most the one parent level that FullName shows. NameKey is meant to
/// hold Normalize(Name) for duplicate checks.
/// </summary>
public class ProductCategory
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;
    public string NameKey { get; set; } = string.Empty;

    // Hiérarchie
    public int? ParentId { get; set; }
    public ProductCategory? Parent { get; set; }

    // Valeurs par défaut (null = hérite du parent / défaut global)
    public decimal? DefaultTvaRate { get; set; }
    public string? ReferencePrefix { get; set; }

    // État
    public bool IsArchived { get; set; }
    public int SortOrder { get; set; }
    public bool IsSystem { get; set; }

    public DateTime DateCreation { get; set; } = DateTime.Now;
    public DateTime DateModification { get; set; } = DateTime.Now;

    // --- Affichage ---

    public string FullName => Parent is null ? Name : $"{Parent.Name}{PathSeparator}{Name}";
    public bool IsSubCategory => ParentId.HasValue;

    /// <summary>Retrait visuel pour les sous-catégories dans les listes.</summary>
    public string Indent => IsSubCategory ? "      " : string.Empty;

    public string DisplayName => IsSubCategory ? "↳ " + Name : Name;

    public string StatusLabel => IsArchived ? "Archivée" : "Active";

    public string TvaDisplay => DefaultTvaRate.HasValue ? $"{DefaultTvaRate.Value:0.##} %" : "—";

    public string PrefixDisplay => !string.IsNullOrWhiteSpace(ReferencePrefix) ? ReferencePrefix! : "—";

    public override string ToString() => FullName;

    // --- Normalisation des noms (identité logique) ---

    public const string DefaultName = "Général";
    public const string PathSeparator = " > ";

    /// <summary>
    /// Normalise un nom pour la déduplication : NFD, retrait des diacritiques,
    /// minuscules, espaces internes compactés en un seul.
    ///   "  Extincteurs " -> "extincteurs"
    ///   "Café"         -> "cafe"
    /// </summary>
    public static string Normalize(string? name)
    {
        // Null, empty and whitespace-only input all map to "", so every such name collides on the
        // same key.
        if (string.IsNullOrWhiteSpace(name))
            return string.Empty;

        // Decomposing first splits "é" into "e" plus a combining accent, which the loop then
        // drops.
        var formD = name.Trim().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(formD.Length);
        bool lastWasSpace = false;

        foreach (var c in formD)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(c);
            if (category == UnicodeCategory.NonSpacingMark)
                continue; // retire le diacritique

            // Every run of whitespace, including tabs and newlines, collapses to a single space.
            // Trim has already removed the ends.
            if (char.IsWhiteSpace(c))
            {
                if (!lastWasSpace) sb.Append(' ');
                lastWasSpace = true;
                continue;
            }

            lastWasSpace = false;
            sb.Append(char.ToLowerInvariant(c));
        }

        // Recomposes whatever marks survived, so equal keys compare equal ordinally.
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>Nom d'affichage : espaces rognés, espaces internes compactés.</summary>
    public static string CleanName(string? name)
        => string.Join(' ', (name ?? string.Empty)
            .Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries));
}
