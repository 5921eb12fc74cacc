/*
 * Merges pulled cloud records into the local database for cash sessions and purchase orders. Each
 * apply method loads the local rows once and indexes them by trimmed number, ignoring case. It
 * then deserializes each record's JSON payload and either creates a new entity or updates a
 * limited set of fields on the existing one. Child rows (cash movements, purchase receptions) are
 * appended only when a signature or key built from their content is not already present locally.
 * Both methods count every creation, update and appended child, and return that count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Services.Catalog;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>
/// Serialization / application layer for cloud modules
/// (expenses, supplier payments, cash sessions, purchase orders).
/// </summary>
internal static partial class CloudModuleSyncPayload
{
    /// <summary>
    /// Returns the number of sessions created or updated plus movements added. Nothing is saved
    /// until the end, and nothing at all when the count stays zero.
    /// </summary>
    private static async Task<int> ApplyCashSessionsAsync(
        AppDbContext db, List<CloudPulledModuleRecordDto> records, CancellationToken ct)
    {
        // Users are loaded untracked because they are only used to turn emails or names into ids.
        var users = await db.Users.AsNoTracking().ToListAsync(ct);
        var fallbackUserId = ResolveFallbackUserId(users);
        // Without a fallback user a new session would have no opener, so the whole batch is
        // skipped and 0 is returned.
        if (fallbackUserId == 0) return 0;

        var customers = await db.Customers.AsNoTracking().ToListAsync(ct);
        // Sessions and their movements are tracked because they may be modified below. When
        // several local sessions share a number, only the first is kept. Keys are trimmed and
        // compared ignoring case, so " cs-01" and "CS-01" land on the same entry.
        var sessionsByNumero = (await db.CashSessions
                .Include(s => s.Movements)
                .ToListAsync(ct))
            .Where(s => !string.IsNullOrWhiteSpace(s.Numero))
            .GroupBy(s => s.Numero.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var applied = 0;
        foreach (var record in records)
        {
            var payload = Deserialize<CashSessionPayload>(record.PayloadJson);
            // Unreadable payloads and blank numbers are skipped without being counted.
            if (payload is null || string.IsNullOrWhiteSpace(payload.Numero)) continue;

            var number = payload.Numero.Trim();
            // The opener falls back to the default user, but the closer may stay null when it
            // cannot be resolved.
            var ouverturePar = ResolveUserId(users, payload.OuverteParEmail, payload.OuverteParName) ?? fallbackUserId;
            var cloturePar = ResolveUserId(users, payload.ClotureParEmail, payload.ClotureParName);

            if (!sessionsByNumero.TryGetValue(number, out var session))
            {
                // Register code and name get defaults when blank. Payload dates are UTC and are
                // stored as local time.
                session = new CashSession
                {
                    Numero = number,
                    RegisterCode = string.IsNullOrWhiteSpace(payload.RegisterCode)
                        ? "CAISSE-1"
                        : payload.RegisterCode.Trim(),
                    RegisterName = string.IsNullOrWhiteSpace(payload.RegisterName)
                        ? "Caisse principale"
                        : payload.RegisterName.Trim(),
                    OuverteParUserId = ouverturePar,
                    DateOuverture = payload.DateOuvertureUtc.ToLocalTime(),
                    FondCaisse = payload.FondCaisse,
                    Statut = payload.Statut,
                    DateCloture = payload.DateClotureUtc?.ToLocalTime(),
                    ClotureParUserId = cloturePar,
                    EspecesAttendues = payload.EspecesAttendues,
                    EspecesComptees = payload.EspecesComptees,
                    Ecart = payload.Ecart,
                    DetailComptage = payload.DetailComptage,
                    DetailRapprochementNonEspeces = payload.DetailRapprochementNonEspeces,
                    Notes = payload.Notes
                };
                db.CashSessions.Add(session);
                // Registering the new session lets a later record with the same number in this
                // batch update this instance instead of adding a duplicate.
                sessionsByNumero[number] = session;
                applied++;
            }
            else
            {
                // A session already closed locally is never reopened by a pulled copy that is still open.
                var closedLocally = string.Equals(session.Statut, "Cloturee", StringComparison.OrdinalIgnoreCase);
                // canUpdate is true when the local session is open, or when both copies are
                // closed. Example: local "Cloturee" with payload "Ouverte" gives false, so nothing
                // is overwritten.
                var canUpdate = !closedLocally
                    || string.Equals(payload.Statut, "Cloturee", StringComparison.OrdinalIgnoreCase);

                // Only these fields decide whether an update happens, so a differing closing date
                // alone changes nothing. The status comparison here is exact and case-sensitive,
                // unlike the closed check above.
                if (canUpdate &&
                    (session.Statut != payload.Statut
                     || session.EspecesAttendues != payload.EspecesAttendues
                     || session.EspecesComptees != payload.EspecesComptees
                     || session.Ecart != payload.Ecart
                     || session.DetailComptage != payload.DetailComptage
                     || session.DetailRapprochementNonEspeces != payload.DetailRapprochementNonEspeces
                     || session.Notes != payload.Notes))
                {
                    session.Statut = payload.Statut;
                    // The closing date is copied even when it is null in the payload.
                    session.DateCloture = payload.DateClotureUtc?.ToLocalTime();
                    // An unresolved closer in the payload keeps the closer already stored.
                    session.ClotureParUserId = cloturePar ?? session.ClotureParUserId;
                    session.EspecesAttendues = payload.EspecesAttendues;
                    session.EspecesComptees = payload.EspecesComptees;
                    session.Ecart = payload.Ecart;
                    session.DetailComptage = payload.DetailComptage;
                    session.DetailRapprochementNonEspeces = payload.DetailRapprochementNonEspeces;
                    session.Notes = payload.Notes;
                    applied++;
                }
            }

            // Movement merge: movements missing locally are added (matched by
            // signature); lines already recorded locally are left untouched.
            if (payload.Movements is { Count: > 0 })
            {
                // Local dates are converted back to UTC so their signatures line up with the UTC
                // dates carried by the payload.
                var existingSignatures = session.Movements
                    .Select(m => MovementSignature(m.Type, m.Montant, m.Motif, m.Libelle, ToUtc(m.Date)))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                foreach (var move in payload.Movements)
                {
                    var signature = MovementSignature(
                        move.Type,
                        move.Montant,
                        move.Motif,
                        move.Libelle,
                        move.DateUtc);
                    // A movement whose type, amount, reason, label and date already exist is
                    // treated as the same line and skipped.
                    if (existingSignatures.Contains(signature)) continue;

                    var customer = ResolveCustomerByName(customers, move.CustomerName);
                    session.Movements.Add(new CashMovement
                    {
                        Type = move.Type,
                        Montant = move.Montant,
                        Motif = move.Motif,
                        CategorieDepense = move.CategorieDepense,
                        Libelle = move.Libelle,
                        Date = move.DateUtc.ToLocalTime(),
                        UserId = ResolveUserId(users, move.UserEmail, move.UserName) ?? ouverturePar,
                        AutoriseParUserId = ResolveUserId(users, null, move.AutoriseParName),
                        CustomerId = customer?.Id,
                        SourceType = move.SourceType,
                        MontantTVA = move.MontantTva
                    });
                    // Adding the signature stops identical movements repeated within one payload
                    // from being inserted twice.
                    existingSignatures.Add(signature);
                    applied++;
                }
            }
        }

        if (applied > 0)
            await db.SaveChangesAsync(ct);

        return applied;
    }

    /// <summary>
    /// Returns the number of orders created, order headers updated, received quantities changed and
    /// receptions added. Newly created orders are saved immediately, and everything else is saved
    /// once at the end.
    /// </summary>
    private static async Task<int> ApplyPurchaseOrdersAsync(
        AppDbContext db, List<CloudPulledModuleRecordDto> records, CancellationToken ct)
    {
        // Suppliers and products are loaded tracked and passed with the context to the
        // resolve-or-create helpers used for order and fee suppliers and line products.
        var suppliers = await db.Suppliers.ToListAsync(ct);
        var products = await db.Products.ToListAsync(ct);
        var users = await db.Users.AsNoTracking().ToListAsync(ct);
        // This category is handed to product creation for lines whose product cannot be found.
        var defaultCategory = await CatalogService.EnsureDefaultCategoryAsync(db);

        // AsSplitQuery makes EF Core load lines, receptions, reception lines and fees in separate
        // queries rather than one joined result that repeats rows.
        var existingOrders = await db.PurchaseOrders
            .Include(o => o.Lines)
            .Include(o => o.Receptions).ThenInclude(r => r.Lines)
            .Include(o => o.Receptions).ThenInclude(r => r.Fees)
            .AsSplitQuery()
            .ToListAsync(ct);
        var byNum = existingOrders
            .Where(o => !string.IsNullOrWhiteSpace(o.Numero))
            .GroupBy(o => o.Numero.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var applied = 0;
        foreach (var record in records)
        {
            var dto = Deserialize<PurchaseOrderPayload>(record.PayloadJson);
            if (dto is null || string.IsNullOrWhiteSpace(dto.Numero)) continue;

            var num = dto.Numero.Trim();
            // The supplier is resolved, and possibly created, for every record, although only new
            // orders use it.
            var supplier = await ResolveOrCreateSupplierAsync(db, suppliers, dto.SupplierName, dto.SupplierEmail, ct);

            if (!byNum.TryGetValue(num, out var order))
            {
                order = new PurchaseOrder
                {
                    Numero = num,
                    SupplierId = supplier.Id,
                    SupplierName = supplier.Name,
                    SupplierEmail = supplier.Email,
                    SupplierLogoBg = supplier.LogoBg,
                    DateCommande = dto.DateCommandeUtc.ToLocalTime(),
                    DateLivraisonPrevue = dto.DateLivraisonPrevueUtc?.ToLocalTime(),
                    Statut = dto.Statut,
                    Notes = dto.Notes,
                    TotalHT = dto.TotalHT,
                    TotalTVA = dto.TotalTVA,
                    TotalTTC = dto.TotalTTC,
                    CreeParUserId = ResolveUserId(users, null, dto.CreeParName)
                };
                // Each line's product is resolved or created. Reference falls back to the
                // product's reference and then to an empty string. A conversion factor of 0 or
                // below is stored as 1.
                foreach (var l in dto.Lines)
                {
                    var product = await ResolveOrCreateProductAsync(
                        db, products, defaultCategory,
                        l.ProductReference, l.ProductBarcode, l.ProductName, l.CoutUnitaireHT, l.TauxTVA, ct);
                    order.Lines.Add(new PurchaseLine
                    {
                        ProductId = product.Id,
                        ProductName = l.ProductName,
                        Reference = l.ProductReference ?? product.Reference ?? string.Empty,
                        QuantiteCommandee = l.QuantiteCommandee,
                        QuantiteRecue = l.QuantiteRecue,
                        CoutUnitaireHT = l.CoutUnitaireHT,
                        TauxTVA = l.TauxTVA,
                        UniteAchat = l.UniteAchat,
                        FacteurConversion = l.FacteurConversion > 0 ? l.FacteurConversion : 1
                    });
                }
                db.PurchaseOrders.Add(order);
                // Saving here gives the order and its lines database ids, which the reception and
                // reception-line rows below reference.
                await db.SaveChangesAsync(ct);
                byNum[num] = order;
                applied++;
            }
            else
            {
                // An existing order only has its header refreshed when one of these five fields
                // differs. The planned delivery date is copied along with them but never triggers
                // an update by itself.
                if (order.Statut != dto.Statut
                    || order.Notes != dto.Notes
                    || order.TotalHT != dto.TotalHT
                    || order.TotalTVA != dto.TotalTVA
                    || order.TotalTTC != dto.TotalTTC)
                {
                    order.Statut = dto.Statut;
                    order.DateLivraisonPrevue = dto.DateLivraisonPrevueUtc?.ToLocalTime();
                    order.Notes = dto.Notes;
                    order.TotalHT = dto.TotalHT;
                    order.TotalTVA = dto.TotalTVA;
                    order.TotalTTC = dto.TotalTTC;
                    applied++;
                }

                foreach (var l in dto.Lines)
                {
                    // Because && binds tighter than ||, a line matches when the payload reference
                    // is non-blank and equal to the local reference, or when the product names are
                    // equal. Only the received quantity is synced, and payload lines with no local
                    // match are ignored rather than added.
                    var existingLine = order.Lines.FirstOrDefault(ln =>
                        !string.IsNullOrWhiteSpace(l.ProductReference) &&
                        string.Equals(ln.Reference, l.ProductReference, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(ln.ProductName, l.ProductName, StringComparison.OrdinalIgnoreCase));
                    if (existingLine is null) continue;
                    if (existingLine.QuantiteRecue != l.QuantiteRecue)
                    {
                        existingLine.QuantiteRecue = l.QuantiteRecue;
                        applied++;
                    }
                }
            }

            // Receptions
            if (dto.Receptions is { Count: > 0 })
            {
                // The set is rebuilt per record from the order's receptions, so receptions added
                // for this order earlier in the batch are included.
                var existingRecKeys = order.Receptions
                    .Select(r => BuildReceptionKey(order.Numero, r.DateReception, r.NumeroFactureFournisseur))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                foreach (var rec in dto.Receptions)
                {
                    // A key sent in the payload is used as is. Otherwise it is built from the same
                    // parts as the local keys, with the date first converted to local time so both
                    // sides agree.
                    var key = string.IsNullOrWhiteSpace(rec.ReceptionKey)
                        ? BuildReceptionKey(order.Numero, rec.DateReceptionUtc.ToLocalTime(), rec.NumeroFactureFournisseur)
                        : rec.ReceptionKey.Trim();
                    if (existingRecKeys.Contains(key)) continue;

                    // order.Id is valid here because a new order was already saved above.
                    var reception = new PurchaseReception
                    {
                        PurchaseOrderId = order.Id,
                        DateReception = rec.DateReceptionUtc.ToLocalTime(),
                        UserId = ResolveUserId(users, null, rec.UserName),
                        Notes = rec.Notes,
                        NumeroFactureFournisseur = rec.NumeroFactureFournisseur,
                        MontantFactureFournisseur = rec.MontantFactureFournisseur,
                        DateEcheance = rec.DateEcheanceUtc.ToLocalTime(),
                        TotalHT = rec.TotalHT,
                        TotalTVA = rec.TotalTVA,
                        TotalTTC = rec.TotalTTC
                    };

                    foreach (var rl in rec.Lines)
                    {
                        // The same reference-or-name matching applies. Reception lines that match
                        // no order line are dropped.
                        var matched = order.Lines.FirstOrDefault(l =>
                            !string.IsNullOrWhiteSpace(rl.ProductReference) &&
                            string.Equals(l.Reference, rl.ProductReference, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(l.ProductName, rl.ProductName, StringComparison.OrdinalIgnoreCase));
                        if (matched is null) continue;
                        reception.Lines.Add(new PurchaseReceptionLine
                        {
                            PurchaseLineId = matched.Id,
                            Quantite = rl.Quantite,
                            FraisApprocheHT = rl.FraisApprocheHT
                        });
                    }
                    foreach (var fee in rec.Fees)
                    {
                        int? feeSupplierId = null;
                        // A fee supplier is optional. When named, it is resolved or created by
                        // name alone, with no email.
                        if (!string.IsNullOrWhiteSpace(fee.SupplierName))
                        {
                            var fees = await ResolveOrCreateSupplierAsync(db, suppliers, fee.SupplierName, null, ct);
                            feeSupplierId = fees.Id;
                        }
                        reception.Fees.Add(new PurchaseReceptionFee
                        {
                            Nature = fee.Nature,
                            Libelle = fee.Libelle,
                            SupplierId = feeSupplierId,
                            NumeroPiece = fee.NumeroPiece,
                            MontantHT = fee.MontantHT,
                            MontantTVA = fee.MontantTVA,
                            MontantTTC = fee.MontantTTC,
                            DateEcheance = fee.DateEcheanceUtc?.ToLocalTime()
                        });
                    }

                    // Adding the reception to the order's collection as well keeps existingRecKeys
                    // accurate for later records that carry the same order number.
                    db.PurchaseReceptions.Add(reception);
                    order.Receptions.Add(reception);
                    existingRecKeys.Add(key);
                    applied++;
                }
            }
        }

        // This final save persists header updates, quantity changes and new receptions. Orders
        // created earlier in the loop were already written.
        if (applied > 0)
            await db.SaveChangesAsync(ct);

        return applied;
    }
}
