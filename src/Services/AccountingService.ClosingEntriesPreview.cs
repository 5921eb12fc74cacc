/*
 * Builds a read-only preview of year-end closing entries for one fiscal year in four lists:
 * cancelling the opening stock, recording the closing stock, closing class 6 and 7 accounts into a
 * profit or loss, and reopening balance accounts. Account balances come from journal lines, always
 * excluding entries whose source is "Cloture". Income and expense totals cover lines tied to the
 * fiscal year's id. Balance-sheet totals cover lines dated from a start date (from
 * GetBalanceMinDateAsync) to the year's last tick. The computed result feeds both the
 * determination lines and the reopening line on 130. Nothing is written to the database.
 */
using System.Runtime.ExceptionServices;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services;

public static partial class AccountingService
{
    /// <summary>
    /// Aperçu comptable des écritures de fin d'exercice (sens débit / crédit réel).
    /// Montants en positif ; le sens est porté par <c>Debit</c> / <c>Credit</c>.
    /// </summary>
    public static async Task<ClosingEntriesPreview> GetClosingEntriesPreviewAsync(int fiscalYearId, decimal finalStockValue, AppDbContext? existingDb = null)
    {
        // Uses the caller's context when one is passed; otherwise it creates one here and records
        // that it owns it, so only that one is disposed in the finally block.
        var db = existingDb;
        bool ownDb = false;
        if (db == null)
        {
            db = new AppDbContext();
            ownDb = true;
        }
        try
        {
            var fy = await db.FiscalYears.FindAsync(fiscalYearId);
            // Thrown inside the try, so a context created here is still disposed.
            if (fy == null) throw new InvalidOperationException("Exercice comptable introuvable.");

            // Any of these lookups may return null; each row built later then falls back to a
            // hard-coded label.
            var stocksAccount = await db.Accounts.FirstOrDefaultAsync(a => a.Numero == "311");
            var variationStocksAccount = await db.Accounts.FirstOrDefaultAsync(a => a.Numero == "6031");
            var produitExercicesAcct = await db.Accounts.FirstOrDefaultAsync(a => a.Numero == "131");
            var perteExercicesAcct = await db.Accounts.FirstOrDefaultAsync(a => a.Numero == "139");
            var anouveauxAcct = await db.Accounts.FirstOrDefaultAsync(a => a.Numero == "130");

            // Moves to the last tick of the closing day, so entries timed later that same day
            // still count: a year ending at noon on the 31st gets 23:59:59.9999999 of the 31st.
            DateTime fyEnd = fy.DateFin.Date.AddDays(1).AddTicks(-1);
            DateTime minDate = await GetBalanceMinDateAsync(db, fy.DateFin);

            var settings = await GetSettingsAsync(db);
            // Blank or missing settings fall back to 4191 and 4194; values are trimmed so they
            // compare exactly with Account.Numero below.
            string advancesAccount = string.IsNullOrWhiteSpace(settings.CompteAvancesClients) ? "4191" : settings.CompteAvancesClients.Trim();
            string depositsAccount = string.IsNullOrWhiteSpace(settings.CompteEmballagesConsignes) ? "4194" : settings.CompteEmballagesConsignes.Trim();

            // Net debit balance of 311 over the balance date range. Debits of 5000 and credits of
            // 1200 give 3800.
            decimal initialStock = await db.JournalLines
                .Include(l => l.Entry)
                .Include(l => l.Account)
                .Where(l => l.Entry != null && l.Entry.Date >= minDate && l.Entry.Date <= fyEnd && l.Entry.Source != "Cloture" && l.Account != null && l.Account.Numero == "311")
                .SumAsync(l => l.Debit - l.Credit);
            // A credit balance is clamped to zero, so no opening-stock reversal is produced for
            // it.
            initialStock = Math.Max(0m, initialStock);

            var preview = new ClosingEntriesPreview
            {
                StockInitialAnnule = initialStock,
                StockFinalConstate = finalStockValue
            };

            // Each stock pair is emitted only for a positive amount. A closing stock of zero adds
            // no lines.
            if (initialStock > 0)
            {
                preview.LinesStockInitial.Add(new ClosingPreviewEntryRow { AccountNumero = "6031", AccountLibelle = variationStocksAccount?.Libelle ?? "Variation des stocks", Debit = initialStock, Credit = 0 });
                preview.LinesStockInitial.Add(new ClosingPreviewEntryRow { AccountNumero = "311", AccountLibelle = stocksAccount?.Libelle ?? "Stocks de marchandises", Debit = 0, Credit = initialStock });
            }
            if (finalStockValue > 0)
            {
                preview.LinesStockFinal.Add(new ClosingPreviewEntryRow { AccountNumero = "311", AccountLibelle = stocksAccount?.Libelle ?? "Stocks de marchandises", Debit = finalStockValue, Credit = 0 });
                preview.LinesStockFinal.Add(new ClosingPreviewEntryRow { AccountNumero = "6031", AccountLibelle = variationStocksAccount?.Libelle ?? "Variation des stocks", Debit = 0, Credit = finalStockValue });
            }

            // Unlike the balance queries, income and expense lines are selected by fiscal year id
            // rather than by date.
            var mvtLines = await db.JournalLines
                .Include(l => l.Account)
                .Include(l => l.Entry)
                .Where(l => l.Entry != null && l.Entry.FiscalYearId == fy.Id && l.Entry.Source != "Cloture" && l.Account != null && (l.Account.Classe == 6 || l.Account.Classe == 7))
                .ToListAsync();

            // Grouping is by AccountId, so the first line's Account stands for the whole group.
            var grouped = mvtLines
                .GroupBy(l => l.AccountId)
                .Select(g => new { Account = g.First().Account, Debit = g.Sum(l => l.Debit), Credit = g.Sum(l => l.Credit) })
                .ToList();
            // When no 6031 movements exist, a synthetic 6031 group carries the stock variation,
            // with the opening stock as debit and the closing stock as credit. With 3800 opening
            // and 4500 closing, its net is 700 in favour of income.
            if (!grouped.Any(a => a.Account.Numero == "6031") && (initialStock > 0 || finalStockValue > 0))
            {
                grouped.Add(new { Account = variationStocksAccount ?? new Account { Numero = "6031", Libelle = "Variation des stocks", Classe = 6 }, Debit = initialStock, Credit = finalStockValue });
            }

            decimal totalProduits = 0, totalChargesClasse6Detail = 0;
            foreach (var a in grouped.OrderBy(a => a.Account.Numero))
            {
                if (a.Account.Classe == 7)
                {
                    // An income account with a credit balance is closed by debiting it. A debit
                    // balance is credited and added to the expense total.
                    decimal solde = a.Credit - a.Debit;
                    if (solde > 0) { totalProduits += solde; preview.LinesDeterminationResultat.Add(new ClosingPreviewEntryRow { AccountNumero = a.Account.Numero, AccountLibelle = a.Account.Libelle, Debit = solde, Credit = 0 }); }
                    else if (solde < 0) { totalChargesClasse6Detail += -solde; preview.LinesDeterminationResultat.Add(new ClosingPreviewEntryRow { AccountNumero = a.Account.Numero, AccountLibelle = a.Account.Libelle, Debit = 0, Credit = -solde }); }
                }
                else if (a.Account.Classe == 6)
                {
                    // An expense account with a debit balance is closed by crediting it. A credit
                    // balance, such as the 700 variation above, is debited and counted as income.
                    decimal soldeC = a.Debit - a.Credit;
                    if (soldeC > 0) { totalChargesClasse6Detail += soldeC; preview.LinesDeterminationResultat.Add(new ClosingPreviewEntryRow { AccountNumero = a.Account.Numero, AccountLibelle = a.Account.Libelle, Debit = 0, Credit = soldeC }); }
                    else if (soldeC < 0) { totalProduits += -soldeC; preview.LinesDeterminationResultat.Add(new ClosingPreviewEntryRow { AccountNumero = a.Account.Numero, AccountLibelle = a.Account.Libelle, Debit = -soldeC, Credit = 0 }); }
                }
            }
            preview.TotalProduitsClasse7 = totalProduits;
            preview.TotalChargesClasse6 = totalChargesClasse6Detail;
            // The difference between income and expenses picks the result row. With 10000 income
            // and 8000 expenses, 2000 is credited to 131; with 8000 against 10000, 2000 is debited
            // to 139. Zero adds no row.
            decimal netResultSign = (totalProduits - totalChargesClasse6Detail);
            if (netResultSign > 0)
                preview.LinesDeterminationResultat.Add(new ClosingPreviewEntryRow { AccountNumero = "131", AccountLibelle = produitExercicesAcct?.Libelle ?? "Résultat net : bénéfice", Debit = 0, Credit = netResultSign });
            else if (netResultSign < 0)
                preview.LinesDeterminationResultat.Add(new ClosingPreviewEntryRow { AccountNumero = "139", AccountLibelle = perteExercicesAcct?.Libelle ?? "Résultat net : perte", Debit = -netResultSign, Credit = 0 });

            // Balance accounts are classes 1 to 5, summed over the same date range as the opening
            // stock.
            var exLines = await db.JournalLines
                .Include(l => l.Account)
                .Include(l => l.Entry)
                .Where(l => l.Entry != null && l.Entry.Date >= minDate && l.Entry.Date <= fyEnd && l.Entry.Source != "Cloture" && l.Account != null && l.Account.Classe >= 1 && l.Account.Classe <= 5)
                .ToListAsync();

            // Customer (411), supplier (401), advance and deposit accounts are left out here because
            // they are listed per third party further down with their own sign.
            foreach (var b in exLines.GroupBy(l => l.AccountId).Where(g => g.First().Account.Numero != advancesAccount && g.First().Account.Numero != depositsAccount
                && !g.First().Account.Numero.StartsWith("411") && !g.First().Account.Numero.StartsWith("401")).Select(g => new
            {
                Account = g.First().Account,
                Debit = g.Sum(l => l.Debit),
                Credit = g.Sum(l => l.Credit)
            }).ToList().OrderBy(b => b.Account.Numero))
            {
                // The opening stock on 311 is cancelled by the closing entry above, so it is taken
                // off here and 311 reopens at the closing stock alone.
                decimal solde = b.Debit - b.Credit - (b.Account.Numero == "311" ? initialStock : 0);
                // Each account reopens on the side of its net balance. Accounts that net to zero
                // are skipped.
                if (solde > 0) preview.LinesANouveaux.Add(new ClosingPreviewEntryRow { AccountNumero = b.Account.Numero, AccountLibelle = b.Account.Libelle, Debit = solde, Credit = 0 });
                else if (solde < 0) preview.LinesANouveaux.Add(new ClosingPreviewEntryRow { AccountNumero = b.Account.Numero, AccountLibelle = b.Account.Libelle, Debit = 0, Credit = -solde });
            }
            // The closing stock is reopened on 311 as its own debit row.
            if (finalStockValue > 0)
                preview.LinesANouveaux.Add(new ClosingPreviewEntryRow { AccountNumero = "311", AccountLibelle = stocksAccount?.Libelle ?? "Stocks de marchandises", Debit = finalStockValue, Credit = 0 });

            // Lines with a TiersId group by id whatever their name. Lines without one group by
            // their name, or by the default client label. The shown name is the last non-blank
            // TiersNom among the group's lines as loaded. The net is debit minus credit, so a
            // positive net reopens as a debit.
            foreach (var c in exLines.Where(l => l.Account.Numero.StartsWith("411"))
                .GroupBy(l => new { l.Account.Numero, l.Account.Libelle, TiersId = l.TiersId, FallbackNom = l.TiersId == null ? (l.TiersNom ?? "Client divers") : null })
                .Select(g => new { g.Key.Numero, g.Key.Libelle, g.Key.TiersId, Nom = g.Select(x => x.TiersNom).LastOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? g.Key.FallbackNom ?? "Client divers", Net = g.Sum(l => l.Debit - l.Credit) })
                .Where(c => c.Net != 0).ToList())
            {
                preview.LinesANouveaux.Add(new ClosingPreviewEntryRow { AccountNumero = c.Numero, AccountLibelle = c.Libelle, TiersType = "Client", TiersId = c.TiersId, TiersNom = c.Nom, Debit = c.Net > 0 ? c.Net : 0, Credit = c.Net < 0 ? -c.Net : 0 });
            }
            // Suppliers use credit minus debit, so an amount owed reopens as a credit and an
            // overpayment as a debit.
            foreach (var c in exLines.Where(l => l.Account.Numero.StartsWith("401"))
                .GroupBy(l => new { l.Account.Numero, l.Account.Libelle, TiersId = l.TiersId, FallbackNom = l.TiersId == null ? (l.TiersNom ?? "Fournisseur divers") : null })
                .Select(g => new { g.Key.Numero, g.Key.Libelle, g.Key.TiersId, Nom = g.Select(x => x.TiersNom).LastOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? g.Key.FallbackNom ?? "Fournisseur divers", Net = g.Sum(l => l.Credit - l.Debit) })
                .Where(s => s.Net != 0).ToList())
            {
                preview.LinesANouveaux.Add(new ClosingPreviewEntryRow { AccountNumero = c.Numero, AccountLibelle = c.Libelle, TiersType = "Fournisseur", TiersId = c.TiersId, TiersNom = c.Nom, Debit = c.Net < 0 ? -c.Net : 0, Credit = c.Net > 0 ? c.Net : 0 });
            }
            // Advance and deposit accounts are netted credit minus debit like suppliers, but are
            // tagged as Client rows with client default names.
            foreach (var c in exLines.Where(l => l.Account.Numero == advancesAccount || l.Account.Numero == depositsAccount)
                .GroupBy(l => new { l.Account.Numero, l.Account.Libelle, TiersId = l.TiersId, FallbackNom = l.TiersId == null ? (l.TiersNom ?? "Client divers") : null })
                .Select(g => new { g.Key.Numero, g.Key.Libelle, g.Key.TiersId, Nom = g.Select(x => x.TiersNom).LastOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? g.Key.FallbackNom ?? "Client divers", Net = g.Sum(l => l.Credit - l.Debit) })
                .Where(c => c.Net != 0).ToList())
            {
                preview.LinesANouveaux.Add(new ClosingPreviewEntryRow { AccountNumero = c.Numero, AccountLibelle = c.Libelle, TiersType = "Client", TiersId = c.TiersId, TiersNom = c.Nom, Debit = c.Net < 0 ? -c.Net : 0, Credit = c.Net > 0 ? c.Net : 0 });
            }
            // The year's result reopens on 130: a profit on the credit side, a loss on the debit
            // side, and no row when it is zero.
            if (netResultSign > 0)
                preview.LinesANouveaux.Add(new ClosingPreviewEntryRow { AccountNumero = "130", AccountLibelle = anouveauxAcct?.Libelle ?? "Résultat en instance d'affectation", Debit = 0, Credit = netResultSign });
            else if (netResultSign < 0)
                preview.LinesANouveaux.Add(new ClosingPreviewEntryRow { AccountNumero = "130", AccountLibelle = anouveauxAcct?.Libelle ?? "Résultat en instance d'affectation", Debit = -netResultSign, Credit = 0 });

            return preview;
        }
        finally
        {
            // A context passed in by the caller is left open for the caller to keep using.
            if (ownDb)
                await db.DisposeAsync();
        }
    }
}
