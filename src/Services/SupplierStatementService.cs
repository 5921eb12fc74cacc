/*
 * Builds one supplier's account statement. It loads four kinds of records: debts, payments (except
 * those in mode "CreditFournisseur"), credit notes and refunds received. Each is mapped to a
 * common movement with an invoiced amount and a settled amount. Movements before the optional
 * start date are summed into an opening balance, and those inside the window are sorted and
 * accumulated into a running balance.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Extrait de compte fournisseur : solde d'ouverture + mouvements bornés sur une
/// période (réceptions d'achat au crédit, dépenses, règlements, avoirs fournisseur,
/// remboursements reçus), triés du plus ancien au plus récent avec un solde cumulé.
/// </summary>
public static class SupplierStatementService
{
    /// <summary>
    /// Facture raises the amount owed to the supplier and Reglement lowers it; every mapping below
    /// fills one of them and sets the other to zero.
    /// </summary>
    private sealed record Movement(DateTime Date, string Piece, string Libelle, decimal Facture, decimal Reglement);

    public static async Task<SupplierStatement> BuildAsync(AppDbContext db, int supplierId,
        DateTime? from = null, DateTime? to = null)
    {
        // Rows are loaded without any date filter because movements before the window are still
        // needed to compute the opening balance.
        var debts = await db.SupplierDebts.AsNoTracking()
            .Where(d => d.SupplierId == supplierId)
            .Select(d => new { d.Date, d.Piece, d.SourceType, d.MontantTTC }).ToListAsync();
        var payments = await db.SupplierPayments.AsNoTracking()
            .Where(p => p.SupplierId == supplierId && p.Mode != "CreditFournisseur")
            .Select(p => new { p.Date, p.Numero, p.Mode, p.Reference, p.Montant }).ToListAsync();
        var credits = await db.SupplierCreditNotes.AsNoTracking()
            .Where(c => c.SupplierId == supplierId)
            .Select(c => new { c.Date, c.Numero, c.NumeroFournisseur, c.TotalTTC }).ToListAsync();
        var refunds = await db.SupplierRefundsReceived.AsNoTracking()
            .Where(r => r.SupplierId == supplierId)
            .Select(r => new { r.Date, r.Numero, r.Mode, r.Montant }).ToListAsync();

        var movements = new System.Collections.Generic.List<Movement>();
        movements.AddRange(debts.Select(d =>
        {
            // Any SourceType not listed here falls back to the goods-reception label.
            var libelle = d.SourceType == "Expense" || d.SourceType == "MiscOperation" ? "Dépense à payer"
                : d.SourceType == "OpeningBalance" ? "Solde d'ouverture"
                : d.SourceType == "ReceptionFee" ? "Frais d'approche"
                : "Réception de marchandises";
            return new Movement(d.Date, d.Piece, libelle, d.MontantTTC, 0m);
        }));
        movements.AddRange(payments.Select(p => new Movement(p.Date, p.Numero,
            "Règlement " + p.Mode + (string.IsNullOrWhiteSpace(p.Reference) ? "" : " — réf. " + p.Reference),
            0m, p.Montant)));
        movements.AddRange(credits.Select(c => new Movement(c.Date, c.Numero,
            "Avoir fournisseur" + (string.IsNullOrWhiteSpace(c.NumeroFournisseur) ? "" : " n° " + c.NumeroFournisseur),
            0m, c.TotalTTC)));
        movements.AddRange(refunds.Select(r => new Movement(r.Date, r.Numero,
            "Remboursement reçu (" + r.Mode + ")", r.Montant, 0m)));

        DateTime? start = from?.Date;
        // The end bound is the day after `to`, so the whole last day is kept: with to = 31/03
        // 14:00, the bound is 01/04 00:00.
        DateTime? end = to?.Date.AddDays(1);

        // With no start date nothing is carried forward, every movement up to `end` is listed, and
        // the balance starts at zero.
        var beforeStart = start.HasValue
            ? movements.Where(m => m.Date < start.Value).Sum(m => m.Facture - m.Reglement)
            : 0m;

        var inPeriod = movements
            .Where(m => (!start.HasValue || m.Date >= start.Value) && (!end.HasValue || m.Date < end.Value))
            .OrderBy(m => m.Date).ThenByDescending(m => m.Facture)
            .ToList();

        var entries = new System.Collections.Generic.List<StatementLedgerEntry>();
        decimal balance = 0m;
        // A zero carried balance adds no opening line. A negative one shows as a debit, so
        // beforeStart = -50 gives Credit 0 and Debit 50.
        if (start.HasValue && beforeStart != 0m)
        {
            balance = beforeStart;
            entries.Add(new StatementLedgerEntry
            {
                Date = start.Value, Piece = "—",
                Libelle = $"Solde au {start.Value:dd/MM/yyyy}",
                Credit = Math.Max(0m, beforeStart), Debit = Math.Max(0m, -beforeStart),
                SoldeCumule = balance,
            });
        }
        foreach (var m in inPeriod)
        {
            // If the balance is 200 and a payment of 80 follows, the running balance becomes 120.
            balance += m.Facture - m.Reglement;
            entries.Add(new StatementLedgerEntry
            {
                Date = m.Date, Piece = m.Piece, Libelle = m.Libelle,
                Credit = m.Facture, Debit = m.Reglement, SoldeCumule = balance,
            });
        }

        // The dates returned are the caller's original values, not the day-aligned bounds used for
        // filtering.
        return new SupplierStatement
        {
            DateDebut = from,
            DateFin = to,
            SoldeInitial = beforeStart,
            Entries = entries,
        };
    }
}
