/*
 * Builds the journal entry that reverses a sale when a credit note is issued, as one balanced
 * entry in the sales journal "VT". The credit note's totals are rounded and split into product,
 * transport, packaging, VAT, other-tax and discount parts. Each part becomes a debit line on its
 * own account, except the discount, which is credited to 673; the customer account is credited the
 * full TTC amount. Product amounts are spread over sales, services and non-stocked accounts
 * through SplitByItemTypeAsync, according to the credited items. The entry is only added to the
 * context, and nothing here saves it.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Mon_Gestionnaire_Pro.Services;

public static partial class AccountingService
{
    /// <summary>Écriture d'avoir (nom utilisé par CreditNoteService).</summary>
    public static Task<JournalEntry?> PostCreditNoteEntriesAsync(CreditNote creditNote, Sale sale, Customer? customer, AppDbContext db, int? userId, string source = "CreditNote")
        => CreateCreditNoteEntryAsync(db, creditNote, sale, customer, userId, source);

    /// <summary>
    /// Ecriture d'avoir comptabilisee au moment de la création du document.
    /// Miroir inverse de l'écriture de vente :
    /// Débit comptes services / Débit compte non stockés / Débit 4711 Port débours / Débit 7071 port /
    /// Débit 4194 emballages / Débit TVA / Débit 446 autres taxes / Crédit 673 escompte /
    /// Crédit 411 client pour le total TTC.
    /// </summary>
    /// <remarks>
    /// Les montants de port, emballages et escompte sont ceux du document d'avoir et pas ceux
    /// de la facture. Les comptes de produits sont répartis par NATURE d'article
    /// (services ou non-stockés).
    /// </remarks>
    public static async Task<JournalEntry?> CreateCreditNoteEntryAsync(
        AppDbContext db,
        CreditNote creditNote,
        Sale sale,
        Customer? customer,
        int? userId,
        string source = "CreditNote")
    {
        // A credit note with a zero or negative TTC total produces no entry, and the caller gets
        // null, the same result as for a note that is already posted.
        if (creditNote.TotalTTC <= 0) return null;

        // La création d'un avoir est refusée sur une période verrouillée.
        AssertDateNotLocked(creditNote.Date, db);

        // Idempotence : si l'écriture d'avoir existe déjà (ex: après réouverture puis revalidation
        // de la vente), ne pas la recréer pour éviter les doublons de pièce comptable.
        if (await HasEntryForSourceAsync("CreditNote", creditNote.Id, db))
            return null;

        // The fiscal year for the note's date supplies the Id that is used both for numbering and
        // on the entry itself.
        var fiscalYear = await EnsureOpenFiscalYearAsync(creditNote.Date, db);
        var settings = await GetSettingsAsync(db);

        // Accounts are looked up by the numbers held in settings. The sales and customer accounts
        // are required, while a missing VAT account only drops the VAT line further down.
        var salesAccount = await db.Accounts.FirstOrDefaultAsync(a => a.Numero == settings.CompteVentes);
        var customerAccount = await db.Accounts.FirstOrDefaultAsync(a => a.Numero == settings.CompteClient);
        var vatAccount = await db.Accounts.FirstOrDefaultAsync(a => a.Numero == settings.CompteTvaCollectee);

        if (salesAccount == null || customerAccount == null)
            throw new InvalidOperationException("Comptes clients (411) ou ventes (7011) introuvables dans le plan comptable.");

        // Each amount is rounded to a whole unit on its own before anything is derived from it.
        // Decimal Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4. Negative
        // transport, packaging, tax and discount values are clamped to zero.
        var creditTTC = Math.Round(creditNote.TotalTTC);
        var creditHT = Math.Round(creditNote.TotalHT);
        var creditTransport = Math.Round(Math.Max(0m, creditNote.FraisTransportHT));
        var creditEmballages = Math.Round(Math.Max(0m, creditNote.EmballagesHT));
        var creditTaxes = Math.Round(Math.Max(0m, creditNote.AutresTaxes));
        var creditEscompte = Math.Round(Math.Max(0m, creditNote.EscompteHT));

        // Pas de TVA comptabilisée sur le transport, les emballages ou l'escompte.
        var creditVat = Math.Max(0m, creditTTC - creditHT - creditTaxes);
        // VAT is what remains of TTC after HT and other taxes. The product amount is HT net of
        // transport and packaging, with the discount added back because the discount is credited
        // separately. For example, TTC 1180, HT 1000, transport 100, discount 50 and no tax give
        // VAT 180 and products 950, so the debits 950+100+180 = 1230 match the credits 1180+50.
        var creditSalesHT = Math.Max(0m, creditHT - creditTransport - creditEmballages) + creditEscompte;

        // The entry number depends on both the fiscal year and the calendar year of the note's
        // date.
        var numero = AppDbContext.GetNextJournalEntryNumber(db, fiscalYear.Id, creditNote.Date.Year);
        var clientLibelle = customer?.Nom ?? sale.ClientAffiche;

        var entry = new JournalEntry
        {
            Numero = numero,
            Date = creditNote.Date,
            JournalCode = "VT",
            Piece = creditNote.Numero,
            Libelle = $"Avoir {creditNote.Numero} — {clientLibelle} (Réf Facture {sale.Numero})",
            FiscalYearId = fiscalYear.Id,
            Source = source,
            SourceType = "CreditNote",
            SourceId = creditNote.Id,
            CreeParUserId = await ResolveValidUserIdAsync(userId ?? creditNote.UserId, db),
            DateCreation = DateTime.Now
        };

        // Item lines are looked for first among credit note lines already tracked by the context,
        // which covers lines that were added but not yet saved.
        var salesLinesMissingProducts = db.CreditNoteLines.Local
            .Where(l => l.CreditNoteId == creditNote.Id)
            .Select(l => (l.ProductId, l.TotalHT))
            .ToList();

        if (salesLinesMissingProducts.Count == 0)
        {
            // If none are tracked, the note's own Lines collection is used.
            salesLinesMissingProducts = creditNote.Lines.Select(l => (l.ProductId, l.TotalHT)).ToList();
        }

        if (salesLinesMissingProducts.Count == 0)
        {
            // As a last resort the lines are read from the database without tracking. If all three
            // sources are empty, the empty list is still passed on to the split.
            salesLinesMissingProducts = (await db.CreditNoteLines.AsNoTracking()
                .Where(l => l.CreditNoteId == creditNote.Id)
                .Select(l => new { l.ProductId, l.TotalHT })
                .ToListAsync())
                .Select(l => (l.ProductId, l.TotalHT))
                .ToList();
        }

        // Même ventilation par nature d'article que pour la vente d'origine : les comptes de
        // produits restent des comptes de PRODUITS, jamais des comptes de déduction.
        if (creditSalesHT > 0)
        {
            // The split receives the total product amount together with the per-product HT
            // amounts, and returns account and amount pairs.
            var lignes = await SplitByItemTypeAsync(
                db, creditSalesHT, salesLinesMissingProducts,
                salesAccount,
                settings.CompteVentesServices, settings.CompteVentesNonStockes);

            foreach (var (compte, montant) in lignes)
            {
                // Lines on the main sales account get a short label, while services or non-stocked
                // accounts also show the account's name.
                entry.Lines.Add(new JournalLine
                {
                    AccountId = compte.Id,
                    Libelle = compte.Id == salesAccount.Id
                        ? $"Avoir {creditNote.Numero} HT"
                        : $"Avoir {creditNote.Numero} — {compte.Libelle} HT",
                    Debit = montant,
                    Credit = 0
                });
            }
        }
        if (creditTransport > 0)
        {
            // Transport billed as a disbursement reverses through the 4711 debtors account, and
            // otherwise through the 7071 income account, with the settings number passed alongside
            // each default.
            var account = sale.IsPortDebours
                ? await ResolveOrCreateSyscohadaAccountAsync(db, settings.CompteDebours, "4711", "Débiteurs divers", 4, "Debit")
                : await ResolveOrCreateSyscohadaAccountAsync(db, settings.ComptePortsFactures, "7071", "Ports, emballages perdus et autres frais facturés", 7, "Credit");

            entry.Lines.Add(new JournalLine
            {
                AccountId = account.Id,
                Libelle = $"Avoir {creditNote.Numero} — {(sale.IsPortDebours ? "port débours" : "port")}",
                Debit = creditTransport,
                Credit = 0
            });
        }

        if (creditEmballages > 0)
        {
            // Returnable packaging goes to 4194 with the customer recorded as third party, since
            // the label marks the deposits as returned. Non-returnable packaging reverses through
            // 7071, like transport.
            if (sale.EmballagesConsignes)
            {
                var account = await ResolveOrCreateSyscohadaAccountAsync(db, settings.CompteEmballagesConsignes, "4194", "Clients, dettes pour emballages et matériels consignés", 4, "Credit");
                entry.Lines.Add(new JournalLine
                {
                    AccountId = account.Id,
                    TiersType = "Client",
                    TiersId = creditNote.CustomerId ?? sale.CustomerId,
                    TiersNom = clientLibelle,
                    Libelle = $"Avoir {creditNote.Numero} — consignes rendues",
                    Debit = creditEmballages,
                    Credit = 0
                });
            }
            else
            {
                var account = await ResolveOrCreateSyscohadaAccountAsync(db, settings.ComptePortsFactures, "7071", "Ports, emballages perdus et autres frais facturés", 7, "Credit");
                entry.Lines.Add(new JournalLine
                {
                    AccountId = account.Id,
                    Libelle = $"Avoir {creditNote.Numero} — emballages",
                    Debit = creditEmballages,
                    Credit = 0
                });
            }
        }

        // VAT is debited only when it is positive and a VAT account was found.
        if (creditVat > 0 && vatAccount != null)
        {
            entry.Lines.Add(new JournalLine
            {
                AccountId = vatAccount.Id,
                Libelle = $"Avoir {creditNote.Numero} TVA",
                Debit = creditVat,
                Credit = 0
            });
        }

        // Other turnover taxes are debited to 446. Their amount was already excluded from VAT in
        // the derivation above.
        if (creditTaxes > 0)
        {
            var account = await ResolveOrCreateSyscohadaAccountAsync(db, settings.CompteAutresTaxes, "446", "État, autres taxes sur le chiffre d'affaires", 4, "Credit");
            entry.Lines.Add(new JournalLine
            {
                AccountId = account.Id,
                Libelle = $"Avoir {creditNote.Numero} — autres taxes",
                Debit = creditTaxes,
                Credit = 0
            });
        }

        // The discount is the one credit line other than the customer line. This is why it was
        // added to the product amount above, which keeps debits and credits equal.
        if (creditEscompte > 0)
        {
            var account = await ResolveOrCreateSyscohadaAccountAsync(db, settings.CompteEscomptesAccordes, "673", "Escomptes accordés", 6, "Debit");
            entry.Lines.Add(new JournalLine
            {
                AccountId = account.Id,
                Libelle = $"Avoir {creditNote.Numero} — escompte repris",
                Debit = 0,
                Credit = creditEscompte
            });
        }

        // The customer is credited the rounded TTC total. The third party comes from the note and
        // falls back to the sale's customer.
        entry.Lines.Add(new JournalLine
        {
            AccountId = customerAccount.Id,
            TiersType = "Client",
            TiersId = creditNote.CustomerId ?? sale.CustomerId,
            TiersNom = clientLibelle,
            Libelle = $"Avoir {creditNote.Numero} {clientLibelle}",
            Debit = 0,
            Credit = creditTTC
        });

        // Balance is checked on the complete set of lines before the entry is attached to the
        // context.
        AccountingService.ValidateEntryBalance(entry);

        // Add only makes the context track the entry. It is written to the database when the
        // caller saves the context.
        db.JournalEntries.Add(entry);
        return entry;
    }
}
