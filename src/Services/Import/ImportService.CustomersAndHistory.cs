/*
 * Applies validated customer and opening-balance import rows in chunks through a shared
 * BatchWriter, and serves the import history and the undo of a batch. Created rows are inserted
 * and saved so their generated Ids can be recorded; updated rows are loaded by Id in one query per
 * chunk, changed, then recorded with their change-tracker entry. History readers list
 * ImportBatches and ImportBatchRecords and resolve readable names per entity type through
 * LabelsAsync. DeleteCreatedAsync removes the rows a batch created, unless other SQLite tables
 * still reference them, in which case it only adds blocking messages.
 */
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Commissioning;

namespace Mon_Gestionnaire_Pro.Services.Import;

public static partial class ImportService
{
    /// <summary>Applique aux clients les lignes valides : créations puis modifications, par
    /// lots. Chaque écriture alimente l'historique de restauration.</summary>
    private static async Task ApplyCustomersAsync(BatchWriter w, List<ImportRow> rows)
    {
        var db = w.Db;
        // Creates run before updates, and each row's Plan must be a CustomerPlan. Chunk leaves a
        // shorter last chunk: for instance 1,250 create rows with a chunk size of 500 give chunks
        // of 500, 500 and 250.
        foreach (var chunk in rows.Where(r => r.Action == ImportRowAction.Create).Select(r => (CustomerPlan)r.Plan!).Chunk(ChunkSize))
        {
            var created = new List<Customer>(chunk.Length);
            foreach (var plan in chunk)
            {
                // Every customer of the import takes its creation date from the writer's Now
                // rather than reading the clock for each row.
                var customer = new Customer { DateCreation = w.Now };
                ImportApply.Customer(plan, customer);
                created.Add(customer);
            }
            db.Customers.AddRange(created);
            // Saving first lets the database assign the Ids; recording Created before this would
            // log unset keys.
            await w.SaveAsync();
            foreach (var customer in created)
                w.Created("Customer", customer.Id);
            // The count passed is the number of rows handled in this chunk, not the running total.
            await w.FlushAsync(chunk.Length);
        }

        foreach (var chunk in rows.Where(r => r.Action == ImportRowAction.Update).Select(r => (CustomerPlan)r.Plan!).Chunk(ChunkSize))
        {
            // Update rows must carry ExistingId; a null value makes .Value throw before any query
            // runs.
            var ids = chunk.Select(p => p.ExistingId!.Value).ToList();
            // One query per chunk instead of one per row; the writer's token lets the user cancel
            // the load.
            var byId = await db.Customers.Where(c => ids.Contains(c.Id)).ToDictionaryAsync(c => c.Id, w.Token);
            foreach (var plan in chunk)
            {
                // A customer deleted between the check and the apply aborts the import instead of
                // being skipped or recreated.
                if (!byId.TryGetValue(plan.ExistingId!.Value, out var customer))
                    throw new ImportException($"Le client « {plan.Name} » a été supprimé pendant l'import. Relancez le contrôle.");
                ImportApply.Customer(plan, customer);
                // The tracked entry is handed over after the plan has been applied, so the writer
                // sees the modified values of this customer.
                w.Updated("Customer", customer.Id, db.Entry(customer), null);
            }
            await w.FlushAsync(chunk.Length);
        }
    }

