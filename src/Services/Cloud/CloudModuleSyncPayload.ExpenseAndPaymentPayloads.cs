/*
 * Private immutable records hold expense, supplier-payment and customer-payment data as plain
 * values. Related records such as suppliers, treasury accounts, cash sessions, sales and credit
 * notes are referenced by number or name strings, not by object links. Dates are carried in fields
 * suffixed Utc.
 */
using System;
using System.Collections.Generic;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

internal static partial class CloudModuleSyncPayload
{
    private sealed partial record ExpensePayload(
        string Numero,
        DateTime DateUtc,
        string? CategoryName,
        string? CategoryAccountNumero,
        string? Libelle,
        string? SupplierName,
        string? NomBeneficiaire,
        string? NumeroPiece,
        decimal MontantHT,
        decimal TauxTVA,
        decimal MontantTVA,
        decimal MontantTTC,
        string? ModeReglement,
        string? Operateur,
        string? TreasuryAccountNumero,
        string? Reference,
        DateTime? DateEcheanceUtc,
        string? Statut,
        string? CashSessionNumero,
        string? UserName,
        string? Notes);

    /// <summary>
    /// Names one source through the SourceType and SourceKey strings, with the amount assigned to
    /// it. Nothing here ties the sum of a payment's allocations to its Montant.
    /// </summary>
    private sealed record SupplierPaymentAllocationPayload(
        string SourceType,
        string SourceKey,
        decimal Montant);

    /// <summary>
    /// Allocations is a mutable List, so record equality compares it by reference rather than by
    /// its items.
    /// </summary>
    private sealed record SupplierPaymentPayload(
        string Numero,
        string? SupplierName,
        DateTime DateUtc,
        string? Mode,
        string? Operateur,
        decimal Montant,
        string? Reference,
        string? TreasuryAccountNumero,
        string? CashSessionNumero,
        string? UserName,
        string? Notes,
        List<SupplierPaymentAllocationPayload> Allocations);

    private sealed partial record CustomerPaymentPayload(
        string SaleNumero,
        string Mode,
        decimal Montant,
        string? Reference,
        DateTime DateUtc,
        string? UserName,
        string? CashSessionNumero,
        string? Notes,
        string? TreasuryAccountNumero = null,
        string? CreditNoteNumero = null);

}
