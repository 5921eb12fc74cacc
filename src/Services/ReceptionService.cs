/*
 * Input shapes for recording a reception against a purchase order. A request names the order and
 * destination warehouse and can carry supplier invoice data, received quantities per order line
 * with serial numbers or lot picks, and extra fees. Every list starts empty so callers can add to
 * it directly.
 */
using System;
using System.Collections.Generic;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Catalog;

namespace Mon_Gestionnaire_Pro.Services;

public class ReceptionLineInput
{
    public int PurchaseLineId { get; set; }
    public decimal Quantite { get; set; }
    public List<string> SerialNumbers { get; set; } = new();
    public List<LotPick> Lots { get; set; } = new();
}

public class ReceptionFeeInput
{
    /// <summary>
    /// A fee defaults to the "Transport" nature with an empty label.
    /// </summary>
    public string Nature { get; set; } = "Transport";
    public string Libelle { get; set; } = "";
    public int? SupplierId { get; set; }
    public string? NumeroPiece { get; set; }
    public decimal MontantHT { get; set; }
    public decimal MontantTVA { get; set; }
    public DateTime? DateEcheance { get; set; }
}

public class ReceptionRequest
{
    public int PurchaseOrderId { get; set; }
    public Warehouse? Warehouse { get; set; }
    public string? Notes { get; set; }
    public string? NumeroFactureFournisseur { get; set; }
    public decimal? MontantFactureFournisseur { get; set; }
    public DateTime? DateEcheance { get; set; }
    public List<ReceptionLineInput> Lines { get; set; } = new();
    public List<ReceptionFeeInput> Fees { get; set; } = new();
}
