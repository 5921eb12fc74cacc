/*
 * Computes treasury balances, adds numbered treasury sub-accounts, builds a general ledger with
 * running balances, and picks a fiscal year before handing off to the trial balance. Every public
 * method can use a caller's AppDbContext or create its own, and it disposes only a context it
 * created. Opening totals for both the treasury balances and the ledger come from
 * LedgerOpeningSumsAsync, with its lower bound taken from GetBalanceMinDateAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Cloud;

namespace Mon_Gestionnaire_Pro.Services
{
    public static partial class AccountingService
    {
        /// <summary>Solde total de trésorerie (somme des comptes de trésorerie) à la date.</summary>
        public static async Task<decimal> GetTreasuryBalanceAsync(DateTime upToDate, AppDbContext? existingDb = null)
            => (await GetTreasuryAccountsBalancesAsync(upToDate, existingDb)).Sum(a => a.Solde);

        /// <summary>
        /// Returns one item per active account whose Type is Caisse, Banque or MobileMoney, or
        /// whose Numero starts with 52 or 57, ordered by Numero.
        /// </summary>
        public static async Task<List<TreasuryAccountItem>> GetTreasuryAccountsBalancesAsync(DateTime upToDate, AppDbContext? existingDb = null)
        {
            // Only a context created here is disposed in the finally block, so a caller's context
            // stays usable after the call returns.
            var ownedDb = existingDb == null ? new AppDbContext() : null;
            try
            {
                var db = existingDb ?? ownedDb!;

                var treasuryAccounts = await db.Accounts
                    .Where(a => a.Actif)
                    .Where(a => a.Type == "Caisse" || a.Type == "Banque" || a.Type == "MobileMoney" ||
                                a.Numero.StartsWith("52") || a.Numero.StartsWith("57"))
                    .OrderBy(a => a.Numero)
                    .ToListAsync();

                var minDate = await GetBalanceMinDateAsync(db, upToDate);
                // The cut-off passed is the day after upToDate, the same position where the ledger
                // passes its period start, so that entries dated on upToDate itself count.
                var openingSums =
                    await LedgerOpeningSumsAsync(
                        db,
                        treasuryAccounts.Select(a => a.Id).ToList(),
                        upToDate.Date.AddDays(1),
                        null,
                        null,
                        minDate
                    );
                // The balance is debit minus credit for every account, whatever its SensNormal.
                // For example, debits of 1,500 and credits of 400 give 1,100.
                var balances = openingSums.ToDictionary(kv => kv.Key, kv => kv.Value.Debit - kv.Value.Credit);

                return treasuryAccounts.Select(a => new TreasuryAccountItem
                {
                    Id = a.Id,
                    Numero = a.Numero,
                    Libelle = a.Libelle,
                    Type = a.Type,
                    NumeroCompteExterne = a.NumeroCompteExterne,
                    Solde = balances.TryGetValue(a.Id, out var sol) ? sol : 0m
                }).ToList();
            }
            finally
            {
                if (ownedDb != null) await ownedDb.DisposeAsync();
            }
        }

        public static async Task<Account> AddTreasurySubAccountAsync(
            string libelle,
            string type,
            string? externalNumber,
            AppDbContext? existingDb = null)
        {
            var ownedDb = existingDb == null ? new AppDbContext() : null;
            try
            {
                var db = existingDb ?? ownedDb!;
                // The query has no Actif filter, so the numbers of inactive 521 accounts are also
                // seen when choosing the next suffix.
                var existing = await db.Accounts
                    .Where(a => a.Numero.StartsWith("521"))
                    .Select(a => a.Numero)
                    .ToListAsync();

                // Starting at 2 means the first account created gets 5213 even when no 521x
                // account exists yet.
                int maxSuffix = 2;
                foreach (var num in existing)
                {
                    // The text after "521" is parsed as the suffix, and a bare "521" or a
                    // non-numeric tail is skipped. For example, 5211 and 5215 give a maximum of 5
                    // and a new number of 5216, and 52110 gives 52111.
                    if (num.Length > 3 && int.TryParse(num.Substring(3), out int suffix))
                    {
                        if (suffix > maxSuffix) maxSuffix = suffix;
                    }
                }

                var newNumero = $"521{maxSuffix + 1}";
                var acc = new Account
                {
                    Numero = newNumero,
                    Libelle = libelle.Trim(),
                    Classe = 5,
                    SensNormal = "Debit",
                    Type = type,
                    NumeroCompteExterne = string.IsNullOrWhiteSpace(externalNumber) ? null : externalNumber.Trim(),
                    Actif = true,
                    EstSysteme = false
                };

                db.Accounts.Add(acc);
                // The save must succeed before the catalog sync is requested and the log is
                // written, so neither runs for an account that failed to save.
                await db.SaveChangesAsync();
                CloudSync.RequestCatalogSync();

                LoggerService.Log("COMPTA", $"Création du compte de trésorerie [{acc.Numero}] {acc.Libelle} ({type})");
                return acc;
            }
            finally
            {
                if (ownedDb != null) await ownedDb.DisposeAsync();
            }
        }

        public static async Task<List<GeneralLedgerAccountSection>> GetGeneralLedgerAsync(
            string accountNumero, DateTime startDate, DateTime endDate,
            string? tiersType = null, int? tiersId = null, AppDbContext? existingDb = null)
        {
            var ownedDb = existingDb == null ? new AppDbContext() : null;
            try
            {
                var db = existingDb ?? ownedDb!;
                var startUtc = startDate.Date;
                // The end bound is the last tick of endDate, so lines dated at any time on that
                // day are included.
                var endUtc = endDate.Date.AddDays(1).AddTicks(-1);

                IQueryable<Account> query = db.Accounts.Where(a => a.Actif).OrderBy(a => a.Numero);

                // An empty or "Tous" value keeps every active account. Any other value matches
                // that number and every account whose number starts with it, so "52" also selects
                // 521, 5213 and so on.
                if (!string.IsNullOrWhiteSpace(accountNumero) && accountNumero != "Tous")
                {
                    query = query.Where(a => a.Numero == accountNumero || a.Numero.StartsWith(accountNumero));
                }

                var accounts = await query.ToListAsync();
                var result = new List<GeneralLedgerAccountSection>();

                var minDate = await GetBalanceMinDateAsync(db, startUtc);
                // The opening sums use the same tiers filter as the period lines, so the
                // carried-forward amount and the rows cover the same third party.
                var openings = await LedgerOpeningSumsAsync(
                    db,
                    accounts.Select(a => a.Id).ToList(),
                    startUtc,
                    tiersType,
                    tiersId,
                    minDate);

                foreach (var acc in accounts)
                {
                    decimal repDebit = 0m, repCredit = 0m;
                    if (openings.TryGetValue(acc.Id, out var rep))
                    {
                        repDebit = rep.Debit;
                        repCredit = rep.Credit;
                    }
                    // The carried-forward amount follows the account's normal side. For example, a
                    // Debit account with 1,000 of debits and 300 of credits opens at 700, while a
                    // Credit account with the same sums opens at -700.
                    var reportInitial = acc.SensNormal == "Debit" ? repDebit - repCredit : repCredit - repDebit;

                    // This query runs once per account inside the loop, and Entry is loaded
                    // because the date, number, piece and journal code of each row come from it.
                    var linesQuery = db.JournalLines
                        .Include(l => l.Entry)
                        .Where(l => l.AccountId == acc.Id && l.Entry != null && l.Entry.Date >= startUtc && l.Entry.Date <= endUtc);

                    if (!string.IsNullOrWhiteSpace(tiersType))
                        linesQuery = linesQuery.Where(l => l.TiersType == tiersType);
                    if (tiersId.HasValue)
                        linesQuery = linesQuery.Where(l => l.TiersId == tiersId.Value);

                    var lines = await linesQuery
                        .OrderBy(l => l.Entry!.Date)
                        .ThenBy(l => l.Entry!.Numero)
                        .ToListAsync();

                    // An account is left out when it has no carried-forward amount and no line in
                    // the period.
                    if (reportInitial != 0 || lines.Count > 0)
                    {
                        var section = new GeneralLedgerAccountSection
                        {
                            AccountNumero = acc.Numero,
                            AccountLibelle = acc.Libelle,
                            ReportInitial = reportInitial,
                            SensNormal = acc.SensNormal
                        };

                        var runningBalance = reportInitial;
                        // The running balance follows the same sign rule as the opening.
                        // Continuing the 700 example, a line with 200 of credit leaves 500 shown
                        // on that row.
                        foreach (var l in lines)
                        {
                            if (acc.SensNormal == "Debit")
                                runningBalance += (l.Debit - l.Credit);
                            else
                                runningBalance += (l.Credit - l.Debit);

                            section.Rows.Add(new GeneralLedgerRow
                            {
                                Date = l.Entry!.Date,
                                Numero = l.Entry.Numero,
                                Piece = l.Entry.Piece,
                                JournalCode = l.Entry.JournalCode,
                                Libelle = l.Libelle,
                                TiersDisplay = l.TiersDisplay,
                                Debit = l.Debit,
                                Credit = l.Credit,
                                SoldeProgressif = runningBalance
                            });
                        }

                        // The totals cover only the period lines and exclude the carried-forward
                        // amount, while SoldeFinal includes it.
                        section.TotalDebit = lines.Sum(m => m.Debit);
                        section.TotalCredit = lines.Sum(m => m.Credit);
                        section.SoldeFinal = runningBalance;

                        result.Add(section);
                    }
                }

                return result;
            }
            finally
            {
                if (ownedDb != null) await ownedDb.DisposeAsync();
            }
        }

        public static async Task<TrialBalanceResult> GetTrialBalanceAsync(DateTime startDate, DateTime endDate, int? classeFilter = null, bool withMovementsOnly = true, AppDbContext? existingDb = null)
        {
            var ownedDb = existingDb == null ? new AppDbContext() : null;
            try
            {
                var db = existingDb ?? ownedDb!;
                var startUtc = startDate.Date;
                var endUtc = endDate.Date.AddDays(1).AddTicks(-1);
                
                // Find relevant fiscal year
                var fy = await db.FiscalYears
                    .Where(f => f.Statut == "Ouvert" && f.DateDebut <= endUtc && f.DateFin >= startUtc)
                    .OrderByDescending(f => f.DateDebut)
                    .FirstOrDefaultAsync();
                    
                // When no open year matches, 0 is passed as the fiscal year id. The same context
                // is passed on, so the overload runs before this method's finally disposes its own
                // context.
                return await GetTrialBalanceAsync(fy?.Id ?? 0, startDate, endDate, classeFilter, withMovementsOnly, db);
            }
            finally
            {
                if (ownedDb != null) await ownedDb.DisposeAsync();
            }
        }

        /// <summary>
        /// Forwards to the overload with false as its third argument and requires a context.
        /// </summary>
        public static Task<IncomeStatementResult> GetIncomeStatementAsync(DateTime startDate, DateTime endDate, AppDbContext existingDb)
            => GetIncomeStatementAsync(startDate, endDate, false, existingDb);

        /// <summary>
        /// Forwards to the overload with false as its third argument, keeps the optional period
        /// start, and requires a context.
        /// </summary>
        public static Task<BalanceSheetResult> GetBalanceSheetAsync(DateTime asOfDate, DateTime? periodStartDate, AppDbContext existingDb)
            => GetBalanceSheetAsync(asOfDate, periodStartDate, false, existingDb);
    }
}
