using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Models.MiscOperations;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

internal static partial class CloudModuleSyncPayload
{
    #region 3. OPÉRATIONS DIVERSES
    /// <summary>
    /// Wire shape of one miscellaneous operation for cloud sync. Related records are referenced by
    /// their Numero or by a user name rather than by local ids. Nullable dates stay null until
    /// cancellation, modification, validation or a due date exists.
    /// </summary>
    private sealed record MiscOperationPayload(
        string Numero, string Type, string Statut, DateTime DateUtc,
        string? Libelle, string? Description, string? ReferencePiece,
        string? NatureKind, string? NatureLibelle, string? AccountNumero,
        decimal MontantTTC, decimal TauxTVA, bool Exonere, bool TvaApplicable,
        decimal MontantHT, decimal MontantTVA, string? ModePaiement,
        string? TreasuryAccountNumero, string? DestinationAccountNumero,
        string? ReferencePaiement, string? TiersType, string? TiersNom,
        string? JournalEntryNumero, string? SecondJournalEntryNumero,
        string? ReversalEntryNumero, string? SecondReversalEntryNumero,
        string? MotifAnnulation, DateTime? DateAnnulationUtc, string? AnnuleParName,
        string? CashSessionNumero, bool GenereeParRecurrence,
        string? CreeParName, DateTime DateCreationUtc, DateTime? DateModificationUtc,
        string? ValideParName, DateTime? DateValidationUtc,
        List<MiscOperationLinePayload> Lines, DateTime? DateEcheanceUtc);
    #endregion

    #region 7. EXTENSIONS TITRES DE VENTE
    /// <summary>
    /// Charges are tied to their sale by SaleNumero, so the sale must already be known on the
    /// receiving side.
    /// </summary>
    private sealed record SaleExtrasPayload(
        string SaleNumero, decimal TauxEscompte, decimal EscompteHT,
        decimal FraisTransportHT, decimal TauxTvaTransport, decimal FraisTransportTVA, decimal FraisTransportTTC,
        decimal EmballagesHT, bool EmballagesConsignes, decimal TauxTvaEmballages, decimal EmballagesTVA,
        decimal AutresTaxes, decimal AcompteVerse, decimal ArrondiCommercial = 0m);
    #endregion

    #region 4. BONS DE RETOUR DIVERS
    /// <summary>
    /// Product is identified by reference, barcode or name instead of a local key.
    /// </summary>
    private sealed record SupplierReturnLinePayload(
        string? ProductReference, string? ProductBarcode, string? ProductName,
        decimal Quantite, string? Source, decimal CoutUnitaireHTEstime, decimal TauxTVA);
    #endregion  
}
