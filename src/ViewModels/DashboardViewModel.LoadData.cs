/*
 * Builds one dashboard snapshot by running a long series of EF Core queries in a thread-pool task
 * against a single AppDbContext, and blocks until that task returns. Sales, credit notes,
 * payments, purchases, debts, stock, top products, recent activity and backup health are each
 * gathered into local variables, then copied into a DashboardDataSnapshot at the end. The isStock
 * flag skips the period sales, payment, debt and top-product blocks. The isVendeur flag skips
 * cost, purchase, debt, stock-value and inventory figures, and vendorId narrows the sales-derived
 * queries to one seller. Several totals are first summed locally and then replaced by
 * BusinessMetricsService results, while the per-day dictionaries from the local pass feed the
 * chart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Reports;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class DashboardViewModel : ViewModelBase
    {
        /// <summary>
        /// Builds the dashboard snapshot for the period and comparison period chosen by
        /// <see cref="CalculatePeriodRanges"/>; the caller caches it and maps it onto the properties.
        /// </summary>
        private DashboardDataSnapshot LoadData(DateTime startDate, DateTime endDate, DateTime compStart, DateTime compEnd,
            int? vendorId, bool isVendeur, bool isStock)
        {
            try
            {
                // 2) Toutes les requêtes EF sont sans suivi et exécutées sur un thread d'arrière-plan,
                // sur un seul AppDbContext, pour produire un instantané cohérent.
                var snap = Task.Run(() =>
                {
                    // The context lives only as long as the lambda, so every query and enumeration
                    // that touches it has to finish before the return. The snapshot receives only
                    // lists and values that have already been read.
                    using var db = new AppDbContext();
                    SalesKpi unshiftSalesKpi;
                    SalesKpi unshiftCompSalesKpi;

                    // Vérifier s'il existe au moins une vente valide en base de données
                    var unshiftAnySalesInDb = db.Sales.Any(sale => sale.Statut == "Payée" || sale.Statut == "Partiellement payée");

                    // Every accumulator starts at zero, so a block skipped by isStock or isVendeur
                    // still leaves valid, empty figures in the snapshot.
                    decimal unshiftCaHT = 0;
                    decimal unshiftCaTTC = 0;
                    decimal unshiftCaTVA = 0;
                    decimal unshiftAvoirsHT = 0;
                    decimal unshiftAvoirsTTC = 0;
                    int unshiftCountSales = 0;
                    decimal unshiftCostHT = 0;
                    decimal unshiftPrevCAHT = 0;
                    decimal unshiftPrevCostHT = 0;
                    int unshiftPrevCountSales = 0;
                    // All three dictionaries are keyed by DateTime.Date. Daily sales receives sale
                    // HT and loses credit-note HT, and daily margin receives sale margin. The
                    // DailyCreditNotes dictionary is filled further down with the cost of
                    // purchases received each day.
                    var unshiftDailySales = new Dictionary<DateTime, decimal>();
                    var unshiftDailyMargin = new Dictionary<DateTime, decimal>();
                    var unshiftDailyCreditNotes = new Dictionary<DateTime, decimal>();

                    // This list is declared outside the isStock block because the top-products
                    // pass reuses these credit notes to net out returns.
                    var allCreditNotes = new List<CreditNote>();

                    if (!isStock)
                    {
                        // 3a) Current period — sales (active : Payée/Partiellement payée) with lines, vendor-filtered
                        var unshiftSalesQuery = db.Sales
                            .AsNoTracking()
                            .Include(sale => sale.Lines)
                            .ThenInclude(l => l.Product)
                            .Where(sale => (sale.Statut == "Payée" || sale.Statut == "Partiellement payée") &&
                                    sale.DateVente >= startDate && sale.DateVente <= endDate);

                        // A null vendorId means all sellers. The filter is added to the
                        // IQueryable, so it runs as part of the SQL.
                        if (vendorId.HasValue)
                        {
                            unshiftSalesQuery = unshiftSalesQuery.Where(sale => sale.VendeurId == vendorId.Value);
                        }

                        // AsSplitQuery loads the sales and their lines in separate SQL statements.
                        // The projection keeps only the date, the totals and the three cost
                        // sources each line needs.
                        var sales = unshiftSalesQuery
                            .AsSplitQuery()
                            .Select(sale => new Sale
                            {
                                DateVente = sale.DateVente,
                                TotalHT = sale.TotalHT,
                                Total = sale.Total,
                                TotalTVA = sale.TotalTVA,
                                Lines = sale.Lines.Select(l => new SaleLine
                                {
                                    Quantite = l.Quantite,
                                    CoutUnitaire = l.CoutUnitaire,
                                    CoutAchatUnitaire = l.CoutAchatUnitaire,
                                    Product = l.Product == null ? null : new Product
                                    {
                                        PrixAchat = l.Product.PrixAchat
                                    }
                                }).ToList()
                            })
                            .ToList();

                        // This count is provisional; it is replaced by the service KPI further
                        // down.
                        unshiftCountSales = sales.Count;
                        foreach (var sale in sales)
                        {
                            var saleDate = sale.DateVente;
                            var dayKey = saleDate.Date;
                            // Both daily entries are created for every sale day, even when the
                            // margin part is skipped for a seller, so the credit-note pass below
                            // can find that day.
                            if (!unshiftDailySales.ContainsKey(dayKey)) unshiftDailySales[dayKey] = 0;
                            if (!unshiftDailyMargin.ContainsKey(dayKey)) unshiftDailyMargin[dayKey] = 0;

                            // When TotalHT is not positive, the HT amount is recovered from the
                            // TTC total. For example, a Total of 118.00 with TotalHT 0 gives
                            // 118.00 / 1.18 = 100.00.
                            decimal saleHt = (sale.TotalHT > 0) ? sale.TotalHT : Math.Round(sale.Total / 1.18m, 2);
                            unshiftCaHT += saleHt;
                            unshiftCaTTC += sale.Total;
                            // VAT falls back to TTC minus the HT just derived, so the example
                            // above gives 118.00 − 100.00 = 18.00.
                            unshiftCaTVA += (sale.TotalTVA > 0 ? sale.TotalTVA : (sale.Total - saleHt));
                            unshiftDailySales[dayKey] += saleHt;

                            // Costs and margins are left out of the seller view, so DailyMargin
                            // keeps zero for each sale day there.
                            if (!isVendeur)
                            {
                                // Les lignes projetées portent leurs coûts et le prix d'achat du produit
                                decimal saleCost = 0;
                                foreach (var line in sale.Lines)
                                {
                                    // Unit cost comes from the line's own cost, then its purchase
                                    // unit cost, then the product's current purchase price, and is
                                    // zero when none is positive. For example, 3 units with
                                    // CoutUnitaire 0 and CoutAchatUnitaire 12.50 cost 37.50.
                                    var unitCost = line.CoutUnitaire > 0 ? line.CoutUnitaire
                                                 : (line.CoutAchatUnitaire > 0 ? line.CoutAchatUnitaire : (line.Product?.PrixAchat ?? 0m));
                                    var lineCost = line.Quantite * unitCost;
                                    saleCost += lineCost;
                                }

                                unshiftCostHT += saleCost;
                                // The day's margin is sale HT minus the summed line costs, so a
                                // 100.00 sale with 37.50 of cost adds 62.50.
                                unshiftDailyMargin[dayKey] += (saleHt - saleCost);
                            }
                        }

                        // Load current credit notes
                        var unshiftCreditNotesQuery = db.CreditNotes
                            .AsNoTracking()
                            .Include(cn => cn.Lines).ThenInclude(cnl => cnl.SaleLine).ThenInclude(sl => sl!.Product)
                            .Include(cn => cn.Sale)
                            .Where(cn => cn.Date >= startDate && cn.Date <= endDate);

                        if (vendorId.HasValue)
                        {
                            // When a vendor is selected, credit notes with no linked sale are
                            // dropped.
                            unshiftCreditNotesQuery = unshiftCreditNotesQuery
                                .Where(cn => cn.Sale != null && cn.Sale.VendeurId == vendorId.Value);
                        }

                        allCreditNotes = unshiftCreditNotesQuery.ToList();

                        foreach (var cn in allCreditNotes)
                        {
                            unshiftAvoirsHT += cn.TotalHT;
                            unshiftAvoirsTTC += cn.TotalTTC;
                        }

                        // These are net figures: the period's credit notes are subtracted from the
                        // gross sales totals of the same period.
                        unshiftCaHT -= unshiftAvoirsHT;
                        unshiftCaTTC -= unshiftAvoirsTTC;
                        unshiftCaTVA -= allCreditNotes.Sum(cn => cn.TotalTVA);

                        foreach (var cn in allCreditNotes)
                        {
                            // A credit note on a day without sales still creates that day in
                            // DailySales, with a negative value.
                            var cnDate = cn.Date.Date;
                            if (!unshiftDailySales.ContainsKey(cnDate)) unshiftDailySales[cnDate] = 0;
                            unshiftDailySales[cnDate] -= cn.TotalHT;
                        }

                        if (!isVendeur)
                        {
                            decimal returnedStockCostTotal = 0;
                            foreach (var cn in allCreditNotes)
                            {
                                foreach (var cnl in cn.Lines)
                                {
                                    // A resaleable return puts the goods back in stock, so only
                                    // its HT minus the cost of the returned units comes off the
                                    // margin; any other return state removes the whole line HT.
                                    // For example, a 50.00 HT line for 2 units costing 15.00 each
                                    // lowers margin by 20.00 if Revendable and by 50.00 otherwise.
                                    if (cnl.EtatRetour == "Revendable")
                                    {
                                        // The unit cost falls back from the credit line's own cost
                                        // to the sale line's cost, then to the product's purchase
                                        // price.
                                        var unitCost = cnl.CoutUnitaire > 0 ? cnl.CoutUnitaire
                                                     : (cnl.SaleLine?.CoutUnitaire > 0 ? cnl.SaleLine.CoutUnitaire : (cnl.SaleLine?.Product?.PrixAchat ?? 0m));
                                        var lineCost = cnl.Quantite * unitCost;
                                        returnedStockCostTotal += lineCost;

                                        var cnDate = cn.Date.Date;
                                        // Margin is adjusted only on days that already have a sale
                                        // entry, so a return on a day without sales leaves
                                        // DailyMargin unchanged.
                                        if (unshiftDailyMargin.ContainsKey(cnDate))
                                            unshiftDailyMargin[cnDate] -= (cnl.TotalHT - lineCost);
                                    }
                                    else
                                    {
                                        var cnDate = cn.Date.Date;
                                        if (unshiftDailyMargin.ContainsKey(cnDate))
                                            unshiftDailyMargin[cnDate] -= cnl.TotalHT;
                                    }
                                }
                            }
                            // The cost of resaleable returns is taken off the cost of goods sold,
                            // with the result floored at zero so large returns cannot make it
                            // negative.
                            unshiftCostHT = Math.Max(0, unshiftCostHT - returnedStockCostTotal);
                        }

                        // Requêtes agrégées CA HT / Coût (période + comparaison) — niveau entreprise
                        unshiftSalesKpi = BusinessMetricsService.GetSalesKpiAsync(db, startDate, endDate, vendorId, withCost: !isVendeur).GetAwaiter().GetResult();
                        unshiftCompSalesKpi = BusinessMetricsService.GetSalesKpiAsync(db, compStart, compEnd, vendorId, withCost: !isVendeur).GetAwaiter().GetResult();
                        // The snapshot's totals, count and cost come from the service KPI and
                        // overwrite the sums above. DailySales, DailyMargin and allCreditNotes
                        // keep the values from the local pass.
                        unshiftCaHT = unshiftSalesKpi.CaHT;
                        unshiftCaTTC = unshiftSalesKpi.CaTTC;
                        unshiftCaTVA = unshiftSalesKpi.Tva;
                        unshiftCountSales = unshiftSalesKpi.NbVentes;
                        unshiftAvoirsHT = unshiftSalesKpi.AvoirsHT;
                        unshiftAvoirsTTC = unshiftSalesKpi.AvoirsTTC;
                        unshiftCostHT = unshiftSalesKpi.Cout;
                        unshiftPrevCAHT = unshiftCompSalesKpi.CaHT;
                        unshiftPrevCostHT = unshiftCompSalesKpi.Cout;
                        unshiftPrevCountSales = unshiftCompSalesKpi.NbVentes;
                    }

                    // 1. Coût total des achats reçus sur la période et achats en attente
                    decimal unshiftAchatsRecusHT = 0;
                    int unshiftPendingOrdersCount = 0;
                    if (!isVendeur)
                    {
                        // Purchases count when goods are received, by reception date, at the
                        // ordered HT unit cost. A reception line without its purchase line counts
                        // as zero.
                        var unshiftReceptionLines = db.PurchaseReceptionLines
                            .AsNoTracking()
                            .Include(r => r.Reception)
                            .Include(r => r.PurchaseLine)
                            .Where(r => r.Reception != null && r.Reception.DateReception >= startDate && r.Reception.DateReception <= endDate)
                            .ToList();

                        unshiftAchatsRecusHT = unshiftReceptionLines.Sum(r => r.Quantite * (r.PurchaseLine?.CoutUnitaireHT ?? 0m));
                        // Supplier credit notes dated within the period reduce the received total,
                        // which can therefore go negative.
                        unshiftAchatsRecusHT -= db.SupplierCreditNotes.AsNoTracking()
                            .Where(c => c.Date >= startDate && c.Date <= endDate)
                            .Sum(c => c.TotalHT);
                        // The received cost per day goes into the dictionary named
                        // DailyCreditNotes, which is handed to the chart builder together with
                        // daily sales.
                        foreach (var line in unshiftReceptionLines)
                        {
                            if (line.Reception != null)
                            {
                                var d = line.Reception.DateReception.Date;
                                if (!unshiftDailyCreditNotes.ContainsKey(d)) unshiftDailyCreditNotes[d] = 0m;
                                unshiftDailyCreditNotes[d] += (line.Quantite * (line.PurchaseLine?.CoutUnitaireHT ?? 0m));
                            }
                        }

                        // Open purchase orders are counted whatever their date.
                        unshiftPendingOrdersCount = db.PurchaseOrders.Count(purchaseOrder => purchaseOrder.Statut == "En cours" || purchaseOrder.Statut == "Partielle");
                    }

                    // 2. Encaissements réels (Trésorerie)
                    decimal unshiftEncaissementsPeriode = 0;
                    int unshiftReglementsCount = 0;
                    List<PaymentMethodSummary> unshiftPaymentBreakdownList = new();

                    if (!isStock)
                    {
                        // Cash-in is measured by payment date, not sale date, so a payment made in
                        // the period on an older sale is included.
                        var unshiftPaymentsQuery = db.Payments
                            .AsNoTracking()
                            .Include(payment => payment.Sale)
                            .Where(payment => payment.Date >= startDate && payment.Date <= endDate);

                        if (vendorId.HasValue)
                        {
                            unshiftPaymentsQuery = unshiftPaymentsQuery.Where(payment =>
                                payment.Sale != null && payment.Sale.VendeurId == vendorId.Value);
                        }

                        var unshiftRelevantPayments = unshiftPaymentsQuery.ToList();

                        // A refund is linked to a vendor only through its credit note's sale, so
                        // when vendorId is set, refunds without one are excluded.
                        var unshiftRefundsQuery = db.Refunds
                            .AsNoTracking()
                            .Include(r => r.CreditNote)
                            .ThenInclude(cn => cn!.Sale)
                            .Where(r => r.Date >= startDate && r.Date <= endDate);

                        if (vendorId.HasValue)
                        {
                            unshiftRefundsQuery = unshiftRefundsQuery.Where(r =>
                                r.CreditNote != null && r.CreditNote.Sale != null && r.CreditNote.Sale.VendeurId == vendorId.Value);
                        }

                        var unshiftRefunds = unshiftRefundsQuery.ToList();
                        decimal unshiftTotalRefunds = unshiftRefunds.Sum(r => r.Montant);

                        // Net cash-in is payments minus refunds, but the count adds both, so 3
                        // payments and 1 refund make 4 settlements.
                        unshiftEncaissementsPeriode = unshiftRelevantPayments.Sum(payment => payment.Montant) - unshiftTotalRefunds;
                        unshiftReglementsCount = unshiftRelevantPayments.Count + unshiftRefunds.Count;

                        // A blank mode is grouped as Espèces for both payments and refunds, so the
                        // two net against each other.
                        var refundsByMode = unshiftRefunds.GroupBy(r =>
                            !string.IsNullOrWhiteSpace(r.Mode) ? r.Mode : "Espèces")
                            .ToDictionary(grouping => grouping.Key, grouping => grouping.Sum(r => r.Montant));

                        // The mode list is the union of payment and refund modes, so a mode with
                        // only refunds still gets a row, with a negative total.
                        var modeKeys = unshiftRelevantPayments.Select(payment =>
                            !string.IsNullOrWhiteSpace(payment.Mode) ? payment.Mode : "Espèces")
                            .Union(refundsByMode.Keys)
                            .Distinct()
                            .ToList();

                        var methodSummaries = new List<PaymentMethodSummary>();
                        foreach (var methodKey in modeKeys)
                        {
                            // This must use the same blank-to-Espèces rule as the grouping above,
                            // or blank-mode amounts would fall out of the breakdown.
                            var modePayments = unshiftRelevantPayments.Where(payment =>
                                (string.IsNullOrWhiteSpace(payment.Mode) ? "Espèces" : payment.Mode) == methodKey);
                            decimal grossAmount = modePayments.Sum(payment => payment.Montant);
                            decimal refundAmount = refundsByMode.TryGetValue(methodKey, out var refAmount) ? refAmount : 0m;
                            decimal netAmount = grossAmount - refundAmount;
                            int methodCount = modePayments.Count() + unshiftRefunds.Count(r => (string.IsNullOrWhiteSpace(r.Mode) ? "Espèces" : r.Mode) == methodKey);

                            // Percentage is the mode's net amount, floored at zero, divided by the
                            // period's net total and rounded to one decimal. For example, with
                            // 300.00 cash, 100.00 card and a 50.00 card refund, the total is
                            // 350.00 and card shows 50.00 / 350.00 = 14.3. When the net total is
                            // zero or less every percentage is 0, so percentages need not sum to
                            // 100.
                            methodSummaries.Add(new PaymentMethodSummary
                            {
                                Method = methodKey,
                                Count = methodCount,
                                TotalAmount = netAmount,
                                Percentage = unshiftEncaissementsPeriode > 0
                                    ? Math.Round((Math.Max(0m, netAmount) / unshiftEncaissementsPeriode) * 100m, 1)
                                    : 0m,
                                ColorHex = GetPaymentModeColor(methodKey)
                            });
                        }
                        // The summaries are sorted by net amount, largest first, so refund-only
                        // modes with negative totals come last.
                        unshiftPaymentBreakdownList = methodSummaries.OrderByDescending(paymentMethodSummary => paymentMethodSummary.TotalAmount).ToList();
                    }

                    // 3. Créances & Dettes
                    decimal unshiftCreancesTotal = 0;
                    int unshiftClientsDebiteursCount = 0;
                    decimal unshiftDettesFournisseurs = 0;
                    decimal unshiftDettesEchues = 0;
                    int unshiftDettesEchuesCount = 0;
                    string? unshiftDoublePaymentSummary = string.Empty;
                    decimal unshiftDoublePaymentTotal = 0m;

                    decimal unshiftDepensesPeriodeHT = 0;

                    if (!isVendeur && !isStock)
                    {
                        // Receivables are taken as of now, not as of the period end, so this
                        // figure does not change with the selected period.
                        var (unshiftBalanceDue, unshiftOpenCount) = BusinessMetricsService.GetReceivablesAsync(
                            db, DateTime.Now).GetAwaiter().GetResult();
                        unshiftCreancesTotal = unshiftBalanceDue;
                        unshiftClientsDebiteursCount = unshiftOpenCount;

                        // OpenDebts is enumerated twice here: once for the total and once for the
                        // overdue subset, which is the debts with status Échue.
                        var openDebts = SupplierDebtService.OpenDebts(db);
                        unshiftDettesFournisseurs = openDebts.Sum(d => d.Reste);
                        var overdue = openDebts.Where(d => d.Statut == "Échue");
                        unshiftDettesEchues = overdue.Sum(d => d.Reste);
                        unshiftDettesEchuesCount = overdue.Count();

                        // Unallocated supplier credit lowers the debt total, and the overpaid
                        // invoice amounts below lower it again; neither is filtered by date.
                        unshiftDettesFournisseurs -= db.SupplierCreditNotes.AsNoTracking().Sum(c => c.CreditNonImpute);

                        // Account for overpaid amounts in supplier invoices
                        var overpaidTotalsForSupplier = DoublePaymentDetectionService.GetSupplierOverpaidTotalsAsync(db).GetAwaiter().GetResult();
                        unshiftDettesFournisseurs -= overpaidTotalsForSupplier.Values.Sum();

                        // Résumé double paiement
                        var dpReport = DoublePaymentDetectionService.BuildReportAsync(db, save: false).GetAwaiter().GetResult();
                        unshiftDoublePaymentSummary = dpReport.Summary;
                        unshiftDoublePaymentTotal = dpReport.Total;

                        // Expenses are the only figure in this block that is bounded by the
                        // selected period.
                        unshiftDepensesPeriodeHT = BusinessMetricsService.GetExpensesHTAsync(db, startDate, endDate).GetAwaiter().GetResult();
                    }

                    // 1.2.5.5 — Perte constatée (démarque) : valeur des unités Défectueux en retour.
                    decimal unshiftDefectiveUnits = 0m;
                    decimal unshiftDefectiveValue = 0m;
                    if (!isVendeur)
                    {
                        // Defective stock is a current total that depends on neither the period
                        // nor the vendor.
                        var defectiveSummary = SupplierReturnService.GetDefectiveStockSummaryAsync(db).GetAwaiter().GetResult();
                        unshiftDefectiveUnits = defectiveSummary.Unites;
                        unshiftDefectiveValue = defectiveSummary.ValeurEstimee;
                    }

                    // 1.2.5.6 -- Inventaire physique : dernière date de validation
                    // et numéros de série attendus mais non retrouvés.
                    DateTime? unshiftLastInventoryDate = null;
                    int unshiftMissingSerials = 0;
                    if (!isVendeur)
                    {
                        // The last validated count date and the missing-serial count are current
                        // values, not limited to the period.
                        unshiftLastInventoryDate = db.InventoryCounts.AsNoTracking()
                            .Where(counted => counted.Statut == "Valide")
                            .Max(counted => counted.DateValidation);
                        unshiftMissingSerials = db.SerialNumbers.AsNoTracking()
                            .Count(serial => serial.Statut == "Manquant");
                    }

                    // 4. Actifs (Stock)
                    decimal unshiftValStockPump = 0;
                    decimal unshiftValStockVente = 0;
                    int unshiftAlerteStockCount = 0;
                    int unshiftRuptureStockCount = 0;
                    // This list is filled below with at most three products at or under their
                    // minimum: ruptures first, then by lowest sellable quantity. It uses the
                    // product-level quantity even for items that have variants.
                    var unshiftCriticalProducts = new List<Product>();

                    // Only stocked, non-archived items are considered, and the alert, rupture and
                    // critical-product checks all work on this list.
                    var unshiftProducts = db.Products.AsNoTracking()
                        .Where(product => !product.IsArchived && product.ItemType == "Stocke")
                        .ToList();

                    // Quantité vendable : les articles sérialisés sont comptés
                    // à partir de leurs numéros de série en stock (1 série = 1 unité).
                    var serialStockCounts = db.SerialNumbers.AsNoTracking()
                        .Where(sn => sn.Statut == "En stock")
                        .GroupBy(sn => sn.ProductId)
                        .ToDictionary(grouping => grouping.Key, grouping => grouping.Count());

                    // A serial-tracked product with no in-stock serial counts as 0, whatever its
                    // Quantity field holds.
                    decimal SellableQuantity(Product product) => product.TracksSerialNumbers
                        ? (serialStockCounts.TryGetValue(product.Id, out var serialCount) ? serialCount : 0)
                        : product.Quantity;

                    // Variants are fetched in a single query, and only for products that have
                    // them; the query is skipped entirely when no product does. Archived variants
                    // and variants with an empty label are left out.
                    var variantIds = unshiftProducts.Where(product => product.HasVariants).Select(product => product.Id).ToList();
                    var unshiftVariants = variantIds.Count == 0
                        ? new List<ProductVariant>()
                        : db.ProductVariants.AsNoTracking()
                            .Where(v => variantIds.Contains(v.ProductId) && !v.IsArchived && v.Libelle != "")
                            .ToList();

                    foreach (var p in unshiftProducts)
                    {
                        decimal pQty = SellableQuantity(p);

                        // Les articles à déclinaisons sont suivis déclinaison par déclinaison
                        if (p.HasVariants)
                        {
                            // A product with variants is judged only through its variants. Each
                            // variant at or below zero is one rupture, and each at or below its
                            // effective minimum is one alert, so one product can add several
                            // counts or none.
                            foreach (var variant in unshiftVariants.Where(v => v.ProductId == p.Id))
                            {
                                if (variant.Quantity <= 0) unshiftRuptureStockCount++;
                                else if (variant.Quantity <= variant.EffectiveStockMinimum(p)) unshiftAlerteStockCount++;
                            }
                        }
                        else if (pQty <= 0)
                        {
                            // Without variants, a quantity of zero or less is a rupture, and
                            // anything up to StockMinimum inclusive is an alert; a product with 2
                            // units and a minimum of 5 counts as one alert.
                            unshiftRuptureStockCount++;
                        }
                        else if (pQty <= p.StockMinimum)
                        {
                            unshiftAlerteStockCount++;
                        }

                        if (!isVendeur)
                        {
                            unshiftValStockPump += pQty * p.PrixAchat;
                            // Stock is valued at purchase price and at sale price net of tax. For
                            // example, Price 120.00 with TauxTva 20 gives 120.00 / 1.20 = 100.00
                            // per unit, and a rate of zero or less keeps Price as it is.
                            decimal pHt = p.TauxTva > 0 ? Math.Round(p.Price / (1.0m + (p.TauxTva / 100m)), 2) : p.Price;
                            unshiftValStockVente += pQty * pHt;
                        }
                    }

                    if (!isVendeur)
                    {
                        // These per-product sums are replaced by the service's stock values, so
                        // only the service figures reach the snapshot.
                        var (stockValuePump, stockValueVente) = BusinessMetricsService.GetStockValueAsync(db).GetAwaiter().GetResult();
                        unshiftValStockPump = stockValuePump;
                        unshiftValStockVente = stockValueVente;
                    }

                    // Ruptures d'abord, puis les quantités les plus basses
                    unshiftCriticalProducts = unshiftProducts
                        .Where(product => SellableQuantity(product) <= product.StockMinimum)
                        .OrderBy(product => SellableQuantity(product) > 0 ? 1 : 0)
                        .ThenBy(product => SellableQuantity(product))
                        .Take(3)
                        .ToList();

                    var unshiftTopList = new List<TopProductItem>();
                    var unshiftUnreliableList = new List<Product>();
                    var unshiftLossList = new List<SaleLine>();

                    if (!isStock)
                    {
                        // Sale lines are loaded and grouped in memory by ProductId, and each group
                        // becomes one TopProductItem; the list is neither sorted nor shortened
                        // here.
                        var topGroupingQuery = db.SaleLines
                            .AsNoTracking()
                            .Include(l => l.Product)
                            .Where(l => l.Sale != null && (l.Sale.Statut == "Payée" || l.Sale.Statut == "Partiellement payée") &&
                                        l.Sale.DateVente >= startDate && l.Sale.DateVente <= endDate);

                        if (vendorId.HasValue)
                        {
                            topGroupingQuery = topGroupingQuery.Where(l => l.Sale != null && l.Sale.VendeurId == vendorId.Value);
                        }

                        var grouping = topGroupingQuery.ToList().GroupBy(l => l.ProductId);

                        foreach (var g in grouping)
                        {
                            var first = g.First();
                            // Name, reference and image come from the group's first line, with the
                            // line's stored name and reference as fallbacks when the product is
                            // gone.
                            string pName = first.Product?.Name ?? first.ProductName ?? $"Article #{g.Key}";
                            string pReference = first.Product?.Reference ?? first.ProductReference ?? "—";
                            string? pImg = first.Product?.ImagePath;
                            decimal grossQty = g.Sum(x => x.Quantite);
                            // This uses the same HT fallback as the sales pass: a line with
                            // TotalHT 0 and TotalTTC 59.00 counts as 50.00.
                            decimal grossRev = g.Sum(x => x.TotalHT > 0 ? x.TotalHT : Math.Round(x.TotalTTC / 1.18m, 2));
                            // Line cost follows the same fallback chain as the sales pass, except
                            // that the last fallback is the purchase price of the group's first
                            // product.
                            decimal grossCos = isVendeur ? 0 : g.Sum(x =>
                            {
                                var q = x.Quantite;
                                var unitCost = x.CoutUnitaire > 0 ? x.CoutUnitaire
                                             : (x.CoutAchatUnitaire > 0 ? x.CoutAchatUnitaire : (first.Product?.PrixAchat ?? 0m));
                                return q * unitCost;
                            });

                            // Retirer les retours chiffrés en avoir (quantité + CA HT + coût)
                            decimal creditQty = 0;
                            decimal creditHT = 0;
                            decimal returnedForSaleCost = 0;

                            // Returns are matched by ProductId across every credit note of the
                            // period, whatever sale they came from. All returns reduce quantity
                            // and revenue, but only resaleable returns reduce cost.
                            foreach (var cn in allCreditNotes)
                            {
                                foreach (var cnl in cn.Lines.Where(l => l.ProductId == g.Key))
                                {
                                    creditQty += cnl.Quantite;
                                    creditHT += cnl.TotalHT;

                                    if (cnl.EtatRetour == "Revendable")
                                    {
                                        var unitCost = cnl.CoutUnitaire > 0 ? cnl.CoutUnitaire : (first.Product?.PrixAchat ?? 0m);
                                        returnedForSaleCost += (cnl.Quantite * unitCost);
                                    }
                                }
                            }

                            // Net values are floored at zero: 5 sold and 7 returned gives 0, not
                            // −2.
                            decimal netQty = Math.Max(0, grossQty - creditQty);
                            decimal netRev = Math.Max(0, grossRev - creditHT);
                            decimal netCos = Math.Max(0, grossCos - returnedForSaleCost);

                            unshiftTopList.Add(new TopProductItem
                            {
                                ProductId = g.Key,
                                Name = pName,
                                Reference = pReference,
                                ImagePath = pImg,
                                QuantitySold = netQty,
                                TotalRevenue = netRev,
                                TotalCost = netCos
                            });
                        }
                    }

                    // Both lists are skipped for the seller view. The first holds products sold in
                    // the period with no positive cost on the line and no positive purchase price;
                    // a line without a product gets a new Product built from its stored name and
                    // reference, and DistinctBy on Id removes repeats. The second loads lines that
                    // have a positive line cost and keeps those with a negative MargeLigne, a
                    // filter applied in memory after ToList.
                    if (!isVendeur && !isStock)
                    {
                        // Articles vendus sans aucun coût d'achat connu
                        unshiftUnreliableList = db.SaleLines
                            .AsNoTracking()
                            .Include(l => l.Product)
                            .Include(l => l.Sale)
                            .Where(l => l.Sale != null && (l.Sale.Statut == "Payée" || l.Sale.Statut == "Partiellement payée") &&
                                        l.Sale.DateVente >= startDate && l.Sale.DateVente <= endDate &&
                                        l.CoutUnitaire <= 0 && l.CoutAchatUnitaire <= 0 &&
                                        (l.Product == null || l.Product.PrixAchat <= 0))
                            .ToList()
                            .Select(l => l.Product ?? new Product
                            {
                                Name = l.ProductName ?? "Article",
                                Reference = l.ProductReference ?? "—"
                            })
                            .DistinctBy(product => product.Id)
                            .ToList();

                        // Lignes vendues sous leur coût d'achat connu (marge de ligne négative)
                        unshiftLossList = db.SaleLines
                            .AsNoTracking()
                            .Include(l => l.Product)
                            .Include(l => l.Sale)
                            .Where(l => l.Sale != null && (l.Sale.Statut == "Payée" || l.Sale.Statut == "Partiellement payée") &&
                                        l.Sale.DateVente >= startDate && l.Sale.DateVente <= endDate &&
                                        (l.CoutUnitaire > 0 || l.CoutAchatUnitaire > 0))
                            .ToList()
                            .Where(l => l.MargeLigne < 0)
                            .ToList();
                    }

                    // 7. Activité récente
                    var unshiftRecentTransactionsList = new List<RecentTransactionItem>();

                    // Recent sales are not limited to the selected period: these are the 8 latest
                    // paid or partly paid sales, filtered by vendor when vendorId is set.
                    var unshiftRecentInvoicesQuery = db.Sales
                        .AsNoTracking()
                        .Include(sale => sale.Customer)
                        .Include(sale => sale.Lines)
                        .Where(sale => sale.Statut == "Payée" || sale.Statut == "Partiellement payée");

                    if (vendorId.HasValue)
                    {
                        unshiftRecentInvoicesQuery = unshiftRecentInvoicesQuery.Where(sale => sale.VendeurId == vendorId.Value);
                    }

                    // 8 transactions récentes dans le tableau de bord (la liste complète se trouve dans l'onglet Ventes)
                    var unshiftRecentInvoices = unshiftRecentInvoicesQuery.OrderByDescending(sale => sale.DateVente).Take(8).ToList();

                    foreach (var invoice in unshiftRecentInvoices)
                    {
                        unshiftRecentTransactionsList.Add(new RecentTransactionItem
                        {
                            Id = invoice.Id,
                            NumeroDisplay = invoice.NumeroDisplay,
                            Date = invoice.DateVente,
                            ClientAffiche = invoice.ClientAffiche,
                            MontantTTC = invoice.Total,
                            IsAvoir = false,
                            ModePaiement = invoice.ModePaiement
                        });
                    }

                    // Credit notes get the same treatment: the 8 latest of any date, loaded with
                    // customer, refunds and sale for the label and the vendor filter.
                    IQueryable<CreditNote> unshiftRecentCreditQuery = db.CreditNotes
                        .AsNoTracking()
                        .Include(cn => cn.Customer)
                        .Include(cn => cn.Refunds)
                        .Include(cn => cn.Sale);
                    if (vendorId.HasValue)
                    {
                        unshiftRecentCreditQuery = unshiftRecentCreditQuery
                            .Where(cn => cn.Sale != null && cn.Sale.VendeurId == vendorId.Value);
                    }
                    var unshiftRecentCreditNotes = unshiftRecentCreditQuery.OrderByDescending(cn => cn.Date).Take(8).ToList();

                    foreach (var cn in unshiftRecentCreditNotes)
                    {
                        var firstRefund = cn.Refunds.FirstOrDefault();
                        // Only the first refund's mode is shown. A refund mode gives Remb.
                        // followed by that mode; with no mode, a positive MontantImputeReste gives
                        // Imputation solde, and otherwise the label is Avoir.
                        var mode = firstRefund?.Mode;

                        // On affiche le nom du client ou "Client comptant" si nul
                        var clientName = cn.Customer?.Nom ?? cn.Sale?.NomClient ?? "Client comptant";

                        // On cherche d'abord dans les remboursements, sinon imputation solde
                        string aperçuMode = string.IsNullOrWhiteSpace(mode)
                            ? (cn.MontantImputeReste > 0 ? "Imputation solde" : "Avoir")
                            : $"Remb. {mode}";

                        // Up to 16 entries exist after this loop. They are merged by date below
                        // and cut to 8, so recent credit notes can push sales out of the list.
                        unshiftRecentTransactionsList.Add(new RecentTransactionItem
                        {
                            Id = cn.Id,
                            NumeroDisplay = cn.Numero,
                            Date = cn.Date,
                            ClientAffiche = clientName,
                            MontantTTC = cn.TotalTTC,
                            IsAvoir = true,
                            ModePaiement = aperçuMode
                        });
                    }

                    // Trier le mélange des ventes et avoirs par la date la plus récente
                    unshiftRecentTransactionsList = unshiftRecentTransactionsList
                        .OrderByDescending(x => x.Date)
                        .Take(8)
                        .ToList();

                    // Sauvegarde & Intégrité + Espace Disque
                    bool unshiftBackupOld = false;
                    // The checks below run in order, and the first failing one sets the message:
                    // no backup at all, a failed or corrupt last backup, a last backup older than
                    // 7 days, and then, when external copies are required, no successful external
                    // copy within 7 days.
                    string unshiftBackupText = "Sauvegarde à jour.";
                    var unshiftLastBackup = db.BackupRecords.OrderByDescending(b => b.Date).FirstOrDefault();

                    if (unshiftLastBackup == null)
                    {
                        unshiftBackupOld = true;
                        unshiftBackupText = "Aucune sauvegarde effectuée pour le moment.";
                    }
                    else if (unshiftLastBackup.Statut != "Ok" || !unshiftLastBackup.IntegriteOk)
                    {
                        unshiftBackupOld = true;
                        unshiftBackupText = $"La dernière sauvegarde du {unshiftLastBackup.FormattedDate} a échoué ou est altérée.";
                    }
                    else if ((DateTime.Now - unshiftLastBackup.Date).TotalDays > 7)
                    {
                        unshiftBackupOld = true;
                        unshiftBackupText = $"Dernière sauvegarde le {unshiftLastBackup.Date:dd/MM/yyyy} (> 7 jours).";
                    }
                    else if (AppConfig.BackupRequireExternal)
                    {
                        var lastExternalBackup = db.BackupRecords
                            .Where(b => !string.IsNullOrEmpty(b.CheminExterne) && b.Statut == "Ok")
                            .OrderByDescending(b => b.Date)
                            .FirstOrDefault();
                        // TotalDays must exceed 7, so an external copy from 8 days ago triggers
                        // the alert and one from 6 days ago does not.
                        if (lastExternalBackup == null || (DateTime.Now - lastExternalBackup.Date).TotalDays > 7)
                        {
                            unshiftBackupOld = true;
                            unshiftBackupText = "Aucune copie de sauvegarde externe depuis plus de 7 jours.";
                        }
                    }

                    // Sauvegarde cloud comprise dans l'alerte sauvegarde
                    if (CloudBackupMissing())
                    {
                        // A missing cloud backup overrides any earlier message, so this is the
                        // text shown even when another check also failed.
                        unshiftBackupOld = true;
                        unshiftBackupText = "Sauvegarde cloud non activée : si cet ordinateur tombe en panne, la boutique ne pourra pas être reprise sur un autre. Activez-la dans Paramètres › Cloud.";
                    }

                    // Disk space is checked only when no backup problem was found, so a low-space
                    // warning never hides a backup alert.
                    if (!unshiftBackupOld)
                    {
                        // Only the low-space flag and the readable free size are used from the
                        // returned tuple.
                        var (_, unshiftLowSpace, _, unshiftFreeHuman) = BackupService.CheckDiskSpace();
                        if (unshiftLowSpace)
                        {
                            unshiftBackupOld = true;
                            unshiftBackupText = $"Espace disque critique ({unshiftFreeHuman} disponibles, recommandation : > 1 Go).";
                        }
                    }

                    // Génération des points du graphique (vendor-filtered)
                    var unshiftEvolutionChartPoints = GenerateEvolutionChartPoints(startDate, endDate, unshiftDailySales, unshiftDailyCreditNotes);
                    // The chart points are built just before this from daily sales and daily
                    // received purchase cost over the whole start-to-end range. Every field below
                    // is already computed, so no query runs while the snapshot is filled.
                    return new DashboardDataSnapshot
                    {
                        AnySalesInDb = unshiftAnySalesInDb,
                        CaHT = unshiftCaHT,
                        CaTTC = unshiftCaTTC,
                        CaTVA = unshiftCaTVA,
                        AvoirsHT = unshiftAvoirsHT,
                        AvoirsTTC = unshiftAvoirsTTC,
                        CountSales = unshiftCountSales,
                        CostHT = unshiftCostHT,
                        PrevCAHT = unshiftPrevCAHT,
                        PrevCostHT = unshiftPrevCostHT,
                        PrevCountSales = unshiftPrevCountSales,
                        DailySales = unshiftDailySales,
                        DailyMargin = unshiftDailyMargin,
                        AchatsRecusHT = unshiftAchatsRecusHT,
                        PendingOrdersCount = unshiftPendingOrdersCount,
                        DefectiveUnits = unshiftDefectiveUnits,
                        DefectiveValue = unshiftDefectiveValue,
                        LastInventoryDate = unshiftLastInventoryDate,
                        MissingSerials = unshiftMissingSerials,
                        DettesFournisseurs = unshiftDettesFournisseurs,
                        DettesEchues = unshiftDettesEchues,
                        DettesEchuesCount = unshiftDettesEchuesCount,
                        DoublePaymentSummary = unshiftDoublePaymentSummary,
                        DoublePaymentTotal = unshiftDoublePaymentTotal,
                        DepensesPeriodeHT = unshiftDepensesPeriodeHT,
                        CreancesTotal = unshiftCreancesTotal,
                        ClientsDebiteursCount = unshiftClientsDebiteursCount,
                        ValStockPump = unshiftValStockPump,
                        ValStockVente = unshiftValStockVente,
                        AlerteStockCount = unshiftAlerteStockCount,
                        RuptureStockCount = unshiftRuptureStockCount,
                        CriticalProducts = unshiftCriticalProducts,
                        EncaissementsPeriode = unshiftEncaissementsPeriode,
                        ReglementsCount = unshiftReglementsCount,
                        PaymentBreakdownList = unshiftPaymentBreakdownList,
                        TopList = unshiftTopList,
                        UnreliableList = unshiftUnreliableList,
                        LossList = unshiftLossList,
                        RecentTransactionsList = unshiftRecentTransactionsList,
                        ChartPoints = unshiftEvolutionChartPoints,
                        BackupOld = unshiftBackupOld,
                        BackupText = unshiftBackupText
                    };
                }).GetAwaiter().GetResult();

                return snap;
            }
            catch (Exception ex)
            {
                // The failure is written to debug output and passed on to LoadDashboardAsync, which
                // logs it; properties keep their previous values and the dashboard shows the last
                // successful load.
                System.Diagnostics.Debug.WriteLine($"[DashboardViewModel ERROR]: {ex.Message}");
                // throw; rethrows the same exception with its original stack trace.
                throw;
            }
        }
    }
}
