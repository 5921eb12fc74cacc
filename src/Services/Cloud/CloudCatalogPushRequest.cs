/*
 * Immutable records describing a push of catalog, sales, company and module data together with the
 * counts and server time returned for it. Each part of the request is optional.
 */
using System;
using System.Collections.Generic;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>
/// Every member defaults to null, so a caller can fill in only the categories it has to send and
/// leave the rest unset.
/// </summary>
public sealed record CloudCatalogPushRequest(
    List<CloudCatalogProductPushDto>? Products = null,
    List<CloudCatalogCustomerPushDto>? Customers = null,
    List<CloudCatalogSupplierPushDto>? Suppliers = null,
    CloudCommissioningDto? Commissioning = null,
    List<CloudMemberLoginPushDto>? MemberLogins = null,
    List<CloudCatalogSalePushDto>? Sales = null,
    List<CloudCatalogSalesDocumentPushDto>? SalesDocuments = null,
    List<string>? DeletedDraftUids = null,
    CloudCatalogCompanyPushDto? Company = null,
    List<CloudCatalogModuleRecordPushDto>? ModuleRecords = null,
    string? StockPushId = null
);

public sealed record CloudMemberLoginPushDto(
    string Email,
    DateTime LastLoginAtUtc
);

/// <summary>
/// IsDeleted defaults to false, so a record is built as a live entry unless the caller sets it.
/// </summary>
public sealed record CloudCatalogModuleRecordPushDto(
    string ModuleType,
    string RecordKey,
    string PayloadJson,
    bool IsDeleted = false
);

/// <summary>
/// The last three counts default to 0, so a response can be constructed without supplying them.
/// </summary>
public sealed record CloudCatalogPushResponse(
    int ProductsUpserted,
    int CustomersUpserted,
    int SuppliersUpserted,
    string? CommissioningStatus,
    DateTime ServerTimeUtc,
    long ServerTimestampUtc,
    int SalesUpserted = 0,
    int SalesDocumentsUpserted = 0,
    int ModuleRecordsUpserted = 0
);
