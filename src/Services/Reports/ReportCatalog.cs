/*
 * Holds the fixed, ordered list of report definitions, grouped by domain, and lets callers look a
 * report up by identifier or filter the list by what a user may see. Find matches Id without
 * regard to case and returns null when nothing matches, and Get turns that null into an exception.
 * For and EnsureAllowed both rely on each definition's IsAllowed, so the listing and the access
 * check agree. The array is built once, when the class is first used.
 */
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Reports;

/// <summary>
/// Catalogue des rapports disponibles.
/// </summary>
public static class ReportCatalog
{
    /// <summary>
    /// The order here is the order For returns, because Where and ToList keep it. The accounting
    /// entries share one class and differ only by their constructor arguments.
    /// </summary>
    public static readonly IReadOnlyList<ReportDefinition> All = new ReportDefinition[]
    {
        // Ventes
        new SalesByPeriodReport(),
        new SalesByProductReport(),
        new SalesByCustomerReport(),
        new SalesBySellerReport(),
        new DiscountsAndReturnsReport(),
        new SalesDetailReport(),
        new TopOptionsReport(),
        // Stocks
        new StockValueReport(),
        new DormantStockReport(),
        new WarrantyReport(),
        new SerialTraceReport(),
        new StockFlowReport(),
        // Stocks — restaurant
        new IngredientConsumptionReport(),
        new ExpiryLossReport(),
        // Stock par lots
        new StockByLotReport(),
        // Achats
        new PurchasesBySupplierReport(),
        new PurchaseCostHistoryReport(),
        new ExpensesByCategoryReport(),
        new ExpensesByNatureReport(),
        new PurchasesDetailReport(),
        new PurchaseMatchingReport(),
        // Finance & trésorerie
        new AgedReceivablesReport(),
        new AgedPayablesReport(),
        new CashFlowReport(),
        // Go Live
        new GapsReport(),
        new SalesBelowCostReport(),
        // Comptabilité — états financiers et journaux
        new AccountingReport("K1", "Bilan financier", "Vue d'ensemble de votre situation financière (actif, passif, résultat).", 5),
        new AccountingReport("K2", "Compte de résultat", "Analyse des produits et des charges sur une période donnée.", 5),
        new AccountingReport("K3", "Balance générale", "Vérification de l'équilibre des comptes comptables.", 3),
        new AccountingReport("K4", "Grand livre", "Détail de toutes les écritures d'un compte.", 2),
        new AccountingReport("K5", "Journaux comptables", "Écritures d'un journal : ventes (VT), achats (AC), caisse, banque…", 1),
        new AccountingReport("K6", "État de TVA", "TVA collectée, TVA récupérable et TVA à payer de la période.", 4)
    };

    /// <summary>
    /// Matching ignores case, so "k1" finds K1. If two entries shared an Id, the first one in All
    /// would win.
    /// </summary>
    public static ReportDefinition? Find(string id) =>
        All.FirstOrDefault(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// For callers that expect the id to exist. An unknown id raises InvalidOperationException, and
    /// the message carries the id.
    /// </summary>
    public static ReportDefinition Get(string id) =>
        Find(id) ?? throw new InvalidOperationException("Rapport inconnu : " + id);

    /// <summary>
    /// Builds a new list on each call, so callers can change it without touching All. The list is
    /// empty when the user may see no report.
    /// </summary>
    public static List<ReportDefinition> For(User user) => All.Where(r => r.IsAllowed(user)).ToList();

    public static void EnsureAllowed(ReportDefinition definition, User user)
    {
        // Covers access by id, where the filtered For list is bypassed. It throws
        // UnauthorizedAccessException naming the report.
        if (!definition.IsAllowed(user))
        {
            throw new UnauthorizedAccessException($"Votre profil ne vous autorise pas à consulter le rapport « {definition.Name} ».");
        }
    }
}
