using System.Diagnostics.CodeAnalysis;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Reports;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Mon_Gestionnaire_Pro.Services;

public sealed record OverdueReceivable(
    int? SaleId,
    int? CustomerId,
    string Client,
    string Numero,
    DateTime DateVente,
    DateTime DateEcheance,
    decimal Reste,
    int JoursRetard);

public sealed class CustomerOverdueException : CreditLimitExceededException
{
    /// <summary>
    /// Passes 0m as the limit to the base class: any overdue amount blocks, whatever the credit
    /// limit.
    /// </summary>
    public CustomerOverdueException(string customerName, decimal montantEchu, int joursRetard)
        : base(customerName, montantEchu, 0m,
            $"« {customerName} » a {AppConfig.FormatAmount(montantEchu)} de factures échues " +
            $"(retard de {joursRetard} jour(s)) : une nouvelle vente à crédit est bloquée tant qu'elles ne sont pas réglées.")
    {
        MontantEchu = montantEchu;
        JoursRetard = joursRetard;
    }

    public decimal MontantEchu { get; }

    public int JoursRetard { get; }
}

/// <summary>
/// Calcule, pour chaque vente, une date d'échéance (date de vente + délai accordé au client,
/// 30 jours par défaut, éventuellement surchargeable vente par vente) et la fiche « à recouvrer » :
/// le crédit clients échu, avec son retard, au jour près.
/// Une vente payée intégralement le jour même n'est jamais une « facture échue ».
/// </summary>
public static class CustomerDueDateService
{
    /// <summary>Date d'échéance proposée pour une nouvelle vente à crédit : date de vente + délai du client (30 j par défaut).</summary>
    public static DateTime DefaultDueDate(DateTime saleDate, Customer? customer)
    {
        // A negative delay on the customer is treated as zero, so the due date is never before the
        // sale date.
        return saleDate.Date.AddDays(Math.Max(0, customer?.DelaiPaiementJours ?? AppConfig.DefaultCustomerPaymentDays));
    }

    /// <summary>
    /// Date d'échéance à retenir : celle demandée si elle est fournie ; sinon le jour même pour une vente
    /// soldée intégralement, ou la date de vente + délai du client pour une vente laissée à crédit.
    /// </summary>
    public static DateTime ComputeDueDate(DateTime saleDate, DateTime? requested, Customer? customer, bool paidInFull)
    {
        // An explicit date wins even when it is before the sale date or the sale is paid in full.
        if (requested.HasValue)
            return requested.Value.Date;
        return paidInFull ? saleDate.Date : DefaultDueDate(saleDate, customer);
    }

    /// <summary>Date à laquelle la facture bascule en retard, à partir d'une vente persistée.</summary>
    public static DateTime EffectiveDueDate(Sale sale)
        => (sale.DateEcheance ?? sale.DateVente.AddDays(30)).Date;

