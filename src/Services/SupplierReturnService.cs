/*
 * Implements the supplier-return workflows over the EF Core context: sending goods back,
 * cancelling a sent return, recording the supplier's credit note, recording a refund the supplier
 * pays, and scrapping defective items. Each write method takes an optional context that it leaves
 * open, or creates and disposes its own. It checks the user's permission and the request, opens a
 * transaction, updates stock, serial statuses and documents, saves, adds outbox or accounting
 * entries, commits, then requests snapshot refreshes and logs. A return leaves "Envoye" either for
 * "Annule" (cancelled) or for "AvoirEnregistre" (credit note recorded), so only one of the two can
 * happen. Unallocated credit left on credit notes is later drawn down by refunds through
 * ConsumeCreditAsync.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Cloud;
using Mon_Gestionnaire_Pro.Services.Catalog;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>Retours fournisseur : déstockage, numéros de série, crédit fournisseur, remboursements reçus et rebut d'articles défectueux.
/// Code métier pur (sans interface graphique) — testable avec une base SQLite en mémoire.</summary>
public static class SupplierReturnService
{
    // ------------------------------------------------------------------
    // Lecture seule
    // ------------------------------------------------------------------

    /// <summary>Coût unitaire pour l'estimation de valeur d'un retour : dernier coût réel de ce produit dans une réception
    /// d'achat de ce fournisseur, ou, à défaut, le PUMP actuel.</summary>
    public static async Task<decimal> GetEstimatedUnitCostAsync(AppDbContext db, Product product, int supplierId)
    {
        // The query keeps only reception lines whose purchase line is this product and whose order
        // belongs to this supplier, and takes the one with the most recent DateReception. The cast
        // to decimal? makes FirstOrDefaultAsync return null when nothing matches, not 0, so a
        // missing history can be told apart from a recorded cost of zero.
        var lastReal = await db.PurchaseReceptionLines.AsNoTracking()
            .Where(rl => rl.PurchaseLine != null && rl.PurchaseLine.ProductId == product.Id
                         && rl.Reception != null && rl.Reception.PurchaseOrder != null
                         && rl.Reception.PurchaseOrder.SupplierId == supplierId)
            .OrderByDescending(rl => rl.Reception.DateReception)
            .Select(rl => (decimal?)rl.PurchaseLine.CoutUnitaireHT)
            .FirstOrDefaultAsync();

        // Example: if the latest matching reception cost 4500, that is used. If this supplier
        // never delivered the product, the current PrixAchat is used instead.
        return lastReal ?? product.PrixAchat;
    }

    /// <summary>Crédit fournisseur encore non imputé (avoirs enregistrés − affectations déjà consommées).</summary>
    public static async Task<decimal> GetUnallocatedCreditAsync(AppDbContext db, int supplierId)
    {
        // Only each note's remaining CreditNonImpute is read. This field is lowered both by
        // allocations to debts and by refunds, so the sum is the credit still available.
        var notes = await db.SupplierCreditNotes.AsNoTracking()
            .Where(c => c.SupplierId == supplierId)
            .Select(c => c.CreditNonImpute)
            .ToListAsync();

        // The sum is done in memory. A supplier with no credit notes gets 0.
        return notes.Sum();
    }

    /// <summary>Crédit encore non imputé de CHAQUE fournisseur (seuls les fournisseurs au crédit positif).</summary>
    public static async Task<Dictionary<int, decimal>> GetUnallocatedCreditsAsync(AppDbContext db)
    {
        // Rows are grouped in memory after loading, and suppliers whose total is zero or negative
        // are dropped. Example: notes of 3000 and 0 for supplier 4 and a single 0 note for
        // supplier 7 give {4: 3000}. A supplier missing from the dictionary has no usable credit.
        var rows = await db.SupplierCreditNotes.AsNoTracking()
            .Select(c => new { c.SupplierId, c.CreditNonImpute })
            .ToListAsync();
        return rows.GroupBy(c => c.SupplierId)
            .Select(g => new { SupplierId = g.Key, Credit = g.Sum(c => c.CreditNonImpute) })
            .Where(x => x.Credit > 0)
            .ToDictionary(x => x.SupplierId, x => x.Credit);
    }

    /// <summary>Affecte un montant de crédit fournisseur non imputé, du plus ancien au plus récent — ne fait qu'ajuster
    /// <see cref="SupplierCreditNote.CreditNonImpute"/>/<see cref="SupplierCreditNote.MontantImpute"/> en mémoire, SANS sauvegarder
    /// (l'appelant doit le faire, ce qui permet de l'utiliser à l'intérieur d'une transaction plus large).
    /// Quand <paramref name="countsAsImputation"/> est faux, seul le solde non imputé baisse : c'est le remboursement
    /// reçu du fournisseur, distinct du paiement de ses factures (règle fonctionnelle).</summary>
    internal static async Task<SupplierCreditNote?> ConsumeCreditAsync(AppDbContext db, int supplierId, decimal amount, bool countsAsImputation)
    {
        // The entities are loaded with tracking, so the in-place changes below are persisted by
        // the caller's SaveChanges. Notes are ordered by Date, then by Id when dates are equal, so
        // older credit is used first.
        var credits = (await db.SupplierCreditNotes.Where(c => c.SupplierId == supplierId).ToListAsync())
            .Where(c => c.CreditNonImpute > 0).OrderBy(c => c.Date).ThenBy(c => c.Id).ToList();
        // Asking for more than the total remaining credit throws before any note is changed. This
        // lets the caller's transaction roll back without partial updates.
        if (amount > credits.Sum(c => c.CreditNonImpute))
            throw new InvalidOperationException($"Le montant ({AppConfig.FormatAmount(amount)}) dépasse le crédit fournisseur non imputé ({AppConfig.FormatAmount(credits.Sum(c => c.CreditNonImpute))}).");

        // Only notes that actually gave an amount are added here. The loop stops once nothing
        // remains, and every note in the list has a positive CreditNonImpute.
        var consumed = new List<SupplierCreditNote>();
        decimal remaining = amount;
        foreach (var credit in credits)
        {
            if (remaining <= 0) break;
            // Example: notes with 3000 and 5000 remaining and amount 4000. The first gives 3000
            // and drops to 0, then the second gives 1000 and drops to 4000.
            var take = Math.Min(remaining, credit.CreditNonImpute);
            credit.CreditNonImpute -= take;
            // When countsAsImputation is false (the refund path), MontantImpute stays unchanged
            // and only the remaining credit shrinks.
            if (countsAsImputation) credit.MontantImpute += take;
            remaining -= take;
            consumed.Add(credit);
        }
        // The note is returned only when exactly one was used. In the example above, two notes
        // were used, so the result is null and the caller links the refund to no single note.
        return consumed.Count == 1 ? consumed[0] : null;
    }

    // ------------------------------------------------------------------
    // Retour fournisseur
    // ------------------------------------------------------------------

    /// <summary>Envoie un retour au fournisseur : sort les quantités/numéros de série et écrit les mouvements de stock.
    /// Une seule transaction de base : tout réussit ou rien n'est modifié.</summary>
    public static async Task<SupplierReturn> CreateReturnAsync(SupplierReturnRequest request, User currentUser, AppDbContext? existingDb = null)
    {
        // Every check up to the context creation runs before any database work. A rejected request
        // therefore opens no connection and no transaction.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(currentUser);
        if (!currentUser.CanCreateSupplierReturns)
            throw new UnauthorizedAccessException("Seuls l'administrateur et le profil Stock peuvent envoyer un retour fournisseur.");
        // The motif must be one of the values in SupplierReturnMotif.All. The "Autre" motif also
        // requires a non-blank comment.
        if (!SupplierReturnMotif.All.Contains(request.Motif))
            throw new InvalidOperationException("Choisissez le motif du retour.");
        if (request.Motif == "Autre" && string.IsNullOrWhiteSpace(request.Commentaire))
            throw new InvalidOperationException("Un commentaire est obligatoire pour le motif « Autre ».");
        // Lines with no quantity and no serial numbers are dropped silently. The request fails
        // only if nothing is left after that.
        var inputs = request.Lines.Where(l => l.Quantite > 0 || l.SerialNumberIds.Count > 0).ToList();
        if (inputs.Count == 0) throw new InvalidOperationException("Ajoutez au moins un article à retourner.");
        if (inputs.Any(l => l.Source != "EnStock" && l.Source != "Defectueux"))
            throw new InvalidOperationException("Source du retour inconnue.");

        // When the caller passes a context, it keeps ownership and ownedDb is null, so nothing is
        // disposed here. Otherwise the new context is disposed when the method exits.
        await using var ownedDb = existingDb == null ? new AppDbContext() : null;
        var db = existingDb ?? ownedDb!;
        // Every write below, including the outbox entries, goes through this transaction. An
        // exception before the commit leaves it uncommitted.
        await using var tx = await db.Database.BeginNestableTransactionAsync();

        var supplier = await db.Suppliers.FindAsync(request.SupplierId)
                       ?? throw new InvalidOperationException("Fournisseur introuvable.");
        // A ReceptionId that matches no reception yields the default 0 from FirstOrDefaultAsync.
        // That fails the comparison for any supplier whose Id is not 0.
        if (request.ReceptionId is not null &&
            await db.PurchaseReceptions.Where(r => r.Id == request.ReceptionId.Value)
                .Select(r => r.PurchaseOrder.SupplierId).FirstOrDefaultAsync() != supplier.Id)
            throw new InvalidOperationException("La réception d'origine n'appartient pas à ce fournisseur.");

        var now = DateTime.Now;
        // The return is numbered from the current year and starts in status "Envoye". Cancellation
        // and credit-note registration both require this status.
        var supplierReturn = new SupplierReturn
        {
            Numero = AppDbContext.GetNextSupplierReturnNumber(db, now.Year),
            SupplierId = supplier.Id,
            Date = now,
            Motif = request.Motif,
            Commentaire = string.IsNullOrWhiteSpace(request.Commentaire) ? null : request.Commentaire.Trim(),
            ReceptionId = request.ReceptionId,
            Statut = "Envoye",
            UserId = currentUser.Id,
            Notes = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim(),
        };

        // usedSerials covers the whole request, not one line. A serial listed twice, even under
        // two different lines, makes Add return false and is rejected.
        var usedSerials = new HashSet<int>();
        var stockMovements = new List<StockMovement>();
        foreach (var input in inputs)
        {
            var product = await db.Products.FindAsync(input.ProductId)
                          ?? throw new InvalidOperationException("Produit introuvable.");
            if (!product.IsStocked)
                throw new InvalidOperationException($"« {product.Name} » est un {ProductItemType.Label(product.ItemType).ToLowerInvariant()} : il n'a pas de stock à retourner au fournisseur.");
            bool fromStock = input.Source == "EnStock";
            // stockOuts collects quantities per variant for this product, so several serials of
            // the same variant become one stock movement. lotChoices is filled only on the
            // non-serial path.
            var stockOuts = new Dictionary<ProductVariant, decimal>();
            var lotChoices = new Dictionary<ProductVariant, int>();

            if (product.TracksSerialNumbers)
            {
                // Les numéros de série se choisissent un par un, sans quantité.
                if (input.SerialNumberIds.Count == 0)
                    throw new InvalidOperationException("Choisissez les numéros de série de « " + product.Name + " » à retourner.");
                // The serial's current status must match the line's source, as given by
                // SerialStatusFor. A serial already returned or scrapped no longer has that
                // status.
                string expected = SupplierReturnSource.SerialStatusFor(input.Source);
                foreach (var serialId in input.SerialNumberIds)
                {
                    var serial = await db.SerialNumbers.FindAsync(serialId);
                    if (serial == null || serial.ProductId != product.Id || serial.Statut != expected || !usedSerials.Add(serialId))
                        throw new InvalidOperationException($"Un numéro de série de « {product.Name} » n'est pas (ou plus) au statut « {expected} ».");
                    // Each serial becomes its own line with quantity 1. Its estimated cost comes
                    // from the serial's own cost, based on the variant's cost, instead of the
                    // reception lookup.
                    serial.Statut = "Retourné fournisseur";
                    var variant = await VariantService.ResolveAsync(db, product, serial.VariantId);
                    supplierReturn.Lines.Add(new SupplierReturnLine
                    {
                        ProductId = product.Id, VariantId = variant.Id, SerialNumberId = serial.Id,
                        Quantite = 1, Source = input.Source,
                        CoutUnitaireHTEstime = serial.CoutEffectif(VariantService.Cost(product, variant)),
                        TauxTVA = product.TauxTva,
                    });
                    // Defective serials only change status here. They come from defective stock,
                    // not from available stock, so they add no stock movement.
                    if (fromStock) stockOuts[variant] = stockOuts.GetValueOrDefault(variant) + 1;
                }
            }
            else
            {
                var variant0 = await VariantService.ResolveAsync(db, product, input.VariantId);
                // Available stock is used for "EnStock". For "Defectueux", the defective count is
                // read from the variant when the product has variants, or from the product itself
                // otherwise.
                decimal available = fromStock ? VariantService.Available(product, variant0)
                                              : (product.HasVariants ? variant0.StockDefectueux : product.StockDefectueux);
                // Example: requesting 4 when 3 are available throws, with both figures shown in
                // the message. A zero or negative quantity is rejected the same way.
                if (input.Quantite <= 0 || input.Quantite > available)
                    throw new InvalidOperationException($"Quantité invalide pour « {product.Name} » : {Qty.Format(input.Quantite)} demandé(s), {Qty.Format(available)} disponible(s) ({SupplierReturnSource.Display(input.Source)}).");
                // The quantity may not have more decimals than the product's DecimalesQuantite.
                // For instance, 1.5 is rejected for a product counted in whole units.
                if (Qty.ExceedsDecimals(input.Quantite, product.DecimalesQuantite))
                    throw new InvalidOperationException(Qty.DecimalsError(product.Name, product.UniteMesure, product.DecimalesQuantite));
                supplierReturn.Lines.Add(new SupplierReturnLine
                {
                    ProductId = product.Id, VariantId = variant0.Id,
                    Quantite = input.Quantite, Source = input.Source,
                    CoutUnitaireHTEstime = product.HasVariants ? variant0.PrixAchat : await GetEstimatedUnitCostAsync(db, product, supplier.Id),
                    TauxTVA = product.TauxTva,
                });
                // A defective non-serial return lowers only the defective count, with no stock
                // movement. An "EnStock" return is queued in stockOuts for the loop below.
                if (!fromStock)
                    VariantService.AddDefective(product, variant0, -input.Quantite);
                else
                {
                    stockOuts[variant0] = input.Quantite;
                    if (input.LotId is int chosenLot) lotChoices[variant0] = chosenLot;
                }
            }

            // Available stock is checked again per variant, against the quantity summed across
            // serials, just before it is lowered. Each variant gets one negative movement labelled
            // with the return number and supplier name.
            foreach (var (variant, qty) in stockOuts)
            {
                decimal stock = VariantService.Available(product, variant);
                if (qty > stock)
                    throw new InvalidOperationException($"Stock insuffisant pour « {VariantService.LineName(product, variant)} ». Disponible : {Qty.Format(stock)}.");
                VariantService.AddQuantity(product, variant, -qty);
                decimal signed = -qty;
                string label = "Retour fournisseur " + supplierReturn.Numero + " — " + supplier.Name;
                // The source Id is null because the return has no Id before the first save. A lot
                // is passed only when the product tracks lots and a lot was chosen for this
                // variant; otherwise Record receives null lots.
                stockMovements.Add(StockMovementService.Record(db, product, signed, "RetourFournisseur", label, "SupplierReturn", null, supplierReturn.Numero,
                    currentUser.Id, null, now, variant: variant,
                    lots: product.TracksLots && lotChoices.TryGetValue(variant, out int altId)
                        ? new[] { LotPick.Existing(altId, qty) } : null));
            }
        }

        db.SupplierReturns.Add(supplierReturn);
        // The first save inserts the return, its lines and the movements, which gives the return
        // its Id. The loop below then links each movement to that Id.
        await db.SaveChangesAsync();
        foreach (var m in stockMovements) m.SourceId = supplierReturn.Id;   // Id connu seulement après la sauvegarde
        await db.SaveChangesAsync();
        // Product and variant are read back untracked, after the saves, to build one
        // "stock.adjusted" outbox entry per movement. A movement whose product cannot be read gets
        // no entry.
        foreach (var m in stockMovements)
        {
            var prod = await db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == m.ProductId);
            var variant = m.VariantId == null ? null : await db.ProductVariants.AsNoTracking().FirstOrDefaultAsync(v => v.Id == m.VariantId.Value);
            if (prod != null)
                await CloudOutbox.RecordAsync(db, "stock.adjusted",
                    () => Task.FromResult<object>(CloudPayloads.StockMovementAdjusted(
                        supplierReturn.Numero, now, prod, variant, m.Variation,
                        "Retour fournisseur", supplier.Name + " — " + supplierReturn.Motif, m.PrixAchatUnitaire,
                        currentUser.Id, currentUser.Nom)), aggregateDate: now);
        }
        // The commit comes after the outbox entries are added through the same context. The
        // snapshot refresh request and the log happen only once the commit has succeeded.
        await tx.CommitAsync();
        CloudSync.RequestSnapshotRefresh(new[] { "dashboard", "stock", "payables" }, new[] { "income_statement_monthly", "trial_balance_monthly" });
        LoggerService.Log("RETOURS_FOURNISSEURS", $"Retour {supplierReturn.Numero} envoyé à {supplier.Name} ({supplierReturn.NombreArticles} article(s), motif : {supplierReturn.Motif}) par {currentUser.Nom} (#{currentUser.Id}).");
        return supplierReturn;
    }

    // ------------------------------------------------------------------
    // Annulation d'un retour envoyé (re-stockage) — tant qu'aucun avoir n'a été enregistré
    // ------------------------------------------------------------------

    public static async Task<SupplierReturn> CancelReturnAsync(int returnId, User currentUser, AppDbContext? existingDb = null)
    {
        // Only a return still in "Envoye" can be cancelled. Once a credit note is recorded the
        // status becomes "AvoirEnregistre", so stock can no longer be restored through this path.
        ArgumentNullException.ThrowIfNull(currentUser);
        if (!currentUser.CanCancelSupplierReturns)
            throw new UnauthorizedAccessException("Seuls l'administrateur et le profil Stock peuvent annuler un retour fournisseur.");

        await using var ownedDb = existingDb == null ? new AppDbContext() : null;
        var db = existingDb ?? ownedDb!;
        await using var tx = await db.Database.BeginNestableTransactionAsync();

        var supplierReturn = await db.SupplierReturns.Include(r => r.Supplier).Include(r => r.Lines)
                                 .FirstOrDefaultAsync(r => r.Id == returnId)
                             ?? throw new InvalidOperationException("Retour fournisseur introuvable.");
        if (supplierReturn.Statut != "Envoye")
            throw new InvalidOperationException("Seul un retour au statut « Envoyé » peut être annulé.");
        var now = DateTime.Now;

        // Lines are processed per product. A product that can no longer be found is skipped, and
        // the return is still marked cancelled.
        foreach (var group in supplierReturn.Lines.GroupBy(l => l.ProductId))
        {
            var product = await db.Products.FindAsync(group.Key);
            if (product == null) continue;

            // a) numéros de série : statut d'origine rétabli ; lignes « Défectueux » sans série : stock défectueux rétabli.
            foreach (var l in group)
            {
                var variant = await VariantService.ResolveAsync(db, product, l.VariantId);
                if (l.SerialNumberId != null)
                {
                    var serial = await db.SerialNumbers.FindAsync(l.SerialNumberId.Value);
                    // The serial gets back the status that matches its line's source, the status
                    // it had to have when the return was created.
                    if (serial != null) serial.Statut = SupplierReturnSource.SerialStatusFor(l.Source);
                }
                else if (l.Source == "Defectueux")
                    VariantService.AddDefective(product, variant, l.Quantite);
            }

            // b) remise en stock des lignes « En stock », ventilée par déclinaison.
            foreach (var variantGroup in group.Where(l => l.Source == "EnStock").GroupBy(l => l.VariantId))
            {
                decimal backToStock = variantGroup.Sum(l => l.Quantite);
                // A group whose quantities sum to zero or less is skipped and records no movement.
                if (backToStock <= 0) continue;
                var variant = await VariantService.ResolveAsync(db, product, variantGroup.Key);
                VariantService.AddQuantity(product, variant, backToStock);
                string label = "Annulation du retour fournisseur " + supplierReturn.Numero;

                List<LotPick>? lotPicks = null;
                if (product.TracksLots)
                {
                    // For lot-tracked products, the original negative movements of this return and
                    // variant are found through the SourceId set after the first save at creation.
                    // Their lot picks are then reversed.
                    var originalIds = await db.StockMovements
                        .Where(m => m.SourceType == "SupplierReturn"
                                    && m.SourceId == supplierReturn.Id
                                    && m.VariantId == variant.Id
                                    && m.Variation < 0)
                        .Select(m => m.Id)
                        .ToListAsync();
                    lotPicks = new List<LotPick>();
                    // A null result from ReversePicksAsync counts as no picks, not as an error.
                    foreach (int originalId in originalIds)
                        lotPicks.AddRange(await LotService.ReversePicksAsync(db, originalId) ?? new List<LotPick>());

                    // Détail de lot incomplet : le stock revient par une régularisation.
                    if (lotPicks.Sum(p => p.Quantity) != backToStock)
                        lotPicks = LotService.RegularizationPick(backToStock, now).ToList();
                }

                // The movement is positive and already carries the return's Id, because the return
                // existed before cancellation.
                StockMovementService.Record(
                    db, product, backToStock, "RetourFournisseur", label,
                    "SupplierReturn", supplierReturn.Id, supplierReturn.Numero,
                    currentUser.Id, null, now, variant: variant,
                    lots: lotPicks);
                await CloudOutbox.RecordAsync(db, "stock.adjusted",
                    () => Task.FromResult<object>(CloudPayloads.StockMovementAdjusted(
                        supplierReturn.Numero, now, product, variant, backToStock,
                        "Annulation retour fournisseur", label, product.HasVariants ? variant.PrixAchat : product.PrixAchat,
                        currentUser.Id, currentUser.Nom)), aggregateDate: now);
            }
        }

        // The status change and every stock change are saved together and committed in one step.
        supplierReturn.Statut = "Annule";
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        CloudSync.RequestSnapshotRefresh(new[] { "dashboard", "stock", "payables" }, new[] { "income_statement_monthly", "trial_balance_monthly" });
        LoggerService.Log("RETOURS_FOURNISSEURS", $"Retour {supplierReturn.Numero} annulé par {currentUser.Nom} (#{currentUser.Id}) : stock et numéros de série restaurés.");
        return supplierReturn;
    }

    // ------------------------------------------------------------------
    // Aide pour l'écran : montants de chaque ligne et aperçu de l'écriture
    // ------------------------------------------------------------------

    public static (decimal MontantTVA, decimal MontantTTC) ComputeLineAmounts(decimal montantHT, decimal tauxTVA)
    {
        // Rounding is to whole units, and decimal.Round with no mode rounds halves to even.
        // Example: HT 1000 at 18 gives 180 VAT and 1180 TTC, while HT 25 at 10 gives 2.5, which
        // rounds to 2, so TTC is 27.
        decimal tva = decimal.Round(montantHT * (tauxTVA / 100m));
        return (tva, montantHT + tva);
    }

    /// <summary>
    /// The preview reads the same settings accounts as the posting. Where an account is missing
    /// from the chart, the raw account number is shown instead of its name.
    /// </summary>
    public static async Task<List<EntryPreviewLine>> PreviewCreditNoteEntryAsync(AppDbContext db, decimal totalHT, decimal totalTVA, string supplierName)
    {
        var settings = await AccountingService.GetSettingsAsync(db);
        var accounts = await db.Accounts.AsNoTracking()
            .Where(a => a.Numero == settings.CompteFournisseur || a.Numero == settings.CompteAchats || a.Numero == settings.CompteTvaDeductible)
            .ToDictionaryAsync(a => a.Numero, a => a.DisplayCodeAndName);
        string Label(string numero) => accounts.TryGetValue(numero, out var name) ? name : numero;

        var lines = new List<EntryPreviewLine>
        {
            new() { Compte = Label(settings.CompteFournisseur), Libelle = "Avoir " + supplierName, Debit = totalHT + totalTVA },
            new() { Compte = Label(settings.CompteAchats), Libelle = "Retour de marchandises", Credit = totalHT },
        };
        if (totalTVA > 0)
            lines.Add(new() { Compte = Label(settings.CompteTvaDeductible), Libelle = "TVA récupérable à reverser", Credit = totalTVA });
        return lines;
    }

    // ------------------------------------------------------------------
    // Enregistrement d'un avoir fournisseur
    // ------------------------------------------------------------------

    public static async Task<SupplierCreditNote> RegisterCreditNoteAsync(SupplierCreditNoteRequest request, User currentUser, AppDbContext? existingDb = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(currentUser);
        if (!currentUser.CanRecordSupplierCreditNotes)
            throw new UnauthorizedAccessException("Seuls l'administrateur et le comptable peuvent enregistrer un avoir fournisseur.");
        // A null supplier number is treated as empty and rejected. The trimmed value is what is
        // stored and checked for duplicates.
        string numeroFournisseur = (request.NumeroFournisseur ?? string.Empty).Trim();
        if (numeroFournisseur.Length == 0) throw new InvalidOperationException("Le numéro de l'avoir du fournisseur est obligatoire.");
        // Each line must be a whole amount of 0 or more. A zero line is allowed, but the total TTC
        // must be positive further down.
        if (request.Lines.Any(l => l.MontantHT < 0 || l.MontantHT != decimal.Round(l.MontantHT)))
            throw new InvalidOperationException("Les montants doivent être des nombres entiers de FCFA, positifs ou nuls.");

        await using var ownedDb = existingDb == null ? new AppDbContext() : null;
        var db = existingDb ?? ownedDb!;
        await using var tx = await db.Database.BeginNestableTransactionAsync();

        var supplierReturn = await db.SupplierReturns
                .Include(r => r.Supplier)
                .Include(r => r.Lines)
                .Include(r => r.CreditNote)
                .FirstOrDefaultAsync(r => r.Id == request.ReturnId)
            ?? throw new InvalidOperationException("Retour fournisseur introuvable.");
        // Including CreditNote lets this check enforce one credit note per return. A cancelled
        // return is refused as well.
        if (supplierReturn.Statut != "Envoye" || supplierReturn.CreditNote != null)
            throw new InvalidOperationException("Un avoir ne peut être enregistré que sur un retour au statut « Envoyé » (un seul avoir par retour).");
        var supplier = supplierReturn.Supplier ?? throw new InvalidOperationException("Fournisseur introuvable.");
        // The supplier's own document number must be unique for that supplier. The same number
        // from another supplier is accepted.
        if (await db.SupplierCreditNotes.AnyAsync(c => c.SupplierId == supplier.Id && c.NumeroFournisseur == numeroFournisseur))
            throw new InvalidOperationException("L'avoir n° " + numeroFournisseur + " est déjà enregistré pour ce fournisseur.");
        // Every request line must point to a line of this return. Return lines with no request
        // line are kept further down with an amount of 0.
        if (request.Lines.Any(l => supplierReturn.Lines.All(rl => rl.Id != l.ReturnLineId)))
            throw new InvalidOperationException("Une ligne d'avoir ne correspond à aucune ligne du retour.");

        // The chosen day is combined with the current time of day. The fiscal year for that date
        // must be open before anything is written.
        var date = request.Date.Date.Add(DateTime.Now.TimeOfDay);
        await AccountingService.EnsureOpenFiscalYearAsync(date, db);

        var creditNote = new SupplierCreditNote
        {
            Numero = AppDbContext.GetNextSupplierCreditNoteNumber(db, date.Year),
            NumeroFournisseur = numeroFournisseur,
            SupplierId = supplier.Id,
            ReturnId = supplierReturn.Id,
            Date = date,
            UserId = currentUser.Id,
            Notes = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim(),
        };
        foreach (var returnLine in supplierReturn.Lines)
        {
            // If two request lines point to the same return line, only the first is used. Each
            // line's VAT uses that line's rate, and the totals are sums of the rounded line
            // amounts.
            decimal ht = request.Lines.FirstOrDefault(l => l.ReturnLineId == returnLine.Id)?.MontantHT ?? 0m;
            var (tva, ttc) = ComputeLineAmounts(ht, returnLine.TauxTVA);
            creditNote.Lines.Add(new SupplierCreditNoteLine { ReturnLineId = returnLine.Id, MontantHT = ht, MontantTVA = tva, MontantTTC = ttc });
            creditNote.TotalHT += ht;
            creditNote.TotalTVA += tva;
            creditNote.TotalTTC += ttc;
        }
        if (creditNote.TotalTTC <= 0) throw new InvalidOperationException("Le montant de l'avoir doit être supérieur à 0. Si le fournisseur ne crédite rien, annulez plutôt le retour.");

        // Imputation : la dette liée à la réception d'origine passe en premier, puis par échéance.
        var openDebts = (await SupplierDebtService.GetOpenDebtsAsync(db, supplier.Id))
            .OrderByDescending(d => supplierReturn.ReceptionId.HasValue && d.SourceType == "Reception" && d.SourceId == supplierReturn.ReceptionId.Value)
            .ThenBy(d => d.DateEcheance).ThenBy(d => d.Date).ToList();
        decimal remaining = creditNote.TotalTTC;
        foreach (var debt in openDebts)
        {
            if (remaining <= 0) break;
            // Example: TTC 11800 and debts with 10000 and 5000 left give allocations of 10000 and
            // 1800. With debts totalling only 6000, MontantImpute is 6000 and 5800 stays as
            // unallocated credit for later refunds.
            decimal take = Math.Min(remaining, debt.Reste);
            // Debts with nothing left to pay produce no allocation.
            if (take <= 0) continue;
            creditNote.Allocations.Add(new SupplierCreditAllocation { SourceType = debt.SourceType, SourceId = debt.SourceId, Montant = take });
            remaining -= take;
        }
        creditNote.MontantImpute = creditNote.TotalTTC - remaining;
        creditNote.CreditNonImpute = remaining;

        db.SupplierCreditNotes.Add(creditNote);
        // This status blocks both cancelling the return and recording a second credit note on it.
        supplierReturn.Statut = "AvoirEnregistre";
        // Allocations pointing to expenses have their paid status recomputed once the allocations
        // are saved. The accounting entry is posted after that.
        await db.SaveChangesAsync();    // l'écriture comptable a besoin des Id
        foreach (var alloc in creditNote.Allocations.Where(a => a.SourceType == "Expense"))
            await ExpenseService.RefreshPaidStatusAsync(db, alloc.SourceId);
        await AccountingService.PostSupplierCreditNoteEntryAsync(creditNote, supplier, db, currentUser.Id, "AvoirFournisseur");
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        CloudSync.RequestSnapshotRefresh(new[] { "dashboard", "payables", "treasury" }, new[] { "income_statement_monthly", "trial_balance_monthly" });
        LoggerService.Log("RETOURS_FOURNISSEURS", $"Avoir fournisseur {creditNote.Numero} (n° {numeroFournisseur}) de {AppConfig.FormatAmount(creditNote.TotalTTC)} sur le retour {supplierReturn.Numero} — {supplier.Name} : {AppConfig.FormatAmount(creditNote.MontantImpute)} imputé(s), {AppConfig.FormatAmount(creditNote.CreditNonImpute)} en crédit non imputé. Par {currentUser.Nom} (#{currentUser.Id}).");
        return creditNote;
    }

    // ------------------------------------------------------------------
    // Remboursement reçu d'un fournisseur
    // ------------------------------------------------------------------

    public static async Task<List<EntryPreviewLine>> PreviewRefundEntryAsync(AppDbContext db, SupplierRefundRequest request)
    {
        // The amount is rounded the same way as in the registered refund, which requires a whole
        // amount. A treasury account that does not exist shows a placeholder, and the line label
        // is the payment mode.
        var settings = await AccountingService.GetSettingsAsync(db);
        var treasury = await db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == request.TreasuryAccountId);
        var supplierAccount = await db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Numero == settings.CompteFournisseur);
        decimal amount = decimal.Round(request.Montant);
        return new List<EntryPreviewLine>
        {
            new() { Compte = treasury?.DisplayCodeAndName ?? "Compte de trésorerie à choisir", Libelle = request.Mode, Debit = amount },
            new() { Compte = supplierAccount?.DisplayCodeAndName ?? settings.CompteFournisseur, Libelle = "Remboursement du fournisseur", Credit = amount },
        };
    }

    /// <summary>
    /// A refund pays out credit the supplier already owes. It lowers the supplier's unallocated
    /// credit without counting as payment of an invoice.
    /// </summary>
    public static async Task<SupplierRefundReceived> RegisterRefundAsync(SupplierRefundRequest request, User currentUser, AppDbContext? existingDb = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(currentUser);
        if (!currentUser.CanRecordSupplierCreditNotes)
            throw new UnauthorizedAccessException("Seuls l'administrateur et le comptable peuvent enregistrer un remboursement reçu d'un fournisseur.");
        // Only the modes listed in SupplierRefundReceived.Modes pass. Mobile Money also requires
        // an operator, and a reference is required in every case.
        if (!SupplierRefundReceived.Modes.Contains(request.Mode))
            throw new InvalidOperationException("Un remboursement fournisseur se reçoit par Mobile Money, virement ou chèque (jamais en espèces).");
        if (request.Montant <= 0 || request.Montant != decimal.Round(request.Montant))
            throw new InvalidOperationException("Le montant doit être un nombre entier de FCFA supérieur à 0.");
        if (string.IsNullOrWhiteSpace(request.Reference)) throw new InvalidOperationException("La référence du remboursement est obligatoire.");
        if (request.Mode == "Mobile Money" && string.IsNullOrWhiteSpace(request.Operateur))
            throw new InvalidOperationException("L'opérateur Mobile Money est obligatoire.");

        await using var ownedDb = existingDb == null ? new AppDbContext() : null;
        var db = existingDb ?? ownedDb!;
        await using var tx = await db.Database.BeginNestableTransactionAsync();

        var supplier = await db.Suppliers.FindAsync(request.SupplierId) ?? throw new InvalidOperationException("Fournisseur introuvable.");
        var treasuryAccount = request.TreasuryAccountId == null ? null : await db.Accounts.FindAsync(request.TreasuryAccountId.Value);
        // The treasury account must exist, be active, and have the account type that
        // SupplierPaymentMode gives for the chosen mode.
        if (treasuryAccount == null || !treasuryAccount.Actif || treasuryAccount.Type != SupplierPaymentMode.TreasuryAccountType(request.Mode))
            throw new InvalidOperationException(request.Mode == "Mobile Money" ? "Choisissez un compte de trésorerie Mobile Money." : "Choisissez un compte bancaire.");

        var date = request.Date.Date.Add(DateTime.Now.TimeOfDay);
        await AccountingService.EnsureOpenFiscalYearAsync(date, db);
        // Passing false lowers only CreditNonImpute. A refund larger than the remaining credit
        // throws here, before the refund is added, and the transaction is not committed.
        var creditConsumed = await ConsumeCreditAsync(db, supplier.Id, request.Montant, false);

        var refund = new SupplierRefundReceived
        {
            Numero = AppDbContext.GetNextSupplierRefundNumber(db, date.Year),
            SupplierId = supplier.Id,
            CreditNoteId = creditConsumed?.Id,
            Date = date,
            Mode = request.Mode,
            Operateur = request.Mode == "Mobile Money" ? request.Operateur?.Trim() : null,
            Montant = request.Montant,
            Reference = request.Reference.Trim(),
            TreasuryAccountId = treasuryAccount.Id,
            UserId = currentUser.Id,
        };
        db.SupplierRefundsReceived.Add(refund);
        // The refund is saved before the entry is posted, so that it has an Id and a number to
        // reference. A second save stores the entry.
        await db.SaveChangesAsync();
        await AccountingService.PostSupplierRefundEntryAsync(refund, supplier, db, currentUser.Id, "RemboursementFournisseur");
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        CloudSync.RequestSnapshotRefresh(new[] { "dashboard", "payables", "treasury" }, new[] { "trial_balance_monthly" });
        LoggerService.Log("RETOURS_FOURNISSEURS", $"Remboursement {refund.Numero} de {AppConfig.FormatAmount(refund.Montant)} ({refund.ModeDisplay}, réf. {refund.Reference}) reçu de {supplier.Name} par {currentUser.Nom} (#{currentUser.Id}).");
        return refund;
    }

    // ------------------------------------------------------------------
    // Mise au rebut d'articles défectueux sans retourner au fournisseur
    // ------------------------------------------------------------------

    /// <summary>Met des articles Défectueux au rebut SANS retour fournisseur : seul le stock de défectueux baisse,
    /// sans écriture comptable.</summary>
    public static async Task<List<ScrapRecord>> ScrapAsync(ScrapRequest request, User currentUser, AppDbContext? existingDb = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(currentUser);
        if (!currentUser.CanScrapStock)
            throw new UnauthorizedAccessException("Seuls l'administrateur et le profil Stock peuvent mettre des articles au rebut.");
        // The motif must be one of the values in ScrapMotif.All.
        if (!ScrapMotif.All.Contains(request.Motif))
            throw new InvalidOperationException("Le motif de la mise au rebut est obligatoire.");

        await using var ownedDb = existingDb == null ? new AppDbContext() : null;
        var db = existingDb ?? ownedDb!;
        await using var tx = await db.Database.BeginNestableTransactionAsync();

        var product = await db.Products.FindAsync(request.ProductId) ?? throw new InvalidOperationException("Produit introuvable.");
        var now = DateTime.Now;
        var records = new List<ScrapRecord>();

        if (product.TracksSerialNumbers)
        {
            // Duplicate Ids are removed first, so the same serial cannot create two records. An
            // empty selection is rejected.
            var selected = request.SerialNumberIds.Distinct().ToList();
            if (selected.Count == 0) throw new InvalidOperationException("Choisissez les numéros de série « Défectueux » à mettre au rebut.");
            foreach (var serialId in selected)
            {
                var serial = await db.SerialNumbers.FindAsync(serialId);
                // Only a serial of this product whose status is "Défectueux" can be scrapped. Its
                // status becomes "Rebut" and it produces one record with quantity 1.
                if (serial == null || serial.ProductId != product.Id || serial.Statut != "Défectueux")
                    throw new InvalidOperationException("Seul un numéro de série au statut « Défectueux » peut être mis au rebut.");
                serial.Statut = "Rebut";
                records.Add(new ScrapRecord { Date = now, ProductId = product.Id, VariantId = (await VariantService.ResolveAsync(db, product, serial.VariantId)).Id, SerialNumberId = serial.Id, Quantite = 1, Motif = request.Motif, UserId = currentUser.Id });
            }
        }
        else
        {
            var variant = await VariantService.ResolveAsync(db, product, request.VariantId);
            // The defective count is read from the variant or from the product, depending on
            // HasVariants, and the quantity must fall between just above 0 and that count.
            decimal disponible = product.HasVariants ? variant.StockDefectueux : product.StockDefectueux;
            if (request.Quantite <= 0 || request.Quantite > disponible)
                throw new InvalidOperationException($"Quantité invalide : {Qty.Format(request.Quantite)} demandé(s), {Qty.Format(disponible)} unité(s) défectueuse(s) pour « {VariantService.LineName(product, variant)} ».");
            VariantService.AddDefective(product, variant, -request.Quantite);
            records.Add(new ScrapRecord { Date = now, ProductId = product.Id, VariantId = variant.Id, Quantite = request.Quantite, Motif = request.Motif, UserId = currentUser.Id });
        }

        db.ScrapRecords.AddRange(records);
        // Saving first gives the records their Ids. The first record's Id builds the "REB-"
        // reference in the outbox entry, whose negative quantity is the sum of all records.
        await db.SaveChangesAsync();
        decimal scrappedQty = records.Sum(r => r.Quantite);
        if (scrappedQty > 0)
            await CloudOutbox.RecordAsync(db, "stock.adjusted",
                () => Task.FromResult<object>(CloudPayloads.StockMovementAdjusted(
                    $"REB-{records[0].Id}", now, product, null, -scrappedQty,
                    "Mise au rebut", request.Motif, product.PrixAchat, currentUser.Id, currentUser.Nom)),
                aggregateDate: now);
        // No accounting entry is posted for scrapping. Only stock-related snapshots are refreshed
        // after the commit.
        await tx.CommitAsync();
        CloudSync.RequestSnapshotRefresh(new[] { "dashboard", "stock" }, null);
        LoggerService.Log("STOCK_DEFECTUEUX", $"Mise au rebut de {Qty.Format(scrappedQty)} unité(s) de « {product.Name} » (motif : {request.Motif}) par {currentUser.Nom} (#{currentUser.Id}).");
        return records;
    }

    /// <summary>Stock défectueux valorisé (unités et valeur estimée).</summary>
    public static async Task<DefectiveStockSummary> GetDefectiveStockSummaryAsync(AppDbContext db)
    {
        // Units are the product-level defective counts plus one per serial with status
        // "Défectueux".
        var products = await db.Products.AsNoTracking().Where(p => p.StockDefectueux > 0).Select(p => new { p.StockDefectueux, p.PrixAchat }).ToListAsync();
        var serials = await db.SerialNumbers.AsNoTracking().Where(s => s.Statut == "Défectueux").Select(s => new { s.CoutUnitaireHT, Pump = s.Product.PrixAchat }).ToListAsync();
        return new()
        {
            Unites = products.Sum(p => p.StockDefectueux) + serials.Count,
            ValeurEstimee = decimal.Round(products.Sum(p => p.StockDefectueux * p.PrixAchat) + serials.Sum(s => s.CoutUnitaireHT ?? s.Pump)),
        };
    }
    /// <summary>
    /// Unites is a decimal because defective counts can hold fractional quantities, and
    /// ValeurEstimee is already rounded to whole units.
    /// </summary>
    public class DefectiveStockSummary { public decimal Unites { get; set; } public decimal ValeurEstimee { get; set; } }
}
