using System;
using System.Collections.Generic;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Ligne d'une commande d'achat ; les totaux sont calculés à partir de la
/// quantité, du coût unitaire HT et du taux de TVA.
/// </summary>
public class PurchaseOrderLineInput
{
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string Reference { get; set; } = string.Empty;
    public decimal Quantite { get; set; }
    public decimal CoutUnitaireHT { get; set; }
    public decimal TotalHT => Quantite * CoutUnitaireHT;
    /// <summary>
    /// Only the VAT is rounded to 2 decimals; the total before tax is not. For example, 3 × 10.333
    /// = 30.999 at 18 % gives VAT 5.58 and a total of 36.579.
    /// </summary>
    public decimal TotalTVA => System.Math.Round(TotalHT * (TauxTVA / 100m), 2);
    public decimal TotalTTC => TotalHT + TotalTVA;
    /// <summary>
    /// VAT is 18 % unless set otherwise.
    /// </summary>
    public decimal TauxTVA { get; set; } = 18m;
    public decimal FacteurConversion { get; set; } = 1m;

    /// <summary>
    /// Nom de l'unité d'achat (ex. "Carton").
    /// </summary>
    public string? UniteAchat { get; set; }

    /// <summary>
    /// Variante concernée ; null pour un produit simple.
    /// </summary>
    public int? VariantId { get; set; }
}

/// <summary>
/// Demande de création d'une commande d'achat auprès d'un fournisseur.
/// </summary>
public class PurchaseOrderRequest
{
    public int SupplierId { get; set; }
    public DateTime DateCommande { get; set; } = DateTime.Now;
    public DateTime? DateLivraisonPrevue { get; set; }
    public string? Notes { get; set; }
    public List<PurchaseOrderLineInput> Lines { get; set; } = new();

    /// <summary>
    /// Null when there is no existing order id.
    /// </summary>
    public int? OrderId { get; set; }
}
