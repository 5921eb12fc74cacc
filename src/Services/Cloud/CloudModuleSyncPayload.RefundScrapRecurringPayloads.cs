/*
 * Declares three immutable positional record types, nested privately in the partial
 * CloudModuleSyncPayload class, for supplier refunds, scrap records and recurring operations.
 * Related entities are carried as text values such as names, numbers, references and barcodes, not
 * numeric keys.
 */
using System;
using System.Collections.Generic;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

internal static partial class CloudModuleSyncPayload
{
    /// <summary>
    /// Parameter order fixes the constructor signature, so reordering fields breaks positional
    /// construction.
    /// </summary>
    private sealed record SupplierRefundPayload(
        string Numero,
        string SupplierName,
        string CreditNoteNumero,
        DateTime DateUtc,
        string Mode,
        string Operateur,
        decimal Montant,
        string Reference,
        string TreasuryAccountNumero,
        string UserName);

    /// <summary>
    /// The product is identified by reference, barcode and name together. Quantite is decimal, so
    /// fractional quantities fit.
    /// </summary>
    private sealed record ScrapRecordPayload(
        DateTime DateUtc,
        string ProductReference,
        string ProductBarcode,
        string ProductName,
        decimal Quantite,
        string Motif,
        string UserName);

    /// <summary>
    /// DateFinUtc and DerniereGenerationUtc are the only nullable dates, so an operation can lack
    /// an end date or a last generation time.
    /// </summary>
    private sealed record RecurringOperationPayload(
        string Type,
        string Libelle,
        string Description,
        string NatureKind,
        string NatureLibelle,
        string AccountNumero,
        decimal MontantTTC,
        decimal TauxTVA,
        bool Exonere,
        bool TvaApplicable,
        string ModePaiement,
        string TreasuryAccountNumero,
        string DestinationAccountNumero,
        string TiersType,
        string TiersNom,
        string Frequence,
        int JourDuMois,
        DateTime DateDebutUtc,
        DateTime? DateFinUtc,
        DateTime ProchaineEcheanceUtc,
        bool Actif,
        DateTime? DerniereGenerationUtc,
        string CreeParName,
        DateTime DateCreationUtc);
}
