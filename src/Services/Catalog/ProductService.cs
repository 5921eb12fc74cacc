using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Catalog;

/// <summary>
/// Données fournies par l'UI pour créer/modifier un produit. Le service en
/// construit soit un produit simple, soit un produit « à variantes », selon
/// <see cref="HasVariants"/> — même cycle de vie, même validation, même audit.
///
/// Volontairement distinct de l'entité <see cref="Product"/> : l'UI peut envoyer
/// des informations (quantité initiale, lignes de variantes) qui n'appartiennent
/// pas à l'entité persistée.
/// </summary>
public sealed class ProductInput
{
    public string Name { get; set; } = string.Empty;
    public string? Reference { get; set; }
    public string? CodeBarre { get; set; }
    public int? CategoryId { get; set; }
    public string? Marque { get; set; }
    public string? Emplacement { get; set; }
    public string? Description { get; set; }
    public string? ImagePath { get; set; }
    public string? UniteAchat { get; set; }
    /// <summary>
    /// Defaults apply only when the screen leaves a property unset; an explicit 0 rate or 0 factor
    /// is kept as sent.
    /// </summary>
    public decimal TauxTva { get; set; } = 18;
    public decimal Price { get; set; }
    public decimal PrixAchat { get; set; }
    public decimal PrixVenteMin { get; set; }
    public decimal StockMinimum { get; set; }
    public decimal InitialStock { get; set; }
    public bool TracksSerialNumbers { get; set; }
    public int? SupplierId { get; set; }
    public bool IsArchived { get; set; }

    /// <summary>«Unité» par défaut — jamais vide, exigence fiscale/légale.</summary>
    public string UniteMesure { get; set; } = "Unité";
    /// <summary>
    /// With a factor of 1, one purchase unit counts as one stock unit; 0 would make every
    /// conversion by this factor yield zero or fail.
    /// </summary>
    public decimal FacteurConversion { get; set; } = 1m;
    public int DureeGarantieMois { get; set; } = 12;
    public string ItemType { get; set; } = "Stocke";
    public bool CanBeSold { get; set; } = true;
    public bool CanBePurchased { get; set; } = true;

    public bool HasVariants { get; set; }
    public List<int>? OptionGroupIds { get; set; }
    /// <summary>
    /// Groupes d'attributs cochés pour le produit. Utilisés comme sélecteurs
    /// pour construire les <see cref="Variants"/>.
    /// </summary>
    public List<int> AttributeIds { get; set; } = new();
    public List<VariantInput> Variants { get; set; } = new();

    public List<ComponentInput>? Components { get; set; }

    public bool TracksLots { get; set; }
    public int? ExpiryAlertDays { get; set; }
    public LotPick? InitialLot { get; set; }

    /// <summary>
    /// Stock d'ouverture par lot quand <see cref="InitialLot"/> est null
    /// (un lot d'ouverture par variante). Cle : id de
    /// variante, ou 0 pour le produit de base (produit sans variantes).
    /// Vide = aucun stock d'ouverture (produit ou variante a zero), meme
    /// comportement qu'@InitialLot=null.
    /// </summary>
    public Dictionary<int, List<LotPick>>? OpeningLots { get; set; }
}

/// <summary>
/// Erreur de validation portant le premier champ en faute — l'UI met le focus
/// dessus et souligne la ligne (exigence « correction au premier essai »).
/// </summary>
public sealed class ProductValidationException : Exception
{
    public ProductValidationException(IReadOnlyDictionary<string, string> errors)
        : base(string.Join("\n", errors.Values))
    {
        Errors = errors;
    }

    public IReadOnlyDictionary<string, string> Errors { get; }

    /// <summary>Identifiant du premier champ en faute (ex. "Name", "Price").</summary>
    public string? FirstField => Errors.Keys.FirstOrDefault();
}

/// <summary>
/// Verrous affichés Lecture seule, avec le motif exact (jamais de message
/// générique — exigence).
/// </summary>
public sealed class ProductLocks
{
    /// <summary>A des mouvements — verrouille type/suivi/unité/référence.</summary>
    public bool HasMovements { get; init; }
    /// <summary>A au moins une réception d'achat.</summary>
    public bool HasReceptions { get; init; }

    /// <summary>
    /// Only HasMovements yields a reason; HasReceptions alone leaves Reason empty, so the screen
    /// must not show an empty reason as a lock.
    /// </summary>
    public string Reason => HasMovements
        ? "Cet article a déjà des mouvements (ventes, achats, stock) : son type, son suivi par numéros de série, son unité et sa référence ne peuvent plus changer, pour que l'historique, les quantités et les valorisations restent justes."
        : string.Empty;
}