    /// <summary>Applique les soldes d'ouverture aux lignes en brouillon ; la mise en service
    /// passe en préparation. Les soldes déjà validés ne sont jamais modifiés.</summary>
    private static async Task ApplyOpeningBalancesAsync(BatchWriter w, List<ImportRow> rows)
    {
        var db = w.Db;
        var golive = await GoLiveService.GetAsync(db);
        // Once go-live is validated, no opening balance can be imported, whether as a create or an
        // update.
        if (golive.IsValidated)
            throw new ImportException("La mise en service est validée : les soldes d'ouverture ne peuvent plus être importés.");
        // Only NonDemarree moves to EnPreparation; any other status that is not validated is left
        // as it is.
        if (golive.Statut == "NonDemarree")
            golive.Statut = "EnPreparation";

        foreach (var chunk in rows.Where(r => r.Action == ImportRowAction.Create).Select(r => (OpeningPlan)r.Plan!).Chunk(ChunkSize))
        {
            // New balances always start as Brouillon, which is the only status the update branch
            // below accepts.
            var created = chunk.Select(plan => new OpeningBalanceItem
            {
                Type = plan.Type, TiersId = plan.TiersId, Reference = plan.Reference,
                DatePiece = plan.Date, DateEcheance = plan.Echeance, MontantTTC = plan.Montant,
                Statut = "Brouillon"
            }).ToList();
            db.OpeningBalanceItems.AddRange(created);
            await w.SaveAsync();
            foreach (var item in created)
                w.Created("OpeningBalanceItem", item.Id);
            await w.FlushAsync(chunk.Length);
        }

        foreach (var chunk in rows.Where(r => r.Action == ImportRowAction.Update).Select(r => (OpeningPlan)r.Plan!).Chunk(ChunkSize))
        {
            var ids = chunk.Select(p => p.ExistingId!.Value).ToList();
            var byId = await db.OpeningBalanceItems.Where(i => ids.Contains(i.Id)).ToDictionaryAsync(i => i.Id, w.Token);
            foreach (var plan in chunk)
            {
                // An update needs the item to exist and still be Brouillon; a balance removed or
                // validated since the check aborts the import.
                if (!byId.TryGetValue(plan.ExistingId!.Value, out var item) || item.Statut != "Brouillon")
                    throw new ImportException($"Le solde d'ouverture « {plan.Reference} » a changé pendant l'import. Relancez le contrôle.");
                // Only the date, due date and amount change; Type, TiersId and Reference of an
                // existing balance are kept.
                item.DatePiece = plan.Date;
                item.DateEcheance = plan.Echeance;
                item.MontantTTC = plan.Montant;
                w.Updated("OpeningBalanceItem", item.Id, db.Entry(item), null);
            }
            await w.FlushAsync(chunk.Length);
        }
    }

    /// <summary>Historique des imports, du plus récent au plus ancien. Réservé aux rôles qui
    /// peuvent lancer un import : le fichier d'origine figure dans chaque ligne.</summary>
    public static async Task<List<ImportBatch>> HistoryAsync(AppDbContext db, User user, int limit = 200)
    {
        // The role check runs before anything is read.
        EnsureAdmin(user);
        // ThenByDescending on Id orders imports sharing the same DateImport, newest first, so the
        // list stays stable; at most limit rows come back, 200 by default.
        return await db.ImportBatches.AsNoTracking().Include(b => b.User)
            .OrderByDescending(b => b.DateImport).ThenByDescending(b => b.Id).Take(limit).ToListAsync();
    }

    /// <summary>Enregistrements d'un historique, libellés et ordonnés comme ils ont été lus.
    /// Un enregistrement dont l'objet a disparu est conservé avec la mention « supprimé ».</summary>
    public static async Task<List<ImportRecordLine>> RecordLinesAsync(AppDbContext db, User user, int batchId, int limit = 500)
    {
        EnsureAdmin(user);
        // Ordering by Id returns records in the order they were written, capped at limit, 500 by
        // default.
        var records = await db.ImportBatchRecords.AsNoTracking().Where(r => r.BatchId == batchId)
            .OrderBy(r => r.Id).Take(limit).ToListAsync();
        // Keyed by type and Id together, because the same Id can belong to a customer and to a
        // product.
        var labels = new Dictionary<(string, int), string>();
        // One LabelsAsync query per entity type rather than one per record.
        foreach (var group in records.GroupBy(r => r.EntityType))
        {
            var ids = group.Select(r => r.EntityId).Distinct().ToList();
            foreach (var (id, label) in await LabelsAsync(db, group.Key, ids))
                labels[(group.Key, id)] = label;
        }
        // Any action other than "Create" reads as an update. A record without a label, because its
        // row is gone or its type has no case in LabelsAsync, shows "Enregistrement supprimé".
        return records.Select(r => new ImportRecordLine(
            ImportEntityType.Label(r.EntityType),
            r.Action == "Create" ? "Création" : "Mise à jour",
            labels.TryGetValue((r.EntityType, r.EntityId), out var label) ? label : "Enregistrement supprimé"))
            .ToList();
    }

    /// <summary>Nombre d'enregistrements tenus pour un import.</summary>
    public static Task<int> RecordCountAsync(AppDbContext db, int batchId) =>
        db.ImportBatchRecords.CountAsync(r => r.BatchId == batchId);

