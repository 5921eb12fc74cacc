using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Stock;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Réception de stock traçable d'une commande d'achat (option G7).
///
/// Chaque validation crée un document <see cref="PurchaseReception"/> avec ses lignes
/// <see cref="PurchaseReceptionLine"/> (date, utilisateur, quantité du lot) : la commande
/// porte donc un avancement partiel (« reçu X / commandé Y »), c'est-à-dire les lots de
/// réception les uns après les autres. Pour chaque ligne, le stock est augmenté, le coût
/// moyen pondéré mis à jour (dernier coût d'achat pour un article non stocké) et un
/// mouvement est historisé avec le document de réception.
///
/// L'écriture est atomique : réception (en-tête + lignes + frais d'approche), stock,
/// mouvements et avancement de la commande sont enregistrés dans une même transaction.
/// </summary>
public static class PurchaseReceptionService
{
    /// <summary>
    /// Ventile les frais d'approche HT entre les lignes d'une réception, proportionnellement
    /// à la valeur des quantités reçues (quantité × coût d'achat). La part de poids le plus
    /// élevé reçoit l'arrondi pour que la somme soit exacte au centime. Exposée pour être testable.
    /// </summary>
    public static decimal[] AllocateFees(decimal totalFees, IReadOnlyList<(decimal QuantiteRecue, decimal CoutUnitaireHT)> lines)
    {
        var shares = new decimal[lines.Count];
        // An empty input or zero fees returns an all-zero array of the same length as lines, so
        // callers can index it by line position.
        if (totalFees == decimal.Zero || lines.Count == 0)
            return shares;

        // Negative quantities or costs are clamped to zero, so they never pull weight away from
        // the other lines.
        var weights = lines.Select(l => Math.Max(0m, l.QuantiteRecue) * Math.Max(0m, l.CoutUnitaireHT)).ToArray();
        var totalWeight = weights.Sum();
        if (totalWeight <= 0)
        {
            // Aucun coût d'achat : on répartit à défaut au prorata des quantités.
            weights = lines.Select(l => Math.Max(0m, l.QuantiteRecue)).ToArray();
            totalWeight = weights.Sum();
        }

        // Every quantity is zero or negative as well, so there is no basis for a split; all shares
        // stay zero and the fees are left unallocated.
        if (totalWeight <= 0)
            return shares;

        for (var i = 0; i < lines.Count; i++)
            shares[i] = Math.Round(totalFees * weights[i] / totalWeight, 2);

        var diff = totalFees - shares.Sum();
        // Rounding each share to 2 decimals can leave the total a few hundredths off; the
        // remainder goes to the heaviest line so the shares add up to totalFees exactly. Example:
        // 100 over weights 1,1,1 gives 33.33 × 3 = 99.99, and the first line becomes 33.34. On
        // equal weights, IndexOf picks the first of them.
        shares[Array.IndexOf(weights, weights.Max())] += diff;
        return shares;
    }

    /// <summary>
    /// Réceptionne un lot de marchandises sur la commande fournie dans
    /// <paramref name="request"/> et retourne le document de réception enregistré.
    /// </summary>
    public static async Task<PurchaseReception> ReceiveAsync(ReceptionRequest request, User currentUser, AppDbContext? existingDb = null)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Nombre d'articles reçus (somme des quantités saisies), pour le journal
        // en fin de transaction.
        var totalArticlesRecus = 0m;

        // The warehouse scope lasts for the whole method; the main warehouse is passed as null and
        // any other by its Id.
        using var _warehouseCtx = request.Warehouse is null
            ? null
            : WarehouseContext.Use(request.Warehouse.EstPrincipal ? null : request.Warehouse.Id);

        ArgumentNullException.ThrowIfNull(currentUser);
        if (!currentUser.CanReceivePurchases)
            throw new UnauthorizedAccessException("Votre profil ne vous autorise pas à valider une réception de stock.");

