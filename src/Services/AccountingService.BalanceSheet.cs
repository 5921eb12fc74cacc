/*
 * Builds a balance sheet as of a date from journal lines. It loads every line up to the end of
 * that day, works out the current period's result and, if asked, replaces the book stock figure
 * with a live valuation of products. It then fills asset and liability line lists by account class
 * and number. Closed fiscal years use the stored closure result and never estimate stock. A
 * prior-year comparison comes from calling the same method one year earlier on the same context,
 * and its amounts are matched onto the current lines by code and heading.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services
{
    public static partial class AccountingService
    {
        // Generates dynamic full balance sheet. Respects immutable closed fiscal year balances.
        public static async Task<BalanceSheetResult> GetBalanceSheetAsync(
            System.DateTime asOfDate,
            System.DateTime? periodStartDate = null,
            bool includeStockEstimation = false,
            AppDbContext? existingDb = null)
        {
            // The dispose flag records ownership. Only a context created here is disposed in the
            // finally block. A context passed in by the caller, including the one handed to the
            // recursive comparative call below, is left open.
            bool dispose = false;
            var db = existingDb;
            if (db == null)
            {
                db = new AppDbContext();
                dispose = true;
            }

            // The try/finally disposes an owned context even when one of the queries throws.
            try
            {
                // 1. Inclusive end bound for the requested date (23:59:59.9999999)
                var asOfEndDate = asOfDate.Date.AddDays(1).AddTicks(-1);

                // 2. Fiscal year status check
                var closedFy = await db.FiscalYears
                    .FirstOrDefaultAsync(f => f.Statut == "Cloture"
                                           && f.DateFin >= asOfDate.Date
                                           && f.DateDebut <= asOfDate.Date);

                // closedFy is a fiscal year with Statut "Cloture" whose DateDebut..DateFin range
                // contains the requested day. isClosed then decides where the result comes from,
                // whether stock is estimated and which class 1 accounts are listed.
                bool isClosed = closedFy != null;
                if (isClosed)
                {
                    // Turning estimation off for a closed year leaves its figures exactly as
                    // booked; the estimation condition below also checks isClosed.
                    includeStockEstimation = false;
                }

                // Use an adaptive minimum start bound to filter the baseline query
                var minDate = await GetBalanceMinDateAsync(db, asOfDate);

                // 3. Load raw journal lines joined with accounts up to asOfEndDate using an optimized minimum start bound
                var allLines = await db.JournalLines
                    .Include(l => l.Account)
                    .Include(l => l.Entry)
                    .Where(l => l.Entry != null && l.Entry.Date >= minDate && l.Entry.Date <= asOfEndDate && l.Account != null)
                    .ToListAsync();

                // 4. Current period's P&L calculation (for current year's net income, even in closed years)
                // Current period start is either periodStartDate or January 1st of asOfDate.Year
                var currentPeriodStart = periodStartDate ?? new System.DateTime(asOfDate.Year, 1, 1);
                // The period runs from currentPeriodStart to the end of asOfDate, so an asOfDate
                // in June with no periodStartDate covers January 1 to that June day. Class 8 lines
                // are kept in this list, but only classes 6 and 7 are summed.
                var periodLines = allLines
                    .Where(l => l.Entry.Date >= currentPeriodStart.Date && l.Account.Classe >= 6 && l.Account.Classe <= 8)
                    .ToList();

                // Products are taken as credit minus debit so that ordinary income is positive.
                var periodProduits = periodLines
                    .Where(l => l.Account.Classe == 7)
                    .Sum(l => l.Credit - l.Debit);

                // Charges are taken as debit minus credit so that ordinary expenses are positive.
                var periodCharges = periodLines
                    .Where(l => l.Account.Classe == 6)
                    .Sum(l => l.Debit - l.Credit);

                decimal resultatNet;
                if (!isClosed)
                {
                    // Example: products 50,000 and charges 42,000 give resultatNet 8,000.
                    resultatNet = periodProduits - periodCharges;
                }
                else
                {
                    // For a closed year, the net result is directly taken from closure value
                    resultatNet = closedFy?.ResultatCloture ?? 0;
                }

                // 5. Live Stock Estimation (if requested and not closed)
                bool isStockEstimated = false;
                decimal estimatedFinalStock = 0;
                decimal replacementAdjustment = 0;
                // This is the debit-minus-credit balance of account 311 over all loaded lines. It
                // serves as the book stock figure and as the baseline the estimation adjustment is
                // measured against.
                decimal current311Compta = allLines
                    .Where(l => l.Account.Numero == "311")
                    .Sum(l => l.Debit - l.Credit);

                // Estimation runs only for today or a later date, using the machine's local date.
                // Historical sheets, including the recursive comparative call that passes false,
                // keep the book 311 figure.
                if (!isClosed && includeStockEstimation && asOfDate.Date >= System.DateTime.Today.Date)
                {
                    var products = await db.Products
                        .Where(p => !p.IsArchived)
                        .ToListAsync();
                    // Non-archived products are valued at quantity times purchase price.
                    estimatedFinalStock = products.Sum(p => p.Quantity * p.PrixAchat);

                    // Example: a live valuation of 12,000 against a 311 balance of 9,000 gives an
                    // adjustment of 3,000. That amount is added to the result, so the stock asset
                    // and the equity result both rise by 3,000 and the two sides move together.
                    replacementAdjustment = estimatedFinalStock - current311Compta;
                    resultatNet += replacementAdjustment;
                    isStockEstimated = true;
                }

                // 6. AccountBalance list for accounts of Classes 1 to 5
                var accountGroups = allLines
                    .Where(l => l.Account.Classe >= 1 && l.Account.Classe <= 5)
                    .GroupBy(l => l.AccountId)
                    .Select(g => new
                    {
                        Account = g.First().Account,
                        Debit = g.Sum(l => l.Debit),
                        Credit = g.Sum(l => l.Credit)
                    })
                    .ToList();

                // --- ACTIF ---
                var actifLines = new System.Collections.Generic.List<BalanceSheetLine>();

                // Class 2: Immobilisations
                actifLines.Add(new BalanceSheetLine { Rubrique = "IMMOBILISATIONS (CLASSE 2)", IsCategoryHeader = true });
                // Only class 2 accounts with a positive debit balance are shown; zero or credit
                // balances are dropped. When none qualify, a zero 244 line keeps the section from
                // being empty.
                var class2Accounts = accountGroups.Where(b => b.Account.Classe == 2 && (b.Debit - b.Credit) > 0).ToList();
                decimal totalImmo = 0;
                if (class2Accounts.Count > 0)
                {
                    // Accounts are listed in order of their number compared as text, as in every
                    // section below.
                    foreach (var b in class2Accounts.OrderBy(i => i.Account.Numero))
                    {
                        decimal val = b.Debit - b.Credit;
                        totalImmo += val;
                        actifLines.Add(new BalanceSheetLine
                        {
                            Code = b.Account.Numero,
                            Rubrique = b.Account.Libelle,
                            ComptesInclus = b.Account.Numero,
                            MontantNet = val
                        });
                    }
                }
                else
                {
                    // This is a placeholder row only; it adds nothing to totalImmo.
                    actifLines.Add(new BalanceSheetLine { Code = "244", Rubrique = "Matériel et mobilier", ComptesInclus = "244", MontantNet = 0 });
                }

                // Class 3: Stocks
                actifLines.Add(new BalanceSheetLine { Rubrique = "STOCKS (CLASSE 3)", IsCategoryHeader = true });
                // Stock is the estimated value when estimation ran. Otherwise it is the book 311
                // balance floored at zero, so a credit balance on 311 adds nothing to assets.
                decimal totalStocks = isStockEstimated ? estimatedFinalStock : System.Math.Max(0, current311Compta);
                actifLines.Add(new BalanceSheetLine
                {
                    Code = "311",
                    Rubrique = "Stocks de marchandises",
                    ComptesInclus = "311",
                    MontantNet = totalStocks,
                    IsEstimatedStock = isStockEstimated
                });

                // Class 4 & 5 Assets: Clients net receivables
                actifLines.Add(new BalanceSheetLine { Rubrique = "CLIENTS & CRÉANCES D'EXPLOITATION", IsCategoryHeader = true });
                // Every line whose account number starts with 411, sub-accounts included, is
                // gathered here. The same list is reused for the creditor-client section on the
                // liability side.
                var receivableLines = allLines
                    .Where(l => l.Account.Numero.StartsWith("411"))
                    .ToList();
                // Balances are grouped per third party (TiersId plus name, with a null name
                // replaced by "Client divers") rather than per account. Only debit balances count
                // as receivables. Example: client A at debit 500 and client B at credit 200 give
                // 500 here, and B's 200 appears later under 419.
                var clientNetLines = receivableLines
                    .GroupBy(l => new { TiersId = l.TiersId, TiersNom = l.TiersNom ?? "Client divers" })
                    .Select(g => new
                    {
                        Nom = g.Key.TiersNom,
                        Solde = g.Sum(l => l.Debit - l.Credit)
                    })
                    .Where(c => c.Solde > 0)
                    .OrderBy(c => c.Nom)
                    .ToList();

                // Only this sum is used; the per-client names are not turned into lines.
                decimal totalClients = clientNetLines.Sum(c => c.Solde);
                actifLines.Add(new BalanceSheetLine
                {
                    Code = "411",
                    Rubrique = "Clients (tiers à solde débiteur)",
                    ComptesInclus = "411",
                    MontantNet = totalClients
                });

                // --- Fiscal Receivables ---
                actifLines.Add(new BalanceSheetLine { Rubrique = "CRÉANCES FISCALES (TVA)", IsCategoryHeader = true });
                // Accounts 4452 and 4449 are each floored at zero on the asset side. The class 4
                // liability filter further down does not exclude these two numbers, so a credit
                // balance on either can show there instead.
                decimal taska = System.Math.Max(0, allLines.Where(l => l.Account.Numero == "4452").Sum(l => l.Debit - l.Credit));
                decimal tacg = System.Math.Max(0, allLines.Where(l => l.Account.Numero == "4449").Sum(l => l.Debit - l.Credit));
                decimal totalTva = taska + tacg;

                // Both VAT lines are always emitted, even at zero.
                actifLines.Add(new BalanceSheetLine { Code = "4452", Rubrique = "TVA récupérable sur achats", ComptesInclus = "4452", MontantNet = taska });
                actifLines.Add(new BalanceSheetLine { Code = "4449", Rubrique = "État, crédit de TVA à reporter", ComptesInclus = "4449", MontantNet = tacg });

                // --- Autres créances & Trésorerie ---
                actifLines.Add(new BalanceSheetLine { Rubrique = "AUTRES CRÉANCES", IsCategoryHeader = true });
                // Other receivables are class 4 accounts with a debit balance, excluding
                // 411-prefixed accounts, 4452 and 4449. Other prefixes such as 401 are not
                // excluded, so a supplier account whose overall balance is debit lands here.
                var autresCreancesLines = accountGroups
                    .Where(b => b.Account.Classe == 4 && !b.Account.Numero.StartsWith("411") && b.Account.Numero != "4452" && b.Account.Numero != "4449" && (b.Debit - b.Credit) > 0)
                    .ToList();

                decimal totalAutresCreances = 0;
                foreach (var a in autresCreancesLines.OrderBy(a => a.Account.Numero))
                {
                    decimal val = a.Debit - a.Credit;
                    totalAutresCreances += val;
                    actifLines.Add(new BalanceSheetLine
                    {
                        Code = a.Account.Numero,
                        Rubrique = a.Account.Libelle,
                        ComptesInclus = a.Account.Numero,
                        MontantNet = val
                    });
                }
                // This zero 4711 placeholder appears only when no other receivable qualified.
                if (autresCreancesLines.Count == 0)
                {
                    actifLines.Add(new BalanceSheetLine { Code = "4711", Rubrique = "Débiteurs divers", ComptesInclus = "4711", MontantNet = 0 });
                }

                // --- Trésorerie Actif ---
                actifLines.Add(new BalanceSheetLine { Rubrique = "TRÉSORERIE - ACTIF", IsCategoryHeader = true });
                // Class 5 accounts with a debit balance count as cash. Those with a credit balance
                // are listed as overdrafts on the liability side, so each treasury account appears
                // on one side only, chosen by the sign of its total.
                var tresoActifLines = accountGroups
                    .Where(b => b.Account.Classe == 5 && (b.Debit - b.Credit) > 0)
                    .ToList();

                decimal totalTresoActif = 0;
                foreach (var t in tresoActifLines.OrderBy(t => t.Account.Numero))
                {
                    decimal val = t.Debit - t.Credit;
                    totalTresoActif += val;
                    actifLines.Add(new BalanceSheetLine
                    {
                        Code = t.Account.Numero,
                        Rubrique = t.Account.Libelle,
                        ComptesInclus = t.Account.Numero,
                        MontantNet = val
                    });
                }

                // The asset total is the sum of the section totals; header and placeholder rows
                // carry no amount into it.
                decimal totalActif = totalImmo + totalStocks + totalClients + totalTva + totalAutresCreances + totalTresoActif;
                actifLines.Add(new BalanceSheetLine { Rubrique = "TOTAL GÉNÉRAL ACTIF", MontantNet = totalActif, IsTotal = true });


                // --- PASSIF ---
                var passifLines = new System.Collections.Generic.List<BalanceSheetLine>();

                // Capitaux Propres (Classe 1)
                passifLines.Add(new BalanceSheetLine { Rubrique = "CAPITAUX PROPRES & RÉSULTAT", IsCategoryHeader = true });
                // Accounts 131 and 139 are always left out here because the result is shown
                // separately below. Account 130 is left out only in a closed year, where the
                // closed branch lists it together with 131 and 139.
                var capitauxAccounts = accountGroups
                    .Where(b => b.Account.Classe == 1 && b.Account.Numero != "131" && b.Account.Numero != "139" && (!isClosed || b.Account.Numero != "130"))
                    .ToList();

                decimal totalCapitaux = 0;
                foreach (var c in capitauxAccounts.OrderBy(c => c.Account.Numero))
                {
                    // Equity is read as credit minus debit with no sign filter, so a
                    // debit-balanced class 1 account lowers totalCapitaux.
                    decimal val = c.Credit - c.Debit;
                    totalCapitaux += val;
                    passifLines.Add(new BalanceSheetLine
                    {
                        Code = c.Account.Numero,
                        Rubrique = c.Account.Libelle,
                        ComptesInclus = c.Account.Numero,
                        MontantNet = val
                    });
                }

                // Résultat Antérieur Non Clôturé (si pas d'exercice clôturé sur la période)
                if (!isClosed)
                {
                    // Les années antérieures qui ne sont pas encore clôturées gardent leur résultat
                    // actif dans les comptes 6 et 7. On calcule le solde de ces classes avant l'année de reporting (currentPeriodStart)
                    decimal prevProdInstance = allLines
                        .Where(l => l.Entry.Date < currentPeriodStart.Date && l.Account.Classe == 7)
                        .Sum(l => l.Credit - l.Debit);

                    decimal prevChargeInstance = allLines
                        .Where(l => l.Entry.Date < currentPeriodStart.Date && l.Account.Classe == 6)
                        .Sum(l => l.Debit - l.Credit);

                    // Example: before the period, products of 30,000 and charges of 34,000 give a
                    // 130 line of -4,000 added to equity.
                    decimal prevResultatInstance = prevProdInstance - prevChargeInstance;

                    // A zero prior result adds no line at all.
                    if (prevResultatInstance != 0)
                    {
                        passifLines.Add(new BalanceSheetLine
                        {
                            Code = "130",
                            Rubrique = "Résultat antérieur non clôturé (en instance d'affectation)",
                            ComptesInclus = "Classes 6 et 7 avant la période",
                            MontantNet = prevResultatInstance
                        });
                        totalCapitaux += prevResultatInstance;
                    }
                }

                // Résultat de l'exercice en cours
                if (!isClosed)
                {
                    // The sign picks the code and label, and a result of exactly zero is shown as
                    // a profit under 131.
                    string resultCode = resultatNet >= 0 ? "131" : "139";
                    string resultLabel = resultatNet >= 0 ? "Résultat de l'exercice (Bénéfice)" : "Résultat de l'exercice (Perte)";
                    passifLines.Add(new BalanceSheetLine
                    {
                        Code = resultCode,
                        Rubrique = resultLabel,
                        ComptesInclus = resultCode,
                        MontantNet = resultatNet,
                        IsEstimatedStock = isStockEstimated
                    });
                    // In an open year the displayed result, including any stock adjustment, goes
                    // straight into equity.
                    totalCapitaux += resultatNet;
                }
                else
                {
                    // In a closed year no computed result line is added. The booked balances of
                    // accounts 130, 131 and 139 are listed instead, without sorting.
                    // ResultatNetExercice in the returned object still carries ResultatCloture.
                    var resultListed = accountGroups
                        .Where(b => b.Account.Numero == "131" || b.Account.Numero == "139" || b.Account.Numero == "130")
                        .ToList();
                    foreach (var r in resultListed)
                    {
                        decimal val = r.Credit - r.Debit;
                        totalCapitaux += val;
                        passifLines.Add(new BalanceSheetLine
                        {
                            Code = r.Account.Numero,
                            Rubrique = r.Account.Libelle,
                            ComptesInclus = r.Account.Numero,
                            MontantNet = val
                        });
                    }
                }

                // Fournisseurs (Dettes Exploitation)
                passifLines.Add(new BalanceSheetLine { Rubrique = "FOURNISSEURS (DETTES D'EXPLOITATION)", IsCategoryHeader = true });
                // Supplier lines are those whose account number starts with 401. They are grouped
                // per third party, with a null name replaced by "Fournisseur divers", and only
                // credit balances count. A third party with a net debit balance is not shown in
                // this section.
                var fourAccounts = allLines
                    .Where(l => l.Account.Numero.StartsWith("401"))
                    .ToList();

                var fourNetLines = fourAccounts
                    .GroupBy(l => new { TiersId = l.TiersId, TiersNom = l.TiersNom ?? "Fournisseur divers" })
                    .Select(g => new
                    {
                        Nom = g.Key.TiersNom,
                        Solde = g.Sum(l => l.Credit - l.Debit)
                    })
                    .Where(s => s.Solde > 0)
                    .OrderBy(s => s.Nom)
                    .ToList();

                decimal totalFournisseurs = fourNetLines.Sum(s => s.Solde);
                passifLines.Add(new BalanceSheetLine
                {
                    Code = "401",
                    Rubrique = "Fournisseurs (tiers à solde créditeur)",
                    ComptesInclus = "401",
                    MontantNet = totalFournisseurs
                });

                // Dettes Fiscales & Sociales
                passifLines.Add(new BalanceSheetLine { Rubrique = "DETTES FISCALES ET SOCIALES", IsCategoryHeader = true });
                // Only accounts 4431, 4441, 421 and 431 with a credit balance are listed. If none
                // has one, a zero 4441 placeholder is added instead.
                var fiscsocAccounts = accountGroups
                    .Where(b => (b.Account.Numero == "4431" || b.Account.Numero == "4441" || b.Account.Numero == "421" || b.Account.Numero == "431") && (b.Credit - b.Debit) > 0)
                    .ToList();

                decimal totalFiscalSocial = 0;
                foreach (var d in fiscsocAccounts.OrderBy(d => d.Account.Numero))
                {
                    decimal val = d.Credit - d.Debit;
                    totalFiscalSocial += val;
                    passifLines.Add(new BalanceSheetLine
                    {
                        Code = d.Account.Numero,
                        Rubrique = d.Account.Libelle,
                        ComptesInclus = d.Account.Numero,
                        MontantNet = val
                    });
                }
                if (fiscsocAccounts.Count == 0)
                {
                    passifLines.Add(new BalanceSheetLine { Code = "4441", Rubrique = "État, TVA due", ComptesInclus = "4441", MontantNet = 0 });
                }

                // Autres Dettes & avances clients
                passifLines.Add(new BalanceSheetLine { Rubrique = "AUTRES DETTES (AVANCES CLIENTS & CRÉDITEURS)", IsCategoryHeader = true });
                
                // Detect negative (credit) clients balances
                decimal totalClientsCreditor = receivableLines
                    .GroupBy(l => new { TiersId = l.TiersId, TiersNom = l.TiersNom ?? "Client divers" })
                    .Select(g => new
                    {
                        Nom = g.Key.TiersNom,
                        Solde = g.Sum(l => l.Credit - l.Debit)
                    })
                    .Where(c => c.Solde > 0)
                    .ToList()
                    .Sum(c => c.Solde);

                // This is the mirror of the receivables grouping: the same per-client groups,
                // keeping only credit balances, so each client's net balance lands on one side.
                // The line carries code 419 but lists 411 as its source accounts.
                if (totalClientsCreditor > 0)
                {
                    passifLines.Add(new BalanceSheetLine
                    {
                        Code = "419",
                        Rubrique = "Clients créditeurs (avances reçues)",
                        ComptesInclus = "411",
                        MontantNet = totalClientsCreditor
                    });
                }

                // Other Class 4 passive accounts
                var autresPassifsLines = accountGroups
                    .Where(b => b.Account.Classe == 4 && !b.Account.Numero.StartsWith("401") && !b.Account.Numero.StartsWith("411") && b.Account.Numero != "4431" && b.Account.Numero != "4441" && b.Account.Numero != "421" && b.Account.Numero != "431" && (b.Credit - b.Debit) > 0)
                    .ToList();

                // The total starts from the creditor-client amount so that it counts within this
                // section's total.
                decimal totalAutresDettes = totalClientsCreditor;
                foreach (var a in autresPassifsLines.OrderBy(a => a.Account.Numero))
                {
                    decimal val = a.Credit - a.Debit;
                    totalAutresDettes += val;
                    passifLines.Add(new BalanceSheetLine
                    {
                        Code = a.Account.Numero,
                        Rubrique = a.Account.Libelle,
                        ComptesInclus = a.Account.Numero,
                        MontantNet = val
                    });
                }

                // --- Dettes de Trésorerie (Classe 5 credits) ---
                passifLines.Add(new BalanceSheetLine { Rubrique = "TRÉSORERIE - PASSIF (DÉCOUVERTS)", IsCategoryHeader = true });
                // Class 5 accounts with a credit balance are listed as overdrafts.
                var tresoPassifLines = accountGroups
                    .Where(b => b.Account.Classe == 5 && (b.Credit - b.Debit) > 0)
                    .ToList();

                decimal totalTresoPassif = 0;
                foreach (var t in tresoPassifLines.OrderBy(t => t.Account.Numero))
                {
                    decimal val = t.Credit - t.Debit;
                    totalTresoPassif += val;
                    passifLines.Add(new BalanceSheetLine
                    {
                        Code = t.Account.Numero,
                        Rubrique = t.Account.Libelle,
                        ComptesInclus = t.Account.Numero,
                        MontantNet = val
                    });
                }

                // Totals Passif
                decimal totalPassif = totalCapitaux + totalFournisseurs + totalFiscalSocial + totalAutresDettes + totalTresoPassif;
                // The asset and liability totals are computed independently and are not reconciled
                // with each other here.
                passifLines.Add(new BalanceSheetLine { Rubrique = "TOTAL GÉNÉRAL PASSIF", MontantNet = totalPassif, IsTotal = true });

                // --- PRIOR PERIOD (Comparative N-1) ---
                var prevDate = asOfDate.AddYears(-1);
                // A comparison is built only if some entry that is not marked EstContrePassee is
                // dated on or before the same day one year earlier.
                bool hasPrev = await db.JournalEntries.AnyAsync(e => e.Date <= prevDate && !e.EstContrePassee);
                decimal? totalActifPrev = null;
                decimal? totalPassifPrev = null;

                if (hasPrev)
                {
                    // The nested call gets no period start, no stock estimation and the same
                    // context, so it does not dispose it. It runs the same check another year
                    // back, so the recursion goes as deep as the entry history reaches.
                    var prevResult = await GetBalanceSheetAsync(prevDate, null, false, db);
                    totalActifPrev = prevResult.TotalActif;
                    totalPassifPrev = prevResult.TotalPassif;

                    // Map prior values to active lines
                    foreach (var al in actifLines)
                    {
                        // Matching requires both Code and Rubrique to be equal. Headers and
                        // totals, which have no code, match on their heading alone. An account
                        // whose label changed gets a null prior amount, and duplicate pairs take
                        // the first match.
                        var matchingPrevLine = prevResult.ActifLines.FirstOrDefault(p => p.Code == al.Code && p.Rubrique == al.Rubrique);
                        al.MontantNetPrecedent = matchingPrevLine?.MontantNet;
                    }
                    // Map prior values to passive lines
                    foreach (var pl in passifLines)
                    {
                        var matchingPrevLine = prevResult.PassifLines.FirstOrDefault(p => p.Code == pl.Code && p.Rubrique == pl.Rubrique);
                        pl.MontantNetPrecedent = matchingPrevLine?.MontantNet;
                    }
                }

                // Current assets exclude cash. Current liabilities include creditor clients
                // through totalAutresDettes but exclude overdrafts.
                return new BalanceSheetResult
                {
                    AsOfDate = asOfDate.Date,
                    ActifLines = actifLines,
                    PassifLines = passifLines,

                    TotalActifImmobilise = totalImmo,
                    TotalActifCirculant = totalStocks + totalClients + totalTva + totalAutresCreances,
                    TotalTresorerieActif = totalTresoActif,
                    TotalActif = totalActif,

                    TotalCapitauxPropres = totalCapitaux,
                    TotalPassifCirculant = totalFournisseurs + totalFiscalSocial + totalAutresDettes,
                    TotalTresoreriePassif = totalTresoPassif,
                    TotalPassif = totalPassif,

                    ResultatNetExercice = resultatNet,
                    HasComparative = hasPrev,
                    ComparativeLabel = "Exercice N-1",
                    TotalActifPrecedent = totalActifPrev,
                    TotalPassifPrecedent = totalPassifPrev,

                    IsStockEstimated = isStockEstimated,
                    StockEstimeValeur = estimatedFinalStock
                };
            }
            finally
            {
                // The context is disposed only when this call created it.
                if (dispose && db != null)
                {
                    await db.DisposeAsync();
                }
            }
        }
    }
}
