/*
 * Holds one sales document as a flat set of values with no logic of its own: text fields, dates,
 * decimal amounts, flags, and a list of its lines.
 */
using System;
using System.Collections.Generic;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>
/// As a positional record, its equality and ToString are built from every parameter. Lines is
/// compared by list reference, so two instances whose lines match but sit in different List objects
/// are not equal. That list can still be changed after construction.
/// </summary>
public sealed record CloudCatalogSalesDocumentPushDto(
    string DocumentUid,
    string Numero,
    string TypeDocument,
    bool EstBrouillon,
    string Statut,
    DateTime DateEmissionUtc,
    DateTime? DateEcheanceUtc,
    string CustomerName,
    string CustomerPhone,
    string ReferenceExterne,
    string CommercialName,
    string ModeReglement,
    string ConditionsPaiement,
    string ConditionsLivraison,
    string ReferenceBonLivraison,
    decimal MontantBrutHt,
    decimal NetCommercialHt,
    decimal TauxEscompte,
    decimal EscompteHt,
    decimal NetFinancierHt,
    decimal FraisTransportHt,
    decimal TauxTvaTransport,
    decimal FraisTransportTva,
    decimal FraisTransportTtc,
    decimal EmballagesHt,
    bool EmballagesConsignes,
    decimal TauxTvaEmballages,
    decimal EmballagesTva,
    decimal AutresTaxes,
    decimal AcompteVerse,
    string MentionExonerationTva,
    decimal TotalHt,
    decimal TotalRemise,
    decimal TotalTva,
    decimal TotalTtc,
    string SourceDocumentNumero,
    string NotesClient,
    string NotesInternes,
    string OriginDeviceCode,
    string OriginDeviceName,
    string CreatedByUserName,
    DateTime? CreatedAtUtc,
    bool IsDeleted,
    List<CloudCatalogSalesDocumentLinePushDto> Lines);
