/*
 * Undoes an import batch by putting back the values that its recorded updates replaced. It loads
 * the batch's "Update" records that kept a before-snapshot and looks up each target entity by its
 * type name and key. It then writes each snapshot property onto the matching tracked property and
 * replays any saved movements. Changes are saved once per chunk, and the change tracker is cleared
 * after each save.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;

namespace Mon_Gestionnaire_Pro.Services.Import;

/// <summary>Internal helpers for import history.</summary>
public static partial class ImportService
{
    // -------------------------------------------------------------------------
    // Undo
    // -------------------------------------------------------------------------

    /// <summary>
    /// Reverse an import batch by restoring each recorded BeforeJson into its target entity.
    /// </summary>
    public static async Task ApplyInverseAsync(AppDbContext db, int batchId,
        CancellationToken ct)
    {
        // Newest first: if Ids 9 and 5 both changed one product, 9 is restored first and 5 last,
        // leaving the state from before the earliest update.
        List<Mon_Gestionnaire_Pro.Models.ImportBatchRecord> records = await db.ImportBatchRecords
            .AsNoTracking()
            .Where(r => r.BatchId == batchId && r.Action == "Update" && r.BeforeJson != null)
            .OrderByDescending(r => r.Id)
            .ToListAsync(ct);

        // Clearing the tracker after each chunk's save keeps tracked entities to at most one
        // chunk's worth.
        foreach (Mon_Gestionnaire_Pro.Models.ImportBatchRecord[] chunk in records.Chunk(ChunkSize))
        {
            foreach (Mon_Gestionnaire_Pro.Models.ImportBatchRecord record in chunk)
            {
                // An unrecognised EntityType gives null, and that record is skipped.
                object? entity = record.EntityType switch
                {
                    "Product" => await db.Products.FindAsync([record.EntityId], ct),
                    "SerialNumber" => await db.SerialNumbers.FindAsync([record.EntityId], ct),
                    "Supplier" => await db.Suppliers.FindAsync([record.EntityId], ct),
                    "SupplierContact" => await db.SupplierContacts.FindAsync([record.EntityId], ct),
                    "Customer" => await db.Customers.FindAsync([record.EntityId], ct),
                    "SerialSaleHistory" => await db.SerialSaleHistories.FindAsync([record.EntityId], ct),
                    "OpeningBalanceItem" => await db.OpeningBalanceItems.FindAsync([record.EntityId], ct),
                    _ => null
                };
                if (entity == null)
                    continue;

                Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry entry = db.Entry(entity);
                using JsonDocument doc = JsonDocument.Parse(record.BeforeJson!);
                foreach (JsonProperty prop in doc.RootElement.EnumerateObject())
                {
                    // Saved movements are replayed rather than restored in place.
                    if (prop.Name == MovementsKey)
                    {
                        foreach (JsonElement saved in prop.Value.EnumerateArray())
                            RestoreMovement(db, saved);
                        continue;
                    }

                    // Snapshot keys are matched to mapped properties by name; keys with no such
                    // property are ignored.
                    Microsoft.EntityFrameworkCore.ChangeTracking.PropertyEntry? p =
                        entry.Properties.FirstOrDefault(p => p.Metadata.Name == prop.Name);
                    if (p != null)
                        p.CurrentValue = JsonSerializer.Deserialize(prop.Value, p.Metadata.ClrType, Json);
                }
            }

            await db.SaveChangesAsync(ct);
            // After Clear, FindAsync in the next chunk queries the database again and sees the
            // values just saved.
            db.ChangeTracker.Clear();
        }
    }
}
