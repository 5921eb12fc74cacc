/*
 * Immutable record for one pulled module record: its JSON payload, the payload's hash, a deletion
 * flag and a UTC update time.
 */
namespace Mon_Gestionnaire_Pro.Services.Cloud;

public sealed record CloudPulledModuleRecordDto(
    string Id,
    string ModuleType,
    string RecordKey,
    string PayloadJson,
    string PayloadHash,
    bool IsDeleted,
    DateTime UpdatedAtUtc);
