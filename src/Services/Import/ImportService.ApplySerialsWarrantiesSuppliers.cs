/*
 * Applies already-analysed import rows for serial numbers, historical serial sales and suppliers
 * through a shared BatchWriter, whose context, token, clock and journal calls every step uses.
 * Each apply method splits rows into creations and updates, re-reads the targeted entities, and
 * throws ImportException when one has vanished or changed since the analysis. Creations are added
 * in chunks of ChunkSize and saved before journaling, so generated Ids are known, and each chunk
 * ends with FlushAsync given its row count. DescribeHistoricalSerialAsync is a separate read-only
 * lookup that explains why a serial from an imported historical sale cannot be returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Catalog;

namespace Mon_Gestionnaire_Pro.Services.Import;

public static partial class ImportService
{
    // ─── 4.Numéro de série ──────────────────────────────────────────────────

    private static async Task ApplySerialsAsync(BatchWriter w, List<ImportRow> rows)
    {
        var db = w.Db;
        // Only rows marked Create feed the stock path, and their Plan must be a SerialPlan or the
        // cast throws.
        var creations = rows.Where(r => r.Action == ImportRowAction.Create).Select(r => (SerialPlan)r.Plan).ToList();

        // Un article est affecté par stock initial dès lors qu'un mouvement autre que l'entrée de stock
        // initial y a déjà été écrit : le coût moyen devient alors intouchable (§5.1.2.4).
        var productIds = creations.Select(p => p.ProductId).Distinct().ToList();
        // Builds the set of products being created that already have a movement not coded
        // StockInitial; their cost is left untouched below. Products whose only movements are
        // initial stock entries remain eligible.
        var moved = (await db.StockMovements.AsNoTracking()
            .Where(m => productIds.Contains(m.ProductId) && m.MotifCode != "StockInitial")
            .Select(m => m.ProductId).Distinct().ToListAsync(w.Token)).ToHashSet();

        // Grouping by product and variant yields one stock entry and one cost adjustment per pair,
        // rather than one per serial.
        foreach (var group in creations.GroupBy(p => (p.ProductId, p.VariantId)))
        {
            var product = await db.Products.FirstOrDefaultAsync(p => p.Id == group.Key.ProductId, w.Token)
                ?? throw new ImportException("Un produit a été supprimé pendant l'import. Relancez le contrôle.");
            // A variant is loaded only for products flagged HasVariants and must belong to that
            // product; for other products the plan's VariantId is ignored.
            var variant = product.HasVariants
                ? await db.ProductVariants.FirstOrDefaultAsync(v => v.Id == group.Key.VariantId && v.ProductId == product.Id, w.Token)
                  ?? throw new ImportException($"Une variante de « {product.Name} » a été supprimée pendant l'import. Relancez le contrôle.")
                : null;
            var plans = group.ToList();

            // The variant's purchase price takes precedence over the product's when a variant
            // exists.
            var currentCost = variant?.PrixAchat ?? product.PrixAchat;
            var costs = plans.Where(p => p.Cout != null).Select(p => p.Cout!.Value).ToList();
            // The cost is seeded only when the product has no non-initial movement, its current
            // cost is exactly zero and at least one plan carries a cost. Example: costs 10.00,
            // 10.00 and 12.50 average 10.8333, which is stored as 10.83.
            if (!moved.Contains(product.Id) && currentCost == 0m && costs.Count > 0)
            {
                currentCost = Math.Round(costs.Average(), 2);
                if (variant != null) variant.PrixAchat = currentCost; else product.PrixAchat = currentCost;
            }

            // A serial with no cost of its own takes the current cost, or null when that cost is
            // still zero.
            var serials = plans.Select(plan => new SerialNumber
            {
                ProductId = product.Id,
                VariantId = variant?.Id,
                Numero = plan.Numero,
                Statut = "En stock",                         // chaîne exacte (voir convention de code)
                DateAjout = w.Now,
                CoutUnitaireHT = plan.Cout ?? (currentCost > 0m ? currentCost : null),
            }).ToList();

            // La quantité augmente du nombre de numéros créés.
            if (variant != null)
                VariantService.AddQuantity(product, variant, serials.Count);
            else
                product.Quantity += serials.Count;
            product.DateModification = w.Now;

            // Coût de l'entrée en stock : moyenne des coûts des numéros, sinon coût actuel du produit.
            var newCost = serials.Any(s => s.CoutUnitaireHT != null)
                ? Math.Round(serials.Where(s => s.CoutUnitaireHT != null).Average(s => s.CoutUnitaireHT!.Value), 2)
                : currentCost;
            // One initial-stock entry covers the whole group, with a quantity equal to the serial
            // count and SerialStockLabel as its label.
            w.InitialStock(product, serials.Count, SerialStockLabel, newCost, w.Now, variant);
            // The product is journaled as updated because its quantity, modification date and
            // possibly its price changed above.
            w.Updated(nameof(Product), product.Id, db.Entry(product));

            // Each chunk is saved before journaling so that Created receives database-generated
            // Ids, and FlushAsync gets the chunk's row count.
            foreach (var chunk in serials.Chunk(ChunkSize))
            {
                db.SerialNumbers.AddRange(chunk);
                await w.SaveAsync();                         // les Id sont connus : EntityId exact au journal
                foreach (var s in chunk) w.Created(nameof(SerialNumber), s.Id);
                await w.FlushAsync(chunk.Length);
            }
        }

        // Updates only touch the unit cost of existing serials, which are loaded by Id one chunk
        // at a time.
        foreach (var chunk in rows.Where(r => r.Action == ImportRowAction.Update).Select(r => (SerialPlan)r.Plan).Chunk(ChunkSize))
        {
            var ids = chunk.Select(p => p.ExistingId!.Value).ToList();
            var byId = await db.SerialNumbers.Where(s => ids.Contains(s.Id)).ToDictionaryAsync(s => s.Id, w.Token);
            foreach (var plan in chunk)
            {
                // A serial that was deleted or is no longer « En stock » aborts the whole import,
                // because the analysis no longer matches the database.
                if (!byId.TryGetValue(plan.ExistingId!.Value, out var s) || s.Statut != "En stock")
                    throw new ImportException($"Le numéro de série « {plan.Numero} » a changé pendant l'import. Relancez le contrôle.");
                s.CoutUnitaireHT = plan.Cout;               // null = coût effacé, voulu par l'opérateur
                w.Updated(nameof(SerialNumber), s.Id, db.Entry(s));
            }
            await w.FlushAsync(chunk.Length);               // aucun stock, aucun mouvement (§5.1.2.5)
        }
    }

    // ─── 3.SAV ──────────────────────────────────────────────────────────────

    private static async Task ApplyWarrantiesAsync(BatchWriter w, ImportAnalysis analysis, List<ImportRow> rows)
    {
        var db = w.Db;
        // Every row is cast to WarrantyPlan; creation and update are told apart further down by
        // ExistingHistoryId, not by the row Action.
        var plans = rows.Select(r => (WarrantyPlan)r.Plan).ToList();

        // Client créé : la vente historique référence le client ajouté dans ce même import.
        var customerIds = new Dictionary<string, int>(StringComparer.Ordinal);
        // Keys prefixed « new: » refer to customers created by this import, and only those
        // actually used by a plan are created.
        var wanted = plans.Select(p => p.CustomerKey).Where(k => k.StartsWith("new:", StringComparison.Ordinal)).ToHashSet(StringComparer.Ordinal);
        var newCustomers = analysis.NewCustomers.Where(c => wanted.Contains(c.Key)).ToList();
        if (newCustomers.Count > 0)
        {
            var created = newCustomers.Select(c => new Customer
            {
                Nom = c.Name, Telephone = c.Telephone,
            }).ToList();
            db.Customers.AddRange(created);
            await w.SaveAsync();
            // created was built from newCustomers in the same order, so index i pairs each
            // analysis key with its generated Id.
            for (var i = 0; i < created.Count; i++)
            {
                customerIds[newCustomers[i].Key] = created[i].Id;
                w.Created(nameof(Customer), created[i].Id);
            }
            // Customer creation flushes with a count of 0, since it handles no import row of its
            // own.
            await w.FlushAsync(0);
        }

        // An empty key means no customer, and a « new: » key maps to the Id created above. Any
        // other key is parsed as an existing customer Id, and int.Parse throws if it is not
        // numeric.
        int? CustomerOf(WarrantyPlan plan) => plan.CustomerKey == "" ? null
            : plan.CustomerKey.StartsWith("new:", StringComparison.Ordinal) ? customerIds.GetValueOrDefault(plan.CustomerKey)
            : int.Parse(plan.CustomerKey);

        // Création : le numéro de série (« Vendu ») puis la ligne d'historique liée via SerialNumberId.
        foreach (var chunk in plans.Where(p => p.ExistingHistoryId == null).Chunk(ChunkSize))
        {
            // Serials are created directly as « Vendu » and dated with the sale date, with no
            // quantity change or stock movement, unlike ApplySerialsAsync.
            var serials = chunk.Select(plan => new SerialNumber
            {
                ProductId = plan.ProductId, VariantId = plan.VariantId,
                Numero = plan.Numero, Statut = "Vendu", DateAjout = plan.Date,
            }).ToList();
            db.SerialNumbers.AddRange(serials);
            await w.SaveAsync();                             // Id du numéro connus : EntityId exact

            // Histories need the serial Ids from the previous save, hence two saves per chunk.
            var histories = new List<SerialSaleHistory>(chunk.Length);
            for (var i = 0; i < chunk.Length; i++)
            {
                w.Created(nameof(SerialNumber), serials[i].Id);
                histories.Add(new SerialSaleHistory
                {
                    SerialNumberId = serials[i].Id, DateVente = chunk[i].Date, CustomerId = CustomerOf(chunk[i]),
                    FactureOrigine = chunk[i].Facture, Source = "Import",
                });
            }
            db.SerialSaleHistories.AddRange(histories);
            await w.SaveAsync();
            foreach (var h in histories) w.Created(nameof(SerialSaleHistory), h.Id);
            await w.FlushAsync(chunk.Length);
        }

        // Mise à jour : client, date et facture uniquement — jamais le statut.
        foreach (var chunk in plans.Where(p => p.ExistingHistoryId != null).Chunk(ChunkSize))
        {
            // Histories are reloaded by Id for the update; the linked serial number itself is
            // neither reloaded nor changed.
            var ids = chunk.Select(p => p.ExistingHistoryId!.Value).ToList();
            var byId = await db.SerialSaleHistories.Where(h => ids.Contains(h.Id)).ToDictionaryAsync(h => h.Id, w.Token);
            foreach (var plan in chunk)
            {
                if (!byId.TryGetValue(plan.ExistingHistoryId!.Value, out var h))
                    throw new ImportException($"La vente historique du numéro « {plan.Numero} » a été supprimée pendant l'import. Relancez le contrôle.");
                h.DateVente = plan.Date;
                h.CustomerId = CustomerOf(plan);
                h.FactureOrigine = plan.Facture;
                w.Updated(nameof(SerialSaleHistory), h.Id, db.Entry(h));
            }
            await w.FlushAsync(chunk.Length);
        }
    }

    // ─── 2.Fournisseurs ─────────────────────────────────────────────────────

    private static async Task ApplySuppliersAsync(BatchWriter w, List<ImportRow> rows)
    {
        var db = w.Db;
        // Each supplier creation gets a creation date, its fields from ImportApply.Supplier and a
        // logo background colour derived from its name.
        var creations = rows.Where(r => r.Action == ImportRowAction.Create).Select(r => (SupplierPlan)r.Plan).ToList();
        foreach (var chunk in creations.Chunk(ChunkSize))
        {
            var created = new List<Supplier>(chunk.Length);
            foreach (var plan in chunk)
            {
                var s = new Supplier { DateCreation = w.Now };
                ImportApply.Supplier(plan, s);
                // The colour is computed after ImportApply.Supplier so that it uses the imported
                // name.
                s.LogoBg = SupplierAvatarColor.For(s.Name);
                created.Add(s);
            }
            db.Suppliers.AddRange(created);
            await w.SaveAsync();                             // Id des fournisseurs connus : EntityId exact
            var contacts = new List<SupplierContact>();
            // created and chunk share indices, so created[i] is the supplier for plan chunk[i].
            for (var i = 0; i < chunk.Length; i++)
            {
                w.Created(nameof(Supplier), created[i].Id);
                if (chunk[i].Contact != null)
                {
                    // A plan with contact data yields exactly one contact, marked principal.
                    var c = new SupplierContact { SupplierId = created[i].Id, EstPrincipal = true };
                    ImportApply.Contact(chunk[i], c);
                    contacts.Add(c);
                }
            }
            if (contacts.Count > 0)
            {
                db.SupplierContacts.AddRange(contacts);
                await w.SaveAsync();
                foreach (var c in contacts) w.Created(nameof(SupplierContact), c.Id);
            }
            await w.FlushAsync(chunk.Length);
        }

        foreach (var chunk in rows.Where(r => r.Action == ImportRowAction.Update).Select(r => (SupplierPlan)r.Plan).Chunk(ChunkSize))
        {
            var ids = chunk.Select(p => p.ExistingId!.Value).ToList();
            var suppliers = await db.Suppliers.Where(s => ids.Contains(s.Id)).ToDictionaryAsync(s => s.Id, w.Token);
            // For each supplier, the contact to update is the principal one, or else the one with
            // the lowest Id. True sorts after false, so descending order puts the principal
            // contact first.
            var contactsBySupplier = (await db.SupplierContacts.Where(c => ids.Contains(c.SupplierId)).ToListAsync(w.Token))
                .GroupBy(c => c.SupplierId).ToDictionary(g => g.Key, g => g.OrderByDescending(c => c.EstPrincipal).ThenBy(c => c.Id).First());
            var contacts = new List<SupplierContact>();
            foreach (var plan in chunk)
            {
                if (!suppliers.TryGetValue(plan.ExistingId!.Value, out var s))
                    throw new ImportException($"Le fournisseur « {plan.Name} » a été supprimé pendant l'import. Relancez le contrôle.");
                ImportApply.Supplier(plan, s);
                w.Updated(nameof(Supplier), s.Id, db.Entry(s));
                // An existing contact is updated even when plan.Contact is null, while a new
                // contact is only added when the plan has contact data.
                if (contactsBySupplier.TryGetValue(s.Id, out var contact))
                {
                    ImportApply.Contact(plan, contact);
                    w.Updated(nameof(SupplierContact), contact.Id, db.Entry(contact));
                }
                else if (plan.Contact != null)
                {
                    var c = new SupplierContact { SupplierId = s.Id, EstPrincipal = true };
                    ImportApply.Contact(plan, c);
                    contacts.Add(c);
                }
            }
            if (contacts.Count > 0)
            {
                db.SupplierContacts.AddRange(contacts);
                await w.SaveAsync();
                foreach (var c in contacts) w.Created(nameof(SupplierContact), c.Id);
            }
            await w.FlushAsync(chunk.Length);
        }
    }

    /// <summary>
    /// Explique pourquoi un numéro de série absent des ventes n'est pas retournable : il vient d'une
    /// vente historique importée (garanties historiques). Null si le numéro n'y figure pas.
    /// </summary>
    public static async Task<string?> DescribeHistoricalSerialAsync(global::Mon_Gestionnaire_Pro.Data.AppDbContext db, string numero)
    {
        // Null or whitespace-only input returns null before any query, and matching uses the
        // trimmed number with exact equality.
        var q = numero?.Trim();
        if (string.IsNullOrEmpty(q)) return null;
        // When a number has several histories, the most recent sale date wins; the serial is
        // included only so the query can filter on its Numero.
        var history = await db.SerialSaleHistories.AsNoTracking()
            .Include(h => h.SerialNumber)
            .Where(h => h.SerialNumber != null && h.SerialNumber.Numero == q)
            .OrderByDescending(h => h.DateVente)
            .FirstOrDefaultAsync();
        if (history == null) return null;
        return $"Le numéro de série « {q} » provient d'une vente historique importée (facture {history.FactureOrigine}, " +
               $"du {(global::Mon_Gestionnaire_Pro.Common.AppConfig.FormatDate(history.DateVente))}) : il n'est pas retournable en caisse.";
    }
}
