/*
 * Builds a VAT summary for a date range from two sources: balances of the VAT accounts 4431, 4452,
 * 4449 and 4441 read from journal lines, and a per-rate breakdown rebuilt from sales, purchase
 * receptions, expenses, miscellaneous operations and supplier and customer credit notes. The
 * breakdown uses dictionaries keyed by VAT rate that hold (HT, TVA) pairs. Purchase-side sources
 * are merged into ventilationAchats and sale-side sources into ventilationVentes, while customer
 * credit notes are kept apart and subtracted per rate at the end. For a single-month range it also
 * finds that month's VAT liquidation entry and flags it obsolete when its amounts no longer match
 * current balances.
 */
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using ClosedXML.Excel;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services
{
    public static partial class AccountingService
    {
        /// <summary>
        /// includeDetails controls whether per-line journal rows are loaded into Details; when
        /// false, Details is an empty list.
        /// </summary>
        public static async Task<VatPeriodSummary> GetVatPeriodSummaryAsync(DateTime startDate, DateTime endDate, bool includeDetails = false, AppDbContext? existingDb = null)
        {
            AppDbContext db;
            // ownDb records whether this method created the context, so the finally block disposes
            // only a context it opened and leaves a caller's context open.
            bool ownDb = false;
            if (existingDb != null) 
            {
                db = existingDb;
            }
            else 
            {
                db = new AppDbContext();
                ownDb = true;
            }

            try
            {
                // d1 is the start day at midnight, and every range filter below uses >= d1.
                var d1 = startDate.Date;
                // d1Next bounds the first day alone, so that opening entries dated on d1 can be
                // picked out for the 4449 carry-forward.
                var d1Next = d1.AddDays(1);
                // d2 is the last tick of the end day, so `<= d2` includes entries at any time on
                // that day; for example, an end date at 14:00 gives d2 at 23:59:59.9999999 of the
                // same day.
                var d2 = endDate.Date.AddDays(1).AddTicks(-1);

                // 1. Detection of "Go-Live" / Start date
                var minDate = await GetBalanceMinDateAsync(db, d1);
                // minDate is the lower bound of the 4449 carry-forward, and latestMinDate is the
                // lower bound of the 4441 balance; neither is used by the per-period totals.
                var latestMinDate = await GetLatestBalanceMinDateAsync(db);

                // --- 1. Calcul de la TVA Collectée (4431 Crédit) ---
                var collecteeOp = await db.JournalLines.Include(l => l.Entry).Include(l => l.Account)
                    .Where(l => l.Entry != null && l.Entry.Date >= d1 && l.Entry.Date <= d2 && l.Account != null && l.Account.Numero == "4431"
                    && !l.Entry.EstContrePassee 
                    && l.Entry.ContrePasseDeId == null
                    && l.Entry.Source != "LiquidationTva") // EXCLURE les liquidations de TVA passées
                    .SumAsync(l => l.Credit - l.Debit);

                // --- 2. Calcul de la TVA Récupérable (4452 Débit) ---
                var récupérableOp = await db.JournalLines.Include(l => l.Entry).Include(l => l.Account)
                    .Where(l => l.Entry != null && l.Entry.Date >= d1 && l.Entry.Date <= d2 && l.Account != null && l.Account.Numero == "4452"
                    && !l.Entry.EstContrePassee 
                    && l.Entry.ContrePasseDeId == null
                    && l.Entry.Source != "LiquidationTva") // EXCLURE les liquidations de TVA passées
                    .SumAsync(l => l.Debit - l.Credit);

                // --- 3. Crédit de TVA reporté (4449) : mouvements antérieurs et à-nouveaux du premier jour ---
                var creditReporte = await db.JournalLines.Include(l => l.Entry).Include(l => l.Account)
                    .Where(l => l.Entry != null && l.Account != null && l.Account.Numero == "4449"
                    && l.Entry.Date >= minDate
                    && (l.Entry.Date < d1
                        || (l.Entry.Date >= d1 && l.Entry.Date < d1Next
                            && (l.Entry.JournalCode == "AN" || l.Entry.Source == "A_Nouveaux" || l.Entry.SourceType == "GoLive"))))
                    .SumAsync(l => l.Debit - l.Credit);

                // The 4449 sum covers entries from minDate up to before d1, plus entries on d1
                // itself only when they are opening entries (journal AN, source A_Nouveaux or
                // source type GoLive). A net credit balance is clamped to zero; for example,
                // debits of 500 and credits of 700 give -200, which becomes 0.
                var cumulative4452Balance = Math.Max(0m, creditReporte);

                // The 4441 balance starts from the latest opening date rather than the period, and
                // ends at the period end, so movements after the period are not included.
                var solde4441OnPeriodEnd = await db.JournalLines
                    .Include(l => l.Entry)
                    .Include(l => l.Account)
                    .Where(l => l.Entry != null && l.Entry.Date >= latestMinDate && l.Entry.Date <= d2 && l.Account != null && l.Account.Numero == "4441")
                    .SumAsync(l => l.Credit - l.Debit);

                // Only sales dated in the range count, and cancelled and draft sales are left out;
                // the query runs only when it is materialized below.
                var saleLinesQry = db.SaleLines
                    .AsNoTracking()
                    .Where(sl => sl.Sale != null &&
                                 sl.Sale.DateVente >= d1 &&
                                 sl.Sale.DateVente <= d2 &&
                                 sl.Sale.Statut != "Annulée" &&
                                 sl.Sale.Statut != "Brouillon");

                // Rows are grouped by rate in memory after projection. When the sale carries an
                // escompte, HT is taken as TotalTTC minus TotalTVA instead of TotalHT; for
                // example, TTC 1180 and TVA 180 give HT 1000 whatever TotalHT holds.
                var ventilationVentes = (await saleLinesQry
                    .Select(sl => new
                    {
                        sl.TauxTva,
                        sl.TotalHT,
                        sl.TotalTVA,
                        sl.TotalTTC,
                        EscompteHT = sl.Sale!.EscompteHT
                    })
                    .ToListAsync())
                    .GroupBy(sl => sl.TauxTva)
                    .ToDictionary(sl => sl.Key, source => (
                        HT: source.Sum(l =>
                            l.EscompteHT > 0 ? (l.TotalTTC - l.TotalTVA) : l.TotalHT),
                        TVA: source.Sum(l => l.TotalTVA)
                    ));

                // Transport and packaging charges sit on the sale header, not on its lines, so
                // they are added to the sales dictionary under their own rates.
                foreach (var sale in await db.Sales.AsNoTracking()
                         .Where(s => s.DateVente >= d1 && s.DateVente <= d2 && s.Statut != "Annulée" && s.Statut != "Brouillon")
                         .Select(s => new { s.FraisTransportHT, s.FraisTransportTVA, s.EmballagesHT, s.EmballagesTVA, s.TauxTvaTransport, s.TauxTvaEmballages, s.ConditionsLivraison, s.EmballagesConsignes })
                         .ToListAsync())
                {
                    // Transport counts only when its HT is positive and the delivery terms are not
                    // "Port débours".
                    if (sale.FraisTransportHT > 0 && sale.ConditionsLivraison != "Port débours")
                    {
                        // A rate not yet present starts from zero; the tuple is read, summed and
                        // written back because dictionary tuple values cannot be updated in place.
                        var cur = ventilationVentes.TryGetValue(sale.TauxTvaTransport, out var exist) ? exist : (HT: 0m, TVA: 0m);
                        ventilationVentes[sale.TauxTvaTransport] = (cur.HT + sale.FraisTransportHT, cur.TVA + sale.FraisTransportTVA);
                    }
                    // Packaging counts only when its HT is positive and it is not consigned.
                    if (sale.EmballagesHT > 0 && !sale.EmballagesConsignes)
                    {
                        var cur = ventilationVentes.TryGetValue(sale.TauxTvaEmballages, out var exist) ? exist : (HT: 0m, TVA: 0m);
                        ventilationVentes[sale.TauxTvaEmballages] = (cur.HT + sale.EmballagesHT, cur.TVA + sale.EmballagesTVA);
                    }
                }

                // Purchase VAT is based on receptions dated in the period, not on order dates;
                // reception lines without a purchase line are excluded.
                var purchaseReceptionsQry = db.PurchaseReceptionLines
                    .Include(rl => rl.Reception)
                    .Include(rl => rl.PurchaseLine)
                    .Where(rl => rl.Reception != null && rl.Reception.DateReception >= d1 && rl.Reception.DateReception <= d2 && rl.PurchaseLine != null);

                // HT is Quantite × CoutUnitaireHT, and TVA is recomputed per line and rounded to a
                // whole number with banker's rounding. For example, 3 × 1000 at 18% gives HT 3000
                // and TVA 540, and a raw 2.5 would round to 2.
                var ventilationAchats = (await purchaseReceptionsQry
                    .ToListAsync())
                    .GroupBy(rl => rl.PurchaseLine!.TauxTVA)
                    .ToDictionary(grouping => grouping.Key, source => (
                        HT: source.Sum(l => l.Quantite * l.PurchaseLine!.CoutUnitaireHT),
                        TVA: source.Sum(l => System.Math.Round(l.Quantite * l.PurchaseLine!.CoutUnitaireHT * (l.PurchaseLine!.TauxTVA / 100m)))
                    ));

                // Expenses in the range that are not cancelled and carry a positive TVA are
                // grouped by their own rate; expenses without TVA add nothing to any rate.
                var ventilationDepenses = (await db.Expenses.AsNoTracking()
                     .Where(x => x.Date >= d1 && x.Date <= d2 && x.Statut != "Annulee")
                     .Select(x => new { x.TauxTVA, x.MontantHT, x.MontantTVA })
                     .ToListAsync())
                    .Where(x => x.MontantTVA > 0)
                    .GroupBy(x => x.TauxTVA);

                foreach (var grouping in ventilationDepenses)
                {
                    // Expense totals are added on top of the reception totals for the same rate.
                    var cur = ventilationAchats.TryGetValue(grouping.Key, out var exist) ? exist : (HT: 0m, TVA: 0m);
                    ventilationAchats[grouping.Key] = (cur.HT + grouping.Sum(x => x.MontantHT), cur.TVA + grouping.Sum(x => x.MontantTVA));
                }

                // Only validated operations of type Depense or Recette with a positive TVA are
                // kept; they are grouped by both type and rate so each group can be routed to one
                // side.
                var ventilationDivers = (await db.MiscOperations.AsNoTracking()
                    .Where(o => o.Date >= d1 && o.Date <= d2 && o.Statut == "Validee" && (o.Type == "Depense" || o.Type == "Recette"))
                    .Select(o => new { o.Type, o.TauxTVA, o.MontantHT, o.MontantTVA })
                    .ToListAsync())
                    .Where(o => o.MontantTVA > 0)
                    .GroupBy(o => new { o.Type, o.TauxTVA });

                foreach (var grouping in ventilationDivers)
                {
                    // Depense groups feed the purchases dictionary and Recette groups feed the
                    // sales dictionary.
                    var dict = grouping.Key.Type == "Depense" ? ventilationAchats : ventilationVentes;
                    var cur = dict.TryGetValue(grouping.Key.TauxTVA, out var exist) ? exist : (HT: 0m, TVA: 0m);
                    dict[grouping.Key.TauxTVA] = (cur.HT + grouping.Sum(o => o.MontantHT), cur.TVA + grouping.Sum(o => o.MontantTVA));
                }

                // Supplier credit note lines take their rate from the linked return line, so lines
                // without a return line are skipped.
                var ventilationRemboursements = (await db.SupplierCreditNoteLines.AsNoTracking()
                    .Where(l => l.CreditNote != null && l.CreditNote.Date >= d1 && l.CreditNote.Date <= d2 && l.ReturnLine != null)
                    .Select(l => new { l.ReturnLine!.TauxTVA, l.MontantHT, l.MontantTVA })
                    .ToListAsync())
                    .Where(l => l.MontantTVA > 0)
                    .GroupBy(l => l.TauxTVA);

                foreach (var grouping in ventilationRemboursements)
                {
                    // Refunds are subtracted from purchases; a rate that has only refunds ends up
                    // with negative HT and TVA.
                    var cur = ventilationAchats.TryGetValue(grouping.Key, out var exist) ? exist : (HT: 0m, TVA: 0m);
                    ventilationAchats[grouping.Key] = (cur.HT - grouping.Sum(l => l.MontantHT), cur.TVA - grouping.Sum(l => l.MontantTVA));
                }

                var creditNoteLinesList = await db.CreditNoteLines
                    .Include(cl => cl.CreditNote)
                    .Include(cl => cl.SaleLine)
                    .Where(cl => cl.CreditNote != null && cl.CreditNote.Date >= d1 && cl.CreditNote.Date <= d2)
                    .ToListAsync();

                // Credit note lines without a sale line are grouped under rate 18.
                var creditNoteDict = creditNoteLinesList
                    .GroupBy(cl => cl.SaleLine?.TauxTva ?? 18m)
                    .ToDictionary(grouping => grouping.Key, source => (
                        HT: source.Sum(l => l.TotalHT),
                        TVA: source.Sum(l => l.TotalTVA)
                    ));

                // Transport and packaging on customer credit notes take their rates, delivery
                // terms and consignment flag from the originating sale, so credit notes without a
                // sale are skipped.
                var creditNotesListQuery = await db.CreditNotes
                    .AsNoTracking()
                    .Where(c => c.Date >= d1 && c.Date <= d2 && c.Sale != null)
                    .Select(c => new
                    {
                        c.FraisTransportHT,
                        c.FraisTransportTVA,
                        c.EmballagesHT,
                        c.EmballagesTVA,
                        ConditionsLivraison = c.Sale!.ConditionsLivraison,
                        TauxTvaTransport = c.Sale!.TauxTvaTransport,
                        TauxTvaEmballages = c.Sale!.TauxTvaEmballages,
                        EmballagesConsignes = c.Sale!.EmballagesConsignes
                    })
                    .ToListAsync();

                // The same exclusions as for sales apply here, so credit note charges offset only
                // charges that were counted on the sales side.
                foreach (var cn in creditNotesListQuery)
                {
                    if (cn.FraisTransportHT > 0 && cn.ConditionsLivraison != "Port débours")
                    {
                        var cur = creditNoteDict.TryGetValue(cn.TauxTvaTransport, out var exist) ? exist : (HT: 0m, TVA: 0m);
                        creditNoteDict[cn.TauxTvaTransport] = (cur.HT + cn.FraisTransportHT, cur.TVA + cn.FraisTransportTVA);
                    }
                    if (cn.EmballagesHT > 0 && !cn.EmballagesConsignes)
                    {
                        var cur = creditNoteDict.TryGetValue(cn.TauxTvaEmballages, out var exist) ? exist : (HT: 0m, TVA: 0m);
                        creditNoteDict[cn.TauxTvaEmballages] = (cur.HT + cn.EmballagesHT, cur.TVA + cn.EmballagesTVA);
                    }
                }

                // Rates from all three dictionaries are merged and sorted highest first; rate 18
                // is added when there was no activity, so the summary always has at least one row.
                var rates = ventilationVentes.Keys.Union(ventilationAchats.Keys).Union(creditNoteDict.Keys).OrderByDescending(r => r).ToList();
                if (rates.Count == 0) rates.Add(18m); // Default if none found

                var summaryRows = new List<VatRateSummaryRow>();
                foreach (var rate in rates)
                {
                    // Any side that has no entry for this rate contributes zero.
                    var exV = ventilationVentes.TryGetValue(rate, out var vVal) ? vVal : (HT: 0m, TVA: 0m);
                    var exA = ventilationAchats.TryGetValue(rate, out var aVal) ? aVal : (HT: 0m, TVA: 0m);
                    var exCN = creditNoteDict.TryGetValue(rate, out var cnVal) ? cnVal : (HT: 0m, TVA: 0m);

                    // Net sales equal sales minus customer credit notes; for example, HT 10000 and
                    // TVA 1800 less credit notes of HT 1000 and TVA 180 give 9000 and 1620.
                    decimal netVentesHT = exV.HT - exCN.HT;
                    decimal netVentesTVA = exV.TVA - exCN.TVA;

                    // BaseHT and TvaMontant add the sales and purchase sides together, while the
                    // Ventes and Achats columns keep each side separate.
                    summaryRows.Add(new VatRateSummaryRow
                    {
                        Nature = "Ventes & Achats",
                        Taux = rate,
                        BaseHT = netVentesHT + exA.HT,
                        TvaMontant = netVentesTVA + exA.TVA,
                        VentesBaseHT = netVentesHT,
                        VentesTvaCollectee = netVentesTVA,
                        AchatsBaseHT = exA.HT,
                        AchatsTvaRecuperable = exA.TVA
                    });
                }

                // Detail lines use the same account and exclusion filters as the collected and
                // recoverable totals and are listed newest first.
                List<JournalLine> lines = includeDetails
                    ? await db.JournalLines
                          .Include(l => l.Entry)
                          .Include(l => l.Account)
                          .Where(l => l.Entry != null && l.Entry.Date >= d1 && l.Entry.Date <= d2)
                          .Where(l => l.Account != null && (l.Account.Numero == "4431" || l.Account.Numero == "4452"))
                          .Where(l => !l.Entry!.EstContrePassee && l.Entry!.ContrePasseDeId == null && l.Entry!.Source != "LiquidationTva")
                          .OrderByDescending(l => l.Entry!.Date)
                          .ThenByDescending(l => l.Entry!.Id)
                          .ToListAsync()
                    : new List<JournalLine>();

                var vatDetails = new List<VatEntryDetailRow>();
                foreach (var l in lines)
                {
                    bool isColl = l.Account!.Numero == "4431";
                    // Each row is signed like its total: Credit minus Debit for collected VAT and
                    // Debit minus Credit for recoverable VAT.
                    decimal val = isColl ? (l.Credit - l.Debit) : (l.Debit - l.Credit);
                    // The base is estimated by dividing the VAT by 0.18 for every line, whatever
                    // the line's rate, and is rounded to a whole number. For example, a VAT of 180
                    // gives 1000, and a non-positive value gives 0.
                    decimal ht = Math.Round(val > 0 ? (val / 0.18m) : 0m);

                    // When the line has no TiersNom, a generic customer or supplier label is used,
                    // depending on the side.
                    vatDetails.Add(new VatEntryDetailRow
                    {
                        EntryId = l.Entry!.Id,
                        Date = l.Entry.Date,
                        Piece = l.Entry.Piece,
                        Libelle = l.Libelle,
                        Tiers = l.TiersNom ?? (isColl ? "Client divers" : "Fournisseur divers"),
                        BaseHT = ht,
                        TvaMontant = val,
                        Type = isColl ? "Collectée" : "Récupérable",
                        SourceType = l.Entry.SourceType,
                        SourceId = l.Entry.SourceId
                    });
                }
                
                // These defaults are returned when the range is not a single month or when that
                // month has no liquidation.
                JournalEntry? liquidationEntry = null;
                bool hasLiquidation = false;
                bool isObsolete = false;
                decimal ecart = 0;

                // The liquidation lookup runs only when the start and end dates fall in the same
                // month of the same year.
                if (startDate.Year == endDate.Year && startDate.Month == endDate.Month)
                {
                    // This takes a non-reversed LiquidationTva entry dated in that month; since
                    // there is no ordering, which one is returned is not fixed if several exist.
                    liquidationEntry = await db.JournalEntries
                        .Include(e => e.Lines).ThenInclude(l => l.Account)
                        .Where(e => e.Source == "LiquidationTva" && !e.EstContrePassee && e.Date.Year == startDate.Year && e.Date.Month == startDate.Month)
                        .FirstOrDefaultAsync();
                }

                if (liquidationEntry != null)
                {
                    hasLiquidation = true;
                    // The liquidation clears collected VAT by debiting 4431 and recoverable VAT by
                    // crediting 4452, so those sums are what it settled.
                    var tva4431 = liquidationEntry.Lines.Where(l => l.Account?.Numero == "4431").Sum(l => l.Debit);
                    var tva4452 = liquidationEntry.Lines.Where(l => l.Account?.Numero == "4452").Sum(l => l.Credit);
                    
                    // The settled amounts are compared with the current clamped totals, and any
                    // difference on either side marks the liquidation obsolete.
                    decimal diffColl = Math.Abs(tva4431 - Math.Max(0m, collecteeOp));
                    decimal diffRecup = Math.Abs(tva4452 - Math.Max(0m, récupérableOp));
                    
                    if (diffColl > 0m || diffRecup > 0m)
                    {
                        isObsolete = true;
                        // ecart compares the current net position with the settled net position.
                        // For example, collected 1800 and recoverable 500 give 1300; against a
                        // liquidation of 1500 and 500 (net 1000), the ecart is 300. If both sides
                        // moved by the same amount, the entry is obsolete but the ecart is 0.
                        ecart = Math.Abs(Math.Max(0m, collecteeOp) - Math.Max(0m, récupérableOp) - (tva4431 - tva4452));
                    }
                }

                // 5. Historique des liquidations de la période
                var liquidationsAndPayments = await db.JournalEntries
                    .Include(e => e.Lines)
                    .Where(e => (e.Source == "LiquidationTva" || e.Source == "PaiementTva") && !e.EstContrePassee && e.Date >= d1 && e.Date <= d2)
                    .OrderBy(e => e.Date)
                    .Select(e => new VatLiquidationOrPaymentRow
                    {
                        Date = e.Date,
                        Numero = e.Numero,
                        Libelle = e.Libelle,
                        Montant = e.Lines.Sum(l => l.Debit)
                    })
                    .ToListAsync();

                // The collected, recoverable and 4441 figures are clamped at zero, and the
                // returned dates are the normalized d1 and d2. In LiquidationsAndPayments, Montant
                // is the sum of each entry's debit lines.
                return new VatPeriodSummary
                {
                    StartDate = d1,
                    EndDate = d2,
                    TvaCollectee = Math.Max(0m, collecteeOp),
                    TvaRecuperable = Math.Max(0m, récupérableOp),
                    CreditTvaReporte = cumulative4452Balance,
                    RatesSummary = summaryRows,
                    Details = vatDetails,
                    HasLiquidationForMonth = hasLiquidation,
                    LiquidationEntry = liquidationEntry,
                    IsLiquidationObsolete = isObsolete,
                    ObsoleteEcart = ecart,
                    SoldeCompte4441 = Math.Max(0m, solde4441OnPeriodEnd),
                    LiquidationsAndPayments = liquidationsAndPayments
                };
            }
            finally
            {
                // The context is disposed only when this method created it.
                if (ownDb && db != null) await db.DisposeAsync();
            }
        }
    }
}