    /// <summary>
    /// Builds the French text telling where a movement came from; a batch no longer in
    /// ImportBatches yields the fixed fallback sentence instead of null.
    /// </summary>
    public static async Task<string> DescribeBatchAsync(AppDbContext db, int batchId)
    {
        var batch = await db.ImportBatches.AsNoTracking().Include(b => b.User).FirstOrDefaultAsync(b => b.Id == batchId);
        return batch == null
            ? "Ce mouvement vient d'un import de données qui n'est plus dans l'historique."
            : $"Mouvement créé par l'import {batch.Numero} ({batch.TypeLabel}) du {batch.FormattedDate}.\n\nFichier : {batch.NomFichier}\nImporté par : {batch.UserName}\n{batch.Compteurs}";
    }

    /// <summary>Ajoute au plus vingt messages bloquants, puis le nombre de ceux qui restent.</summary>
    private static void AddBlockers(List<string> blockers, IEnumerable<string> messages)
    {
        // Enumerating once avoids running a deferred query twice. With 25 messages, 20 are added
        // followed by "… et 5 autre(s) élément(s).".
        var list = messages.ToList();
        blockers.AddRange(list.Take(20));
        if (list.Count > 20)
            blockers.Add($"… et {list.Count - 20} autre(s) élément(s).");
    }

    /// <summary>Recrée un mouvement à partir de sa sauvegarde : uniquement les propriétés portées
    /// par la sauvegarde et connues du modèle, sans inventer de champ issu d'une évolution
    /// ultérieure du schéma.</summary>
    private static void RestoreMovement(AppDbContext db, JsonElement values)
    {
        // A fresh StockMovement is filled property by property; properties missing from the saved
        // JSON keep the values the constructor gives them.
        var entry = db.Entry(new StockMovement());
        foreach (var value in values.EnumerateObject())
        {
            // Saved names that match no model property are ignored.
            var property = entry.Properties.FirstOrDefault(p => p.Metadata.Name == value.Name);
            if (property != null)
                property.CurrentValue = JsonSerializer.Deserialize(value.Value, property.Metadata.ClrType, Json);
        }
        // Marking the entry Added makes the next save insert the row, with its saved key if the
        // backup held one.
        entry.State = EntityState.Added;
    }