    /// <summary>
    /// Fiche « à recouvrer » des ventes encore impayées dont l'échéance est atteinte, triées par retard décroissant.
    /// `toleranceDays` ignore les retards plus faibles (0 = au jour près pour le suivi courant).
    /// </summary>
    public static async Task<List<OverdueReceivable>> GetOverdueAsync(
        AppDbContext db,
        int? customerId = null,
        DateTime? asOf = null,
        int toleranceDays = 0)
    {
        var today = (asOf ?? DateTime.Today).Date;
        // Reste is total plus rounding, minus credit notes up to @asOf, minus payments net of
        // refunds, each step floored at zero. Total 100, credit note 20, payments 50, refund 10
        // gives 100 - 20 - (50 - 10) = 40. Rows with 0.5 or less left are dropped.
        const string sql = """
            SELECT rc.SaleId AS SaleId, rc.CustomerId AS CustomerId, COALESCE(c.Nom, rc.NomClient, 'Client comptant') AS Client,
                   rc.Numero AS Numero, CAST(rc.DateVente AS TEXT) AS DateVente, CAST(rc.DateEcheance AS TEXT) AS DateEcheance, rc.Reste AS Reste
            FROM (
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
          AND EXISTS (SELECT 1 FROM GoLive g WHERE g.Statut = 'Validee' AND g.DateBascule <= @asOf)) rc
            LEFT JOIN Customers c ON c.Id = rc.CustomerId
            WHERE rc.Reste > 0.5 AND date(rc.DateEcheance) < date(@limit)
        """;
        // Cut-off date: only due dates strictly before today minus toleranceDays count. With today
        // 10 March and toleranceDays 3, a bill due 6 March is listed and one due 7 March is not.
        var limit = today.AddDays(-Math.Max(0, toleranceDays));
        var parameters = new List<object>
        {
            new SqliteParameter("@limit", limit.ToString("yyyy-MM-dd"))
        };
        // The as-of parameters are bound from today and the current clock; the query's @asOfNow
        // branch reads MontantPaye directly instead of summing dated payments.
        foreach (var (name, value) in ReportSql.AsOfParams(today, DateTime.Now))
            parameters.Add(new SqliteParameter(name, value ?? DBNull.Value));

        // The SQL returns every customer; the customerId filter runs in memory afterwards, so one
        // customer's check still reads all overdue rows.
        var rows = (await db.Database.SqlQueryRaw<OverdueRow>(sql, parameters.ToArray()).ToListAsync())
            .Where(r => !customerId.HasValue || r.CustomerId == customerId.Value)
            .ToList();

        // Les échéances réparties sur plusieurs dates peuvent ramener plus tard la portion échue ;
        // les ventes non réparties restent inchangées.
        var saleIds = rows.Where(r => r.SaleId.HasValue).Select(r => r.SaleId!.Value).Distinct().ToList();
        var sales = saleIds.Count == 0
            ? new Dictionary<int, List<SaleInstallment>>()
            : (await db.SaleInstallments.AsNoTracking().Where(i => saleIds.Contains(i.SaleId)).ToListAsync())
                .GroupBy(i => i.SaleId).ToDictionary(g => g.Key, g => g.ToList());

        var result = new List<OverdueReceivable>();
        foreach (var row in rows)
        {
            // A due date that fails to parse falls back to today, which makes the row zero days
            // late.
            var date = ParseDate(row.DateEcheance) ?? today;
            // SQLite returns REAL, so the amount is rounded to cents before any decimal
            // arithmetic.
            var reste = Math.Round((decimal)row.Reste, 2);
            // Only sales with installments are rescheduled: their overdue part and date come from
            // the installments at the limit, and a null result drops the row.
            if (row.SaleId != null && sales.TryGetValue(row.SaleId.Value, out var installments))
            {
                var overdue = SaleInstallmentService.OverduePart(installments, reste, limit);
                if (overdue is null) continue;
                (reste, date) = overdue.Value;
            }
            result.Add(new OverdueReceivable(
                row.SaleId, row.CustomerId, row.Client ?? "Client comptant", row.Numero ?? string.Empty,
                ParseDate(row.DateVente) ?? date, date, reste, Math.Max(0, (today - date.Date).Days)));
        }
        // Most-late first; among equal delays, the largest remaining amount first.
        return result
            .OrderByDescending(r => r.JoursRetard).ThenByDescending(r => r.Reste)
            .ToList();
    }

    /// <summary>Total du crédit échu et retard maximal d'un client (0 si rien d'échu), au jour près par défaut.</summary>
    public static async Task<(decimal Montant, int JoursRetard)> GetCustomerOverdueAsync(AppDbContext db, int customerId, int toleranceDays = 0)
    {
        // Always evaluated as of today, never at a past date.
        var rows = await GetOverdueAsync(db, customerId, null, toleranceDays);
        var montant = rows.Sum(o => o.Reste);
        // Empty list gives (0, 0), which callers can read as nothing overdue.
        var jours = rows.Count == 0 ? 0 : rows.Max(o => o.JoursRetard);
        return (montant, jours);
    }

    private static DateTime? ParseDate(string? value)
    {
        // Invariant culture matches the text SQLite returns for CAST(... AS TEXT); null or
        // unreadable input gives null.
        return DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Property names must match the SQL column aliases for SqlQueryRaw to map them.
    /// </summary>
    private sealed class OverdueRow
    {
        public int? SaleId { get; set; }

        public int? CustomerId { get; set; }

        public string? Client { get; set; }

        public string? Numero { get; set; }

        public string? DateVente { get; set; }

        public string? DateEcheance { get; set; }

        public double Reste { get; set; }
    }
}
