/*
 * Private immutable records carry a supplier return and a supplier credit note, with their lines
 * and allocations, as plain values. Related rows are named by text fields such as supplier name,
 * product reference and source key.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

internal static partial class CloudModuleSyncPayload
{
    /// <summary>
    /// Links to other data here are strings, such as SupplierName and ReceptionKey, not object
    /// references.
    /// </summary>
    private sealed record SupplierReturnPayload(
        string Numero,
        string SupplierName,
        DateTime DateUtc,
        string Motif,
        string Commentaire,
        string ReceptionKey,
        string Statut,
        string UserName,
        string Notes,
        List<SupplierReturnLinePayload> Lines);

    /// <summary>
    /// HT, TVA and TTC amounts are stored side by side; the record computes none from the others.
    /// </summary>
    private sealed record SupplierCreditNoteLinePayload(
        string ProductReference,
        string ProductName,
        decimal MontantHT,
        decimal MontantTVA,
        decimal MontantTTC);

    /// <summary>
    /// SourceType and SourceKey name, as text, what the allocated Montant applies to.
    /// </summary>
    private sealed record SupplierCreditAllocationPayload(
        string SourceType,
        string SourceKey,
        decimal Montant);

    private sealed partial record SupplierCreditNotePayload(
        string Numero,
        string NumeroFournisseur,
        string SupplierName,
        string? ReturnNumero,
        DateTime DateUtc,
        decimal TotalHT,
        decimal TotalTVA,
        decimal TotalTTC,
        decimal MontantImpute,
        decimal CreditNonImpute,
        string UserName,
        string Notes,
        List<SupplierCreditNoteLinePayload> Lines,
        List<SupplierCreditAllocationPayload> Allocations);
}