    /// <summary>
    /// Supprime les lignes créées par un import quand plus aucune autre table ne les référence ;
    /// sinon, chaque objet encore utilisé est signalé comme bloquant.
    /// </summary>
    private static async Task DeleteCreatedAsync(
        AppDbContext db, int batchId, string entityType, string table, string? referenceColumn, List<string> blockers, CancellationToken ct)
    {
        // Any existing blocker stops all further deletions, so an undo either removes everything
        // it may or nothing past the first conflict.
        if (blockers.Count > 0)
            return;

        if (referenceColumn != null)
        {
            // Lists every SQLite table that has a column named referenceColumn. The alias Value is
            // the column name EF Core reads for a scalar SqlQueryRaw.
            var tables = await db.Database.SqlQueryRaw<string>(
                "SELECT m.name AS Value FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table' AND p.name = {0}",
                referenceColumn).ToListAsync(ct);
            var usages = new Dictionary<int, List<string>>();
            // The entity's own table and, for Products, the variant and attribute-link tables are
            // skipped, since they are deleted together below.
            foreach (var other in tables.Where(t => !string.Equals(t, table, StringComparison.OrdinalIgnoreCase)
                                                    && !OwnedTables(table).Contains(t, StringComparer.OrdinalIgnoreCase)))
            {
                // For each entity this batch created, counts the rows of that table whose
                // reference column holds its Id; entities with no such rows do not appear.
                var rows = await db.Database.SqlQueryRaw<UsageRow>(
                    $"SELECT r.EntityId AS EntityId, COUNT(*) AS Total FROM \"{other}\" x JOIN ImportBatchRecords r ON r.EntityId = x.\"{referenceColumn}\" "
                    + "WHERE r.BatchId = {0} AND r.EntityType = {1} AND r.Action = 'Create' GROUP BY r.EntityId", batchId, entityType).ToListAsync(ct);
                // Tables absent from TableLabels are shown by their raw name.
                var label = TableLabels.TryGetValue(other, out var l) ? l : other;
                foreach (var row in rows)
                {
                    // Builds, per entity Id, parts such as "3 vente(s)", one per referencing
                    // table.
                    if (!usages.TryGetValue(row.EntityId, out var list)) usages[row.EntityId] = list = new List<string>();
                    list.Add($"{row.Total} {label}");
                }
            }
            if (usages.Count > 0)
            {
                // Names are fetched for at most 20 Ids; any entity without one is shown as "n°
                // Id".
                var labels = await LabelsAsync(db, entityType, usages.Keys.Take(20).ToList());
                var labelById = labels.ToDictionary(l => l.Item1, l => l.Item2);
                // Le message nomme l'objet plutôt que son numéro interne, quand il est connu.
                AddBlockers(blockers, usages.OrderBy(u => u.Key)
                    .Select(u => $"{ImportEntityType.Label(entityType)} « {(labelById.TryGetValue(u.Key, out var name) ? name : $"n° {u.Key}")} » : {string.Join(", ", u.Value)}."));
                // Nothing is deleted while any created entity is still in use.
                return;
            }
        }

        // Product children go first, variant values before the variants they hang on, so no row is
        // left pointing at a removed parent.
        if (string.Equals(table, "Products", StringComparison.OrdinalIgnoreCase))
        {
            await db.Database.ExecuteSqlRawAsync("DELETE FROM ProductVariantValues WHERE VariantId IN (SELECT Id FROM ProductVariants WHERE ProductId IN (SELECT EntityId FROM ImportBatchRecords WHERE BatchId = {0} AND EntityType = {1} AND Action = 'Create'))", [batchId, entityType], ct);
            await db.Database.ExecuteSqlRawAsync("DELETE FROM ProductVariants WHERE ProductId IN (SELECT EntityId FROM ImportBatchRecords WHERE BatchId = {0} AND EntityType = {1} AND Action = 'Create')", [batchId, entityType], ct);
            await db.Database.ExecuteSqlRawAsync("DELETE FROM ProductAttributeLinks WHERE ProductId IN (SELECT EntityId FROM ImportBatchRecords WHERE BatchId = {0} AND EntityType = {1} AND Action = 'Create')", [batchId, entityType], ct);
        }
        // The subquery is a plain string inside the interpolation, so its {0} and {1} stay
        // placeholders bound to batchId and entityType; only the table name is inserted as text.
        await db.Database.ExecuteSqlRawAsync(
            $"DELETE FROM \"{table}\" WHERE Id IN ({"SELECT EntityId FROM ImportBatchRecords WHERE BatchId = {0} AND EntityType = {1} AND Action = 'Create'"})", [batchId, entityType], ct);
    }

