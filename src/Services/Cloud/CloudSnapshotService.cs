/*
 * Builds JSON snapshots of business data for the cloud hub and uploads them. PublishAsync opens a
 * fresh data context per requested kind and calls BuildAsync, which picks one builder by kind
 * name. Each builder returns a body and a period, and BuildAsync wraps them in a common envelope
 * with a version number. Stock, receivables and payables lists are capped, and a flag tells when
 * rows were left out. The health check result is kept in static fields and shared across calls
 * until a refresh is forced or it is older than 24 hours.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Reports;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>
/// Constructs the business snapshots published to the cloud hub. Each snapshot is built
/// from BusinessMetricsService / ReportEngine / AccountingService.
/// </summary>
public static class CloudSnapshotService
{
    /// <summary>
    /// Sent as "schema" in every envelope, so the hub can tell which body layout it received.
    /// </summary>
    public const int SchemaVersion = 1;
    /// <summary>
    /// 1_048_576 bytes is 1024 × 1024, the one-mebibyte limit PublishAsync checks before it
    /// uploads.
    /// </summary>
    public const int MaxBytes = 1_048_576;
    /// <summary>
    /// MaxStockItems caps the items chosen by stock value; MaxPartyItems caps the customer and
    /// supplier rows in receivables and payables.
    /// </summary>
    const int MaxStockItems = 2_000, MaxPartyItems = 500;

    /// <summary>
    /// The period object gives both bounds as day strings via CloudJson.Day, plus a human label for
    /// display.
    /// </summary>
    static object Period(DateTime from, DateTime to, string label) => new
    {
        from = CloudJson.Day(from),
        to = CloudJson.Day(to),
        label
    };

    /// <summary>
    /// Formats the month in French and title-cases it, so a lowercase month name such as "mars
    /// 2025" becomes "Mars 2025".
    /// </summary>
    static string MonthLabel(DateTime date)
        => System.Globalization.CultureInfo.GetCultureInfo("fr-FR").TextInfo.ToTitleCase(
            date.ToString("MMMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("fr-FR")));

    /// <summary>
    /// Returns the last tick of the same calendar day, 23:59:59.9999999, so inclusive range queries
    /// cover the whole day whatever time `date` carries.
    /// </summary>
    static DateTime EndOfDay(DateTime date)
    {
        var d = date.Date;
        d = d.AddDays(1);
        return d.AddTicks(-1);
    }

    /// <summary>
    /// Picks the fiscal year that contains `at`, preferring the latest start if several overlap. If
    /// none contains it, falls back to the most recent fiscal year overall, and returns null only
    /// when the table is empty. The start is compared with the full timestamp and the end with the
    /// date only, so a year ending on that day still matches.
    /// </summary>
    static async Task<FiscalYear?> CurrentFiscalYearAsync(AppDbContext db, DateTime at)
        => await db.FiscalYears.AsNoTracking()
               .Where(f => f.DateDebut <= at && f.DateFin >= at.Date)
               .OrderByDescending(f => f.DateDebut)
               .FirstOrDefaultAsync()
           ?? await db.FiscalYears.AsNoTracking().OrderByDescending(f => f.DateDebut).FirstOrDefaultAsync();

    /// <summary>
    /// Projects only the five sales figures that the dashboard sends for a KPI.
    /// </summary>
    static object Kpi(SalesKpi k) => new
    {
        k.NbVentes, k.CaHT, k.CaTTC, k.PanierMoyen, k.Marge
    };

    /// <summary>
    /// The total is the open debt remainders minus the supplier credit not yet imputed, while the
    /// overdue part counts only debts with status "Échue" and is not reduced by credits. The total
    /// can therefore be lower than the overdue figure, or negative.
    /// </summary>
    public static async Task<(decimal total, decimal echu)> SupplierDebtTotalsAsync(AppDbContext db)
    {
        var lignes = SupplierDebtService.OpenDebts(db);
        decimal total = lignes.Sum(d => d.Reste);
        decimal echu = lignes.Where(d => d.Statut == "Échue").Sum(d => d.Reste);
        total -= await db.SupplierCreditNotes.AsNoTracking().SumAsync(c => c.CreditNonImpute);
        return (total, echu);
    }

    /// <summary>
    /// Shared body sent when accounting data is unavailable: accounting is inactive, or no fiscal
    /// year exists.
    /// </summary>
    static readonly object AccountingInactive = new { active = false };

    /// <summary>
    /// Unknown kinds throw before a version is requested, so the version counter is reached only
    /// for snapshots whose body was built. `at` defaults to local time for the queries, while
    /// generated_at is stamped in UTC.
    /// </summary>
    public static async Task<CloudSnapshot> BuildAsync(AppDbContext db, string kind, DateTime? now = null, bool refreshHealth = false)
    {
        var at = now ?? DateTime.Now;
        object body;
        object period;
        switch (kind)
        {
            case "dashboard": (body, period) = await DashboardAsync(db, at); break;
            case "sales_daily": (body, period) = await SalesDailyAsync(db, at); break;
            case "cash_sessions_recent": (body, period) = await CashSessionsAsync(db, at); break;
            case "stock": (body, period) = await StockAsync(db, at); break;
            case "receivables": (body, period) = await ReceivablesAsync(db, at); break;
            case "payables": (body, period) = await PayablesAsync(db, at); break;
            case "treasury": (body, period) = await TreasuryAsync(db, at); break;
            case "income_statement_monthly": (body, period) = await IncomeStatementAsync(db, at); break;
            case "trial_balance_monthly": (body, period) = await TrialBalanceAsync(db, at); break;
            case "expenses_by_nature": (body, period) = await ExpensesAsync(db, at); break;
            case "system_health": (body, period) = await HealthAsync(db, at, refreshHealth); break;
            default: throw new ArgumentOutOfRangeException(nameof(kind), kind, "Type d'instantané inconnu.");
        };

        // Taken after the body is built, so an exception in any builder leaves NextSnapshotVersion
        // uncalled.
        long version = CloudInstallation.NextSnapshotVersion();

        string json = CloudJson.Serialize(new
        {
            kind,
            version,
            generated_at = CloudJson.Iso(DateTime.UtcNow),
            period,
            schema = SchemaVersion,
            currency = AppConfig.Currency,
            app_version = AppConfig.AppVersion,
            body
        });

        // Returns the serialized envelope together with the raw body object.
        return new CloudSnapshot(kind, version, json, body);
    }

    static async Task<(object body, object period)> DashboardAsync(AppDbContext db, DateTime at)
    {
        // Today runs from midnight to EndOfDay(at), and the month runs from the first of the month
        // to the end of today. Both pass the same extra arguments to GetSalesKpiAsync.
        var today = await BusinessMetricsService.GetSalesKpiAsync(db, at.Date, EndOfDay(at), null, true);
        var monthStart = new DateTime(at.Year, at.Month, 1);
        var month = await BusinessMetricsService.GetSalesKpiAsync(db, monthStart, EndOfDay(at), null, true);
        var (stockCout, stockVente) = await BusinessMetricsService.GetStockValueAsync(db);
        var (alertes, ruptures) = await BusinessMetricsService.GetStockAlertsAsync(db);
        var (creances, debiteurs) = await BusinessMetricsService.GetReceivablesAsync(db, at);
        // Only the total is used here, so the dashboard debt is net of unimputed supplier credit
        // notes.
        decimal dettes = (await SupplierDebtTotalsAsync(db)).total;
        var treso = await AccountingService.GetTreasuryAccountsBalancesAsync(at, db);
        decimal tresorerie = treso.Sum(a => a.Solde);
        decimal depensesMois = await BusinessMetricsService.GetExpensesHTAsync(db, monthStart, EndOfDay(at));
        var body = new
        {
            ca_aujourdhui = Kpi(today),
            ca_mois = Kpi(month),
            // stock_valeur = au coût, stock_valeur_vente = au prix de vente.
            stock_valeur = stockCout,
            stock_valeur_vente = stockVente,
            stock_alertes = alertes,
            stock_ruptures = ruptures,
            creances,
            debiteurs,
            dettes,
            tresorerie,
            depenses_mois = depensesMois
        };
        // The period covers the month to date, labelled with the French month name.
        return (body, Period(monthStart, at, MonthLabel(at)));
    }

    static async Task<(object body, object period)> SalesDailyAsync(AppDbContext db, DateTime at)
    {
        // Subtracting 89 days gives 90 calendar days counting today, which matches the "90
        // derniers jours" label.
        var start = at.Date.AddDays(-89);
        // Groups the sales facts by the first ten characters of Jour, one row per day in ascending
        // order. Columns are read by position below, so the SELECT order must not change.
        string daily = "SELECT substr(f.Jour, 1, 10), SUM(f.NbVentes), SUM(f.HT), SUM(f.TVA), SUM(f.TTC), SUM(f.Cout), SUM(f.AvoirsTTC)"
            + " FROM (" + ReportSql.SalesFacts(true, false, "") + ") f GROUP BY 1 ORDER BY 1";
        var rows = await ReportEngine.RowsAsync(db, daily, ReportEngine.Params(("@start", start), ("@end", EndOfDay(at)), ("@vendor", null)));
        var series = rows.Select(r =>
        {
            // Kept in a local because HT is both sent and used to compute the margin.
            decimal ht = ReportValue.ToDecimal(r[2]);
            return new
            {
                jour = Convert.ToString(r[0], CultureInfo.InvariantCulture),
                nb = (int)ReportValue.ToDouble(r[1]),
                ca_ht = ht,
                tva = ReportValue.ToDecimal(r[3]),
                ca_ttc = ReportValue.ToDecimal(r[4]),
                marge = ht - Math.Max(0m, ReportValue.ToDecimal(r[5])),
                avoirs = ReportValue.ToDecimal(r[6])
            };
        }).ToList();
        return (new { rows = series }, Period(start, at, "90 derniers jours"));
    }

    static async Task<(object body, object period)> CashSessionsAsync(AppDbContext db, DateTime at)
    {
        // Takes the 30 most recently opened sessions. The opener is included because each row
        // shows the cashier name.
        var sessions = await db.CashSessions.AsNoTracking().Include(s => s.OuvertePar)
            .OrderByDescending(s => s.DateOuverture).Take(30).ToListAsync();
        var rows = sessions.Select(s => new
        {
            numero = s.Numero,
            ouverture = CloudJson.Iso(s.DateOuverture),
            cloture = CloudJson.Iso(s.DateCloture),
            caissier = s.OuvertePar?.Nom,
            fond = s.FondCaisse,
            especes_attendues = s.Statut == "Ouverte" ? CashRegisterService.ComputeExpectedCash(s.Id, db) : s.EspecesAttendues,
            especes_comptees = s.Statut == "Ouverte" ? (decimal?)null : s.EspecesComptees,
            ecart = s.Statut == "Ouverte" ? (decimal?)null : s.Ecart,
            statut = s.Statut
        }).ToList();
        // The period starts at the earliest opening among the sessions sent, or at `at` when there
        // are none.
        var debut = sessions.Count > 0 ? sessions.Min(s => s.DateOuverture) : at;
        return (new { sessions = rows }, Period(debut, at, "30 dernières sessions"));
    }

    /// <summary>
    /// One row of the stock query in column order. VariantId and VariantName are null for products
    /// without variants.
    /// </summary>
    private sealed record StockItem(int ProductId, string Reference, string Name, int? VariantId, string? VariantName, decimal Stock, decimal Seuil, decimal Cout, decimal PrixVente, string Categorie, string Unite, string CodeBarre)
    {
        /// <summary>
        /// Stock valued at cost. It ranks the items and is sent as "valeur".
        /// </summary>
        public decimal Valeur => Stock * Cout;
    }

    static async Task<(object body, object period)> StockAsync(AppDbContext db, DateTime at)
    {
        // The headline totals come from BusinessMetricsService, not from the item list, so they
        // stay complete when the list is cut.
        var (valeurCout, valeurVente) = await BusinessMetricsService.GetStockValueAsync(db);
        var (alertes, ruptures) = await BusinessMetricsService.GetStockAlertsAsync(db);
        // The first branch reads products without variants and the second reads the variants of
        // products that have them, both limited to unarchived stocked items. Serial-tracked items
        // count their serial numbers still in stock instead of the stored quantity. A variant uses
        // the product's threshold and price when it has none, and blank barcodes fall back to the
        // reference.
        string sql = @"
            SELECT p.Id, p.Reference, p.Name, NULL, NULL, (CASE WHEN p.TracksSerialNumbers = 1 THEN (SELECT COUNT(*) FROM SerialNumbers sn WHERE sn.ProductId = p.Id AND sn.Statut = 'En stock') ELSE p.Quantity END), p.StockMinimum, CAST(p.PrixAchat AS REAL),
                   CAST(p.Price AS REAL), COALESCE(NULLIF(p.Categorie, ''), 'Général'), COALESCE(NULLIF(p.UniteMesure, ''), 'Unité'), COALESCE(NULLIF(p.CodeBarre, ''), p.Reference)
            FROM Products p WHERE p.IsArchived = 0 AND p.HasVariants = 0 AND p.ItemType = 'Stocke'
            UNION ALL
            SELECT p.Id, pv.Reference, p.Name, pv.Id, pv.Libelle, (CASE WHEN p.TracksSerialNumbers = 1 THEN (SELECT COUNT(*) FROM SerialNumbers sn WHERE sn.VariantId = pv.Id AND sn.Statut = 'En stock') ELSE pv.Quantity END), COALESCE(pv.StockMinimum, p.StockMinimum), CAST(pv.PrixAchat AS REAL),
                   CAST(COALESCE(pv.Price, p.Price) AS REAL), COALESCE(NULLIF(p.Categorie, ''), 'Général'), COALESCE(NULLIF(p.UniteMesure, ''), 'Unité'), COALESCE(NULLIF(pv.CodeBarre, ''), pv.Reference)
            FROM ProductVariants pv JOIN Products p ON p.Id = pv.ProductId
            WHERE p.IsArchived = 0 AND p.HasVariants = 1 AND p.ItemType = 'Stocke' AND pv.IsArchived = 0";
        // Maps columns by position; nulls in the variant columns stay null and the text columns
        // get the same defaults as the SQL.
        var all = (await ReportEngine.RowsAsync(db, sql, new Dictionary<string, object>())).Select(r => new StockItem(
            Convert.ToInt32(r[0], CultureInfo.InvariantCulture),
            Convert.ToString(r[1], CultureInfo.InvariantCulture) ?? string.Empty,
            Convert.ToString(r[2], CultureInfo.InvariantCulture) ?? string.Empty,
            r[3] is null or DBNull ? null : Convert.ToInt32(r[3], CultureInfo.InvariantCulture),
            r[4] is null or DBNull ? null : Convert.ToString(r[4], CultureInfo.InvariantCulture),
            ReportValue.ToDecimal(r[5]), ReportValue.ToDecimal(r[6]), ReportValue.ToDecimal(r[7]), ReportValue.ToDecimal(r[8]),
            Convert.ToString(r[9], CultureInfo.InvariantCulture) ?? "Général",
            Convert.ToString(r[10], CultureInfo.InvariantCulture) ?? "Unité",
            Convert.ToString(r[11], CultureInfo.InvariantCulture) ?? string.Empty)).ToList();
        // The highest-valued items come first. (ProductId, VariantId) identifies an item, with a
        // null VariantId for plain products.
        var sent = all.OrderByDescending(i => i.Valeur).Take(MaxStockItems).ToList();
        var chosen = sent.Select(i => (i.ProductId, i.VariantId)).ToHashSet();
        // Items at or below their threshold that did not make the value cut are appended until the
        // list holds 2 500. With 3 000 items, 2 000 are taken by value, and 500 of any 700 extra
        // alert items are added, so tronque is true.
        foreach (var item in all.Where(i => i.Stock <= i.Seuil && !chosen.Contains((i.ProductId, i.VariantId))))
        {
            if (sent.Count >= 2_500) break;
            sent.Add(item);
        }
        var items = sent.Select(i => new
        {
            product = new
            {
                id = i.ProductId,
                reference = i.Reference,
                nom = i.Name,
                variant = i.VariantId is null || string.IsNullOrWhiteSpace(i.VariantName) ? null : new { id = i.VariantId.Value, libelle = i.VariantName }
            },
            stock = i.Stock,
            seuil = i.Seuil,
            cout = i.Cout,
            prix_vente = i.PrixVente,
            categorie = i.Categorie,
            unite = i.Unite,
            code_barre = i.CodeBarre,
            valeur = i.Valeur
        }).ToList();
        // nb_articles counts every row, so tronque is true exactly when the item list is shorter
        // than the full result.
        return (new { valeur_cout = valeurCout, valeur_vente = valeurVente,
                      nb_articles = all.Count, alertes, ruptures,
                      tronque = sent.Count < all.Count, items },
                Period(at, at, "Au " + at.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)));
    }

    static async Task<(object body, object period)> ReceivablesAsync(AppDbContext db, DateTime at)
    {
        // The header total and client count come from GetReceivablesAsync; the rows below are
        // computed separately by SQL.
        var (total, clients) = await BusinessMetricsService.GetReceivablesAsync(db, at);
        // A sale's remainder is max(0, max(0, total + rounding − credit notes) − max(0, paid −
        // refunds)), with each amount up to @asOf. Total 100, credit 30, paid 50 and refunds 10
        // give 70 − 40 = 30. Without a stored due date, the sale date plus 30 days is used.
        // Customer opening balances count only once a validated go-live dated on or before @asOf
        // exists. Rows group by customer id, then name, and sort by amount.
        string sql = @"SELECT c.CustomerId, MAX(c.NomClient), SUM(c.Reste), MIN(c.DateEcheance) FROM (
        SELECT s.Id AS SaleId, s.CustomerId AS CustomerId, s.NomClient AS NomClient, s.DateVente AS DateVente, s.Numero AS Numero,
               COALESCE(s.DateEcheance, datetime(s.DateVente, '+30 days')) AS DateEcheance,
               MAX(0,
                   MAX(0, MAX(0, CAST(s.Total AS REAL) + COALESCE(CAST(s.ArrondiCommercial AS REAL), 0)) - COALESCE((SELECT SUM(CAST(cn.TotalTTC AS REAL)) FROM CreditNotes cn WHERE cn.SaleId = s.Id AND cn.Date <= @asOf), 0))
                 - MAX(0, (CASE WHEN @asOfNow = 1 THEN CAST(s.MontantPaye AS REAL)
                                ELSE COALESCE((SELECT SUM(CAST(pm.Montant AS REAL)) FROM Payments pm WHERE pm.SaleId = s.Id AND pm.Date <= @asOf), 0) END)
                        - COALESCE((SELECT SUM(CAST(rf.Montant AS REAL)) FROM Refunds rf JOIN CreditNotes cn ON cn.Id = rf.CreditNoteId
                                    WHERE cn.SaleId = s.Id AND rf.Date <= @asOf), 0))) AS Reste
        FROM Sales s
        WHERE s.Statut IN ('Payée', 'Partiellement payée') AND s.DateVente <= @asOf
          AND (@asOfNow = 0 OR CAST(s.Total AS REAL) + COALESCE(CAST(s.ArrondiCommercial AS REAL), 0) > CAST(s.MontantPaye AS REAL) + 0.005 OR s.Id IN (SELECT cnx.SaleId FROM CreditNotes cnx))
        UNION ALL
        SELECT NULL AS SaleId, ob.TiersId AS CustomerId, NULL AS NomClient, ob.DatePiece AS DateVente,
               CASE WHEN ob.Reference <> '' THEN ob.Reference ELSE 'Solde d''ouverture' END AS Numero,
               COALESCE(ob.DateEcheance, ob.DatePiece) AS DateEcheance,
               MAX(0, CAST(ob.MontantTTC AS REAL)
                      - COALESCE((SELECT SUM(CAST(pm.Montant AS REAL)) FROM Payments pm
                                  WHERE pm.OpeningBalanceItemId = ob.Id AND pm.Date <= @asOf), 0)) AS Reste
        FROM OpeningBalanceItems ob
        WHERE ob.Type = 'Client' AND ob.Statut = 'Valide'
          AND EXISTS (SELECT 1 FROM GoLive g WHERE g.Statut = 'Validee' AND g.DateBascule <= @asOf)) c
                     WHERE c.Reste > 0 GROUP BY COALESCE(CAST(c.CustomerId AS TEXT), c.NomClient, '') ORDER BY SUM(c.Reste) DESC";
        // ReportSql.AsOfParams fills @asOf and @asOfNow. With @asOfNow = 1 the query uses the
        // stored MontantPaye instead of summing payments by date.
        var rows = await ReportEngine.RowsAsync(db, sql, ReportSql.AsOfParams(at, DateTime.Now));
        // Ids come from every row, not only the first MaxPartyItems, before the names are looked
        // up in one query.
        var ids = rows.Where(r => r[0] is not null and not DBNull).Select(r => Convert.ToInt32(r[0], CultureInfo.InvariantCulture)).ToList();
        var names = await db.Customers.AsNoTracking().Where(c => ids.Contains(c.Id)).ToDictionaryAsync(c => c.Id, c => c.Nom);
        var sent = rows.Take(MaxPartyItems).Select(r =>
        {
            int? id = r[0] is null or DBNull ? null : Convert.ToInt32(r[0], CultureInfo.InvariantCulture);
            // The current customer name wins over the name stored on the sales; rows without an id
            // use the SQL name.
            string nom = id.HasValue && names.TryGetValue(id.Value, out var n) ? n
                         : Convert.ToString(r[1], CultureInfo.InvariantCulture) ?? string.Empty;
            return new
            {
                party = CloudPayloads.Party(id, nom),
                reste = ReportValue.ToDecimal(r[2]),
                date_echeance = DateTime.TryParse(Convert.ToString(r[3], CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? CloudJson.Day(d) : null
            };
        }).ToList();
        return (new { total, nb_clients = clients, limited = rows.Count > MaxPartyItems, items = sent },
                Period(at, at, "Au " + at.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)));
    }

    static async Task<(object body, object period)> PayablesAsync(AppDbContext db, DateTime at)
    {
        // This total is net of unimputed credit notes, while the item amounts below are not, so
        // the items can add up to more than the total.
        var (total, echu) = await SupplierDebtTotalsAsync(db);
        var open = SupplierDebtService.OpenDebts(db);
        // Groups open debts by supplier id and name, sums the remainders, keeps the earliest due
        // date, and sorts by amount descending.
        var grouped = (await open.ToListAsync()).GroupBy(d => (d.SupplierId, d.SupplierName)).Select(g => new
        {
            party = CloudPayloads.Party(g.Key.SupplierId, g.Key.SupplierName),
            reste = (decimal)g.Sum(d => d.Reste),
            date_echeance = CloudJson.Day(g.Min(d => d.DateEcheance))
        }).OrderByDescending(x => x.reste).ToList();
        // limited is true when suppliers beyond MaxPartyItems were left out.
        return (new { total, echu, limited = grouped.Count > MaxPartyItems, items = grouped.Take(MaxPartyItems).ToList() },
                Period(at, at, "Au " + at.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)));
    }

    static async Task<(object body, object period)> TreasuryAsync(AppDbContext db, DateTime at)
    {
        var period = Period(at, at, "Au " + at.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
        // With accounting inactive, the period is still sent so the hub knows the snapshot's date.
        if (!await BusinessMetricsService.IsAccountingActiveAsync(db)) return (AccountingInactive, period);
        // Balances are taken as of `at`; solde is the sum over all treasury accounts.
        var accounts = await AccountingService.GetTreasuryAccountsBalancesAsync(at, db);
        var body = new
        {
            date = CloudJson.Day(at),
            solde = accounts.Sum(a => a.Solde),
            comptes = accounts.Select(a => new { numero = a.Numero, libelle = a.Libelle, type = a.Type, solde = a.Solde }).ToList()
        };
        return (body, period);
    }

    static async Task<(object body, object period)> IncomeStatementAsync(AppDbContext db, DateTime at)
    {
        var fy = await CurrentFiscalYearAsync(db, at);
        // Without any fiscal year, the same inactive body is returned with a generic "Exercice"
        // label.
        if (fy is null) return (AccountingInactive, Period(at, at, "Exercice"));
        var months = await AccountingService.GetMonthlyEvolutionAsync(fy.Id, db);
        // Stops at `at` during the year and at the year end after it.
        var end = at < fy.DateFin ? at : fy.DateFin;
        var full = await AccountingService.GetIncomeStatementAsync(fy.DateDebut, end, false, db);
        var body = new
        {
            fiscal_year = fy.Libelle,
            months = months.Select(m => new { mois = $"{(m.Mois < fy.DateDebut.Month ? fy.DateDebut.Year + 1 : fy.DateDebut.Year):D4}-{m.Mois:D2}", produits = m.Produits, charges = m.Charges, resultat = m.Produits - m.Charges }).ToList(),
            totaux = new { produits = months.Sum(m => m.Produits), charges = months.Sum(m => m.Charges), produit = months.Sum(m => m.Produits - m.Charges), net = full.ResultatNet }
        };
        return (body, Period(fy.DateDebut, end, fy.Libelle));
    }

    static async Task<(object body, object period)> TrialBalanceAsync(AppDbContext db, DateTime at)
    {
        var fy = await CurrentFiscalYearAsync(db, at);
        if (fy is null) return (AccountingInactive, Period(at, at, "Exercice"));
        var end = at < fy.DateFin ? at : fy.DateFin;
        var months = new List<object>();
        // Walks month starts from the first of the start month up to `end`. The first slice begins
        // at DateDebut when the year starts mid-month, and the last ends at `end`; a year starting
        // on the 15th gets a first slice from the 15th to the month's last day.
        for (var m = new DateTime(fy.DateDebut.Year, fy.DateDebut.Month, 1); m <= end; m = m.AddMonths(1))
        {
            var from = m < fy.DateDebut ? fy.DateDebut : m;
            var to = m.AddMonths(1).AddDays(-1) > end ? end : m.AddMonths(1).AddDays(-1);
            // Each month is a separate trial balance query, so a long fiscal year means as many
            // queries as months.
            var tb = await AccountingService.GetTrialBalanceAsync(fy.Id, from, to, null, true, db);
            months.Add(new
            {
                mois = $"{m.Year:D4}-{m.Month:D2}",
                rows = tb.Rows.Select(r => new { numero = r.Numero, libelle = r.Libelle, debit = r.TotalDebit, credit = r.TotalCredit, solde = r.TotalDebit - r.TotalCredit }).ToList()
            });
        }
        return (new { fiscal_year = fy.Libelle, months }, Period(fy.DateDebut, end, fy.Libelle));
    }

    static async Task<(object body, object period)> ExpensesAsync(AppDbContext db, DateTime at)
    {
        var period = Period(new DateTime(at.Year, at.Month, 1), at, MonthLabel(at));
        if (!await BusinessMetricsService.IsAccountingActiveAsync(db)) return (AccountingInactive, period);
        var fy = await CurrentFiscalYearAsync(db, at);
        var month = await AccountingService.GetExpensesDistributionAsync(new DateTime(at.Year, at.Month, 1), at, db);
        // The year column runs from the fiscal start to the earlier of `at` and the year end; it
        // is an empty list when no fiscal year exists.
        var year = fy is null ? new List<ExpenseGroupDistribution>() : await AccountingService.GetExpensesDistributionAsync(fy.DateDebut, at < fy.DateFin ? at : fy.DateFin, db);
        // ratio is always null here.
        object toItems(List<ExpenseGroupDistribution> list) => list.Select(x => new { libelle = x.Libelle, group_code = x.GroupCode, montant = x.Montant, ratio = (decimal?)null }).ToList();
        return (new { month = toItems(month), year = toItems(year) }, period);
    }

    static async Task<(object body, object period)> HealthAsync(AppDbContext db, DateTime at, bool refresh)
    {
        // Runs the full health check only when forced, when nothing is cached, or when the cache
        // is older than 24 hours; otherwise the previous report is reused.
        if (refresh || _cachedHealth is null
            || DateTime.Now - _cachedHealthAt > TimeSpan.FromHours(24))
        {
            _cachedHealth = await SystemHealthService.RunGeneralHealthCheckAsync(db);
            _cachedHealthAt = DateTime.Now;
        }
        var report = _cachedHealth;
        // Only backups with status "Ok" count; the null-returning cast makes an empty table give
        // null instead of throwing.
        DateTime? lastBackup = await db.BackupRecords.AsNoTracking().Where(b => b.Statut == "Ok").MaxAsync(b => (DateTime?)b.Date);
        DateTime? lastTest = await db.RestoreTests.AsNoTracking().MaxAsync(t => (DateTime?)t.Date);
        // Outbox events count as pending unless their status is "acquitte" or "ancien_poste".
        long pending = await db.OutboxEvents.AsNoTracking().LongCountAsync(e => e.Status != "acquitte" && e.Status != "ancien_poste");
        var body = new
        {
            status = report.GlobalStatus.ToString(),
            checked_at = CloudJson.Iso(_cachedHealthAt),
            checks = report.Checks.Select(c => new { id = c.Id, name = c.Name, status = c.Status.ToString(), details = c.Details }).ToList(),
            last_backup_at = CloudJson.Iso(lastBackup),
            last_restore_test_at = CloudJson.Iso(lastTest),
            db_size_bytes = report.DatabaseSizeBytes,
            outbox_pending = pending,
            app_version = AppConfig.AppVersion
        };
        return (body, Period(at, at, "Au " + at.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Static, so one health report is shared by every caller in the process.
    /// </summary>
    static SystemHealthReport? _cachedHealth;
    /// <summary>
    /// Holds DateTime's default until the first check runs; the null test on _cachedHealth triggers
    /// that first run anyway.
    /// </summary>
    static DateTime _cachedHealthAt;

    /// <summary>Publie une liste de types d'instantanés ; chaque contexte de données est disposé après usage.</summary>
    public static async Task<List<string>> PublishAsync(Func<AppDbContext> dbFactory, CloudApiClient api,
        IEnumerable<string> kinds, bool refreshHealth = false, CancellationToken ct = default)
    {
        // Collects only the kinds actually uploaded, in request order. Any exception from building
        // or uploading propagates and stops the remaining kinds.
        var published = new List<string>();
        // Duplicate kinds are built and sent once.
        foreach (var kind in kinds.Distinct())
        {
            ct.ThrowIfCancellationRequested();
            CloudSnapshot snapshot;
            // Each kind gets its own context, disposed before the upload, so no context is held
            // open during network calls.
            await using (var db = dbFactory())
                snapshot = await BuildAsync(db, kind, refreshHealth: refreshHealth);

            // Measured in UTF-8 bytes, the size that is uploaded. An oversized snapshot is logged,
            // skipped and left out of the result.
            if (System.Text.Encoding.UTF8.GetByteCount(snapshot.Body) > MaxBytes)
            {
                LoggerService.LogWarning("CLOUD", $"Instantané « {kind} » trop volumineux (plus de 1 Mo) : non envoyé.");
                continue;
            }
            await api.PutSnapshotAsync(kind, snapshot.Body, ct);
            published.Add(kind);
            snapshot = null!;
        }
        return published;
    }
}
