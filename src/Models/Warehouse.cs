using System.ComponentModel.DataAnnotations.Schema;

namespace Mon_Gestionnaire_Pro.Models;

//2.3.0 — entrepôt/dépôt de stockage, multi-lieux : chaque entrepôt a son propre stock, séparé du magasin de vente
public class Warehouse
{
    public int Id { get; set; }

    //2.3.0 — identifiant global de l'entrepôt, utilisé comme référence logique entre bases de données (jamais de FK inter-bases).
    public string WarehouseUid { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Code and Nom start empty rather than null, so a new entity always has non-null strings.
    /// </summary>
    public string Code { get; set; } = string.Empty;

    public string Nom { get; set; } = string.Empty;

    public string? Adresse { get; set; }

    public bool EstPrincipal { get; set; }

    public bool Actif { get; set; } = true;

    /// <summary>
    /// Both timestamps use local time at object construction, not at insert.
    /// </summary>
    public DateTime DateCreation { get; set; } = DateTime.Now;

    public DateTime DerniereModification { get; set; } = DateTime.Now;

    /// <summary>
    /// Display is computed only and kept out of the database schema; ToString reuses it so lists
    /// bound to Warehouse show the "(principal)" suffix.
    /// </summary>
    [NotMapped]
    public string Display => EstPrincipal ? $"{Nom} (principal)" : Nom;

    public override string ToString() => Display;
}
