/*
 * Groups a customer's unpaid invoices for a consolidated reminder. Totals, overdue amount and
 * maximum delay are recomputed from the invoice list on every read, and display strings format
 * them through AppConfig.
 */
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Facture dont le reste à encaisser alimente une relance.
/// </summary>
public sealed record ReminderInvoice(int? SaleId, string Numero, DateTime DateEcheance, decimal Reste, int JoursRetard)
{
    /// <summary>
    /// Zero days late counts as not yet due.
    /// </summary>
    public bool Echue => JoursRetard > 0;
}

/// <summary>
/// Regroupe les créances d'un client pour une relance consolidée.
/// </summary>
public sealed class ReminderTarget
{
    public int CustomerId { get; init; }
    public string Client { get; init; } = string.Empty;
    public string Telephone { get; init; } = string.Empty;
    public List<ReminderInvoice> Factures { get; init; } = new();
    public decimal Total => Factures.Sum(f => f.Reste);
    /// <summary>
    /// Invoices of 100 at 5 days and 50 at 0 days give Total 150 and TotalEchu 100.
    /// </summary>
    public decimal TotalEchu => Factures.Where(f => f.Echue).Sum(f => f.Reste);
    /// <summary>
    /// Avoids Max throwing on an empty list; yields 0, displayed as "à échoir".
    /// </summary>
    public int RetardMax => Factures.Count == 0 ? 0 : Factures.Max(f => f.JoursRetard);
    public DateTime? DerniereRelance { get; init; }
    public string? DernierCanal { get; init; }

    public string FormattedTotal => AppConfig.FormatAmount(Total);
    public string FormattedTotalEchu => AppConfig.FormatAmount(TotalEchu);
    public string RetardDisplay => RetardMax <= 0 ? "à échoir" : $"{RetardMax} j";
    public string FacturesDisplay => string.Join(", ", Factures.Select(f => f.Numero));
    /// <summary>
    /// A null DernierCanal renders empty parentheses.
    /// </summary>
    public string DerniereRelanceDisplay => DerniereRelance is null
        ? "Jamais"
        : $"{DerniereRelance:dd/MM/yyyy} ({DernierCanal})";
}