        // Lines with zero or negative quantity are dropped silently; only an empty remainder is
        // refused.
        var linesToReceive = request.Lines.Where(l => l.Quantite > 0).ToList();
        var totalLines = new List<(decimal Quantite, decimal PrixUnitaireHT, decimal TauxTVA)>();
        if (linesToReceive.Count == 0)
            throw new InvalidOperationException("Veuillez indiquer au moins un article avec une quantité reçue supérieure à 0.");

        // A context is created and disposed here only when the caller gave none; a context passed
        // in is never disposed.
        var ownedDb = existingDb is null ? new AppDbContext() : null;
        try
        {
            var db = existingDb ?? ownedDb!;
            // The transaction is nestable, so when a caller passes its own context the work can
            // join the caller's transaction. Any exception before CommitAsync leaves it
            // uncommitted.
            var transaction = await db.Database.BeginNestableTransactionAsync();
            try
            {
                var now = DateTime.Now;
                // The fiscal year is checked before any read or write, so a closed period stops
                // the reception early.
                await AccountingService.EnsureOpenFiscalYearAsync(now, db);

                var order = await db.PurchaseOrders
                    .Include(o => o.Supplier)
                    .Include(o => o.Lines)
                    .FirstOrDefaultAsync(o => o.Id == request.PurchaseOrderId)
                    ?? throw new InvalidOperationException("Commande introuvable dans la base.");

                if (!order.CanBeReceived)
                    throw new InvalidOperationException("Cette commande ne peut plus être réceptionnée.");

                // Validation des frais d'approche avant toute écriture : une saisie
                // incohérente annule l'ensemble de la réception.
                var fees = await ValidateFeesAsync(db, request.Fees, order);

                // 1. Création du document de réception (avant les mouvements, qui le référencent).
                var reception = new PurchaseReception
                {
                    PurchaseOrderId = order.Id,
                    DateReception = now,
                    UserId = currentUser.Id,
                    Notes = request.Notes,
                    NumeroFactureFournisseur = string.IsNullOrWhiteSpace(request.NumeroFactureFournisseur)
                        ? null
                        : request.NumeroFactureFournisseur.Trim(),
                    MontantFactureFournisseur = request.MontantFactureFournisseur is > 0
                        ? Math.Round(request.MontantFactureFournisseur.Value, 0)
                        : null,
                    DateEcheance = (request.DateEcheance
                        ?? SupplierDebtService.ComputeDueDate(now, order.Supplier?.ConditionsPaiement)).Date
                };
                db.PurchaseReceptions.Add(reception);
                // This save gives reception its Id, which the reception lines, serial numbers,
                // movements and fees written below all use.
                await db.SaveChangesAsync();

                // 2. Résolution des articles à recevoir.
                var received = new List<(ReceptionLineInput Input, PurchaseLine Line, Product? Product)>();
                foreach (var item in linesToReceive)
                {
                    // Only lines of this order are accepted; an id from another order stops the
                    // whole reception, and the transaction is never committed.
                    var dbLine = order.Lines.FirstOrDefault(pl => pl.Id == item.PurchaseLineId)
                        ?? throw new InvalidOperationException("Une ligne reçue n'appartient pas à cette commande.");
                    var product = await db.Products.FirstOrDefaultAsync(p => p.Id == dbLine.ProductId);
                    received.Add((item, dbLine, product));
                }

                // 3. Frais d'approche répartis entre les lignes, proportionnellement
                //    à la valeur des quantités reçues. Un article non stocké ne reçoit
                //    pas de quote-part, sauf si aucun article de la réception n'est stocké.
                var totalFeesHT = fees.Sum(f => f.MontantHT);
                // Fee shares go only to stocked articles, since only they carry a weighted average
                // cost; when none is stocked, every line takes part so the fees are not lost.
                var feeLineIdx = received.Select((r, i) => (r, i))
                    .Where(x => x.r.Product?.IsStocked == true)
                    .Select(x => x.i)
                    .ToList();
                if (feeLineIdx.Count == 0)
                    feeLineIdx = Enumerable.Range(0, received.Count).ToList();
                var shares = AllocateFees(
                    totalFeesHT,
                    feeLineIdx.Select(i => (received[i].Input.Quantite, received[i].Line.CoutUnitaireHT)).ToList());
                var sharePerLine = new decimal[received.Count];
                // shares is indexed by position within feeLineIdx and is mapped back to the
                // position in received; lines left out keep a zero share.
                for (var k = 0; k < feeLineIdx.Count; k++)
                    sharePerLine[feeLineIdx[k]] = shares[k];

                // 4. Application des quantités reçues lignes par lignes.
                for (var index = 0; index < received.Count; index++)
                {
                    var (item, line, product) = received[index];
                    var qte = item.Quantite;
                    var productName = product?.Name ?? line.EffectiveProductName;

                    // Checked against what remains before QuantiteRecue is incremented, so a batch
                    // can never take a line past the quantity ordered.
                    if (qte > line.ResteARecevoir)
                        throw new InvalidOperationException($"La quantité reçue pour « {productName} » ({Qty.Format(qte)}) dépasse le reste à recevoir ({Qty.Format(line.ResteARecevoir)}).");

                    // Nombre de décimales autorisé, suivant le paramétrage de l'article
                    // (un article à numéros de série ne passe que des quantités entières).
                    if (product is not null && Qty.ExceedsDecimals(qte, product.TracksSerialNumbers ? 0 : product.DecimalesQuantite))
                        throw new InvalidOperationException(Qty.DecimalsError(productName, product.UniteMesure, product.DecimalesQuantite));

                    // Mise à jour de l'avancement de la commande.
                    line.QuantiteRecue += qte;
                    totalArticlesRecus += qte;
                    totalLines.Add((qte, line.CoutUnitaireHT, line.TauxTVA));

                    // Ligne de réception : quantité du lot + quote-part de frais d'approche
                    // ayant alimenté le coût unitaire HT (traçabilité).
                    var share = sharePerLine[index];
                    db.PurchaseReceptionLines.Add(new PurchaseReceptionLine
                    {
                        ReceptionId = reception.Id,
                        PurchaseLineId = line.Id,
                        Quantite = qte,
                        FraisApprocheHT = share
                    });

                    if (product is not null)
                    {
                        // The fee share is spread per unit. Example: a cost of 10 with a share of
                        // 6 on 3 units gives an entry cost of 12. qte is always above zero here
                        // because of the filter on request.Lines.
                        var coutEntree = line.CoutUnitaireHT + share / qte;

                        // La variante reçue.
                        var variant = await Services.Catalog.VariantService.ResolveAsync(db, product, line.VariantId);

                        if (!product.IsStocked)
                        {
                            // Article non stocké : la réception ne crée pas de stock, mais le prix
                            // du catalogue est mis à jour (dernier coût d'achat).
                            Services.Catalog.VariantService.SetCost(product, variant, coutEntree);
                        }
                        else
                        {
                            // Stock and cost are read before AddQuantity, because the weighted
                            // average needs the quantity and value held before this batch.
                            var stockActuel = Services.Catalog.VariantService.Available(product, variant);
                            var pumpActuel = Services.Catalog.VariantService.Cost(product, variant);

                            // Article à numéros de série : créer les numéros avant l'incrément,
                            // afin de vérifier les doublons sur le stock existant.
                            if (product.TracksSerialNumbers)
                            {
                                var serials = item.SerialNumbers.Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
                                // The count is checked after blanks are dropped, so empty entries
                                // do not count toward the expected number of serial numbers.
                                if (serials.Count != qte)
                                    throw new InvalidOperationException($"Pour l'article « {productName} », {Qty.Format(qte)} numéro(s) de série sont attendus, {serials.Count} ont été saisis.");
                                // Duplicates are looked for without regard to case, in line with
                                // the database check below.
                                var echelonsSerie = serials.GroupBy(s => s, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
                                if (echelonsSerie is not null)
                                    throw new InvalidOperationException($"Doublon détecté dans la saisie pour « {productName} » : le numéro « {echelonsSerie.Key} » est saisi plusieurs fois.");
                                foreach (var s in serials)
                                {
                                    var lowered = s.ToLower();
                                    // The lookup compares lower-case values, so a number differing
                                    // from an existing one only by case is refused. Numbers added
                                    // earlier in this same reception are not saved yet, so this
                                    // query does not see them.
                                    var existe = await db.SerialNumbers.AnyAsync(sn => sn.Numero.ToLower() == lowered);
                                    if (existe)
                                        throw new InvalidOperationException($"Le numéro de série « {s} » existe déjà dans la base de données. Il ne peut pas être réenregistré.");

                                    db.SerialNumbers.Add(new SerialNumber
                                    {
                                        ProductId = product.Id,
                                        VariantId = variant.Id,
                                        Numero = s,
                                        Statut = "En stock",
                                        DateAjout = now,
                                        ReceptionId = reception.Id,
                                        CoutUnitaireHT = coutEntree
                                    });
                                }
                            }

                            // Incrément du stock de la variante.
                            Services.Catalog.VariantService.AddQuantity(product, variant, qte);

                            // Coût moyen pondéré.
                            decimal newPump;
                            // With no stock, or a negative one, the old cost carries no weight and
                            // the batch cost replaces it, so a negative stock cannot distort the
                            // average.
                            if (stockActuel <= 0)
                            {
                                newPump = coutEntree;
                            }
                            else
                            {
                                // Example: 10 in stock at 5 plus 5 received at 8 gives (50 + 40) /
                                // 15 = 6.00.
                                var valeurActuelle = stockActuel * pumpActuel;
                                var valeurNouvelle = qte * coutEntree;
                                var nouvelleQte = stockActuel + qte;
                                newPump = nouvelleQte > 0 ? Math.Round((valeurActuelle + valeurNouvelle) / nouvelleQte, 2) : coutEntree;
                            }

                            Services.Catalog.VariantService.SetCost(product, variant, newPump);

                            StockMovementService.Record(db, product, qte, "Reception",
                                $"Réception commande {order.Numero} — {order.EffectiveSupplierName}",
                                "Reception",
                                reception.Id,
                                order.Numero,
                                currentUser.Id,
                                coutEntree,
                                now,
                                variant,
                                null,
                                product.TracksLots ? item.Lots : null,
                                null,
                                false);
                        }
                    }
                }

                // 5. Enregistrement des lignes de frais d'approche sur la réception.
                //    Un frais à payer à un tiers propre reçoit, à défaut, l'échéance du jour.
                foreach (var f in fees)
                {
                    f.ReceptionId = reception.Id;
                    // Only fees owed to another supplier get a due date; fees paid to the order's
                    // supplier keep a null due date, as set by ValidateFeesAsync.
                    if (f.SupplierId is not null && f.DateEcheance is null)
                        f.DateEcheance = now.Date;
                    db.PurchaseReceptionFees.Add(f);
                }

                // 6. Calcul des totaux à partir des articles reçus (quantité, coût HT, taux de TVA).
                //    Les frais d'approche sans tiers propre (payés au fournisseur de la commande)
                //    sont ajoutés, HT et TVA.
                var receptionTotaux = SupplierDebtService.ComputeReceptionTotals(totalLines);
                // Fees owed to another supplier stay out of the reception totals, because the
                // order's supplier is not paid for them. They are still posted, which is why the
                // accounting step also runs when the total is zero.
                var fraisSansFournisseur = fees.Where(f => f.SupplierId is null).ToList();
                reception.TotalHT = receptionTotaux.Ht + fraisSansFournisseur.Sum(f => f.MontantHT);
                reception.TotalTVA = receptionTotaux.Tva + fraisSansFournisseur.Sum(f => f.MontantTVA);
                reception.TotalTTC = reception.TotalHT + reception.TotalTVA;

                // 7. Avancement de la commande : « Reçue » dès que toutes les lignes sont
                //    servies, sinon « Partielle » tant qu'un reste est à servir.
                var allLinesComplete = order.Lines.All(l => l.QuantiteRecue >= l.QuantiteCommandee);
                order.Statut = allLinesComplete ? "Reçue" : "Partielle";

                // Totals and status are saved before the accounting entry, which reads them from
                // reception and order.
                await db.SaveChangesAsync();

                // 8. Écriture comptable traçable de la réception (option U3).
                //    On comptabilise aussi des frais à payer à un tiers propre.
                if (reception.TotalTTC > 0 || fees.Any(f => f.SupplierId is not null))
                {
                    await AccountingService.PostPurchaseReceptionEntryAsync(reception, order,
                        reception.TotalHT, reception.TotalTVA, reception.TotalTTC, db, currentUser.Id, "Reception");
                }

                await db.SaveChangesAsync();

                // Réception confirmée (stock entré).
                await Services.Cloud.CloudOutbox.RecordAsync(db, "purchase.received",
                    () => Services.Cloud.CloudPayloads.PurchaseReceivedAsync(db, reception.Id), now);

                // The cloud outbox record is written before the commit, so it is kept or rolled
                // back together with the reception.
                await transaction.CommitAsync();

                LoggerService.LogInfo(
                    $"Réception effectuée sur la commande {order.Numero} par {currentUser.Nom} ({totalArticlesRecus} article(s) reçu(s), échéance {reception.DateEcheance:dd/MM/yyyy}"
                    + (fees.Count > 0 ? $", frais d'approche {AppConfig.FormatAmount(totalFeesHT)} HT incorporés au coût)." : ")."));

                return reception;
            }
            finally
            {
                if (transaction is not null)
                    await transaction.DisposeAsync();
            }
        }
        finally
        {
            if (ownedDb is not null)
                await ownedDb.DisposeAsync();
        }
    }

