/*
 * Holds a customer's ledger entries for a period, with debit and credit totals recomputed from
 * Entries on every access.
 */
using System.Linq;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>Relevé de compte d'un client sur une période.</summary>
public sealed class CustomerStatement
{
    public DateTime? DateDebut { get; init; }
    public DateTime? DateFin { get; init; }
    public decimal SoldeInitial { get; init; }

    public decimal TotalDebit => Entries.Sum(e => e.Debit);
    public decimal TotalCredit => Entries.Sum(e => e.Credit);
    /// <summary>
    /// SoldeInitial is not added here; the result is only this period's debits minus its credits.
    /// </summary>
    public decimal SoldeFinal => TotalDebit - TotalCredit;

    public List<StatementLedgerEntry> Entries { get; init; } = new();
}
