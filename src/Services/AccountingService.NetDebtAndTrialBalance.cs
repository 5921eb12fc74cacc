using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Calculs comptables : solde de trésorerie et balance des comptes.
/// </summary>
public static partial class AccountingService
{
    /// <summary>
    /// Calcule le solde de trésorerie (comptes Caisse, Banque, MobileMoney,
    /// 52x et 57x) à la date de cutoff précise.
    ///
    /// Pattern SQL appliqué : REFUS N+1 → agrégé via raw SQL (SUM avec join direct).
    /// </summary>
    /// <param name="upToDate">Date de cutoff (incluse dans la somme).</param>
    /// <param name="existingDb">Contexte EF existant ; sinon un contexte est créé puis libéré.</param>
    /// <returns>Solde (Débit − Crédit) des comptes de trésorerie à la date donnée.</returns>
    public static async Task<decimal> GetNetDebtAsync(DateTime upToDate, AppDbContext? existingDb = null)
    {
        // A context is created only when the caller supplies none, and only that owned context is
        // disposed here. A caller's context is left open.
        await using var ownedDb = existingDb is null ? new AppDbContext() : null;
        var db = existingDb ?? ownedDb!;

        // This widens the cutoff to the last tick of that day, so every entry dated that day
        // counts, whatever its time. A cutoff at 10:00 on the 15th becomes 23:59:59.9999999 on the
        // 15th.
        var endOfDay = upToDate.Date.AddDays(1).AddTicks(-1);
        var minDate = await GetBalanceMinDateAsync(db, upToDate);

        // ÉTAPE 1 — EF Core LINQ : récupérer les Account.Id par type/numero (safe)
        var accountIds = await db.Accounts
            .AsNoTracking()
            .Where(a =>
                a.Type == "Caisse"
                || a.Type == "Banque"
                || a.Type == "MobileMoney"
                || a.Numero.StartsWith("52")
                || a.Numero.StartsWith("57"))
            .Select(a => a.Id)
            .ToListAsync();

        // An empty IN () list would make the raw SQL below invalid, so no treasury account means a
        // zero balance.
        if (accountIds.Count == 0)
            return 0m;

        // ÉTAPE 2 — Raw SQL : les IDs sont des entiers formatés, les dates sont paramétrées
        var ids = string.Join(", ", accountIds.Select(id =>
            id.ToString(System.Globalization.CultureInfo.InvariantCulture)));

        double balance;
        // A minimum date above DateTime.MinValue bounds the sum to entries from minDate through
        // endOfDay inclusive.
        if (minDate > DateTime.MinValue)
        {
            // The amounts are summed as REAL in SQL, so the query returns a double. It is
            // converted back to decimal and rounded at the end.
            balance = await db.Database
                .SqlQueryRaw<double>(
                    $"SELECT COALESCE(SUM(CAST(l.Debit AS REAL) - CAST(l.Credit AS REAL)), 0.0) AS Value " +
                    $"FROM JournalEntries e JOIN JournalLines l ON l.EntryId = e.Id " +
                    $"WHERE e.Date >= {{0}} AND e.Date <= {{1}} AND l.AccountId IN ({ids})",
                    minDate, endOfDay)
                .SingleAsync();
        }
        else
        {
            // With no lower bound, this takes the all-time total of the treasury lines and
            // subtracts the part dated after the end of the cutoff day. The result is the balance
            // as of the cutoff.
            balance = await db.Database
                .SqlQueryRaw<double>(
                    $"SELECT COALESCE((" +
                    $"SELECT SUM(CAST(l.Debit AS REAL) - CAST(l.Credit AS REAL)) " +
                    $"FROM JournalLines l WHERE l.AccountId IN ({ids})" +
                    $"), 0.0) - COALESCE((" +
                    $"SELECT SUM(CAST(l.Debit AS REAL) - CAST(l.Credit AS REAL)) " +
                    $"FROM JournalEntries e " +
                    $"CROSS JOIN JournalLines l ON l.EntryId = e.Id " +
                    $"WHERE e.Date > {{0}} AND l.AccountId IN ({ids})" +
                    $"), 0.0) AS Value",
                    endOfDay)
                .SingleAsync();
        }

        // Rounding to 2 decimals absorbs floating-point noise from the REAL sums. For example,
        // 100.10 − 0.30 may come back as 99.79999999999998 and is returned as 99.80.
        return Math.Round((decimal)balance, 2);
    }

