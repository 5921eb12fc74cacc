/*
 * Gathers three kinds of overpayment records into one report and derives a count, a summed excess
 * and a French one-line summary from them. The summary is built only when the count is positive:
 * it joins the per-category fragments with " ; " and ends with a full stop.
 */
using System.Collections.Generic;
using System.Linq;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Inventory of payments that exceed their document's total: customer invoices
/// encashed twice, supplier debts paid twice and credit notes consumed beyond
/// their amount.
/// </summary>
public sealed class DoublePaymentReport
{
    /// <summary>
    /// Counts entries, not amounts; HasAnomalies and Summary both rest on this value.
    /// </summary>
    public int Count => Clients.Count + Fournisseurs.Count + Avoirs.Count;

    /// <summary>
    /// Adds every Excedent from all three lists, so an empty report gives 0.
    /// </summary>
    public decimal Total =>
        Clients.Sum(c => c.Excedent)
      + Fournisseurs.Sum(f => f.Excedent)
      + Avoirs.Sum(a => a.Excedent);

    public bool HasAnomalies => Count > 0;

    /// <summary>
    /// Each list starts empty, so a report created without them counts and totals to zero.
    /// </summary>
    public List<CustomerOverpayment> Clients { get; init; } = new();
    public List<SupplierOverpayment> Fournisseurs { get; init; } = new();
    public List<CreditOverconsumption> Avoirs { get; init; } = new();

    /// <summary>
    /// One-line French summary of the anomalies, empty when there are none.
    /// </summary>
    public string Summary =>
        !HasAnomalies
            ? string.Empty
            : string.Join(" ; ", BuildFragments()) + ".";

    /// <summary>
    /// Yields one fragment per non-empty list, in a fixed order: clients, suppliers, then credits.
    /// With five invoices, it names the first three numbers and ends with an ellipsis.
    /// </summary>
    private List<string> BuildFragments()
    {
        var parts = new List<string>();
        if (Clients.Count > 0)
            parts.Add($"{Clients.Count} facture(s) client encaissée(s) en double " +
                      $"({string.Join(", ", Clients.Take(3).Select(c => c.Numero))}" +
                      $"{(Clients.Count > 3 ? "…" : string.Empty)})");
        if (Fournisseurs.Count > 0)
            parts.Add($"{Fournisseurs.Count} dette(s) fournisseur payée(s) en double " +
                      $"({string.Join(", ", Fournisseurs.Take(3).Select(f => f.Piece))}" +
                      $"{(Fournisseurs.Count > 3 ? "…" : string.Empty)})");
        if (Avoirs.Count > 0)
            parts.Add($"{Avoirs.Count} avoir(s) utilisé(s) au-delà de leur montant " +
                      $"({string.Join(", ", Avoirs.Take(3).Select(a => a.Numero))}" +
                      $"{(Avoirs.Count > 3 ? "…" : string.Empty)})");
        return parts;
    }
}

public sealed record CustomerOverpayment(
    int SaleId,
    string Numero,
    int? CustomerId,
    string Client,
    decimal Excedent);

public sealed record SupplierOverpayment(
    int? SupplierId,
    string Fournisseur,
    string Piece,
    decimal Excedent);

public sealed record CreditOverconsumption(
    string Nature,
    string Numero,
    string Tiers,
    decimal Excedent);
