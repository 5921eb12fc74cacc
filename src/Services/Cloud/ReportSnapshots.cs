/*
 * Names the report snapshot kinds as fixed strings, splits them into a light set and a heavy set,
 * and defines the record that carries one snapshot's kind, version, string body and data object.
 */
namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>
/// Snapshot kinds, one per shared report.
/// </summary>
public static class SnapshotKinds
{
    public const string Dashboard = "dashboard";
    public const string SalesDaily = "sales_daily";
    public const string CashSessionsRecent = "cash_sessions_recent";
    public const string Stock = "stock";
    public const string Receivables = "receivables";
    public const string Payables = "payables";
    public const string Treasury = "treasury";
    public const string IncomeStatementMonthly = "income_statement_monthly";
    public const string TrialBalanceMonthly = "trial_balance_monthly";
    public const string ExpensesByNature = "expenses_by_nature";
    public const string SystemHealth = "system_health";

    /// <summary>Light reports.</summary>
    public static readonly string[] Light =
    {
        Dashboard,
        SalesDaily,
        CashSessionsRecent,
    };

    /// <summary>Heavier reports.</summary>
    public static readonly string[] Heavy =
    {
        Stock,
        Receivables,
        Payables,
        Treasury,
        IncomeStatementMonthly,
        TrialBalanceMonthly,
        ExpensesByNature,
        SystemHealth,
    };

    /// <summary>
    /// Yields the three light kinds first and then the eight heavy ones, eleven in all. A kind
    /// constant left out of both arrays does not appear here.
    /// </summary>
    public static IEnumerable<string> All => Light.Concat(Heavy);
}

public sealed record CloudSnapshot(string Kind, long Version, string Body, object Data);