    /// <summary>
    /// Valide les frais d'approche saisis (avant toute écriture) et produit les lignes de
    /// frais de la réception. Un montant HT et une TVA nuls sont écartés ; une nature inconnue,
    /// une TVA négative ou un fournisseur inexistant annulent la réception complète.
    /// </summary>
    private static async Task<List<PurchaseReceptionFee>> ValidateFeesAsync(AppDbContext db, IEnumerable<ReceptionFeeInput>? inputs, PurchaseOrder order)
    {
        var fees = new List<PurchaseReceptionFee>();
        foreach (var input in inputs ?? Enumerable.Empty<ReceptionFeeInput>())
        {
            // Math.Round with no digits rounds to whole units, using banker's rounding. Amounts
            // that round to zero for both HT and VAT are ignored.
            var ht = Math.Round(input.MontantHT);
            var tva = Math.Round(input.MontantTVA);
            if (ht == 0 && tva == 0)
                continue;

            var label = ReceptionFeeNature.Label(input.Nature);
            // The amount checks run before the nature check, so the label used in the message is
            // worked out before the nature is known to be valid.
            if (ht <= 0 || tva < 0)
                throw new InvalidOperationException($"Frais d'approche « {label} » : le montant HT doit être supérieur à zéro et la TVA ne peut pas être négative.");
            if (!ReceptionFeeNature.All.Contains(input.Nature))
                throw new InvalidOperationException($"Nature de frais d'approche inconnue : « {input.Nature} ».");

            // Le tiers « payé » est, par défaut, celui de la commande à l'origine des frais.
            var supplierId = input.SupplierId == order.SupplierId ? null : input.SupplierId;
            // Only a third party other than the order's supplier is looked up; one that no longer
            // exists stops the reception.
            if (supplierId is not null
                && !await db.Suppliers.AnyAsync(s => s.Id == supplierId))
                throw new InvalidOperationException($"Frais d'approche « {label} » : le tiers à payer n'existe plus.");

            fees.Add(new PurchaseReceptionFee
            {
                Nature = input.Nature,
                Libelle = string.IsNullOrWhiteSpace(input.Libelle) ? null : input.Libelle.Trim(),
                SupplierId = supplierId,
                NumeroPiece = string.IsNullOrWhiteSpace(input.NumeroPiece) ? null : input.NumeroPiece.Trim(),
                MontantHT = ht,
                MontantTVA = tva,
                MontantTTC = ht + tva,
                DateEcheance = supplierId is null ? null : input.DateEcheance?.Date
            });
        }

        return fees;
    }
}
