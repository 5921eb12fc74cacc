/*
 * Defines immutable record shapes for a credit note during module sync. A CreditNotePayload header
 * carries totals and refers to the sale, cash session and users by number or name. It also holds
 * lists of CreditNoteLinePayload and RefundPayload entries. The records are private nested types,
 * so only code inside CloudModuleSyncPayload can build or read them. Callers may omit trailing
 * parameters that have defaults, which leaves TreasuryAccountNumero null and MontantUtilise zero.
 */
using System;
using System.Collections.Generic;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>
/// Payloads JSON échangés lors de la synchronisation cloud des modules.
/// </summary>
internal static partial class CloudModuleSyncPayload
{

    /// <summary>
    /// Names the product by an optional reference, an optional barcode and a non-nullable name.
    /// Quantity, HT, TVA and TTC totals, return state and unit cost are stored as plain values with
    /// no checks.
    /// </summary>
    private sealed record CreditNoteLinePayload(
        string? ProductReference,
        string? ProductBarcode,
        string ProductName,
        decimal Quantite,
        decimal TotalHT,
        decimal TotalTVA,
        decimal TotalTTC,
        string EtatRetour,
        decimal CoutUnitaire);

    /// <summary>Un remboursement partiel effectué sur un avoir.</summary>
    private sealed record RefundPayload(
        string Mode,
        decimal Montant,
        string? Reference,
        DateTime DateUtc,
        string? CashSessionNumero,
        string? UserName,
        string? TreasuryAccountNumero = null);

    private sealed partial record CreditNotePayload(
        string CreditNoteUid,
        string Numero,
        string? OriginDeviceCode,
        string? OriginDeviceName,
        string? CreatedByUserName,
        DateTime CreatedAtUtc,
        string? SaleNumero,
        string? CustomerName,
        DateTime DateUtc,
        string Motif,
        string? Commentaire,
        decimal TotalHT,
        decimal TotalTVA,
        decimal TotalTTC,
        decimal EscompteHT,
        decimal FraisTransportHT,
        decimal FraisTransportTVA,
        decimal EmballagesHT,
        decimal EmballagesTVA,
        decimal AutresTaxes,
        decimal MontantImputeReste,
        decimal MontantRembourse,
        string? CashSessionNumero,
        string? UserName,
        string? AutorisePar,
        List<CreditNoteLinePayload> Lines,
        List<RefundPayload> Refunds,
        decimal MontantUtilise = 0m);

}
