using System;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Models;

/// <summary>
/// Consommation de stock souple d'une ligne de vente (ingrédient d'une composition, article lié
/// à une option). QuantityExact est la quantité exacte, UnitsMoved ce qui a été sorti du stock ;
/// QuantityReturned cumule ce qu'un avoir a rendu.
/// </summary>
public class StockConsumption
{
    public int Id { get; set; }
    public int SaleId { get; set; }
    public int SaleLineId { get; set; }
    public SaleLine? SaleLine { get; set; }
    public int ProductId { get; set; }
    public int? VariantId { get; set; }
    public string Source { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    [QuantityColumn] public decimal QuantityExact { get; set; }
    [QuantityColumn] public decimal UnitsMoved { get; set; }
    public decimal UnitCost { get; set; }
    [QuantityColumn] public decimal QuantityReturned { get; set; }
    public DateTime Date { get; set; } = DateTime.Now;

    /// <summary>Clé d'un lot de consommation et composant consommé (unicité par lot).</summary>
    public string? BatchKey { get; set; }
    public int? ComponentProductId { get; set; }
    public int? ComponentVariantId { get; set; }
}
