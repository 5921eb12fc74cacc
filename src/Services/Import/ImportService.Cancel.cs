/*
 * Reverses an earlier import batch: it checks whether anything the batch created or changed has
 * since been used, and if not it deletes or undoes the batch's records inside one database
 * transaction. CancelAsync first calls FindBlockersAsync, which reads the batch's
 * ImportBatchRecords and the current stock, serial and opening-balance data to build
 * human-readable reasons for refusal. If that list is empty, the cancel runs set-based deletes and
 * the other undo helpers in a fixed order, then stamps the batch as cancelled. Any refusal or
 * exception rolls the transaction back and clears the change tracker, so the context never keeps
 * half-undone state.
 */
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
        /// Callers must pass an admin user. A missing or already-cancelled batch throws
        /// ImportException, while a batch that is in use returns Success false with the reasons in
        /// Blockers instead of throwing.
        /// </summary>
        public static async Task<ImportCancelResult> CancelAsync(AppDbContext db, int batchId, User user,
            CancellationToken cancellationToken = default)
        {
            EnsureAdmin(user);
            // ExecuteDeleteAsync and ExecuteUpdateAsync bypass the change tracker, so clearing
            // before and after keeps tracked entities from going stale against the rows changed
            // here.
            db.ChangeTracker.Clear();
            var batch = await db.ImportBatches.AsNoTracking().FirstOrDefaultAsync(b => b.Id == batchId, cancellationToken);
            if (batch == null) throw new ImportException("Cet import est introuvable.");
            if (batch.IsCancelled) throw new ImportException("Cet import a déjà été annulé.");

            // These two checks run before the transaction opens, so their exceptions need no
            // rollback.
            await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);
            try
            {
                var blockers = await FindBlockersAsync(db, batch, cancellationToken);
                if (blockers.Count > 0)
                {
                    // CancellationToken.None lets the rollback still run when the caller's token
                    // is already cancelled.
                    await tx.RollbackAsync(CancellationToken.None);
                    db.ChangeTracker.Clear();
                    LoggerService.Log("Import", $"Annulation de l'import {batch.Numero} (« {batch.NomFichier} ») refusée à {user.Nom} : {blockers.Count} élément(s) déjà utilisé(s).");
                    return new ImportCancelResult { Success = false, Blockers = blockers };
                }

                // This runs as a single SQL delete of the sale histories that this batch recorded
                // as created, selected by a subquery on its import records.
                await db.SerialSaleHistories
                    .Where(h => db.ImportBatchRecords.Any(r => r.BatchId == batchId && r.EntityType == "SerialSaleHistory" && r.Action == "Create" && r.EntityId == h.Id))
                    .ExecuteDeleteAsync(cancellationToken);
                // This removes only the stock movements tagged as written by this import, so later
                // movements from other sources stay.
                await db.StockMovements.Where(m => m.SourceType == "Import" && m.SourceId == batchId).ExecuteDeleteAsync(cancellationToken);
                await ApplyInverseAsync(db, batchId, cancellationToken);
                await DeleteCreatedAsync(db, batchId, "SerialNumber", "SerialNumbers", "SerialNumberId", blockers, cancellationToken);
                await DeleteCreatedAsync(db, batchId, "Product", "Products", "ProductId", blockers, cancellationToken);
                await DeleteCreatedAsync(db, batchId, "ProductCategory", "ProductCategories", "CategoryId", blockers, cancellationToken);
                await DeleteCreatedAsync(db, batchId, "ProductUnit", "ProductUnits", null, blockers, cancellationToken);
                await DeleteCreatedAttributesAsync(db, batchId, blockers, cancellationToken);
                await DeleteCreatedAsync(db, batchId, "SupplierContact", "SupplierContacts", null, blockers, cancellationToken);
                await DeleteCreatedAsync(db, batchId, "Supplier", "Suppliers", "SupplierId", blockers, cancellationToken);
                await DeleteCreatedAsync(db, batchId, "Customer", "Customers", "CustomerId", blockers, cancellationToken);
                await DeleteCreatedAsync(db, batchId, "OpeningBalanceItem", "OpeningBalanceItems", "OpeningBalanceItemId", blockers, cancellationToken);

                // The list was empty at the first check, but it is passed by reference to the
                // deletion helpers above, so it is checked again before committing.
                if (blockers.Count > 0)
                {
                    await tx.RollbackAsync(CancellationToken.None);
                    db.ChangeTracker.Clear();
                    LoggerService.Log("Import", $"Annulation de l'import {batch.Numero} (« {batch.NomFichier} ») refusée à {user.Nom} : {blockers.Count} élément(s) déjà utilisé(s).");
                    return new ImportCancelResult { Success = false, Blockers = blockers };
                }

                // The batch row is kept and marked "Annule" with a local-time DateAnnulation, so a
                // second call hits the IsCancelled check.
                await db.ImportBatches.Where(b => b.Id == batchId)
                    .ExecuteUpdateAsync(s => s.SetProperty(b => b.Statut, "Annule")
                        .SetProperty(b => b.DateAnnulation, DateTime.Now), cancellationToken);
                await tx.CommitAsync(CancellationToken.None);
                db.ChangeTracker.Clear();
                LoggerService.Log("Import", $"Import {batch.Numero} ({batch.TypeLabel}) du fichier « {batch.NomFichier} » annulé par {user.Nom}.");
                return new ImportCancelResult { Success = true };
            }
            catch (Exception)
            {
                // An ImportException thrown inside the try also reaches this rollback before being
                // rethrown.
                await tx.RollbackAsync(CancellationToken.None);
                db.ChangeTracker.Clear();
                throw;
            }
        }

        /// <summary>
        /// Ce qui empêche d'annuler un import : un article importé ou mis à jour dont le stock a
        /// bougé depuis, un numéro de série importé qui n'est plus en stock, un solde d'ouverture
        /// importé déjà validé.
        /// </summary>
        private static async Task<List<string>> FindBlockersAsync(AppDbContext db, ImportBatch batch, CancellationToken ct)
        {
            var blockers = new List<string>();
            // This stays an unexecuted query, so each of the three uses below sends its own query
            // to the database.
            var records = db.ImportBatchRecords.AsNoTracking().Where(r => r.BatchId == batch.Id);

            // Articles touchés par l'import : créés, mis à jour, ou qui ont reçu des numéros de série.
            var productIds = await records.Where(r => r.EntityType == ImportEntityType.Product).Select(r => r.EntityId).ToListAsync(ct);
            // Only serials the batch created count here, and the NumerosSerie check below reuses
            // this list.
            var serialIds = await records.Where(r => r.EntityType == ImportEntityType.SerialNumber && r.Action == "Create").Select(r => r.EntityId).ToListAsync(ct);
            productIds.AddRange(await db.SerialNumbers.AsNoTracking().Where(s => serialIds.Contains(s.Id)).Select(s => s.ProductId).ToListAsync(ct));
            // A product that was both updated and given new serials appears twice. For example,
            // ids [5, 5, 8] become [5, 8].
            productIds = productIds.Distinct().ToList();

            // Movements written after the import by anything other than the import itself.
            var moved = await db.StockMovements.AsNoTracking()
                .Where(m => m.Id > batch.DernierMouvementId && productIds.Contains(m.ProductId)
                            && !(m.SourceType == "Import" && m.SourceId == batch.Id))
                .Select(m => m.ProductId).Distinct().ToListAsync(ct);
            // DernierMouvementId marks the last movement before the import, so this finds product
            // ids whose movements have larger ids and were not written by this batch.
            if (moved.Count > 0)
            {
                // Only the first 20 moved product ids are passed for labelling, so no more than 20
                // stock blockers are listed.
                var names = await LabelsAsync(db, ImportEntityType.Product, moved.Take(20).ToList());
                AddBlockers(blockers, names.Select(n => $"Produit « {n.Item2} » : son stock a bougé depuis l'import."));
            }

            // A serial sold or removed since a serial-number import can no longer be taken back;
            // the historical-warranty import creates its serials already sold.
            if (batch.Type == "NumerosSerie")
            {
                // A created serial whose status is anything other than "En stock" blocks the
                // cancel.
                var used = await db.SerialNumbers.AsNoTracking()
                    .Where(s => serialIds.Contains(s.Id) && s.Statut != "En stock")
                    .Select(s => new { s.Numero, s.Statut }).ToListAsync(ct);
                AddBlockers(blockers, used.Select(s => $"Numéro de série « {s.Numero} » : statut « {s.Statut} »."));
            }

            var balanceIds = await records.Where(r => r.EntityType == ImportEntityType.OpeningBalanceItem).Select(r => r.EntityId).ToListAsync(ct);
            // Only opening balances still in "Brouillon" status can be taken back, and every other
            // status counts as validated.
            var validated = await db.OpeningBalanceItems.AsNoTracking()
                .Where(i => balanceIds.Contains(i.Id) && i.Statut != "Brouillon")
                .Select(i => i.Reference).ToListAsync(ct);
            AddBlockers(blockers, validated.Select(reference => $"Solde d'ouverture « {reference} » : déjà validé."));

            return blockers;
        }
    }
}
