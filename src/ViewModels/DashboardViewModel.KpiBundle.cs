/*
 * Builds the dashboard snapshot for one period. The KPI bundle from KpiCalculationService supplies
 * revenue, margins, stock alert counts, top products and recent transactions. The other figures
 * are queried here on one isolated database context: purchases, stock valuation, supplier debts,
 * client receivables, cash received, critical products, backup age, inventory status, daily
 * history and expenses. Vendor users get a bundle restricted to their own id and skip the
 * purchase, stock-value and supplier-debt queries. Ledger queries are limited to the deliverer ids
 * that ProductVisibilityService returns, and product queries to the products its LinkedOnly filter
 * accepts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Cloud;
using Mon_Gestionnaire_Pro.Services.Performance;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class DashboardViewModel : ViewModelBase
{
    // Snapshot builder as first written inside LoadDashboardAsync (DashboardViewModel.Loading.cs), moved
    // here unchanged as a method.
    private DashboardDataSnapshot BuildSnapshotFromKpiBundle(DateTime startDate, DateTime endDate, DateTime compStart, DateTime compEnd,
        User? currentUser, bool isVendeur, bool isStock, int? vendorId)
            {
                // The context belongs to this call only and is disposed when the method returns,
                // so each query below is run with ToList, Count, Sum or Any before that point.
                using var db = Mon_Gestionnaire_Pro.Data.AppDbContext.CreateIsolated();

                // True as soon as one sale line anywhere in the database is not voided; the period
                // and vendor filters play no part here.
                var anySales = db.Sales.AsNoTracking().SelectMany(s => s.Lines).AsNoTracking().Any(l => !l.IsVoided);

                // When isVendeur is true, currentUser must not be null, because its Id is read
                // through the null-forgiving operator and a null user throws here.
                DashboardKpiBundle bundle = isVendeur
                    ? KpiCalculationService.CalculateDashboardKpisForVendor(db, startDate, endDate, compStart, compEnd, currentUser!.Id)
                    : KpiCalculationService.CalculateDashboardKpis(db, startDate, endDate, compStart, compEnd);

                // These totals start at zero and only the non-vendor branch below fills them, so a
                // vendor snapshot carries zero for purchases received, pending orders, supplier
                // debts and stock valuation.
                decimal achatsRecusHT = 0m;
                int commandesEnCoursCount = 0;
                decimal dettesFournisseurs = 0m;
                decimal dettesEchues = 0m;
                int dettesEchuesCount = 0;
                decimal valeurStockPump = 0m, valeurStockVente = 0m;
                // Order statuses counted as still in progress; the count below matches the status
                // text exactly and ignores the period.
                var pendingStatuses = new[] { "Brouillon", "En attente", "Envoyée", "Expédiée", "Partielle" };

                // Dettes et règlements passent par ledger_entry, qui n'a pas le lien Livreur > Responsable > Magasin > Utilisateur > MagasinUtilisateurLien :
                // les marchandises du magasin d'exemple restaient donc visibles.
                var linkedProducts = ProductVisibilityService.LinkedOnly(db);
                // Deliverer ids accepted by the ledger queries below; entries whose deliverer is
                // outside this set are left out of both debts and receptions.
                var linkedDelivererIds = ProductVisibilityService.LinkedAssignableIds(db);

                if (!isVendeur)
                {
                    // Receipts dated within the period, inclusive at both ends. The nullable cast
                    // makes Sum return null when no row matches, and that null becomes 0.
                    achatsRecusHT = db.PurchaseReceipts.AsNoTracking()
                        .Where(r => r.ReceiptDate >= startDate && r.ReceiptDate <= endDate)
                        .Sum(r => (decimal?)r.TotalHT) ?? 0m;
                    commandesEnCoursCount = db.PurchaseOrders.Count(o => pendingStatuses.Contains(o.Status));

                    // Stock is valued as it stands now, whatever period is chosen.
                    var period = KpiCalculationService.GetCurrentStockValuation(db);
                    valeurStockPump = period.ValeurPUMP;
                    valeurStockVente = period.ValeurVente;

                    var todayDate = DateTime.Now.Date;
                    // Only open debts, with status Actif or Partiellement payé, of the accepted
                    // deliverers are read, then summed in memory.
                    var debtsRaw = db.LedgerEntries
                        .Where(l => l.EntryType == "DEBT"
                            && linkedDelivererIds.Contains(l.DelivererId!.Value)
                            && (l.Status == "Actif" || l.Status == "Partiellement payé"))
                        .Select(l => new { l.AmountTTC, l.AmountAlreadyPaid, l.DeadlineDate })
                        .ToList();
                    // Each debt adds what remains to pay, floored at zero: 150 000 TTC with 100
                    // 000 paid adds 50 000, while 120 000 paid on 100 000 adds 0 instead of
                    // lowering the total.
                    dettesFournisseurs = debtsRaw.Sum(l => Math.Max(0, l.AmountTTC - l.AmountAlreadyPaid));
                    // The deadline is compared with today's date at midnight, so a deadline at
                    // midnight today counts as overdue and one later today does not.
                    dettesEchues = debtsRaw.Where(l => l.DeadlineDate <= todayDate).Sum(l => Math.Max(0, l.AmountTTC - l.AmountAlreadyPaid));
                    dettesEchuesCount = debtsRaw.Count(l => l.DeadlineDate <= todayDate);
                }

                // Client debts and payments ignore the period. Rows with VendorId 0 are always
                // excluded, and a null vendorId keeps the rows of every other vendor.
                var clientSales = db.ClientDebts.AsNoTracking()
                    .Where(d => d.VendorId != 0 && (vendorId == null || d.VendorId == vendorId))
                    .Select(d => d.AmountTTC).ToList();
                var clientPayments = db.ClientPayments.AsNoTracking()
                    .Where(p => p.VendorId != 0 && (vendorId == null || p.VendorId == vendorId))
                    .Select(p => p.AmountPaid).ToList();
                // Receivables are the sum of absolute debt amounts minus the sum of absolute
                // payment amounts, so the sign stored in each row does not matter. Debts of 100
                // 000 and 50 000 with one payment stored as −30 000 give 150 000 − 30 000 = 120
                // 000. The result goes negative when payments exceed debts.
                decimal creancesTotal = clientSales.Sum(a => Math.Abs(a)) - clientPayments.Sum(p => Math.Abs(p));
                // Counts distinct clients with at least one debt row under the same vendor filter,
                // including clients who have since paid in full.
                int clientsDebiteursCount = db.ClientDebts.AsNoTracking()
                    .Where(d => d.VendorId != 0 && (vendorId == null || d.VendorId == vendorId))
                    .Select(d => d.ClientId).Distinct().Count();

                decimal encaissementsPeriode = 0m;
                int reglementsCount = 0;
                // Adds every client payment selected above, which has no date condition, to the
                // deliverer receptions that have status Encaissé, a positive amount paid now and a
                // creation date inside the period.
                encaissementsPeriode = clientPayments.Sum(p => Math.Abs(p))
                    + (db.LedgerEntries.AsNoTracking().Where(l2 => l2.EntryType == "DELIVERY_RECEPTION" && linkedDelivererIds.Contains(l2.DelivererId!.Value) && l2.Status == "Encaissé" && l2.AmountPaidNow > 0 && l2.CreatedAt >= startDate && l2.CreatedAt <= endDate).Sum(l2 => (decimal?)l2.AmountPaidNow) ?? 0);
                // The settlement count is the number of client payment rows, which matches the
                // first term of the sum above.
                reglementsCount = clientPayments.Count();

                // Returns up to eight products whose active variant has a positive alert threshold
                // and stock at or below it, lowest stock first. A variant with threshold 5 and
                // stock 5 qualifies, and one with threshold 0 never does. The join produces one
                // row per variant, so a product with several such variants can appear more than
                // once.
                var criticalProducts = db.ProductVariants.AsNoTracking()
                    .Where(v => v.IsActive)
                    .Join(db.Products.AsNoTracking().Where(p => p.IsActive && linkedProducts(p)),
                          v => v.ProductId, p => p.Id,
                          (v, p) => new { Variant = v, Product = p })
                    .Where(x => x.Variant.AlertThreshold > 0
                          && x.Variant.CurrentStock <= x.Variant.AlertThreshold)
                    .OrderBy(x => x.Variant.CurrentStock)
                    .Select(x => x.Product)
                    .Take(8)
                    .ToList();
                // Alert, out-of-stock and defective figures come from the bundle, not from the
                // list above, so these counts can exceed the eight products listed.
                int produitsEnAlerteCount = bundle.AlerteStockCount;
                int produitsEnRuptureCount = bundle.RuptureStockCount;
                decimal defectiveUnits = bundle.DefectiveUnits;
                decimal defectiveValue = bundle.DefectiveValue;

                // Marges peu fiables : REPRIS de bundle (KPI GetProductMarginsAnalysis : provenance exacte + conventions
                // homogènes PRU unitaire), rien n'est recalculé ici.
                var unreliableList = bundle.UnreliableList;
                var lossList = bundle.LossList;
                // Applies only to the Administrateur role. It is true when the LastBackupDate
                // setting parses as a round-trip date more than 30 days old. A missing or
                // unparsable setting gives false.
                bool isBackupOldDb = currentUser?.Role == "Administrateur" && db.AppSettings.AsNoTracking().FirstOrDefault(s => s.Key == "LastBackupDate")?.Value is string s2
                                    && DateTime.TryParse(s2, null, System.Globalization.DateTimeStyles.RoundtripKind, out var d2) && (DateTime.Now - d2).TotalDays > 30;

                // Clôture d'inventaire : seuls les administrateurs y ont accès (Lien direct Actions > Clôtures au tableau de bord)
                bool showInventoryInfo = currentUser?.HasAdminAccess ?? false;
                // Users without admin access keep null and 0, the same values as a site with no
                // validated inventory.
                DateTime? lastInventoryDate = null;
                int missingSerials = 0;
                if (showInventoryInfo)
                {
                    // null si aucun inventaire validé dans cette exploitation
                    lastInventoryDate = InventorySessionService.GetLastValidatedDate(db);
                    // Counts active variants tracked per unit or by lot/serial whose serial status
                    // equals Variant.SerialStatusMissing.
                    missingSerials = db.ProductVariants.AsNoTracking()
                        .Count(v => v.IsActive
                            && (v.TrackingMode == "PER_UNIT" || v.TrackingMode == "LOT_SERIAL")
                            && v.SerialStatus == Variant.SerialStatusMissing);
                }
                // Counts active products that pass the same LinkedOnly filter as the critical
                // list.
                int produitsCount = db.Products.AsNoTracking().Count(p => p.IsActive && linkedProducts(p));

                // Historique 90j (graphique + sparklines pour indépendance)
                var dailySales = new Dictionary<DateTime, decimal>();
                var dailyPurchases = new Dictionary<DateTime, decimal>();
                // The history is filled only when the period spans 90 days or less. For a longer
                // period both dictionaries are still passed to GenerateEvolutionChartPoints, but
                // they are empty.
                if ((endDate - startDate).TotalDays <= 90)
                {
                    var lStart = startDate.ToLocalTime();
                    var lEnd = endDate.ToLocalTime();
                    // Each sale date is converted to UTC and grouped by that calendar day. The
                    // value stored for a day is the number of sales on it, so three sales on one
                    // day store 3.
                    var salesUtc = db.Sales.AsNoTracking()
                        .Where(s => s.Date >= lStart && s.Date <= lEnd)
                        .Select(s => s.Date.ToUniversalTime())
                        .ToList();
                    foreach (var group in salesUtc.GroupBy(d => d.Date))
                        dailySales[group.Key] = group.Count();

                    // Purchase invoices are bucketed the same way: the number of invoices on each
                    // UTC day.
                    var pipUtc = db.PurchaseInvoices.AsNoTracking()
                        .Where(p => p.InvoiceDate >= lStart && p.InvoiceDate <= lEnd)
                        .Select(p => p.InvoiceDate.ToUniversalTime())
                        .ToList();
                    foreach (var group in pipUtc.GroupBy(d => d.Date))
                        dailyPurchases[group.Key] = group.Count();
                }

                // The snapshot joins bundle values with the figures above. The double-payment
                // fields and the period expenses are computed while the object is built, still on
                // the same context. Expenses add net salaries with status Payée and informal
                // disbursements, both dated within the period.
                return new DashboardDataSnapshot
                {
                    AnySalesInDb = anySales,
                    CaTTC = bundle.CaTTC, CaHT = bundle.CaHT, CaTVA = bundle.CaTVA, AvoirsTTC = bundle.AvoirsTTC, AvoirsHT = bundle.AvoirsHT,
                    CountSales = bundle.CountSales,
                    CostHT = bundle.CostHT,
                    PrevCAHT = bundle.PrevCAHT, PrevCostHT = bundle.PrevCostHT, PrevCountSales = bundle.PrevCountSales,
                    ValStockPump = valeurStockPump, ValStockVente = valeurStockVente,
                    AchatsRecusHT = achatsRecusHT,
                    PendingOrdersCount = commandesEnCoursCount,
                    CreancesTotal = creancesTotal,
                    ClientsDebiteursCount = clientsDebiteursCount,
                    DettesFournisseurs = dettesFournisseurs,
                    DettesEchues = dettesEchues,
                    DettesEchuesCount = dettesEchuesCount,
                    CriticalProducts = criticalProducts,
                    AlerteStockCount = produitsEnAlerteCount,
                    RuptureStockCount = produitsEnRuptureCount,
                    DefectiveUnits = defectiveUnits,
                    DefectiveValue = defectiveValue,
                    EncaissementsPeriode = encaissementsPeriode,
                    ReglementsCount = reglementsCount,
                    TopList = bundle.TopProductsFullList,
                    PaymentBreakdownList = bundle.PaymentBreakdownList,
                    DailySales = dailySales,
                    DailyMargin = bundle.DailyMargin,
                    RecentTransactionsList = bundle.RecentTransactionsList,
                    ChartPoints = GenerateEvolutionChartPoints(startDate, endDate, dailySales, dailyPurchases),
                    UnreliableList = unreliableList,
                    LossList = lossList,
                    BackupOld = isBackupOldDb,
                    BackupText = isBackupOldDb
                        ? (AppPaths.IsClientSite
                            ? "Aucune sauvegarde du fichier de données récente, veuillez vous rapprocher de voter revendeur."
                            : "Aucune sauvegarde du fichier .db depuis plus de 30 jours")
                        : string.Empty,
                    DoublePaymentSummary = BuildDoublePaymentSummary(db),
                    DoublePaymentTotal = DoublePaymentService.TotalExcess(db),
                    LastInventoryDate = lastInventoryDate,
                    MissingSerials = missingSerials,
                    DepensesPeriodeHT = (db.SalaryPayments.Where(p => p.Status == "Payée" && p.PaymentDate >= startDate && p.PaymentDate <= endDate).Sum(p => (decimal?)p.NetAmount) ?? 0)
                                + (db.InformalDisbursements.Where(d => d.DisbursementDate >= startDate && d.DisbursementDate <= endDate).Sum(d => (decimal?)d.Amount) ?? 0)
                };
            }
}
