using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Mon_Gestionnaire_Pro.Models;

/// <summary>
/// Groupe d'options proposé à la vente (ex. « Cuisson », « Accompagnement ») : entre MinChoices
/// et MaxChoices choix à retenir. NameKey est le nom normalisé, unique.
/// </summary>
public class OptionGroup
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string NameKey { get; set; } = string.Empty;
    public int MinChoices { get; set; }
    public int MaxChoices { get; set; } = 1;
    public int SortOrder { get; set; }
    public bool IsArchived { get; set; }
    public DateTime DateCreation { get; set; } = DateTime.Now;

    public List<OptionChoice> Choices { get; set; } = new();

    /// <summary>Au moins un choix est exigé.</summary>
    [NotMapped]
    public bool IsRequired => MinChoices > 0;

    /// <summary>Règle lisible : « 1 choix obligatoire », « 0 à 3 choix »…</summary>
    [NotMapped]
    public string RuleLabel => MinChoices == MaxChoices
        ? $"{MinChoices} choix obligatoire{(MinChoices > 1 ? "s" : "")}"
        : MinChoices == 0
            ? $"facultatif, {MaxChoices} choix au plus"
            : $"{MinChoices} à {MaxChoices} choix";

    public override string ToString() => Name;
}
