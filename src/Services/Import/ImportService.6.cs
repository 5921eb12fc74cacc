using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Mon_Gestionnaire_Pro.Services.Import
{
    public static partial class ImportService
    {
        /// <summary>
        /// Undoes one import batch inside a single transaction; either every change is removed or
        /// none is, and a refusal returns Success = false with the blockers instead of throwing.
        /// </summary>
        public static async Task<ImportCancelResult> CancelAsync(AppDbContext db, int batchId, User user,
            CancellationToken cancellationToken = default)
        {
            EnsureAdmin(user);
            // Clearing the tracker keeps entities loaded earlier from being saved or read stale,
            // since the bulk deletes and updates bypass it.
            db.ChangeTracker.Clear();
            var batch = await db.ImportBatches.AsNoTracking().FirstOrDefaultAsync(b => b.Id == batchId, cancellationToken);
            if (batch == null) throw new ImportException("Cet import est introuvable.");
            // A batch already cancelled is refused so its records are never undone twice.
            if (batch.IsCancelled) throw new ImportException("Cet import a déjà été annulé.");

            await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);
            try
            {
                // Checked inside the transaction so the blockers found match the state that is
                // then deleted.
                var blockers = await FindBlockersAsync(db, batch, cancellationToken);
                if (blockers.Count > 0)
                {
                    await tx.RollbackAsync(CancellationToken.None);
                    db.ChangeTracker.Clear();
                    LoggerService.Log("Import", $"Annulation de l'import {batch.Numero} (« {batch.NomFichier} ») refusée à {user.Nom} : {blockers.Count} élément(s) déjà utilisé(s).");
                    return new ImportCancelResult { Success = false, Blockers = blockers };
                }

                // Sale history rows created by the import go first, before the serial numbers they
                // point to are deleted further down.
                await db.SerialSaleHistories
                    .Where(h => db.ImportBatchRecords.Any(r => r.BatchId == batchId && r.EntityType == "SerialSaleHistory" && r.Action == "Create" && r.EntityId == h.Id))
                    .ExecuteDeleteAsync(cancellationToken);
                await db.StockMovements.Where(m => m.SourceType == "Import" && m.SourceId == batchId).ExecuteDeleteAsync(cancellationToken);
                await RestoreUpdatesAsync(db, batchId, cancellationToken);
                // Order runs from dependants to what they depend on: serial numbers before
                // products, products before categories and units, contacts before suppliers.
                await DeleteCreatedAsync(db, batchId, "SerialNumber", "SerialNumbers", "SerialNumberId", blockers, cancellationToken);
                await DeleteCreatedAsync(db, batchId, "Product", "Products", "ProductId", blockers, cancellationToken);
                await DeleteCreatedAsync(db, batchId, "ProductCategory", "ProductCategories", "CategoryId", blockers, cancellationToken);
                await DeleteCreatedAsync(db, batchId, "ProductUnit", "ProductUnits", null, blockers, cancellationToken);
                await DeleteCreatedAttributesAsync(db, batchId, blockers, cancellationToken);
                await DeleteCreatedAsync(db, batchId, "SupplierContact", "SupplierContacts", null, blockers, cancellationToken);
                await DeleteCreatedAsync(db, batchId, "Supplier", "Suppliers", "SupplierId", blockers, cancellationToken);
                await DeleteCreatedAsync(db, batchId, "Customer", "Customers", "CustomerId", blockers, cancellationToken);
                await DeleteCreatedAsync(db, batchId, "OpeningBalanceItem", "OpeningBalanceItems", "OpeningBalanceItemId", blockers, cancellationToken);

                // DeleteCreatedAsync can add blockers while deleting, so this second check rolls
                // back the deletions already made in this transaction.
                if (blockers.Count > 0)
                {
                    await tx.RollbackAsync(CancellationToken.None);
                    db.ChangeTracker.Clear();
                    LoggerService.Log("Import", $"Annulation de l'import {batch.Numero} (« {batch.NomFichier} ») refusée à {user.Nom} : {blockers.Count} élément(s) déjà utilisé(s).");
                    return new ImportCancelResult { Success = false, Blockers = blockers };
                }

                await db.ImportBatches.Where(b => b.Id == batchId)
                    .ExecuteUpdateAsync(s => s.SetProperty(b => b.Statut, "Annule")
                        .SetProperty(b => b.DateAnnulation, DateTime.Now), cancellationToken);
                // CancellationToken.None on commit and rollback keeps a late cancellation from
                // leaving the transaction half finished.
                await tx.CommitAsync(CancellationToken.None);
                db.ChangeTracker.Clear();
                LoggerService.Log("Import", $"Import {batch.Numero} ({batch.TypeLabel}) du fichier « {batch.NomFichier} » annulé par {user.Nom}.");
                return new ImportCancelResult { Success = true };
            }
            catch (Exception)
            {
                await tx.RollbackAsync(CancellationToken.None);
                db.ChangeTracker.Clear();
                throw;
            }
        }
    }
}