    // ======================================================================
    // BALANCE DES COMPTES
    // ======================================================================

    /// <summary>
    /// Balance des comptes pour une période donnée et un filtre optionnel par classe.
    ///
    /// SUM(Debit) + SUM(Credit) par compte avec filtrage sur Classe, exercice et Date.
    ///
    /// • Sans contexte fourni, l'exécution crée son propre AppDbContext et le libère
    ///   (EF Core n'est pas thread-safe sur un même contexte).
    /// • WithMovementsOnly exclut les comptes avec TotalDebit = 0 AND TotalCredit = 0.
    /// </summary>
    public static async Task<TrialBalanceResult> GetTrialBalanceAsync(
        int fiscalYearId,
        DateTime startDate,
        DateTime endDate,
        int? classeFilter = null,
        bool withMovementsOnly = true,
        AppDbContext? existingDb = null)
    {
        // The same ownership rule applies: only a context created here is disposed on return.
        await using var ownedDb = existingDb is null ? new AppDbContext() : null;
        var db = existingDb ?? ownedDb!;

        var date1 = startDate.Date;
        var date2 = endDate.Date.AddDays(1).AddTicks(-1);

        // Comptes filtrés par classe (1=Capital, 2=Provisions, 3=Lots, 4=Tiers,
        // 5=Trésorerie, 6=Charges, 7=Produits)
        var comptesQuery = db.Accounts
            .Where(a => a.Actif)
            .OrderBy(a => a.Numero);

        IQueryable<Account> filteredQuery = comptesQuery;
        // A null, zero or negative class filter keeps accounts of every class.
        if (classeFilter.HasValue && classeFilter.Value > 0)
            filteredQuery = filteredQuery.Where(a => a.Classe == classeFilter.Value);

        // Only active accounts are listed. Movements on inactive accounts are never reported, even
        // if they fall in the period.
        var comptes = await filteredQuery.ToListAsync();

        // Agrégation SQL : SUM(Debit), SUM(Credit) par AccountId sur la période
        // avec jointure JournalEntries pour filtrer par FiscalYearId et Date.
        var mouvements = await db.JournalLines
            .Include(l => l.Entry)
            .Where(l => l.Entry != null
                     && l.Entry.FiscalYearId == fiscalYearId
                     && l.Entry.Date >= date1
                     && l.Entry.Date <= date2)
            .GroupBy(l => l.AccountId)
            .Select(g => new { AccountId = g.Key, TotalDebit = g.Sum(l => l.Debit), TotalCredit = g.Sum(l => l.Credit) })
            .ToDictionaryAsync(x => x.AccountId, x => (x.TotalDebit, x.TotalCredit));

        var rows = new List<TrialBalanceRow>();
        foreach (var compte in comptes)
        {
            decimal totalDebit = 0, totalCredit = 0;

            // Accounts with no lines in the period keep zero totals.
            if (mouvements.TryGetValue(compte.Id, out var m))
            {
                totalDebit = m.TotalDebit;
                totalCredit = m.TotalCredit;
            }

            // Filtrage withMovementsOnly : on exclut les comptes sans aucun
            // mouvement sur la période.
            if (withMovementsOnly && totalDebit == 0 && totalCredit == 0)
                continue;

            rows.Add(new TrialBalanceRow
            {
                Numero = compte.Numero,
                Libelle = compte.Libelle,
                Classe = compte.Classe,
                TotalDebit = totalDebit,
                TotalCredit = totalCredit,
            });
        }

        var result = new TrialBalanceResult { Rows = rows };
        // The grand totals cover only the rows kept. Accounts skipped by the class filter, for
        // being inactive, or for having no movement add nothing.
        result.TotalMouvementsDebit = rows.Sum(r => r.TotalDebit);
        result.TotalMouvementsCredit = rows.Sum(r => r.TotalCredit);
        result.TotalSoldesDebiteurs = rows.Sum(r => r.SoldeDebiteur);
        result.TotalSoldesCrediteurs = rows.Sum(r => r.SoldeCrediteur);
        return result;
    }
}
