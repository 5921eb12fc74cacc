/*
 * Reconciles the general ledger with business records for a date range and returns a
 * ConsistencyCheckResult whose items each pair a ledger value with a business value, a gap and a
 * conformity flag. Period checks (revenue, VAT, margin) use the inclusive day bounds, while the
 * receivables, stock and post-closing checks use their own start dates, and the double-entry check
 * takes the whole journal. A validated go-live adds structural checks on the opening entry, and
 * each closed fiscal year adds two items. Supplier, stock, VAT-by-rate, balance-sheet and catch-up
 * figures come from other services and report methods, all sharing one database context.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Commissioning;
using Mon_Gestionnaire_Pro.Services.Reports;

namespace Mon_Gestionnaire_Pro.Services
{
    public static partial class AccountingService
    {
        /// <summary>
        /// Pass existingDb to run the checks inside a caller's context; otherwise a context is
        /// created here and disposed when the method returns. Items are appended in a fixed order,
        /// so the report order follows the numbered sections below.
        /// </summary>
        public static async Task<ConsistencyCheckResult> CheckConsistencyAsync(DateTime startDate, DateTime endDate, AppDbContext? existingDb = null)
        {
            // Per-sale remaining balance as of @asOf. Gross is Total plus commercial rounding,
            // floored at 0, minus credit notes dated up to @asOf, floored again. Paid is either
            // the stored MontantPaye or the dated payment sum (chosen by @asOfNow), minus refunds
            // on the sale's credit notes, floored at 0. Reste is net minus paid, floored at 0.
            // Example: Total 1000, credit note 200, payments 500, refund 100 gives net 800, paid
            // 400, Reste 400. An overpaid sale gives 0, never a negative.
            const string salesAgingCte =
                "\r\n        SELECT s.Id AS SaleId, s.CustomerId AS CustomerId, s.NomClient AS NomClient, s.DateVente AS DateVente, s.Numero AS Numero," +
                "\r\n               COALESCE(s.DateEcheance, datetime(s.DateVente, '+30 days')) AS DateEcheance," +
                "\r\n               MAX(0," +
                "\r\n                   MAX(0, MAX(0, CAST(s.Total AS REAL) + COALESCE(CAST(s.ArrondiCommercial AS REAL), 0)) - COALESCE((SELECT SUM(CAST(cn.TotalTTC AS REAL)) FROM CreditNotes cn WHERE cn.SaleId = s.Id AND cn.Date <= @asOf), 0))" +
                "\r\n                 - MAX(0, (CASE WHEN @asOfNow = 1 THEN CAST(s.MontantPaye AS REAL)" +
                "\r\n                                ELSE COALESCE((SELECT SUM(CAST(pm.Montant AS REAL)) FROM Payments pm WHERE pm.SaleId = s.Id AND pm.Date <= @asOf), 0) END)" +
                "\r\n                        - COALESCE((SELECT SUM(CAST(rf.Montant AS REAL)) FROM Refunds rf JOIN CreditNotes cn ON cn.Id = rf.CreditNoteId" +
                "\r\n                                    WHERE cn.SaleId = s.Id AND rf.Date <= @asOf), 0))) AS Reste" +
                "\r\n        FROM Sales s" +
                "\r\n        WHERE s.Statut IN ('Payée', 'Partiellement payée') AND s.DateVente <= @asOf" +
                "\r\n          AND (@asOfNow = 0 OR CAST(s.Total AS REAL) + COALESCE(CAST(s.ArrondiCommercial AS REAL), 0) > CAST(s.MontantPaye AS REAL) + 0.005 OR s.Id IN (SELECT cnx.SaleId FROM CreditNotes cnx))";
            // Starts with UNION ALL, so it only works appended after salesAgingCte. It adds
            // validated client opening-balance items as rows with a NULL SaleId. Their Reste is
            // MontantTTC minus payments linked to the item up to @asOf, floored at 0. The rows
            // appear only if a validated go-live exists with a switch date on or before @asOf.
            const string openingAgingCte =
                "\r\n        UNION ALL" +
                "\n        SELECT NULL AS SaleId, ob.TiersId AS CustomerId, NULL AS NomClient, ob.DatePiece AS DateVente," +
                "\n               CASE WHEN ob.Reference <> '' THEN ob.Reference ELSE 'Solde d''ouverture' END AS Numero," +
                "\n               COALESCE(ob.DateEcheance, ob.DatePiece) AS DateEcheance," +
                "\n               MAX(0, CAST(ob.MontantTTC AS REAL)" +
                "\n                      - COALESCE((SELECT SUM(CAST(pm.Montant AS REAL)) FROM Payments pm" +
                "\n                                  WHERE pm.OpeningBalanceItemId = ob.Id AND pm.Date <= @asOf), 0)) AS Reste" +
                "\n        FROM OpeningBalanceItems ob" +
                "\n        WHERE ob.Type = 'Client' AND ob.Statut = 'Valide'" +
                "\n          AND EXISTS (SELECT 1 FROM GoLive g WHERE g.Statut = 'Validee' AND g.DateBascule <= @asOf)";

            // The owned context is null when a caller supplies one, and await using skips disposal
            // of a null value, so the caller's context stays open.
            await using var ownedDb = existingDb == null ? new AppDbContext() : null;
            var db = existingDb ?? ownedDb!;
            var result = new ConsistencyCheckResult();
            // Period bounds cover whole days: d1 is midnight of the start day.
            var d1 = startDate.Date;
            // d2 is the last tick of the end day. An end date at 15:00 gives 23:59:59.9999999 of
            // that day, so entries stamped at any time on the end day still fall inside <= d2.
            var d2 = endDate.Date.AddDays(1).AddTicks(-1);

            // 1. Chiffre d'affaires HT
            var settings = await GetSettingsAsync(db);
            // Account 7011 is always included alongside the configured sales, services,
            // non-stocked and invoiced-freight accounts. Blank settings are dropped, and a setting
            // equal to another one is kept only once.
            var salesAccounts = new[] { "7011", settings.CompteVentes, settings.CompteVentesServices, settings.CompteVentesNonStockes, settings.ComptePortsFactures }
                .Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();

            // Net credit of the sales accounts over the period. Closing entries whose piece ends
            // in "-RES" are excluded so that the result-closing movements do not cancel the
            // period's revenue.
            var glHt = await db.JournalLines
                .Include(l => l.Entry)
                .Include(l => l.Account)
                .Where(l => l.Entry != null &&
                            l.Entry.Date >= d1 && l.Entry.Date <= d2 &&
                            !(l.Entry.Source == "Cloture" && l.Entry.Piece != null &&
                              l.Entry.Piece.EndsWith("-RES")) && l.Account != null && salesAccounts.Contains(l.Account.Numero))
                .SumAsync(l => l.Credit - l.Debit);

            // Only the columns needed for the HT formula are projected. Cancelled and draft sales
            // are left out.
            var saleHtData = await db.Sales
                .AsNoTracking()
                .Where(sale => sale.DateVente >= d1 && sale.DateVente <= d2 && sale.Statut != "Annulée" && sale.Statut != "Brouillon")
                .Select(s => new
                {
                    s.TotalHT,
                    s.EscompteHT,
                    s.EmballagesConsignes,
                    s.EmballagesHT,
                    s.ConditionsLivraison,
                    s.FraisTransportHT
                })
                .ToListAsync();

            // The business HT adds back the discount and removes consigned packaging and
            // pass-through freight ("Port débours"). Example: TotalHT 1000, EscompteHT 20,
            // consigned packaging 50 and pass-through freight 30 give 1000 + 20 − 50 − 30 = 940.
            decimal expectedCaHt = saleHtData.Sum(s => s.TotalHT + s.EscompteHT - (s.EmballagesConsignes ? s.EmballagesHT : 0m) -
                                                        (s.ConditionsLivraison == "Port débours" ? s.FraisTransportHT : 0m));

            // Credit notes take the packaging and delivery flags from their linked sale. Without a
            // sale, Consignes is false and Livraison is null, so neither deduction applies.
            var creditNoteHtData = await db.CreditNotes
                .AsNoTracking()
                .Where(c => c.Date >= d1 && c.Date <= d2)
                .Select(c => new
                {
                    c.TotalHT,
                    c.EscompteHT,
                    c.EmballagesHT,
                    c.FraisTransportHT,
                    Consignes = c.Sale != null && c.Sale.EmballagesConsignes,
                    Livraison = c.Sale != null ? c.Sale.ConditionsLivraison : null
                })
                .ToListAsync();

            // Credit notes of the period are subtracted with the same formula as sales, giving net
            // revenue.
            expectedCaHt -= creditNoteHtData.Sum(c => c.TotalHT + c.EscompteHT - (c.Consignes ? c.EmballagesHT : 0m) -
                                                      (c.Livraison == "Port débours" ? c.FraisTransportHT : 0m));

            // The check passes only on an exact zero difference, with no tolerance.
            var varHt = Math.Abs(glHt - expectedCaHt);
            result.Items.Add(new ConsistencyCheckItem
            {
                Titre = "Chiffre d'affaires HT net (Compte 7011 vs Ventes nettes)",
                Description = "Le solde créditeur net du compte 7011 doit correspondre au total HT des ventes facturées déduction faite des avoirs.",
                IsConforme = varHt == 0,
                ValeurComptable = $"{glHt:N0} {AppConfig.Currency}",
                ValeurMetier = $"{expectedCaHt:N0} {AppConfig.Currency}",
                Ecart = $"{varHt:N0} {AppConfig.Currency}"
            });

            // 2. TVA facturée collectée (4431)
            var tvaColAccount = string.IsNullOrWhiteSpace(settings.CompteTvaCollectee) ? "4431" : settings.CompteTvaCollectee.Trim();

            // Écritures contre-passées, contre-passations et liquidations de TVA exclues.
            var glTva = await db.JournalLines
                .Include(l => l.Entry)
                .Include(l => l.Account)
                .Where(l => l.Entry != null &&
                            l.Entry.Date >= d1 && l.Entry.Date <= d2 &&
                            l.Account != null && l.Account.Numero == tvaColAccount &&
                            !l.Entry.EstContrePassee && l.Entry.ContrePasseDeId == null &&
                            l.Entry.Source != "LiquidationTva")
                .SumAsync(l => l.Credit - l.Debit);

            // Reference VAT is the TotalTVA of non-cancelled, non-draft sales in the period.
            var expectedTvaCollectee = await db.Sales
                .Where(sale => sale.DateVente >= d1 && sale.DateVente <= d2 && sale.Statut != "Annulée" && sale.Statut != "Brouillon")
                .SumAsync(sale => sale.TotalTVA);

            // Credit-note VAT of the period reduces the collected VAT.
            expectedTvaCollectee -= await db.CreditNotes
                .Where(c => c.Date >= d1 && c.Date <= d2)
                .SumAsync(c => c.TotalTVA);

            // TVA des recettes diverses validées de la période.
            var recettesTva = await db.MiscOperations
                .Where(o => o.Type == "Recette" && o.Statut == "Validee" &&
                            o.Date >= d1 && o.Date <= d2)
                .SumAsync(o => o.MontantTVA);
            // Validated miscellaneous receipts also post collected VAT, so their VAT is added to
            // the business figure before comparing.
            var expectedWithAdjust = expectedTvaCollectee + recettesTva;
            var varTva = Math.Abs(glTva - expectedWithAdjust);
            result.Items.Add(new ConsistencyCheckItem
            {
                Titre = "TVA facturée collectée nette (Compte 4431 vs Ventes nettes)",
                Description = "Le solde créditeur net du compte 4431 doit correspondre à la TVA des ventes enregistrées moins la TVA des avoirs.",
                IsConforme = varTva == 0,
                ValeurComptable = $"{glTva:N0} {AppConfig.Currency}",
                ValeurMetier = $"{expectedWithAdjust:N0} {AppConfig.Currency}",
                Ecart = $"{varTva:N0} {AppConfig.Currency}"
            });

            // 3. Créances clients (411)
            var minDate411 = await GetBalanceMinDateAsync(db, d2);
            // Falls back to 411 when no client account is configured. The trimmed value is reused
            // later by the opening-entry receivables check.
            string clientAccount = string.IsNullOrWhiteSpace(settings.CompteClient) ? "411" : settings.CompteClient.Trim();
            // The ledger side is a debit balance starting at the date returned by
            // GetBalanceMinDateAsync for d2, not at d1, because receivables are a cumulative
            // balance at the period end.
            var gl411 = await db.JournalLines
                .Include(l => l.Entry)
                .Include(l => l.Account)
                .Where(l => l.Entry != null &&
                            l.Entry.Date >= minDate411 && l.Entry.Date <= d2 &&
                            l.Account != null && l.Account.Numero == clientAccount)
                .SumAsync(l => l.Debit - l.Credit);

            // Référence métier en lecture seule (même requête que la balance âgée), en centimes.
            decimal expected411 = (decimal)await ReportEngine.NumberAsync(db,
                "SELECT COALESCE(SUM(CAST(ROUND(c.Reste * 100) AS INTEGER)), 0) FROM (" + salesAgingCte + ") c",
                ReportSql.AsOfParams(d2, DateTime.Now)) / 100m;

            // Après une bascule validée, les créances d'ouverture restant dues s'ajoutent à la référence.
            var goLive = await db.GoLives.AsNoTracking().FirstOrDefaultAsync(g => g.Statut == "Validee");
            // Opening receivables are only counted when a validated go-live exists and its switch
            // date falls on or before the period end.
            decimal openingReceivables = 0m;
            if (goLive?.DateBascule is { } goLiveDate && goLiveDate.Date <= d2)
            {
                // The union is run but the outer WHERE keeps only the opening rows (NULL SaleId),
                // because sales were already summed above. Each Reste is rounded to cents as an
                // integer before summing, so 123.456 becomes 12346 cents and then 123.46.
                openingReceivables = (decimal)await ReportEngine.NumberAsync(db,
                    "SELECT COALESCE(SUM(CAST(ROUND(c.Reste * 100) AS INTEGER)), 0) FROM (" + salesAgingCte + openingAgingCte + ") c WHERE c.SaleId IS NULL",
                    ReportSql.AsOfParams(d2, DateTime.Now)) / 100m;
            }
            // The reference becomes sales remaining amounts plus opening receivables still due.
            expected411 += openingReceivables;

            var var411 = Math.Abs(gl411 - expected411);
            // The description names the opening amount only when it is positive. Otherwise it
            // states the sales-only rule.
            result.Items.Add(new ConsistencyCheckItem
            {
                Titre = "Créances clients nettes (Compte 411 vs Reste à payer net)",
                Description = openingReceivables > 0
                    ? $"Le solde débiteur du compte 411 doit égaler les restes à payer nets des ventes, plus les créances d'ouverture restant à encaisser ({openingReceivables:N0} {AppConfig.Currency})."
                    : "Le solde débiteur du compte 411 doit égaler les restes à payer nets de tous les avoirs et remboursements.",
                IsConforme = var411 == 0,
                ValeurComptable = $"{gl411:N0} {AppConfig.Currency}",
                ValeurMetier = $"{expected411:N0} {AppConfig.Currency}",
                Ecart = $"{var411:N0} {AppConfig.Currency}"
            });

            // 4. Dettes fournisseurs (401) — écarts signalés fournisseur par fournisseur.
            var supplierCheck = await SupplierDebtService.CheckSupplierAccountAsync(db);
            // Only the first five suppliers in discrepancy are listed, joined by " ; ", with an
            // ellipsis when there are more.
            result.Items.Add(new ConsistencyCheckItem
            {
                Titre = "Dettes fournisseurs (Compte 401 vs Restes dus − Crédits non imputés)",
                Description = supplierCheck.FournisseursEnEcart.Count == 0
                    ? "Le solde du compte 401 doit égaler la somme des restes dus aux fournisseurs (dettes d'ouverture comprises), moins leurs crédits non imputés, fournisseur par fournisseur."
                    : "Écart par fournisseur : "
                      + string.Join(" ; ", supplierCheck.FournisseursEnEcart.Take(5))
                      + (supplierCheck.FournisseursEnEcart.Count > 5 ? " ; …" : string.Empty),
                IsConforme = supplierCheck.IsConforme,
                ValeurComptable = $"{supplierCheck.Solde401:N0} {AppConfig.Currency}",
                ValeurMetier = $"{supplierCheck.SoldeAttendu:N0} {AppConfig.Currency}",
                Ecart = $"{supplierCheck.Ecart:N0} {AppConfig.Currency}"
            });

            // 5. Contrôles structurels de la bascule
            if (goLive is not null)
            {
                // Without an OpeningEntryId the list is empty. All opening sums are then 0, so the
                // balance check shows 0 = 0.
                var openingLines = goLive.OpeningEntryId is int openingEntryId
                    ? await db.JournalLines.AsNoTracking().Include(l => l.Account)
                        .Where(l => l.EntryId == openingEntryId).ToListAsync()
                    : new List<JournalLine>();

                // Total debits of the opening entry.
                var daOuv = openingLines.Sum(l => l.Debit);
                // Total credits of the opening entry, compared with the debits for an exact
                // balance.
                var caOuv = openingLines.Sum(l => l.Credit);
                result.Items.Add(new ConsistencyCheckItem
                {
                    Titre = "Écriture d'ouverture équilibrée",
                    Description = $"L'écriture d'ouverture du {goLive.DateBascule:dd/MM/yyyy} (journal des à-nouveaux) doit avoir un total des débits égal au total des crédits.",
                    IsConforme = daOuv == caOuv,
                    LibelleComptable = "Total des débits",
                    LibelleMetier = "Total des crédits",
                    ValeurComptable = $"{daOuv:N0} {AppConfig.Currency}",
                    ValeurMetier = $"{caOuv:N0} {AppConfig.Currency}",
                    Ecart = $"{Math.Abs(daOuv - caOuv):N0} {AppConfig.Currency}"
                });

                // Settings are read again here to get the supplier account for the opening checks.
                var settingsOuverture = await GetSettingsAsync(db);
                // Net debit on account 311 within the opening entry only.
                var debitStockEcriture = openingLines.Where(l => l.Account.Numero == "311").Sum(l => l.Debit - l.Credit);
                // Counts "StockInitial" movements of non-archived products. A null SourceType is
                // kept, while movements whose source type equals InitialStockSourceType are
                // excluded.
                var stockInitialMovements = db.StockMovements.AsNoTracking()
                    .Where(m => m.MotifCode == "StockInitial" && m.Product != null && !m.Product.IsArchived
                                && (m.SourceType == null || m.SourceType != InitialStockSourceType));
                // Movements are loaded first, then valued in memory per product. Each product's
                // sum of quantity times unit cost is rounded with Math.Round (to even on .5)
                // before the products are added together. Example: 3 × 10.25 + 2 × 4.10 = 38.95
                // rounds to 39.
                decimal valeurStockInitialMvts = (await stockInitialMovements
                    .Select(m => new { m.ProductId, m.Variation, m.PrixAchatUnitaire })
                    .ToListAsync())
                    .GroupBy(m => m.ProductId)
                    .Sum(g => Math.Round(g.Sum(m => m.Variation * m.PrixAchatUnitaire)));
                // The ledger figure is the opening-entry 311 net debit, and the business figure is
                // the valued initial-stock movements.
                result.Items.Add(CreateConsistencyItem(
                    "Stock d'ouverture (311) = valeur du stock initial",
                    "Le débit du compte 311 dans l'écriture d'ouverture doit égaler la valeur au coût des mouvements « Stock initial ».",
                    debitStockEcriture, valeurStockInitialMvts, "Mouvements « Stock initial »"));

                // Net debit on the configured client account within the opening entry, compared
                // with the total returned by OpeningBalanceService.
                var debitClientsEcriture = openingLines.Where(l => clientAccount == l.Account.Numero).Sum(l => l.Debit - l.Credit);
                result.Items.Add(CreateConsistencyItem(
                    "Total des créances d'ouverture = montant au débit de 411",
                    "La somme des créances clients d'ouverture doit égaler le débit du compte 411 dans l'écriture d'ouverture.",
                    debitClientsEcriture, await OpeningBalanceService.TotalOpeningReceivablesAsync(db),
                    "Créances d'ouverture"));

                // Falls back to 401 when no supplier account is configured.
                var fournisseurAccount = string.IsNullOrWhiteSpace(settingsOuverture.CompteFournisseur) ? "401" : settingsOuverture.CompteFournisseur.Trim();
                // Payables sit on the credit side, so the net is taken as credit minus debit.
                var creditFournisseursEcriture = openingLines.Where(l => fournisseurAccount == l.Account.Numero).Sum(l => l.Credit - l.Debit);
                result.Items.Add(CreateConsistencyItem(
                    "Total des dettes d'ouverture = montant au crédit de 401",
                    "La somme des dettes fournisseurs d'ouverture doit égaler le crédit du compte 401 dans l'écriture d'ouverture.",
                    creditFournisseursEcriture, await OpeningBalanceService.TotalOpeningPayablesAsync(db),
                    "Dettes d'ouverture"));
            }

            // 6. Équilibre du Journal global (Balance)
            var sumDebit = await db.JournalLines.SumAsync(l => l.Debit);
            // Sums every journal line without any date filter, so this check covers the whole
            // ledger rather than the selected period.
            var sumCredit = await db.JournalLines.SumAsync(l => l.Credit);
            // A balanced ledger gives 0 here.
            var varBalance = Math.Abs(sumDebit - sumCredit);
            result.Items.Add(new ConsistencyCheckItem
            {
                Titre = "Principe de la partie double (Total Débits = Total Crédits)",
                Description = "Sur l'ensemble des écritures enregistrées, la somme des débits doit être égale à la somme des crédits.",
                IsConforme = varBalance == 0,
                ValeurComptable = $"{sumDebit:N0} {AppConfig.Currency}",
                ValeurMetier = $"{sumCredit:N0} {AppConfig.Currency}",
                Ecart = $"{varBalance:N0} {AppConfig.Currency}"
            });

            // 7. Opérations non encore comptabilisées
            var catchup = await AccountingService.PreviewCatchupAsync(d1, db);
            // Only the count of operations awaiting posting from d1 is stored on the result. No
            // check item is added for it.
            result.MissingOperationsCount = catchup.TotalOperations;

            // 8. TVA par taux vs soldes comptables
            var vatSummary = await GetVatSummaryAsync(d1, d2, db, true);
            // The collected and recoverable gaps are added, and the item passes only when that sum
            // is zero.
            var varTvaRates = vatSummary.EcartCollectee + vatSummary.EcartRecuperable;
            // The ledger side shows the balances of accounts 4431 and 4452, and the business side
            // shows the per-rate totals.
            result.Items.Add(new ConsistencyCheckItem
            {
                Titre = "TVA par taux vs Soldes comptables (4431 & 4452)",
                Description = "La somme de la TVA par taux (ventes et achats) doit correspondre aux soldes des comptes 4431 et 4452.",
                IsConforme = varTvaRates == 0,
                ValeurComptable = $"Collectée: {vatSummary.TvaCollectee:N0} | Récup: {vatSummary.TvaRecuperable:N0}",
                ValeurMetier = $"Par taux Col: {vatSummary.TotalTvaCollecteeParTaux:N0} | Réc: {vatSummary.TotalTvaRecuperableParTaux:N0}",
                Ecart = $"{varTvaRates:N0} {AppConfig.Currency}"
            });

            // 9. Équilibre du Bilan
            var bilan = await GetBalanceSheetAsync(d2, d1, false, db);
            // Conformity comes directly from the balance sheet's own EstEquilibre flag rather than
            // from the gap computed here.
            result.Items.Add(new ConsistencyCheckItem
            {
                Titre = "Équilibre du Bilan (Actif = Passif)",
                Description = "Le total général de l'actif doit être rigoureusement égal au total général du passif.",
                IsConforme = bilan.EstEquilibre,
                ValeurComptable = $"Actif : {bilan.TotalActif:N0} {AppConfig.Currency}",
                ValeurMetier = $"Passif : {bilan.TotalPassif:N0} {AppConfig.Currency}",
                Ecart = $"{bilan.Ecart:N0} {AppConfig.Currency}"
            });

            // 10. Contrôle post-clôture
            var clotures = await db.FiscalYears.Where(f => f.Statut == "Cloture").OrderByDescending(f => f.DateFin).ToListAsync();
            // Closed fiscal years are checked newest first, each adding one item. With no closed
            // year, this section and section 11 add nothing.
            foreach (var cfy in clotures)
            {
                // Vérification des soldes de charges (6) et de produits (7)
                var glChargesProduits = await db.JournalLines
                    .Include(l => l.Entry)
                    .Include(l => l.Account)
                    .Where(l => l.Entry != null && l.Entry.FiscalYearId == cfy.Id &&
                                l.Account != null && (l.Account.Classe == 6 || l.Account.Classe == 7))
                    .SumAsync(l => l.Debit - l.Credit);

                // Vérification de l'affectation des résultats compte 131/139
                var glRes = await db.JournalLines
                    .Include(l => l.Entry)
                    .Include(l => l.Account)
                    .Where(l => l.Entry != null && l.Entry.FiscalYearId == cfy.Id &&
                                l.Account != null && l.Account.Numero == "131")
                    .SumAsync(l => l.Credit - l.Debit);
                
                // Net debit on 139 for the same year, used when 131 has no credit balance.
                var glRes139 = await db.JournalLines
                    .Include(l => l.Entry)
                    .Include(l => l.Account)
                    .Where(l => l.Entry != null && l.Entry.FiscalYearId == cfy.Id &&
                                l.Account != null && l.Account.Numero == "139")
                    .SumAsync(l => l.Debit - l.Credit);
                
                // A positive credit balance on 131 is taken as a profit. Otherwise the 139 debit
                // balance is negated to express a loss. Example: 131 at 0 and 139 at 5000 give
                // −5000, which matches a stored closing result of −5000.
                var realRes = glRes > 0 ? glRes : -glRes139;
                // A year without a stored closing result is expected to show 0.
                var expectedRes = cfy.ResultatCloture ?? 0;
                // Both residues must be zero to pass. Example: classes 6/7 leaving 200, with
                // result 10000 against 9800 expected, give 200 + 200 = 400.
                var varCloture = Math.Abs(glChargesProduits) + Math.Abs(realRes - expectedRes);

                result.Items.Add(new ConsistencyCheckItem
                {
                    Titre = $"Contrôle post-clôture ({cfy.Libelle})",
                    Description = "Après clôture, les comptes de charges et produits doivent être soldés à zéro et le compte 131/139 égal au résultat clos.",
                    IsConforme = varCloture == 0,
                    ValeurComptable = $"Solde 6/7: {glChargesProduits:N0} | 131/139: {realRes:N0}",
                    ValeurMetier = $"Attendu 6/7: 0 | Résultat clos: {expectedRes:N0}",
                    Ecart = $"{varCloture:N0} {AppConfig.Currency}"
                });
            }

            // 11. Contrôle du stock de clôture : pour chaque clôture, le solde du compte 311
            //     à cette date doit correspondre à la valeur du stock au coût validée.
            foreach (var cfy in clotures)
            {
                // Stock balance is cumulative, so it starts from the lower bound returned for the
                // closing date rather than from the year's start.
                var stockMin = await GetBalanceMinDateAsync(db, cfy.DateFin);
                // Includes the whole closing day, as d2 does for the period.
                var stockEnd = cfy.DateFin.Date.AddDays(1).AddTicks(-1);
                // Debit balance of 311 at the closing date.
                var soldeStockCloture = await db.JournalLines
                    .Include(l => l.Entry)
                    .Include(l => l.Account)
                    .Where(l => l.Entry != null
                                && l.Entry.Date >= stockMin && l.Entry.Date <= stockEnd
                                && l.Account != null && l.Account.Numero == "311")
                    .SumAsync(l => l.Debit - l.Credit);
                // A year without a stored validated closing stock is compared with 0.
                var stockFinalCloture = cfy.StockFinalCloture ?? 0;
                // Exact match required, as for the other amount checks.
                var varStockCloture = Math.Abs(soldeStockCloture - stockFinalCloture);
                result.Items.Add(new ConsistencyCheckItem
                {
                    Titre = $"Stock comptable 311 de clôture ({cfy.Libelle})",
                    Description = "Le solde du compte 311 à la date de clôture doit correspondre à la valeur du stock au coût validée.",
                    IsConforme = varStockCloture == 0,
                    ValeurComptable = $"{soldeStockCloture:N0} {AppConfig.Currency}",
                    ValeurMetier = $"{stockFinalCloture:N0} {AppConfig.Currency}",
                    Ecart = $"{varStockCloture:N0} {AppConfig.Currency}"
                });
            }

            // 12. Marge commerciale comptable vs Marge brute métier
            var incomeStatement = await GetIncomeStatementAsync(d1, d2, true, db);
            // The accounting margin comes from the income statement for the same period.
            var margeComptable = incomeStatement.MargeCommerciale;

            // Whole sale lines are loaded with their sales, and MargeLigne is then summed in
            // memory over non-cancelled, non-draft sales of the period.
            var saleLinesQuery = await db.SaleLines.Include(sl => sl.Sale)
                .Where(sl => sl.Sale != null && sl.Sale.DateVente >= d1 && sl.Sale.DateVente <= d2 && sl.Sale.Statut != "Annulée" && sl.Sale.Statut != "Brouillon")
                .ToListAsync();

            var margeMetier = saleLinesQuery.Sum(sl => sl.MargeLigne);
            
            // Only the three values needed for a credit line's margin are projected.
            var creditLinesQuery = await db.Set<CreditNoteLine>().AsNoTracking()
                .Include(l => l.CreditNote)
                .Where(l => l.CreditNote != null && l.CreditNote.Date >= d1 && l.CreditNote.Date <= d2)
                .Select(l => new { l.TotalHT, l.Quantite, l.CoutUnitaire })
                .ToListAsync();
            // Each credit line's margin is HT minus quantity times unit cost, and it is removed
            // from the sales margin. Example: 500 − 4 × 80 = 180 subtracted.
            margeMetier -= creditLinesQuery.Sum(l => l.TotalHT - l.Quantite * l.CoutUnitaire);

            // Computed here but only reported after the stock item, which is added first.
            var varMarge = Math.Abs(margeComptable - margeMetier);

            // 13. Cohérence du stock courant
            var stockCheck = await StockMovementService.CheckStockAsync(db);
            // The stock check is marked informative. On failure, its description lists the first
            // five products with their gaps and an ellipsis when there are more.
            result.Items.Add(new ConsistencyCheckItem
            {
                Titre = "Stock de chaque produit = somme des mouvements",
                Description = stockCheck.IsConforme
                    ? "Le stock de chaque produit correspond à la somme de ses mouvements, ou au nombre de ses numéros de série « En stock »."
                    : $"Des produits ont un stock que leurs mouvements n'expliquent pas : "
                      + string.Join(", ", stockCheck.Discrepancies.Take(5)
                          .Select(stockDiscrepancy => $"{stockDiscrepancy.Name} ({stockDiscrepancy.EcartDisplay})"))
                      + (stockCheck.Discrepancies.Count > 5 ? "…" : string.Empty)
                      + ". Un administrateur peut les corriger par « Contrôler le stock » (page Stock, onglet Mouvements).",
                IsConforme = stockCheck.IsConforme,
                IsInformative = true,
                LibelleComptable = "Produits contrôlés",
                LibelleMetier = "Produits en écart",
                ValeurComptable = stockCheck.ProductsChecked.ToString(),
                ValeurMetier = stockCheck.Discrepancies.Count.ToString(),
                Ecart = $"{stockCheck.Discrepancies.Count} produit(s)"
            });

            // Marge commerciale comptable vs marge métier (informatif)
            result.Items.Add(new ConsistencyCheckItem
            {
                Titre = "Marge commerciale comptable vs Marge brute métier",
                Description = "Écart informatif lié aux méthodes de valorisation : la marge comptable prend en compte la variation globale des stocks (PUMP fin de période) tandis que le module des ventes valorise au PUMP unitaire à l'instant de chaque vente. La marge métier est nette des avoirs de la période.",
                IsConforme = true,
                IsInformative = true,
                ValeurComptable = $"{margeComptable:N0} {AppConfig.Currency}",
                ValeurMetier = $"{margeMetier:N0} {AppConfig.Currency}",
                Ecart = $"{varMarge:N0} {AppConfig.Currency}"
            });

            // The number of items varies: the opening checks appear only with a validated go-live,
            // and each closed year adds two items.
            return result;
        }
    }
}