    /// <summary>Libellé, au pluriel, des tables qui peuvent utiliser un enregistrement importé.</summary>
    private static readonly Dictionary<string, string> TableLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SaleLines"] = "ligne(s) de vente",
        ["Sales"] = "vente(s)",
        ["SalesDocumentLines"] = "ligne(s) de document de vente",
        ["SalesDocuments"] = "document(s) de vente",
        ["StockMovements"] = "mouvement(s) de stock",
        ["PurchaseLines"] = "ligne(s) de commande fournisseur",
        ["PurchaseOrders"] = "commande(s) fournisseur",
        ["PurchaseReceptions"] = "réception(s)",
        ["SerialNumbers"] = "numéro(s) de série",
        ["SerialSaleHistories"] = "vente(s) historique(s)",
        ["InventoryCountLines"] = "ligne(s) d'inventaire",
        ["StockAdjustments"] = "ajustement(s) de stock",
        ["CreditNotes"] = "avoir(s)",
        ["CreditNoteLines"] = "ligne(s) d'avoir",
        ["Payments"] = "paiement(s)",
        ["SupplierDebts"] = "dette(s) fournisseur",
        ["SupplierPayments"] = "paiement(s) fournisseur",
        ["SupplierReturns"] = "retour(s) fournisseur",
        ["Expenses"] = "dépense(s)",
        ["Products"] = "produit(s)",
        ["ProductCategories"] = "catégorie(s)",
        ["OpeningBalanceItems"] = "solde(s) d'ouverture",
        ["JournalLines"] = "ligne(s) d'écriture",
        ["ProductLots"] = "lot(s)",
    };

    /// <summary>Le libellé lisible de chaque enregistrement demandé, quand il existe encore.</summary>
    private static async Task<List<(int, string)>> LabelsAsync(AppDbContext db, string entityType, List<int> ids)
    {
        // Types without a case give an empty list, which callers read as no label found. A product
        // reads as "Reference — Name", a serial sale history by the number of its serial.
        return entityType switch
        {
            ImportEntityType.Product => (await db.Products.AsNoTracking().Where(x => ids.Contains(x.Id))
                .Select(x => new { x.Id, x.Reference, x.Name }).ToListAsync()).Select(x => (x.Id, $"{x.Reference} — {x.Name}")).ToList(),
            ImportEntityType.SerialNumber => (await db.SerialNumbers.AsNoTracking().Where(x => ids.Contains(x.Id))
                .Select(x => new { x.Id, x.Numero }).ToListAsync()).Select(x => (x.Id, x.Numero)).ToList(),
            ImportEntityType.Supplier => (await db.Suppliers.AsNoTracking().Where(x => ids.Contains(x.Id))
                .Select(x => new { x.Id, x.Name }).ToListAsync()).Select(x => (x.Id, x.Name)).ToList(),
            ImportEntityType.SupplierContact => (await db.SupplierContacts.AsNoTracking().Where(x => ids.Contains(x.Id))
                .Select(x => new { x.Id, x.Nom }).ToListAsync()).Select(x => (x.Id, x.Nom)).ToList(),
            ImportEntityType.Customer => (await db.Customers.AsNoTracking().Where(x => ids.Contains(x.Id))
                .Select(x => new { x.Id, x.Nom }).ToListAsync()).Select(x => (x.Id, x.Nom)).ToList(),
            ImportEntityType.SerialSaleHistory => (await db.SerialSaleHistories.AsNoTracking().Where(x => ids.Contains(x.Id))
                .Select(x => new { x.Id, x.SerialNumber.Numero }).ToListAsync()).Select(x => (x.Id, x.Numero)).ToList(),
            ImportEntityType.OpeningBalanceItem => (await db.OpeningBalanceItems.AsNoTracking().Where(x => ids.Contains(x.Id))
                .Select(x => new { x.Id, x.Reference }).ToListAsync()).Select(x => (x.Id, x.Reference)).ToList(),
            ImportEntityType.Category => (await db.ProductCategories.AsNoTracking().Where(x => ids.Contains(x.Id))
                .Select(x => new { x.Id, x.Name }).ToListAsync()).Select(x => (x.Id, x.Name)).ToList(),
            ImportEntityType.Unit => (await db.ProductUnits.AsNoTracking().Where(x => ids.Contains(x.Id))
                .Select(x => new { x.Id, x.Name }).ToListAsync()).Select(x => (x.Id, x.Name)).ToList(),
            ImportEntityType.Attribute => (await db.ProductAttributes.AsNoTracking().Where(x => ids.Contains(x.Id))
                .Select(x => new { x.Id, x.Name }).ToListAsync()).Select(x => (x.Id, x.Name)).ToList(),
            ImportEntityType.AttributeValue => (await db.ProductAttributeValues.AsNoTracking().Where(x => ids.Contains(x.Id))
                .Select(x => new { x.Id, x.Name }).ToListAsync()).Select(x => (x.Id, x.Name)).ToList(),
            _ => new List<(int, string)>()
        };
    }

    /// <summary>
    /// Products is the only table with owned child tables; every other table gets an empty array.
    /// </summary>
    private static string[] OwnedTables(string table) => string.Equals(table, "Products", StringComparison.OrdinalIgnoreCase) ? ["ProductVariants", "ProductAttributeLinks"] : Array.Empty<string>();

    /// <summary>Écrit une valeur texte en désactivant son interprétation comme formule Excel.</summary>
    private static void SetText(IXLCell cell, string value)
    {
        // A null value is written as an empty cell text.
        var text = value ?? string.Empty;
        cell.SetValue(text);
        // The quote prefix makes Excel show the text as typed instead of evaluating it, whenever
        // ImportText.IsFormulaLike flags it.
        if (ImportText.IsFormulaLike(text))
            cell.Style.IncludeQuotePrefix = true;
    }
}
