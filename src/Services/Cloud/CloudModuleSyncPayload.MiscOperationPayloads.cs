/*
 * Declares two private record shapes inside the partial sync payload class. One holds a
 * miscellaneous operation's header, amounts, accounts, reversal and audit fields, and the other
 * holds its individual debit and credit lines, which the header carries in its Lines list.
 */
using System;
using System.Collections.Generic;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

internal static partial class CloudModuleSyncPayload
{
    /// <summary>
    /// Record equality compares Lines by list reference, not by content, so two payloads whose
    /// lines match but sit in separate lists are unequal. DateEcheanceUtc defaults to null and must
    /// stay last, because C# requires optional positional parameters after required ones.
    /// </summary>
    private sealed record MiscOperationPayload(
        string Numero,
        string Type,
        string Statut,
        DateTime DateUtc,
        string Libelle,
        string Description,
        string ReferencePiece,
        string NatureKind,
        string NatureLibelle,
        string AccountNumero,
        decimal MontantTTC,
        decimal TauxTVA,
        bool Exonere,
        bool TvaApplicable,
        decimal MontantHT,
        decimal MontantTVA,
        string ModePaiement,
        string TreasuryAccountNumero,
        string DestinationAccountNumero,
        string ReferencePaiement,
        string TiersType,
        string TiersNom,
        string JournalEntryNumero,
        string SecondJournalEntryNumero,
        string ReversalEntryNumero,
        string SecondReversalEntryNumero,
        string MotifAnnulation,
        DateTime? DateAnnulationUtc,
        string AnnuleParName,
        string CashSessionNumero,
        bool GenereeParRecurrence,
        string CreeParName,
        DateTime DateCreationUtc,
        DateTime? DateModificationUtc,
        string ValideParName,
        DateTime? DateValidationUtc,
        List<MiscOperationLinePayload> Lines,
        DateTime? DateEcheanceUtc = default);

    /// <summary>
    /// Two lines compare equal when all six values match, since the record holds only strings,
    /// decimals and an int.
    /// </summary>
    private sealed record MiscOperationLinePayload(
        string AccountNumero,
        string Libelle,
        decimal Debit,
        decimal Credit,
        string TiersNom,
        int Ordre);

}
