/*
 * Posts one month's VAT settlement as a single balanced OD journal entry dated on the month's last
 * day. It first rejects the request if the user lacks the right, if a non-reversed settlement
 * already exists for the month, or if there is nothing to settle. It then sums, for the month, the
 * collected VAT account, the deductible VAT account and the prior 4449 credit balance, leaving out
 * settlement entries and reversals of them. From those totals it builds lines that zero both VAT
 * accounts and either book the net amount due on 4441 or carry a new credit on 4449. The entry is
 * saved on either a caller-supplied context or one created and disposed here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Cloud;

namespace Mon_Gestionnaire_Pro.Services;

public static partial class AccountingService
{
    /// <summary>
    /// Comptabilise la liquidation de TVA d'un mois (journal OD, daté du dernier
    /// jour du mois) : solde la TVA collectée et la TVA déductible de la période,
    /// impute le crédit de TVA reporté (4449) et constate soit la TVA nette due
    /// (4441), soit un nouveau crédit à reporter (4449).
    /// </summary>
    /// <param name="existingDb">
    /// Optionnel : réutilise un contexte déjà ouvert ; sinon un contexte local
    /// est créé puis libéré.
    /// </param>
    public static async Task<JournalEntry> ComptabiliserLiquidationTvaAsync(
        int year, int month, int userId, AppDbContext? existingDb = null)
    {
        // ownDb records whether this method created the context, so that the finally block
        // disposes only that one.
        bool ownDb = false;
        AppDbContext? db = existingDb;
        if (db == null)
        {
            db = new AppDbContext();
            ownDb = true;
        }

        try
        {
            // A user who is found but has CanLiquidateVat false is rejected before anything is
            // read or written.
            var user = await db.Users.FindAsync(userId);
            if (user != null && !user.CanLiquidateVat)
                throw new UnauthorizedAccessException(
                    "Vous n'avez pas l'autorisation de comptabiliser la liquidation de TVA.");

            // Example: year 2024, month 2 gives 29 February 2024, which becomes the entry date and
            // the date checked by AssertDateNotLocked.
            DateTime periodEnd = new DateTime(year, month, DateTime.DaysInMonth(year, month));
            AssertDateNotLocked(periodEnd, db);

            // Only non-reversed settlements count, so once a month's settlement has been reversed
            // a new one can be posted for that month.
            bool alreadyDone = await db.JournalEntries.AnyAsync(e =>
                e.Source == "LiquidationTva" && !e.EstContrePassee
                && e.Date.Year == year && e.Date.Month == month);
            if (alreadyDone)
                throw new InvalidOperationException(
                    $"Une liquidation de TVA a déjà été enregistrée pour {periodEnd:MMMM yyyy}.");

            // m1Next bounds the first day of the month for opening entries, and m2 is the last
            // tick of periodEnd. For March this makes the window 1 March 00:00 up to 31 March
            // 23:59:59.9999999, so entries carrying a time of day are included.
            DateTime m1 = new DateTime(year, month, 1);
            DateTime m1Next = m1.AddDays(1);
            DateTime m2 = periodEnd.AddDays(1).AddTicks(-1);
            // minDate is the lower bound of the carried-credit sum below.
            DateTime minDate = await GetBalanceMinDateAsync(db, m1);

            AccountingSetting settings = await GetSettingsAsync(db);
            // A blank setting falls back to 4431 for collected VAT and 4452 for deductible VAT,
            // and any other value is trimmed before it is compared with Account.Numero.
            string colAccNum = string.IsNullOrWhiteSpace(settings.CompteTvaCollectee)
                ? "4431" : settings.CompteTvaCollectee.Trim();
            string recAccNum = string.IsNullOrWhiteSpace(settings.CompteTvaDeductible)
                ? "4452" : settings.CompteTvaDeductible.Trim();

            // Ids of every settlement entry in any period, reversed or not. The month sums use
            // them to skip reversals of settlements, so that reversing an earlier settlement does
            // not feed back into the VAT being settled.
            List<int> liqEntryIds = await db.JournalEntries.AsNoTracking()
                .Where(e => e.Source == "LiquidationTva")
                .Select(e => e.Id)
                .ToListAsync();

            // Credit minus debit over the month. This goes negative when credit notes exceed
            // invoices.
            decimal collected = await db.JournalLines
                .Include(l => l.Entry)
                .Include(l => l.Account)
                .Where(l => l.Entry != null
                    && l.Entry.Date >= m1 && l.Entry.Date <= m2
                    && l.Account != null && l.Account.Numero == colAccNum
                    && l.Entry.Source != "LiquidationTva"
                    && (!l.Entry.ContrePasseDeId.HasValue || !liqEntryIds.Contains(l.Entry.ContrePasseDeId.Value)))
                .SumAsync(l => l.Credit - l.Debit);

            // Debit minus credit over the month, with the same exclusions as the collected sum.
            decimal deductible = await db.JournalLines
                .Include(l => l.Entry)
                .Include(l => l.Account)
                .Where(l => l.Entry != null
                    && l.Entry.Date >= m1 && l.Entry.Date <= m2
                    && l.Account != null && l.Account.Numero == recAccNum
                    && l.Entry.Source != "LiquidationTva"
                    && (!l.Entry.ContrePasseDeId.HasValue || !liqEntryIds.Contains(l.Entry.ContrePasseDeId.Value)))
                .SumAsync(l => l.Debit - l.Credit);

            // Crédit reporté : solde 4449 antérieur au mois, plus les à-nouveaux
            // passés le premier jour du mois.
            decimal carriedCredit = await db.JournalLines
                .Include(l => l.Entry)
                .Include(l => l.Account)
                .Where(l => l.Entry != null
                    && l.Account != null && l.Account.Numero == "4449"
                    && l.Entry.Date >= minDate
                    && (l.Entry.Date < m1
                        || (l.Entry.Date >= m1 && l.Entry.Date < m1Next
                            && (l.Entry.JournalCode == "AN" || l.Entry.Source == "A_Nouveaux" || l.Entry.SourceType == "GoLive"))))
                .SumAsync(l => l.Debit - l.Credit);
            // A credit (negative) balance on 4449 is treated as no carried credit at all.
            carriedCredit = Math.Max(0m, carriedCredit);

            if (collected == 0m && deductible == 0m && carriedCredit == 0m)
                throw new InvalidOperationException(
                    $"Aucune TVA à liquider pour {periodEnd:MMMM yyyy} (TVA collectée, TVA récupérable et crédit reporté sont tous nuls).");

            // Example: collected 500,000, deductible 200,000 and carried 100,000 give 200,000 due.
            // Collected 100,000, deductible 150,000 and carried 30,000 give -80,000, which becomes
            // a new credit.
            decimal net = collected - deductible - carriedCredit;

            FiscalYear fiscalYear = await EnsureOpenFiscalYearAsync(periodEnd, db);

            Account? colAccount = await db.Accounts.FirstOrDefaultAsync(a => a.Numero == colAccNum);
            Account? recAccount = await db.Accounts.FirstOrDefaultAsync(a => a.Numero == recAccNum);
            Account? creditAccount = await db.Accounts.FirstOrDefaultAsync(a => a.Numero == "4449");
            Account? dueAccount = await db.Accounts.FirstOrDefaultAsync(a => a.Numero == "4441");
            // All four accounts must exist before any line is built, because every branch below
            // may reference any of them.
            if (colAccount == null || recAccount == null || creditAccount == null || dueAccount == null)
                throw new InvalidOperationException(
                    $"Comptes de TVA {colAccNum}, {recAccNum}, 4449 ou 4441 introuvables.");

            string numero = AppDbContext.GetNextJournalEntryNumber(db, fiscalYear.Id, periodEnd.Year);

            // Source "LiquidationTva" is the marker that the duplicate check and the month sums
            // look for. Piece reads for example LIQ-TVA-202403.
            var entry = new JournalEntry
            {
                Numero = numero,
                Date = periodEnd,
                JournalCode = "OD",
                Piece = $"LIQ-TVA-{year:D4}{month:D2}",
                Libelle = $"Liquidation TVA {periodEnd:MMMM yyyy}",
                FiscalYearId = fiscalYear.Id,
                Source = "LiquidationTva",
                CreeParUserId = userId,
                DateCreation = DateTime.Now
            };

            // Each VAT account is posted on the side opposite its month balance, so both end the
            // month at zero. An amount of exactly zero adds no line.
            if (collected > 0m)
                entry.Lines.Add(new JournalLine { AccountId = colAccount.Id, Libelle = $"Solde TVA facturée {periodEnd:MM/yyyy}", Debit = collected, Credit = 0m });
            else if (collected < 0m)
                entry.Lines.Add(new JournalLine { AccountId = colAccount.Id, Libelle = $"Régularisation TVA collectée nette négative (avoirs) {periodEnd:MM/yyyy}", Debit = 0m, Credit = -collected });

            if (deductible > 0m)
                entry.Lines.Add(new JournalLine { AccountId = recAccount.Id, Libelle = $"Solde TVA déductible {periodEnd:MM/yyyy}", Debit = 0m, Credit = deductible });
            else if (deductible < 0m)
                entry.Lines.Add(new JournalLine { AccountId = recAccount.Id, Libelle = $"Régularisation TVA déductible nette négative {periodEnd:MM/yyyy}", Debit = -deductible, Credit = 0m });

            // The lines balance by construction: signed debit minus credit totals collected −
            // deductible − carriedCredit − net, which is 0 in both branches.
            if (net >= 0m)
            {
                if (carriedCredit > 0m)
                    entry.Lines.Add(new JournalLine { AccountId = creditAccount.Id, Libelle = "Imputation crédit TVA reporté", Debit = 0m, Credit = carriedCredit });
                // When net is exactly zero, the carried credit fully absorbs the balance and no
                // 4441 line is written.
                if (net > 0m)
                    entry.Lines.Add(new JournalLine { AccountId = dueAccount.Id, Libelle = $"TVA nette due {periodEnd:MM/yyyy}", Debit = 0m, Credit = net });
            }
            else
            {
                // The old credit is cleared and the new credit is posted as two separate 4449
                // lines. In the -80,000 example, this gives a credit of 30,000 and a debit of
                // 80,000.
                if (carriedCredit > 0m)
                    entry.Lines.Add(new JournalLine { AccountId = creditAccount.Id, Libelle = "Solde ancien crédit TVA reporté", Debit = 0m, Credit = carriedCredit });
                entry.Lines.Add(new JournalLine { AccountId = creditAccount.Id, Libelle = "Constatation nouveau crédit TVA à reporter", Debit = -net, Credit = 0m });
            }

            ValidateEntryBalance(entry);
            db.JournalEntries.Add(entry);
            await db.SaveChangesAsync();

            // The sync request and the log run only after a successful save, so any exception
            // above skips both.
            CloudSync.RequestCatalogSync(false);
            LoggerService.Log("COMPTA_TVA",
                $"Liquidation de TVA {periodEnd:MM/yyyy} comptabilisée (Écriture {entry.Numero}) : " +
                $"{(net >= 0m ? $"TVA due {net:N0} FCFA" : $"Crédit à reporter {-net:N0} FCFA")} par #{userId}");

            return entry;
        }
        finally
        {
            // A context passed in by the caller is left open for the caller to keep using.
            if (ownDb) await db.DisposeAsync();
        }
    }
}
