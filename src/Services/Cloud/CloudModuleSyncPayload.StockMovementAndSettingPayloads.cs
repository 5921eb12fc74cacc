/*
 * Declares two private immutable record types nested in the static partial class
 * CloudModuleSyncPayload, so they can be reached only from code inside that class. One holds a
 * stock movement, naming its product by reference with an optional barcode and name. The other
 * holds a set of accounting account codes and a nullable lock date.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using AppUserModel = Mon_Gestionnaire_Pro.Models.User;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

internal static partial class CloudModuleSyncPayload
{
    /// <summary>
    /// Because this is a positional record, callers must pass every field in order except
    /// WarehouseUid, which defaults to null when left out. Two instances with equal field values
    /// compare as equal.
    /// </summary>
    private sealed record StockMovementPayload(
        string ProductReference,
        string? ProductBarcode,
        string? ProductName,
        DateTime DateMouvementUtc,
        string TypeMouvement,
        decimal Quantite,
        decimal PrixAchatUnitaire,
        decimal StockApres,
        decimal PumpApres,
        string? Motif,
        string? MotifCode,
        decimal Variation,
        string? SourceType,
        string? SourceNumero,
        string UserName,
        string? WarehouseUid = null);

    private sealed partial record AccountingSettingPayload(
        string CompteClient,
        string CompteFournisseur,
        string CompteVentes,
        string CompteAchats,
        string CompteVentesServices,
        string CompteAchatsServices,
        string CompteVentesNonStockes,
        string CompteAchatsNonStockes,
        string CompteTvaCollectee,
        string CompteTvaDeductible,
        string CompteCaisse,
        string CompteBanque,
        string CompteMobileMoney,
        string CompteRetraitProprietaire,
        string CompteApportExploitant,
        string CompteAttenteDebiteur,
        string CompteAttenteCrediteur,
        string ComptePortsFactures,
        string CompteEmballagesConsignes,
        string CompteEscomptesAccordes,
        string CompteAvancesClients,
        string CompteAutresTaxes,
        string CompteDebours,
        DateTime? DateVerrouillageUtc);
}
