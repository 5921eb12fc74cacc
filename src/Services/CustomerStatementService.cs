/*
 * Builds a customer account statement from validated sales with their payments, credit notes and
 * refunds, plus opening-balance items and their payments. Build takes every entry from
 * BuildAllEntries and sorts it by date, with debits first on equal dates. It then splits the
 * entries into the requested period and a prior part, whose net becomes one carried-forward line,
 * and fills running balances. BuildAllEntries is a lazy iterator, so its queries run only when
 * Build calls ToList.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>Relevé de compte client : extrait d'écritures + solde initial.</summary>
public static class CustomerStatementService
{
    /// <summary>Construit le relevé du client : extrait d'écritures sur une période + solde initial reporté depuis le début de l'historique.</summary>
    public static CustomerStatement Build(AppDbContext db, int customerId,
        DateTime? dateDebut = null, DateTime? dateFin = null,
        Func<string, string>? tr = null)
    {
        // With no translator, labels pass through unchanged.
        tr ??= t => t;
        var all = BuildAllEntries(db, customerId, tr)
            .OrderBy(e => e.Date)
            .ThenByDescending(e => e.Debit) // à date égale, facturé avant encaissé (solde intermédiaire crédit)
            .ToList();
        var start = dateDebut?.Date;
        // The end day is made exclusive at the next midnight so the whole day counts, e.g. dateFin
        // 31/03 14:00 keeps entries before 01/04 00:00.
        DateTime? endExclusive = dateFin?.Date.AddDays(1);
        // Without a start date nothing is carried forward, so soldeInitial stays 0 and rows holds
        // all entries up to the end bound.
        var ledgerBefore = start == null ? new List<StatementLedgerEntry>() : all.Where(e => e.Date < start.Value).ToList();
        var rows = all.Where(e => (start == null || e.Date >= start.Value) && (endExclusive == null || e.Date < endExclusive.Value)).ToList();
        // Debit minus credit, so a positive value means the customer owes; e.g. an invoice of 100
        // and a payment of 30 before start give 70.
        var soldeInitial = ledgerBefore.Sum(e => e.Debit - e.Credit);
        var entries = new List<StatementLedgerEntry>();
        // The carried line goes on the debit or credit side by its sign, e.g. -20 becomes Credit
        // 20, and is omitted when zero.
        if (start != null && soldeInitial != 0)
            entries.Add(new StatementLedgerEntry { Date = start.Value, Piece = string.Empty, Libelle = tr("Solde au ") + start.Value.ToString("dd/MM/yyyy"), Debit = soldeInitial > 0 ? soldeInitial : 0, Credit = soldeInitial < 0 ? -soldeInitial : 0 });
        entries.AddRange(rows);
        var cum = 0m;
        // The running balance starts at zero but includes the carried line, so every row's
        // SoldeCumule already reflects the earlier history.
        foreach (var e in entries) { cum += e.Debit - e.Credit; e.SoldeCumule = cum; }
        return new CustomerStatement { DateDebut = dateDebut, DateFin = dateFin, SoldeInitial = soldeInitial, Entries = entries };
    }

    /// <summary>Écritures du compte client (toutes périodes) — chronologiques. Factures validées avec leurs encaissements.</summary>
    private static IEnumerable<StatementLedgerEntry> BuildAllEntries(AppDbContext db, int customerId, Func<string, string> tr)
    {
        // Cancelled and draft sales are excluded; payments, credit notes and refunds load in the
        // same query.
        var sales = db.Sales.AsNoTracking()
            .Include(s => s.Payments).Include(s => s.CreditNotes).ThenInclude(cn => cn.Refunds)
            .Where(s => s.CustomerId == customerId && s.Statut != "Annulée" && s.Statut != "Brouillon").ToList();
        foreach (var s in sales)
        {
            // Each invoice debits its net payable on the sale date.
            yield return new StatementLedgerEntry { Date = s.DateVente, Piece = s.NumeroDisplay, Libelle = tr("Facture de vente"), Debit = s.NetAPayer, Credit = 0 };
            var payments = s.Payments ?? new List<Payment>();
            foreach (var p in payments)
                yield return new StatementLedgerEntry { Date = p.Date, Piece = tr("Règlement ") + tr(p.Mode), Libelle = tr("Règlement sur ") + s.NumeroDisplay + (string.IsNullOrWhiteSpace(p.Reference) ? "" : tr(" (Réf: ") + p.Reference + ")"), Debit = 0, Credit = p.Montant };
            // Montant réglé sans enregistrement Payment associé (ex : converti depuis un devis accepté)
            var restePaye = s.MontantPaye - payments.Sum(p => p.Montant);
            // Covers paid amounts with no Payment row, e.g. MontantPaye 150 with payments summing
            // to 100 credits 50 on the sale date; the 0.005 threshold ignores rounding residue.
            if (restePaye > 0.005m)
                yield return new StatementLedgerEntry { Date = s.DateVente, Piece = tr("Règlement"), Libelle = tr("Encaissement à la vente ") + s.NumeroDisplay, Debit = 0, Credit = restePaye };
            foreach (var cn in s.CreditNotes ?? new List<CreditNote>())
            {
                // A credit note credits its TTC total, while refunds paid out against it are
                // debits.
                yield return new StatementLedgerEntry { Date = cn.Date, Piece = cn.NumeroDisplay, Libelle = tr("Avoir sur ") + s.NumeroDisplay, Debit = 0, Credit = cn.TotalTTC };
                foreach (var r in cn.Refunds ?? new List<Refund>())
                    yield return new StatementLedgerEntry { Date = r.Date, Piece = tr("Remboursement ") + tr(r.Mode), Libelle = tr("Remboursement de l'avoir ") + cn.NumeroDisplay, Debit = r.Montant, Credit = 0 };
            }
        }

        // Solde d'ouverture (Mise en service) : créance client antérieure + ses encaissements
        var goLiveDate = db.GoLives.AsNoTracking().Where(g => g.Statut == "Validee").Select(g => g.DateBascule).FirstOrDefault();
        // Opening items are dated at the validated go-live date when one exists, otherwise at
        // their own piece date.
        var openings = db.OpeningBalanceItems.AsNoTracking().Where(i => i.Type == "Client" && i.Statut == "Valide" && i.TiersId == customerId).ToList();
        var openingIds = openings.Select(i => i.Id).ToList();
        // The payment query is skipped when the customer has no opening items.
        var openingPayments = openingIds.Count == 0 ? new List<Payment>() : db.Payments.AsNoTracking().Where(p => p.OpeningBalanceItemId != null && openingIds.Contains(p.OpeningBalanceItemId.Value)).ToList();
        foreach (var i in openings)
            yield return new StatementLedgerEntry
            {
                Date = goLiveDate ?? i.DatePiece,
                Piece = i.ReferenceDisplay,
                Libelle = tr("Solde d'ouverture — pièce du ") + AppConfig.FormatDate(i.DatePiece),
                Debit = i.MontantTTC,
                Credit = 0
            };
        foreach (var p in openingPayments)
        {
            // A match always exists, because only payments whose item id is in openings were
            // loaded.
            var item = openings.First(i => i.Id == p.OpeningBalanceItemId);
            yield return new StatementLedgerEntry { Date = p.Date, Piece = tr("Règlement ") + tr(p.Mode), Libelle = tr("Règlement sur ") + item.ReferenceDisplay + (string.IsNullOrWhiteSpace(p.Reference) ? "" : tr(" (Réf: ") + p.Reference + ")"), Debit = 0, Credit = p.Montant };
        }
    }
}
