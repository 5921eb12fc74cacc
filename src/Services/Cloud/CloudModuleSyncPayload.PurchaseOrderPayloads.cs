/*
 * Declares two private immutable records nested in CloudModuleSyncPayload that describe a purchase
 * order as one tree: the order holds its lines and a list of receptions, and each reception holds
 * its own lines, fees and totals.
 */
using System;
using System.Collections.Generic;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using System.Text.Json.Serialization;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

internal static partial class CloudModuleSyncPayload
{
    /// <summary>
    /// MontantFactureFournisseur is the only optional parameter and defaults to null, so it must
    /// stay last, and callers may leave it out.
    /// </summary>
    private sealed record PurchaseReceptionPayload(
        string ReceptionKey,
        DateTime DateReceptionUtc,
        string? UserName,
        string? Notes,
        string? NumeroFactureFournisseur,
        DateTime DateEcheanceUtc,
        decimal TotalHT,
        decimal TotalTVA,
        decimal TotalTTC,
        List<PurchaseReceptionLinePayload> Lines,
        List<PurchaseReceptionFeePayload> Fees,
        decimal? MontantFactureFournisseur = null);

    /// <summary>
    /// The three totals are stored as given values. Nothing in this record computes them from
    /// Lines.
    /// </summary>
    private sealed record PurchaseOrderPayload(
        string Numero,
        string SupplierName,
        string? SupplierEmail,
        DateTime DateCommandeUtc,
        DateTime? DateLivraisonPrevueUtc,
        string Statut,
        string? Notes,
        decimal TotalHT,
        decimal TotalTVA,
        decimal TotalTTC,
        string? CreeParName,
        List<PurchaseLinePayload> Lines,
        List<PurchaseReceptionPayload> Receptions);

}
