/*
 * Declares private records nested in the partial CloudModuleSyncPayload class: a journal entry
 * holding its lines in a list, plus reversal links and origin metadata. SourceKey defaults to
 * null, so callers may omit it.
 */
using System;
using System.Collections.Generic;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

internal static partial class CloudModuleSyncPayload
{
    private sealed partial record CreditNotePayload;
    private sealed partial record JournalEntryPayload(
        string Numero,
        DateTime DateUtc,
        string JournalCode,
        string Piece,
        string Libelle,
        string FiscalYearKey,
        string Source,
        string SourceType,
        string? ContrePasseDeNumero,
        bool EstContrePassee,
        string? ContrePasseeParNumero,
        bool AReclasser,
        string CreeParName,
        string? OriginDeviceCode,
        string? OriginDeviceName,
        string? CreatedByUserName,
        DateTime CreatedAtUtc,
        DateTime DateCreationUtc,
        List<JournalLinePayload> Lines,
        string? SourceKey = null);
    /// <summary>
    /// Each line keeps debit and credit as separate decimal amounts, and names its account and
    /// third party by text fields.
    /// </summary>
    private sealed record JournalLinePayload(
        string AccountNumero,
        string AccountLibelle,
        string TiersType,
        string TiersNom,
        string Libelle,
        decimal Debit,
        decimal Credit);
}
