/*
 * Applies credit notes pulled from the cloud to the local database, attaching each one to an
 * existing sale found by its number. Lookups for sales, customers, products, cash sessions, users,
 * accounts and existing credit notes are loaded once before the loop. A record is skipped if it
 * does not deserialize, lacks a number or sale number, duplicates a known note, or names an
 * unknown sale. Otherwise the note is built with its lines and refunds, and the matched sale lines
 * and the sale's credit state are updated. Everything is saved in a single call at the end.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Catalog;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

internal static partial class CloudModuleSyncPayload
{
    /// <summary>
    /// Returns how many credit notes were added. Skipped records are not counted.
    /// </summary>
    public static async Task<int> ApplyPulledCreditNotesAsync(AppDbContext db, List<CloudPulledModuleRecordDto> records, CancellationToken ct)
    {
        // Sales are loaded as tracked entities together with their lines, so the return totals and
        // credit state changed below are written by the final save. On duplicate numbers, which
        // are compared trimmed and case-insensitively, the first sale wins.
        var existingSales = (await db.Sales.Include(s => s.Lines).Where(s => s.Numero != null && s.Numero != "").ToListAsync(ct)).GroupBy(s => s.Numero.Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var allCustomers = await db.Customers.AsNoTracking().ToListAsync(ct);
        var allProducts = await db.Products.ToListAsync(ct);
        var allSessions = await db.CashSessions.AsNoTracking().ToListAsync(ct);
        var allUsers = await db.Users.AsNoTracking().ToListAsync(ct);
        // Maps each trimmed account number to its id so a refund's treasury account can be
        // resolved by number.
        var allAccounts = (await db.Accounts.AsNoTracking().ToListAsync(ct)).Where(a => !string.IsNullOrWhiteSpace(a.Numero)).GroupBy(a => a.Numero.Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
        var defaultCategory = await CatalogService.EnsureDefaultCategoryAsync(db);
        var existingCreditNotes = await db.CreditNotes.ToListAsync(ct);
        var existingByUid = existingCreditNotes.Where(c => !string.IsNullOrWhiteSpace(c.CreditNoteUid)).GroupBy(c => c.CreditNoteUid.Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // A record is skipped when either its uid or its number matches a known note, so both
        // indexes are needed.
        var existingByNumero = existingCreditNotes.Where(c => !string.IsNullOrWhiteSpace(c.Numero)).GroupBy(c => c.Numero.Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        int applied = 0;
        foreach (var record in records)
        {
            var payload = Deserialize<CreditNotePayload>(record.PayloadJson);
            if (payload == null || string.IsNullOrWhiteSpace(payload.Numero) || string.IsNullOrWhiteSpace(payload.SaleNumero))
                continue;
            var numero = payload.Numero.Trim();
            // With no uid in the payload, the number is used as the uid.
            var uid = string.IsNullOrWhiteSpace(payload.CreditNoteUid) ? numero : payload.CreditNoteUid.Trim();
            if (existingByUid.TryGetValue(uid, out _) || existingByNumero.TryGetValue(numero, out _))
                continue;
            if (!existingSales.TryGetValue(payload.SaleNumero.Trim(), out var sale))
                continue;
            var customer = ResolveCustomerByName(allCustomers, payload.CustomerName);
            // If no customer matches the payload's name, the sale's customer is used. A negative
            // MontantUtilise is raised to zero.
            var cn = new CreditNote { CreditNoteUid = uid, Numero = numero, OriginDeviceCode = payload.OriginDeviceCode, OriginDeviceName = payload.OriginDeviceName, CreatedByUserName = payload.CreatedByUserName, CreatedAtUtc = payload.CreatedAtUtc, SaleId = sale.Id, CustomerId = customer?.Id ?? sale.CustomerId, Date = payload.DateUtc.ToLocalTime(), Motif = payload.Motif, Commentaire = payload.Commentaire, TotalHT = payload.TotalHT, TotalTVA = payload.TotalTVA, TotalTTC = payload.TotalTTC, EscompteHT = payload.EscompteHT, FraisTransportHT = payload.FraisTransportHT, FraisTransportTVA = payload.FraisTransportTVA, EmballagesHT = payload.EmballagesHT, EmballagesTVA = payload.EmballagesTVA, AutresTaxes = payload.AutresTaxes, MontantImputeReste = payload.MontantImputeReste, MontantRembourse = payload.MontantRembourse, MontantUtilise = Math.Max(0, payload.MontantUtilise), CashSessionId = ResolveSessionId(allSessions, payload.CashSessionNumero), UserId = ResolveUserId(allUsers, null, payload.UserName), AutorisePar = payload.AutorisePar };
            foreach (var ln in payload.Lines)
            {
                var product = await ResolveOrCreateProductAsync(db, allProducts, defaultCategory, ln.ProductReference, ln.ProductBarcode, ln.ProductName, ln.CoutUnitaire, 18m, ct);
                // A sale line with the same product and the same absolute quantity is preferred,
                // falling back to any line of that product. For example, with lines of 5 and 2
                // units, a return of 2 or -2 picks the 2-unit line. A line with no match is
                // dropped.
                var saleLine = sale.Lines.FirstOrDefault(l => l.ProductId == product.Id && Math.Abs(l.Quantite) == Math.Abs(ln.Quantite)) ?? sale.Lines.FirstOrDefault(l => l.ProductId == product.Id);
                if (saleLine == null)
                    continue;
                cn.Lines.Add(new CreditNoteLine { SaleLineId = saleLine.Id, ProductId = product.Id, Quantite = ln.Quantite, TotalHT = ln.TotalHT, TotalTVA = ln.TotalTVA, TotalTTC = ln.TotalTTC, EtatRetour = ln.EtatRetour, CoutUnitaire = ln.CoutUnitaire });
                // Both running totals are capped at the sale line's own values. With Quantite 3, 2
                // already returned and 2 more returned, the result is min(3, 4) = 3.
                saleLine.QuantiteRetournee = Math.Min(saleLine.Quantite, saleLine.QuantiteRetournee + ln.Quantite);
                saleLine.MontantTTCRetourne = Math.Min(saleLine.TotalTTC, saleLine.MontantTTCRetourne + ln.TotalTTC);
            }
            foreach (var refund in payload.Refunds)
            {
                // A blank or unknown account number leaves TreasuryAccountId null.
                int? taId = !string.IsNullOrWhiteSpace(refund.TreasuryAccountNumero) && allAccounts.TryGetValue(refund.TreasuryAccountNumero.Trim(), out var accId) ? accId : null;
                cn.Refunds.Add(new Refund { Mode = refund.Mode, Montant = refund.Montant, Reference = refund.Reference, Date = refund.DateUtc.ToLocalTime(), CashSessionId = ResolveSessionId(allSessions, refund.CashSessionNumero), TreasuryAccountId = taId, UserId = ResolveUserId(allUsers, null, refund.UserName) });
            }
            db.CreditNotes.Add(cn);
            // For a sale total of 100, a note of 40 sets "Partiel", and a note of 100 or more sets
            // "Total". A sale that is already "Total" stays "Total".
            sale.EtatAvoir = payload.TotalTTC >= sale.Total ? "Total" : sale.EtatAvoir == "Total" ? "Total" : "Partiel";
            // Registering the new note here stops a later record in the same batch with the same
            // uid or number from being added again.
            existingByUid[uid] = cn;
            existingByNumero[numero] = cn;
            applied++;
        }
        if (applied > 0) await db.SaveChangesAsync(ct);
        return applied;
    }
}
