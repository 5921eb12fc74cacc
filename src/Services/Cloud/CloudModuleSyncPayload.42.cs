/*
 * Applies pulled cloud records for supplier credit notes and supplier returns to the database
 * context, and returns how many records were applied. Each method loads whole tables into memory
 * and builds trimmed, case-insensitive client-UUID lookups. It then deserializes each record's
 * JSON payload and resolves the payload's foreign keys through those lookups. A record whose
 * supplier cannot be resolved is skipped. Otherwise an existing entity is matched or a new one is
 * added, and its fields are overwritten from the payload. Neither method calls SaveChanges, so
 * every change stays pending in the context.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

internal static partial class CloudModuleSyncPayload
{
    /// <summary>
    /// Matches each credit-note record to a stored note by client UUID, then document number, then
    /// linked return, then linked reception, then composite key. It creates a note when none of
    /// these fits, and returns the count of records written.
    /// </summary>
    private static async Task<int> ApplyIncomingSupplierCreditNoteModuleRecordsAsync(
        AppDbContext db,
        List<CloudPulledModuleRecordDto> records,
        CancellationToken ct)
    {
        // Notes are loaded tracked because they are edited in place. The other tables are read
        // without tracking, since only their Ids are needed.
        var notes = await db.SupplierCreditNotes.ToListAsync(ct);
        var suppliers = await db.Suppliers.AsNoTracking().ToListAsync(ct);
        var users = await db.Users.AsNoTracking().ToListAsync(ct);
        var returns = await db.SupplierReturns.AsNoTracking().ToListAsync(ct);
        var receptions = await db.PurchaseReceptions.AsNoTracking().ToListAsync(ct);

        // These are filled through the indexer, so when two notes share a trimmed value (ignoring
        // case), the later note wins instead of causing an exception.
        var noteByClientUuid = new Dictionary<string, SupplierCreditNote>(StringComparer.OrdinalIgnoreCase);
        var noteByDocumentNumber = new Dictionary<string, SupplierCreditNote>(StringComparer.OrdinalIgnoreCase);
        foreach (var note in notes)
        {
            if (!string.IsNullOrWhiteSpace(note.ClientUuid))
            {
                noteByClientUuid[(note.ClientUuid ?? "").Trim()] = note;
            }

            if (!string.IsNullOrWhiteSpace(note.DocumentNumber))
            {
                noteByDocumentNumber[(note.DocumentNumber ?? "").Trim()] = note;
            }
        }

        // ToDictionary throws ArgumentException if two suppliers share a trimmed UUID ignoring
        // case. The same holds for the user, return and reception lookups below.
        var supplierIdByUuid = suppliers
            .Where(s => !string.IsNullOrWhiteSpace(s.ClientUuid))
            .ToDictionary(
            s => (s.ClientUuid ?? "").Trim(),
            s => s.Id,
            StringComparer.OrdinalIgnoreCase);
        var userIdByUuid = users
            .Where(u => !string.IsNullOrWhiteSpace(u.ClientUuid))
            .ToDictionary(
            u => (u.ClientUuid ?? "").Trim(),
            u => u.Id,
            StringComparer.OrdinalIgnoreCase);
        var returnIdByUuid = returns
            .Where(r => !string.IsNullOrWhiteSpace(r.ClientUuid))
            .ToDictionary(
            r => (r.ClientUuid ?? "").Trim(),
            r => r.Id,
            StringComparer.OrdinalIgnoreCase);
        var receptionIdByUuid = receptions
            .Where(r => !string.IsNullOrWhiteSpace(r.ClientUuid))
            .ToDictionary(
            r => (r.ClientUuid ?? "").Trim(),
            r => r.Id,
            StringComparer.OrdinalIgnoreCase);

        var applied = 0;
        foreach (var record in records)
        {
            // Blank payloads are skipped first. Deserializing an empty string throws a
            // JsonException rather than returning null, so the null check below only catches a
            // literal JSON null.
            if (string.IsNullOrWhiteSpace(record.PayloadJson))
            {
                continue;
            }

            // Malformed JSON throws a JsonException, which is not caught here. It ends the whole
            // call, and later records are not applied.
            var payload = JsonSerializer.Deserialize<SupplierCreditNotePayload>(
                record.PayloadJson! ?? string.Empty,
                SupplierCreditNoteSerializerOptions);
            if (payload == null)
            {
                continue;
            }

            // An empty or unknown supplier UUID skips the record without counting it, because
            // SupplierId is always taken from this lookup.
            var supplierUuid = (payload.SupplierClientUuid ?? "").Trim();
            if (!supplierIdByUuid.TryGetValue(supplierUuid, out var supplierId))
            {
                continue;
            }

            // Unlike the supplier, an unresolved user, return or reception does not skip the
            // record. Its id stays null and still overwrites the stored value below.
            var createdByUuid = (payload.CreatedByUserClientUuid ?? "").Trim();
            int? createdByUserId = null;
            if (!string.IsNullOrWhiteSpace(createdByUuid)
                && userIdByUuid.TryGetValue(createdByUuid, out var userId))
            {
                createdByUserId = userId;
            }

            var supplierReturnUuid = (payload.SupplierReturnClientUuid ?? "").Trim();
            int? supplierReturnId = null;
            if (!string.IsNullOrWhiteSpace(supplierReturnUuid)
                && returnIdByUuid.TryGetValue(supplierReturnUuid, out var returnId))
            {
                supplierReturnId = returnId;
            }

            var receptionUuid = (payload.PurchaseReceptionClientUuid ?? "").Trim();
            int? purchaseReceptionId = null;
            if (!string.IsNullOrWhiteSpace(receptionUuid)
                && receptionIdByUuid.TryGetValue(receptionUuid, out var receiptId))
            {
                purchaseReceptionId = receiptId;
            }

            // The payload's UUID takes priority; the record's own UUID is used only when the
            // payload's is blank.
            var clientUuid = string.IsNullOrWhiteSpace(payload.ClientUuid)
                ? record.ClientUuid
                : payload.ClientUuid;
            var composite = BuildCreditNoteCompositeKey(
                SupplierCreditNoteEntityType.SupplierReturn,
                supplierReturnId,
                purchaseReceptionId,
                payload.AdjustmentKind);

            // Lookups run from most to least specific and stop at the first hit. For example, a
            // payload with an unknown UUID and document number " CN-7 " matches a stored note
            // numbered "cn-7", so the later searches are skipped.
            SupplierCreditNote? entity = null;
            if (!string.IsNullOrWhiteSpace(clientUuid))
            {
                noteByClientUuid.TryGetValue(clientUuid.Trim(), out entity);
            }
            if (entity == null && !string.IsNullOrWhiteSpace(payload.DocumentNumber))
            {
                noteByDocumentNumber.TryGetValue(payload.DocumentNumber.Trim(), out entity);
            }
            // These fallbacks scan the notes list linearly. That list includes notes created
            // earlier in this loop, so a later record can reuse one of them, while the two
            // dictionaries never receive new notes.
            if (entity == null && supplierReturnId.HasValue)
            {
                entity = notes.FirstOrDefault(n =>
                    n.EntityType == SupplierCreditNoteEntityType.SupplierReturn
                    && n.SupplierReturnId == supplierReturnId.Value
                    && (n.AdjustmentKind ?? "").Equals(payload.AdjustmentKind ?? "", StringComparison.OrdinalIgnoreCase));
            }
            if (entity == null && purchaseReceptionId.HasValue)
            {
                entity = notes.FirstOrDefault(n =>
                    n.EntityType == SupplierCreditNoteEntityType.PurchaseReception
                    && n.PurchaseReceptionId == purchaseReceptionId.Value
                    && (n.AdjustmentKind ?? "").Equals(payload.AdjustmentKind ?? "", StringComparison.OrdinalIgnoreCase));
            }
            // The composite key is rebuilt for every stored note and compared ignoring case. A
            // blank composite skips this search.
            if (entity == null && !string.IsNullOrWhiteSpace(composite))
            {
                entity = notes.FirstOrDefault(n =>
                    string.Equals(
                        BuildCreditNoteCompositeKey(
                            n.EntityType,
                            n.SupplierReturnId,
                            n.PurchaseReceptionId,
                            n.AdjustmentKind),
                        composite,
                        StringComparison.OrdinalIgnoreCase));
            }

            if (entity == null)
            {
                // The DocumentNumber, ClientUuid and SyncUpdatedAtUtc set here are overwritten
                // just below, so new and matched notes end with the same values.
                entity = new SupplierCreditNote
                {
                    DocumentNumber = payload.DocumentNumber ?? "",
                    ClientUuid = clientUuid,
                    SyncUpdatedAtUtc = record.UpdatedAtUtc
                };
                db.SupplierCreditNotes.Add(entity);
                notes.Add(entity);
            }

            // Nullable text fields use ??, so a null in the payload keeps the stored value.
            // Amounts, EntityType and CreatedAtUtc are always replaced, and the three resolved ids
            // are replaced even when null.
            entity.DocumentNumber = payload.DocumentNumber ?? entity.DocumentNumber;
            entity.ClientUuid = string.IsNullOrWhiteSpace(clientUuid) ? entity.ClientUuid : clientUuid.Trim();
            entity.SupplierId = supplierId;
            entity.CreatedByUserId = createdByUserId;
            entity.SupplierReturnId = supplierReturnId;
            entity.PurchaseReceptionId = purchaseReceptionId;
            entity.EntityType = payload.EntityType;
            entity.AdjustmentKind = payload.AdjustmentKind ?? entity.AdjustmentKind;
            entity.Amount = payload.Amount;
            entity.TaxableAmount = payload.TaxableAmount;
            entity.TaxAmount = payload.TaxAmount;
            entity.Currency = payload.Currency ?? entity.Currency;
            entity.DocumentDateUtc = payload.DocumentDateUtc ?? entity.DocumentDateUtc;
            entity.Reason = payload.Reason ?? entity.Reason;
            entity.CreatedAtUtc = payload.CreatedAtUtc;
            entity.SyncUpdatedAtUtc = record.UpdatedAtUtc;
            applied++;
        }

        return applied;
    }
    /// <summary>
    /// Matches each return record by client UUID, then by document number, and overwrites its
    /// header fields and stock location. It works out the credit-note reference and expiry defaults
    /// from the source reception or the payload lines, then hands the lines to
    /// SupplierReturnComputedFields.ApplyForSave.
    /// </summary>
    private static async Task<int> ApplyIncomingSupplierReturnModuleRecordsAsync(
        AppDbContext db,
        List<CloudPulledModuleRecordDto> records,
        CancellationToken ct)
    {
        // Returns are loaded tracked so they can be edited. All purchase receipt items are loaded
        // once and filtered per record in memory below.
        var returns = await db.SupplierReturns.ToListAsync(ct);
        var suppliers = await db.Suppliers.AsNoTracking().ToListAsync(ct);
        var users = await db.Users.AsNoTracking().ToListAsync(ct);
        var stockLocations = await db.StockLocations.AsNoTracking().ToListAsync(ct);
        var firstItems = await db.PurchaseReceiptItems
            .AsNoTracking()
            .ToListAsync(ct);

        // Unlike the credit-note lookups, these use ToDictionary. Two returns sharing a trimmed
        // UUID or document number (ignoring case) make the method throw before any record is
        // applied.
        var returnByClientUuid = returns
            .Where(r => !string.IsNullOrWhiteSpace(r.ClientUuid))
            .ToDictionary(
            r => (r.ClientUuid ?? "").Trim(),
            r => r,
            StringComparer.OrdinalIgnoreCase);
        var returnByDocumentNumber = returns
            .Where(r => !string.IsNullOrWhiteSpace(r.DocumentNumber))
            .ToDictionary(
            r => (r.DocumentNumber ?? "").Trim(),
            r => r,
            StringComparer.OrdinalIgnoreCase);
        var supplierIdByUuid = suppliers
            .Where(s => !string.IsNullOrWhiteSpace(s.ClientUuid))
            .ToDictionary(
            s => (s.ClientUuid ?? "").Trim(),
            s => s.Id,
            StringComparer.OrdinalIgnoreCase);
        var userIdByUuid = users
            .Where(u => !string.IsNullOrWhiteSpace(u.ClientUuid))
            .ToDictionary(
            u => (u.ClientUuid ?? "").Trim(),
            u => u.Id,
            StringComparer.OrdinalIgnoreCase);
        var stockLocationIdByUuid = stockLocations
            .Where(s => !string.IsNullOrWhiteSpace(s.ClientUuid))
            .ToDictionary(
            s => (s.ClientUuid ?? "").Trim(),
            s => s.Id,
            StringComparer.OrdinalIgnoreCase);
        // The blank filter runs in the query, and only the UUID and Id columns are fetched.
        // Whitespace-only UUIDs still pass the filter and trim to an empty key.
        var productIdByUuid = await db.Products
            .AsNoTracking()
            .Where(p => p.ClientUuid != null && p.ClientUuid != "")
            .Select(p => new { p.ClientUuid, p.Id })
            .ToListAsync(ct);
        var productIdLookup = productIdByUuid.ToDictionary(
            p => (p.ClientUuid ?? "").Trim(),
            p => p.Id,
            StringComparer.OrdinalIgnoreCase);

        var applied = 0;
        foreach (var record in records)
        {
            // The string is trimmed before the blank check, so the deserializer also receives the
            // trimmed text.
            var payloadJson = (record.PayloadJson! ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(payloadJson))
            {
                continue;
            }

            var payload = JsonSerializer.Deserialize<SupplierReturnPayload>(payloadJson, SupplierReturnSerializerOptions);
            if (payload == null)
            {
                continue;
            }

            var supplierUuid = (payload.SupplierClientUuid ?? "").Trim();
            // A missing or unknown supplier skips the record, and it is not counted.
            if (supplierUuid == "" || !supplierIdByUuid.TryGetValue(supplierUuid, out var supplierId))
            {
                continue;
            }

            var createdByUuid = (payload.CreatedByUserClientUuid ?? "").Trim();
            int? createdByUserId = null;
            if (!string.IsNullOrWhiteSpace(createdByUuid) && userIdByUuid.TryGetValue(createdByUuid, out var userId))
            {
                createdByUserId = userId;
            }

            var clientUuid = string.IsNullOrWhiteSpace(payload.ClientUuid)
                ? record.ClientUuid
                : payload.ClientUuid;
            // New returns are added to the list only, not to either dictionary. Later records in
            // the same call therefore cannot match them by UUID or document number.
            SupplierReturn? entity = null;
            if (!string.IsNullOrWhiteSpace(clientUuid))
            {
                returnByClientUuid.TryGetValue(clientUuid.Trim(), out entity);
            }
            if (entity == null && !string.IsNullOrWhiteSpace(payload.DocumentNumber))
            {
                returnByDocumentNumber.TryGetValue(payload.DocumentNumber.Trim(), out entity);
            }

            if (entity == null)
            {
                entity = new SupplierReturn
                {
                    DocumentNumber = payload.DocumentNumber ?? "",
                    ClientUuid = clientUuid,
                    SyncUpdatedAtUtc = record.UpdatedAtUtc
                };
                db.SupplierReturns.Add(entity);
                returns.Add(entity);
            }

            // Text fields fall back to stored values when null, and PurchaseReceptionClientUuid
            // also ignores blank values. Supplier, creator, CreatedAtUtc and total are always
            // overwritten.
            entity.DocumentNumber = payload.DocumentNumber ?? entity.DocumentNumber;
            entity.ClientUuid = string.IsNullOrWhiteSpace(clientUuid) ? entity.ClientUuid : clientUuid.Trim();
            entity.PurchaseReceptionClientUuid = string.IsNullOrWhiteSpace(payload.PurchaseReceptionClientUuid)
                ? entity.PurchaseReceptionClientUuid
                : payload.PurchaseReceptionClientUuid.Trim();
            entity.SourceLocation = payload.SourceLocation ?? entity.SourceLocation;
            entity.SupplierId = supplierId;
            entity.AdjustmentKind = payload.AdjustmentKind ?? entity.AdjustmentKind;
            entity.CreatedAtUtc = payload.CreatedAtUtc;
            entity.CreatedByUserId = createdByUserId;
            entity.TotalAmount = payload.TotalAmount;
            entity.Currency = payload.Currency ?? entity.Currency;
            entity.SyncUpdatedAtUtc = record.UpdatedAtUtc;

            // StockLocationId changes only when the UUID resolves; otherwise it keeps its stored
            // value.
            var stockLocationUuid = (payload.StockLocationClientUuid ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(stockLocationUuid) &&
                stockLocationIdByUuid.TryGetValue(stockLocationUuid, out var stockLocationId))
            {
                entity.StockLocationId = stockLocationId;
            }
            else if (!string.IsNullOrWhiteSpace(stockLocationUuid) && db.StockLocations.Local.FirstOrDefault(l =>
                string.Equals((l.ClientUuid ?? "").Trim(), stockLocationUuid, StringComparison.OrdinalIgnoreCase)) is StockLocation trackedLocation)
            {
                // Local holds only entities the context tracks. This branch therefore finds
                // locations that are tracked but absent from the no-tracking snapshot loaded
                // above.
                entity.StockLocationId = trackedLocation.Id;
            }

            // The fallback name and barcode are the first non-blank trimmed values across the
            // lines. Lines named "" and " Milk " give "Milk", and no such value gives "".
            var fallbackName = payload.Lines.Select(l => (l.ProductName ?? "").Trim()).FirstOrDefault(n => n != "") ?? "";
            var fallbackBarcode = payload.Lines.Select(l => (l.Barcode ?? "").Trim()).FirstOrDefault(b => b != "") ?? "";
            PurchaseReceiptItem? firstItem = null;
            var anySourceHasExpiryMetadata = false;
            var defaultExpiryApplicable = true;
            // Only receptions already tracked by the context are searched. Id > 0 requires a real
            // key, because receipt items are matched by PurchaseReceptionId. Failing that, the
            // payload lines decide the expiry defaults.
            if (!string.IsNullOrWhiteSpace(entity.PurchaseReceptionClientUuid)
                && db.PurchaseReceptions.Local.FirstOrDefault(r =>
                    string.Equals((r.ClientUuid ?? "").Trim(), entity.PurchaseReceptionClientUuid, StringComparison.OrdinalIgnoreCase)) is PurchaseReception sourceReception
                && sourceReception.Id > 0)
            {
                firstItem = firstItems
                    .FirstOrDefault(i => i.PurchaseReceptionId == sourceReception.Id);
                anySourceHasExpiryMetadata = firstItems
                        .Any(i => i.PurchaseReceptionId == sourceReception.Id &&
                            SupplierReturnComputedFields.ReceiptItemHasExpiryMetadata(
                                i.ManufacturingDate,
                                i.ExpiryDate,
                                i.ExpiryApplicable));
                defaultExpiryApplicable = sourceReception.ExpiryApplicable;
            }
            else
            {
                // The first line carrying expiry metadata supplies the default. With no such line,
                // no metadata is flagged and expiry stays applicable.
                var lineExpiry = payload.Lines
                    .FirstOrDefault(line => SupplierReturnComputedFields.ReceiptItemHasExpiryMetadata(
                        line.ManufacturingDate,
                        line.ExpiryDate,
                        line.ExpiryApplicable));
                anySourceHasExpiryMetadata = lineExpiry != null;
                defaultExpiryApplicable = lineExpiry?.ExpiryApplicable ?? true;
            }

            // The last credit-note sequence is read from the database again for each record.
            var lastSeq = await SupplierReturnReferenceNumbering.TryParseExistingCreditNoteLastSequenceAsync(db, ct);
            var resolvedCreditNoteReference = SupplierReturnComputedFields.ResolveCreditNoteReferenceFromPayload(
                payload.CreditNoteReference,
                anySourceHasExpiryMetadata,
                defaultExpiryApplicable,
                firstItem,
                lastSeq);

            entity.CreditNoteReference = resolvedCreditNoteReference;

            // Reflection writes zero only when PenaltyAmount is a non-nullable decimal. A decimal?
            // property fails the type check and keeps its value.
            var pi = typeof(SupplierReturn).GetProperty(nameof(SupplierReturn.PenaltyAmount));
            if (pi != null && pi.PropertyType == typeof(decimal))
            {
                pi.SetValue(entity, 0m);
            }

            // Values from the source reception's first item take precedence over the payload
            // fallbacks for product name, barcode and the expiry override.
            SupplierReturnComputedFields.ApplyForSave(
                entity,
                entity.TotalAmount,
                expiryCreditAmount: null,
                overrideExpiryCreditNoteReference: entity.CreditNoteReference,
                returnLines: payload.Lines,
                productIdLookup: productIdLookup,
                productName: firstItem?.ProductName ?? fallbackName,
                barcode: firstItem?.Barcode ?? fallbackBarcode,
                sourceLocation: entity.SourceLocation,
                creditNoteExpiryApplicableOverride: firstItem?.ExpiryApplicable ?? entity.CreditNoteExpiryApplicable,
                sourceReceiptExpiryApplicable: entity.SourceReceiptExpiryApplicable);

            applied++;
        }

        return applied;
    }
}
