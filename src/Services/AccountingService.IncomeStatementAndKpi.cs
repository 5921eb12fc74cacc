/*
 * Builds an income statement and a set of rated accounting indicators for a date range by adding
 * up amounts from AccountingCalculationService. GetAccountingKpiAsync first calls
 * GetIncomeStatementAsync on its own context, then adds cash flow, net asset value and its change
 * over the period, and four labelled KPIs. Both methods either use the caller's AppDbContext or
 * create their own, and they dispose only a context they created. Both widen the given dates to
 * whole days.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services
{
    public static partial class AccountingService
    {
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2007:Do not directly await a Task", Justification = "<En attente>")]
        public static async Task<IncomeStatementResult> GetIncomeStatementAsync(AppDbContext existingDb, DateTime startDate, DateTime endDate)
        {
            // When existingDb is null, a new context is created here, and the finally block
            // disposes only that one, so a context supplied by the caller stays open for its
            // owner.
            var db = existingDb ?? new AppDbContext();
            try
            {
                var start = startDate.Date;
                // The end becomes the last tick of endDate's day, so a range from 1 to 31 of a
                // month includes every entry stamped on the 31st up to 23:59:59.9999999.
                var end = endDate.Date.AddDays(1).AddTicks(-1);
                
                // Sales are cash collections plus sales on account. The queries are awaited one
                // after another because they share one context, which EF Core does not allow to
                // run operations concurrently.
                var sales = (await AccountingCalculationService.GetSalesCollectionAmountAsync(db, start, end))
                          + (await AccountingCalculationService.GetSalesOnAccountRevenueAsync(db, start, end));

                var cogs = await AccountingCalculationService.GetCOGSExpenseAsync(db, start, end);
                
                var grossProfit = sales - cogs;

                var expensesByCategory = await AccountingCalculationService.GetDetailedExpensesByCategoryAsync(db, start, end);
                var totalExpenses = expensesByCategory.Values.Sum();
                
                // Depreciation
                var depreciation = await AccountingCalculationService.GetDepreciationExpenseAsync(db, start, end);
                // Depreciation is written into the same dictionary under a fixed key, replacing
                // any category with that name. It then appears in the returned breakdown and in
                // the total recomputed below.
                expensesByCategory["Dotations aux Amortissements (Calculé)"] = depreciation;
                
                totalExpenses = expensesByCategory.Values.Sum();

                // The operating result leaves out the depreciation key, while the net result
                // includes it. For example, gross profit 1000, other expenses 300 and depreciation
                // 50 give operating 700 and net 650.
                var operatingResult = grossProfit - expensesByCategory.Where(kvp => kvp.Key != "Dotations aux Amortissements (Calculé)").Sum(kvp => kvp.Value);
                var netResult = grossProfit - totalExpenses;

                return new IncomeStatementResult
                {
                    Sales = sales,
                    CostOfGoodsSold = cogs,
                    GrossProfit = grossProfit,
                    ExpensesByCategory = expensesByCategory,
                    TotalExpenses = totalExpenses,
                    Depreciation = depreciation,
                    OperatingResult = operatingResult,
                    NetResult = netResult
                };
            }
            finally
            {
                if (existingDb == null)
                    await db.DisposeAsync();
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2007:Do not directly await a Task", Justification = "<En attente>")]
        public static async Task<AccountingKpiResult> GetAccountingKpiAsync(AppDbContext existingDb, DateTime startDate, DateTime endDate)
        {
            var db = existingDb ?? new AppDbContext();
            try
            {
                // Passing the already widened range to GetIncomeStatementAsync yields the same
                // bounds, because end.Date is still the same day.
                var start = startDate.Date;
                var end = endDate.Date.AddDays(1).AddTicks(-1);
                
                // Income statement results
                var incomeStatement = await GetIncomeStatementAsync(db, start, end);
                var sales = incomeStatement.Sales;
                var cogs = incomeStatement.CostOfGoodsSold;
                var netResult = incomeStatement.NetResult;
                var depreciation = incomeStatement.Depreciation;

                // For example, sales of 1000 with gross profit of 250 give 25. Zero or negative
                // sales give 0, which avoids dividing by zero.
                var marginRate = sales > 0 ? (incomeStatement.GrossProfit / sales) * 100 : 0;

                // Cash Flow
                var cashIn = await AccountingCalculationService.GetSalesCollectionAmountAsync(db, start, end);
                var clientPayments = await AccountingCalculationService.GetClientPaymentAmountAsync(db, start, end);
                // Expenses are fetched again instead of being taken from the income statement, so
                // the cash outflow never contains the computed depreciation entry.
                var expensesByCategory = await AccountingCalculationService.GetDetailedExpensesByCategoryAsync(db, start, end);
                var cashOut = expensesByCategory.Values.Sum();
                // For example, collections of 500, client payments of 200 and expenses of 300 give
                // a net cash flow of 400.
                var cfNet = cashIn + clientPayments - cashOut;

                // Net Asset Value
                var endDt = end;
                var netAssetValue = await AccountingCalculationService.GetNetAssetValueAsync(db, endDt);

                // Variation of NAV
                var prevAnchorStart = start.AddDays(-1).Date;
                // This is the last tick of the day before the period starts, so the opening net
                // asset value is measured just before the range begins.
                var prevAnchorEnd = prevAnchorStart.AddDays(1).AddTicks(-1);
                var estimatedStartValue = await AccountingCalculationService.GetNetAssetValueAsync(db, prevAnchorEnd);

                decimal variationOfNav;
                // A starting value of zero or below does not use the difference. Instead the
                // change is estimated as asset acquisitions in the period plus net cash flow minus
                // depreciation.
                if (estimatedStartValue > 0)
                {
                    variationOfNav = netAssetValue - estimatedStartValue;
                }
                else
                {
                    variationOfNav = (await AccountingCalculationService.GetTotalAssetAcquisitionValueAsync(db, start, end)) + cfNet - depreciation;
                }

                // KPIs processing
                var kpis = new Dictionary<string, (decimal Value, string Status, string Interpretation)>();

                // 1. Rentability
                string RStatus;
                // The gross margin thresholds are 20% and above for "Bon", 5% up to 20% for
                // "Moyen", and below 5% for "Faible".
                if (marginRate >= 20) RStatus = "Bon";
                else if (marginRate >= 5) RStatus = "Moyen";
                else RStatus = "Faible";
                
                kpis["Marge Brute (Rentabilité)"] = (
                    marginRate,
                    RStatus,
                    $"Le ratio de rentabilité brute est de {marginRate:N1}%. Pour chaque XAF de vente, il reste {marginRate:N1} F de profit après couverture des coûts d'achat des marchandises."
                );

                // 2. Liquidity
                string clStatus;
                string clInt;
                // The second branch is reached only when the value is exactly zero, because
                // positive values are caught first.
                if (netAssetValue > 0)
                {
                    clStatus = "Bon";
                    clInt = $"La valeur nette d'actifs (VNA) de {netAssetValue:N0} XAF indique une forte capacité à honorer les obligations immédiates de trésorerie.";
                }
                else if (netAssetValue >= 0)
                {
                    clStatus = "Moyen";
                    clInt = $"La valeur nette d'actifs est nulle (0 XAF). Les dettes couvrent exactement les créances et le stock disponible.";
                }
                else
                {
                    clStatus = "Faible";
                    clInt = $"Alerte : Valeur Nette d'Actifs négative ({netAssetValue:N0} XAF). Le montant des dettes fournisseurs dépasse les actifs disponibles.";
                }

                kpis["Valeur Nette (Liquidité de Patrimoine)"] = (
                    netAssetValue,
                    clStatus,
                    clInt
                );

                // 3. Asset Value Change
                string vnavStatus;
                string vnavInt;
                if (variationOfNav > 0)
                {
                    vnavStatus = "Bon";
                    vnavInt = $"La variation de l'actif net est positive de {variationOfNav:N0} XAF sur la période, traduisant un renforcement du capital de l'entreprise.";
                }
                else if (variationOfNav == 0)
                {
                    vnavStatus = "Moyen";
                    vnavInt = $"La variation du patrimoine net est nulle sur la période étudiée.";
                }
                else
                {
                    vnavStatus = "Faible";
                    vnavInt = $"Baisse de l'actif net de {variationOfNav:N0} XAF sur la période, résultant de la baisse des liquidités ou des bénéfices.";
                }

                kpis["Variation de l'Actif Net (VNAV)"] = (
                    variationOfNav,
                    vnavStatus,
                    vnavInt
                );

                // 4. Depreciation Index
                var totalReference = await AccountingCalculationService.GetTotalAssetAcquisitionValueAsync(db, start, end);
                // Depreciation is compared with assets acquired within the same range. For
                // example, 50 against 1000 gives 5, which is rated "Moyen". With no acquisitions
                // the rate is 0, which is rated "Faible".
                decimal deprRate = totalReference > 0 ? (depreciation / totalReference) * 100 : 0;
                
                string devStatus;
                if (deprRate >= 10) devStatus = "Bon";
                else if (deprRate >= 5) devStatus = "Moyen";
                else devStatus = "Faible";

                kpis["Taux d'Amortissement Global"] = (
                    deprRate,
                    devStatus,
                    $"Le taux d'amortissement est de {deprRate:N1}%, reflétant la constatation de l'usure annuelle du matériel de l'entreprise comme charge comptable."
                );

                // The KPI dictionary keys are fixed French labels, and each value is a tuple of
                // the number, the rating and the explanatory text.
                return new AccountingKpiResult
                {
                    IncomeStatement = incomeStatement,
                    CashInflow = cashIn,
                    ClientPaymentReceipts = clientPayments,
                    CashOutflow = cashOut,
                    NetCashFlow = cfNet,
                    NetAssetValue = netAssetValue,
                    VariationOfNav = variationOfNav,
                    TotalDepreciation = depreciation,
                    Kpis = kpis
                };
            }
            finally
            {
                if (existingDb == null)
                    await db.DisposeAsync();
            }
        }
    }
}
