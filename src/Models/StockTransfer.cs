/*
 * Records one stock transfer from a source warehouse to a destination warehouse, with optional
 * navigation references, the issuing user and summary totals.
 */
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Models;

//2.3.0 — bordereau de transfert de stock entre deux entrepôts
public class StockTransfer
{
    public int Id { get; set; }

    //2.3.0
    public string TransferUid { get; set; } = Guid.NewGuid().ToString("N");

    public string Numero { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to the local time at which the object is constructed.
    /// </summary>
    public DateTime Date { get; set; } = DateTime.Now;

    public int FromWarehouseId { get; set; }

    public Warehouse? FromWarehouse { get; set; }

    public int ToWarehouseId { get; set; }

    public Warehouse? ToWarehouse { get; set; }

    //2.3.1
    public int? UserId { get; set; }

    public string? UserName { get; set; }

    public string? Notes { get; set; }

    public int NbArticles { get; set; }

    [QuantityColumn]
    public decimal QuantiteTotale { get; set; }

    public string? NumerosSerie { get; set; }
}
