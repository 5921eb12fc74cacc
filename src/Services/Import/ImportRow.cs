using System;
using System.Collections.Generic;

namespace Mon_Gestionnaire_Pro.Services.Import;

/// <summary>
/// Plan détaillé d'un produit à créer / mettre à jour (issu de Modèle_Import).
/// Les champs <c>null</c> signifient « non fourni par l'import » (la valeur de
/// la fiche n'est alors pas modifiée en mise à jour).
/// </summary>
public sealed class ProductPlan
{
    /// <summary>
    /// A value here means the row updates an existing product; null means it creates one.
    /// </summary>
    public int? ExistingId { get; set; }
    /// <summary>
    /// Never null; it can stay empty when no reference is given, unless references are generated.
    /// </summary>
    public string Reference { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? Categorie { get; set; }
    public string? Marque { get; set; }
    public string? CodeBarre { get; set; }
    public string? Unite { get; set; }
    public string? Emplacement { get; set; }
    public string? Description { get; set; }
    public string? Supplier { get; set; }
    public decimal? Cout { get; set; }
    public decimal? Prix { get; set; }

    /// <summary>Taux de TVA tel que fourni par l'import.</summary>
    public decimal? Tva { get; set; }
    public decimal? Seuil { get; set; }
    public int? Garantie { get; set; }
    /// <summary>
    /// Quantite and StockQuantity are separate properties; ApplyStock is the flag that decides
    /// whether stock is applied at all.
    /// </summary>
    public decimal? Quantite { get; set; }

    /// <summary>Décimales du stock de CE produit (colonne
    /// « Nombre de décimales »).</summary>
    public int DecimalesQuantite { get; set; }
    public bool? Suivi { get; set; }
    public bool? Archive { get; set; }
    /// <summary>
    /// These flags separate "a value was supplied" from "apply it", since a nullable field cannot
    /// tell an empty cell from a missing column.
    /// </summary>
    public bool ApplyStock { get; set; }
    public bool ApplyTracking { get; set; }

    // Identité et gestion
    public string? ItemType { get; set; }
    public bool ApplyType { get; set; }
    public bool? Vendable { get; set; }
    public bool? Achetable { get; set; }
    public List<string>? AttributeNames { get; set; }   // « Attribut (variante) »
    public List<VariantPlan>? Variants { get; set; }
    public bool TracksLots { get; set; }
    public string? Lot { get; set; }
    public DateTime? Peremption { get; set; }

    // Quantité initiale saisie dans l'import.
    public decimal? StockQuantity { get; set; }

    /// <summary>Le produit a-t-il des variantes ?</summary>
    public bool HasVariants => Variants is { Count: > 0 };
}

/// <summary>
/// Plan détaillé d'un n° de série / IMEI à créer.
/// </summary>
public sealed class SerialPlan
{
    public int? ExistingId { get; set; }
    public int ProductId { get; set; }
    public string Numero { get; set; } = string.Empty;
    public decimal? Cout { get; set; }
    /// <summary>
    /// Null when the serial number is attached to the product itself rather than to one of its
    /// variants.
    /// </summary>
    public int? VariantId { get; set; }
}
