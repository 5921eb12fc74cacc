using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Services.Reports;

/// <summary>Socle des rapports achats : les commandes fermes ne sont pas des achats comptables, toute l'analyse porte sur la réception comptable.</summary>
public abstract class PurchaseReportBase : ReportDefinition
{
    /// <summary>Lignes de réception rattachées à leur commande et, le cas échéant, au produit catalogue.</summary>
    protected const string ReceptionLines = @"
        FROM PurchaseReceptionLines rl
        JOIN PurchaseReceptions r ON r.Id = rl.ReceptionId
        JOIN PurchaseLines pl ON pl.Id = rl.PurchaseLineId
        JOIN PurchaseOrders o ON o.Id = r.PurchaseOrderId
        LEFT JOIN Suppliers sup ON sup.Id = o.SupplierId
        LEFT JOIN Products p ON p.Id = pl.ProductId";

    /// <summary>
    /// Groups every purchase report under one family.
    /// </summary>
    public override string Family => "Achats";
}
