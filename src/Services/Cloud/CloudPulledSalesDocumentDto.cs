/*
 * Declares a data-only positional record that holds one sales document's identifiers, customer
 * details, pricing and tax amounts, audit fields and line items. It has no behavior beyond the
 * members records generate.
 */
using System;
using System.Collections.Generic;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>
/// The generated equality compares Lines by reference, not by contents, so two instances whose
/// identical lines sit in separate lists are unequal. A with-expression shares the same list
/// instead of copying it.
/// </summary>
public sealed record CloudPulledSalesDocumentDto(
    string Id,
    string DocumentUid,
    string Numero,
    string TypeDocument,
    bool EstBrouillon,
    string Statut,
    DateTime DateEmissionUtc,
    DateTime? DateEcheanceUtc,
    string? CustomerName,
    string? CustomerPhone,
    string? ReferenceExterne,
    string? CommercialName,
    string? ModeReglement,
    string? ConditionsPaiement,
    string? ConditionsLivraison,
    string? ReferenceBonLivraison,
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
    string? MentionExonerationTva,
    decimal TotalHt,
    decimal TotalRemise,
    decimal TotalTva,
    decimal TotalTtc,
    string? SourceDocumentNumero,
    string? NotesClient,
    string? NotesInternes,
    string? OriginDeviceCode,
    string? OriginDeviceName,
    string? CreatedByUserName,
    DateTime CreatedAtUtc,
    bool IsDeleted,
    DateTime UpdatedAtUtc,
    List<CloudPulledSalesDocumentLineDto> Lines);
