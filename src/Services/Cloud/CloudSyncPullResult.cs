/*
 * Immutable record for one page of a cloud sync pull, holding tenant and device identity, paging
 * fields, server time, commissioning data, members and the lists of changed entities.
 */
namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>
/// Company and the parameters after it default to null and may be omitted, while the member,
/// product, customer and supplier lists have no default.
/// </summary>
public sealed record CloudSyncPullResult(
    string TenantId,
    string TenantName,
    string DeviceId,
    string DeviceCode,
    string DeviceRole,
    long SinceTimestampUtc,
    int Offset,
    int Limit,
    bool HasMore,
    int NextOffset,
    DateTime ServerTimeUtc,
    long ServerTimestampUtc,
    CloudCommissioningDto Commissioning,
    List<CloudPulledMemberDto> Members,
    List<CloudPulledProductDto> UpdatedProducts,
    List<CloudPulledCustomerDto> UpdatedCustomers,
    List<CloudPulledSupplierDto> UpdatedSuppliers,
    CloudPulledCompanyDto? Company = null,
    List<CloudPulledSaleDto>? UpdatedSales = null,
    List<CloudPulledSalesDocumentDto>? UpdatedSalesDocuments = null,
    List<CloudPulledModuleRecordDto>? UpdatedModuleRecords = null,
    string? LastStockPushId = null
);
