/*
 * Runs eleven consistency checks over the accounting, stock, lot, cash, VAT, serial-number and
 * numbering data in the SQLite database, and returns one HealthCheckItem per check for the user.
 * RunAsync awaits the checks one after another through a local Add helper. Add reports progress,
 * turns any exception into a Warning item so the remaining checks still run, and stamps each item
 * with its Id and Name. Most checks compare two independent computations. One side is raw SQL that
 * converts amounts to integer cents so equality is exact. The other side often comes from
 * AccountingService, StockMovementService, SupplierDebtService or ReportEngine.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Reports;

namespace Mon_Gestionnaire_Pro.Services.Consistency;

/// <summary>Contrôles généraux de cohérence des données, destinés à l'utilisateur.</summary>
public static class GeneralConsistencyService
{
    // Montants en centimes entiers : toutes les comparaisons se font ainsi
    // exactement, sans écart d'arrondi en virgule flottante.
    private const string DebitCents = "CAST(ROUND(CAST(l.Debit AS REAL) * 100) AS INTEGER)";
    /// <summary>
    /// Both fragments assume the journal line alias is l, so every query that embeds them must
    /// alias JournalLines as l. ROUND comes before the integer CAST because SQLite's CAST truncates
    /// toward zero. For example, 12.34 * 100 in floating point is 1233.9999…, which CAST alone
    /// would turn into 1233; ROUND first makes it 1234.
    /// </summary>
    private const string CreditCents = "CAST(ROUND(CAST(l.Credit AS REAL) * 100) AS INTEGER)";

    /// <summary>Nombre de contrôles exécutés par <see cref="RunAsync"/>.</summary>
    public const int CheckCount = 11;

    /// <summary>
    /// The checks share one DbContext, which EF Core does not allow to run concurrent operations,
    /// so each check is awaited before the next starts. Cancellation is tested only between checks.
    /// The token is not passed into the queries, so a running check finishes before
    /// OperationCanceledException is thrown.
    /// </summary>
    public static async Task<List<HealthCheckItem>> RunAsync(
        AppDbContext db, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // Items are appended in call order, so the returned list follows the order of the Add
        // calls below.
        var items = new List<HealthCheckItem>();
        // This is shared by every Add call through the closure and gives the 1-based position
        // shown in the progress text.
        var step = 0;
        // Wraps one check with progress reporting, exception capture and labelling. It is awaited
        // in sequence, so step and items are never touched concurrently.
        async Task Add(string id, string name, Func<Task<HealthCheckItem>> check)
        {
            // This sits outside the try block, so a cancellation propagates to the caller instead
            // of being turned into a Warning item.
            ct.ThrowIfCancellationRequested();
            // The pre-increment makes the first message read "Contrôle 1/11" and the last
            // "Contrôle 11/11".
            progress?.Report($"Contrôle {++step}/{CheckCount} : {name}…");
            HealthCheckItem item;
            // Any exception thrown by the check, including a database or SQL failure, is caught
            // here and logged under the check's display name.
            try { item = await check(); }
            catch (Exception ex)
            {
                // Un contrôle en erreur ne bloque pas les autres : l'utilisateur
                // doit pouvoir lancer le diagnostic même si les données sont abîmées.
                LoggerService.LogException(ex, $"GeneralConsistencyService.{name}");
                // The fallback item carries no Id or Name. Those are filled in below, on the same
                // path as a successful result.
                item = new HealthCheckItem
                {
                    Status = HealthStatus.Warning,
                    Details = $"Le contrôle n'a pas pu aller au bout : {ex.Message}",
                    Recommendation = "Que faire ? Relancez le contrôle. Si le message revient, exportez le rapport de diagnostic (Aide > Assistance) et transmettez-le."
                };
            }
            // Id and Name are assigned here for every item, so the check methods need not set them
            // and any value they did set is overwritten.
            item.Id = id;
            item.Name = name;
            items.Add(item);
        }

        // The id strings and labels passed here are the only source of each item's Id and Name.
        await Add("ecritures_equilibrees", "Écritures équilibrées (débit = crédit)", () => EntriesBalancedAsync(db));
        await Add("balance_grand_livre", "Balance générale = grand livre", () => TrialBalanceMatchesLedgerAsync(db));
        await Add("stock_variantes", "Stock des articles = somme des variantes", () => VariantStockAsync(db));
        await Add("lots", "Lots = stock de chaque variante", () => LotsAsync(db));
        await Add("compte_stock", "Compte de stock (inventaire intermittent)", () => StockAccountAsync(db));
        await Add("comptes_clients", "Comptes clients = soldes clients", () => CustomersAsync(db));
        await Add("comptes_fournisseurs", "Comptes fournisseurs = soldes fournisseurs", () => SuppliersAsync(db));
        await Add("caisse_sessions", "Caisse = sessions de caisse", () => CashSessionsAsync(db));
        await Add("tva", "TVA collectée et déductible = ventes, achats et opérations diverses", () => VatAsync(db));
        await Add("numeros_serie", "États des numéros de série", () => SerialsAsync(db));
        await Add("numerotation", "Numérotation sans trou ni doublon", () => NumberingAsync(db));
        return items;
    }

    // ---------------------------------------------------------------
    // Aides
    // ---------------------------------------------------------------

    private static string Amount(long cents) => AppConfig.FormatAmount(cents / 100m);

    /// <summary>
    /// Every successful check goes through this helper, so all Ok items share the same fixed
    /// recommendation text.
    /// </summary>
    private static HealthCheckItem Ok(string details)
        => new() { Status = HealthStatus.Ok, Details = details,
            Recommendation = "Aucune action requise." };

    /// <summary>
    /// The caller chooses between Error and Warning. The advice text always starts with the "Que
    /// faire ?" prefix.
    /// </summary>
    private static HealthCheckItem Problem(HealthStatus status, string details, string whatToDo)
        => new() { Status = status, Details = details, Recommendation = "Que faire ? " + whatToDo };

    /// <summary>
    /// SqlQueryRaw maps result columns to properties by name, which is why every scalar or text
    /// query aliases its column AS Value.
    /// </summary>
    private sealed class LongRow { public long Value { get; set; } }
    /// <summary>
    /// Queries read through TwoAsync must name their two columns A and B.
    /// </summary>
    private sealed class TwoLongs { public long A { get; set; } public long B { get; set; } }
    /// <summary>
    /// Used by every list query. Each row yields one preformatted label for Sample.
    /// </summary>
    private sealed class TextRow { public string Value { get; set; } = string.Empty; }
    /// <summary>
    /// The property names must match the column aliases Annee, Nombre, Distincts and Maximum
    /// produced by the query in NumberingAsync.
    /// </summary>
    private sealed class SequenceRow
    {
        public string Annee { get; set; } = string.Empty;
        public long Nombre { get; set; }
        public long Distincts { get; set; }
        public long Maximum { get; set; }
    }

    /// <summary>Colonne Sqlite en centimes entiers.</summary>
    internal static string Cents(string column)
        => $"CAST(ROUND(CAST({column} AS REAL) * 100) AS INTEGER)";

    /// <summary>Exécute une requête à une seule valeur entière.</summary>
    private static async Task<long> ScalarAsync(AppDbContext db, string sql, params object[] args)
        => (await db.Database.SqlQueryRaw<LongRow>(sql, args).ToListAsync()).Select(r => r.Value).FirstOrDefault();

    /// <summary>Exécute une requête à deux valeurs entières (colonnes nommées A et B).</summary>
    private static async Task<(long A, long B)> TwoAsync(AppDbContext db, string sql, params object[] args)
    {
        // FirstOrDefault returns null when the query yields no row, and the next line turns that
        // into (0, 0).
        var r = (await db.Database.SqlQueryRaw<TwoLongs>(sql, args).ToListAsync()).FirstOrDefault();
        return (r?.A ?? 0, r?.B ?? 0);
    }

    /// <summary>
    /// Returns the Value column of every row. Callers that use LIMIT get a truncated list and pass
    /// the real count to Sample separately when they have one.
    /// </summary>
    private static async Task<List<string>> TextsAsync(AppDbContext db, string sql, params object[] args)
        => (await db.Database.SqlQueryRaw<TextRow>(sql, args).ToListAsync()).Select(r => r.Value).ToList();

    /// <summary>« A, B, C (5 au total) » : cite au plus cinq éléments pour rester lisible.</summary>
    private static string Sample(List<string> values, int total)
        => string.Join(", ", values.Take(5)) + (total > 5 ? $"… ({total} au total)" : string.Empty);

    /// <summary>Solde en centimes (débit − crédit) des comptes commençant par le préfixe, depuis les derniers à-nouveaux.</summary>
    private static async Task<long> AccountBalanceCentsAsync(AppDbContext db, string prefix)
    {
        // When an opening date exists, only entries dated on or after it are summed, so the
        // balance restarts at the latest opening entries. The doubled braces survive the
        // interpolation as {0} and {1}, which SqlQueryRaw binds as parameters. For example, the
        // prefix "411" becomes the pattern "411%" and matches account "4110001".
        var since = await AccountingService.GetLatestBalanceMinDateAsync(db);
        if (since > DateTime.MinValue)
            return await ScalarAsync(db, $@"
SELECT COALESCE(SUM({DebitCents} - {CreditCents}), 0) AS Value
FROM Accounts a JOIN JournalLines l ON l.AccountId = a.Id JOIN JournalEntries e ON e.Id = l.EntryId
WHERE a.Numero LIKE {{0}} AND e.Date >= {{1}}", prefix + "%", since);
        // Without an opening date every line on a matching account is summed. This branch does not
        // join JournalEntries, so lines whose entry no longer exists are still counted.
        return await ScalarAsync(db, $@"
SELECT COALESCE(SUM({DebitCents} - {CreditCents}), 0) AS Value
FROM Accounts a JOIN JournalLines l ON l.AccountId = a.Id
WHERE a.Numero LIKE {{0}}", prefix + "%");
    }

    // ---------------------------------------------------------------
    // 1. Écritures équilibrées
    // ---------------------------------------------------------------

    private static async Task<HealthCheckItem> EntriesBalancedAsync(AppDbContext db)
    {
        // Groups lines by EntryId and counts the groups whose debit and credit totals differ in
        // cents. An entry with no lines never appears, while lines pointing to a missing entry
        // still form a group.
        var unbalancedCount = await ScalarAsync(db, $@"
SELECT COUNT(*) AS Value FROM (
    SELECT l.EntryId FROM JournalLines l
    GROUP BY l.EntryId
    HAVING SUM({DebitCents}) <> SUM({CreditCents}))");
        // These are the grand totals over all lines, shown in every result of this check.
        var totals = await TwoAsync(db, $@"
SELECT COALESCE(SUM({DebitCents}), 0) AS A, COALESCE(SUM({CreditCents}), 0) AS B
FROM JournalLines l");
        // The check passes only when no entry is unbalanced and the overall debit and credit
        // totals are equal in cents.
        if (unbalancedCount == 0 && totals.A == totals.B)
            return Ok("Toutes les écritures sont équilibrées ; total des débits = total des crédits = "
                      + Amount(totals.A) + ".");

        // The name query runs only when something is unbalanced and returns at most five entries,
        // enough for Sample. The join to JournalEntries drops groups whose entry row is missing,
        // so fewer names than the count can be listed. An entry without a Numero is shown as '#'
        // followed by its Id.
        var unbalanced = unbalancedCount == 0
            ? new List<string>()
            : await TextsAsync(db, $@"
SELECT COALESCE(e.Numero, '#' || e.Id) AS Value FROM JournalEntries e
JOIN (
    SELECT l.EntryId FROM JournalLines l
    GROUP BY l.EntryId
    HAVING SUM({DebitCents}) <> SUM({CreditCents})
    LIMIT 5) x ON x.EntryId = e.Id");
        var details = unbalancedCount > 0
            ? $"{unbalancedCount} écriture(s) dont le total des débits diffère du total des crédits : {Sample(unbalanced, (int)unbalancedCount)}. "
            : string.Empty;
        // For example, A = 100000 and B = 99950 cents give a gap of 50 cents, formatted through
        // Amount.
        details += $"Total des débits : {Amount(totals.A)} ; total des crédits : {Amount(totals.B)} (écart {Amount(Math.Abs(totals.A - totals.B))}).";
        return Problem(HealthStatus.Error, details,
            "Ouvrez chaque écriture citée dans Comptabilité > Journal. Une écriture validée ne se modifie pas : " +
            "contre-passez-la puis ressaisissez-la correctement. Si aucune écriture n'est citée, restaurez la " +
            "dernière sauvegarde dont le contrôle était vert et prévenez l'assistance.");
    }

    // ---------------------------------------------------------------
    // 2. Balance générale
    // ---------------------------------------------------------------

    private static async Task<HealthCheckItem> TrialBalanceMatchesLedgerAsync(AppDbContext db)
    {
        // Counts lines whose AccountId matches no row in Accounts.
        var orphanAccount = await ScalarAsync(db, @"
SELECT COUNT(*) AS Value FROM JournalLines l
LEFT JOIN Accounts a ON a.Id = l.AccountId
WHERE a.Id IS NULL");
        // Lists inactive accounts that have any nonzero debit or credit sum. An inactive account
        // whose movements cancel out is still listed.
        var inactive = await TextsAsync(db, $@"
SELECT a.Numero || ' ' || a.Libelle AS Value FROM Accounts a
JOIN JournalLines l ON l.AccountId = a.Id
WHERE a.Actif = 0
GROUP BY a.Id
HAVING SUM({DebitCents}) <> 0 OR SUM({CreditCents}) <> 0");
        // Counts lines whose EntryId matches no row in JournalEntries.
        var orphanEntry = await ScalarAsync(db, @"
SELECT COUNT(*) AS Value FROM JournalLines l
LEFT JOIN JournalEntries e ON e.Id = l.EntryId
WHERE e.Id IS NULL");
        var gaps = new List<string>();
        // Only fiscal years whose status is "Ouvert" are compared, ordered by start date so that
        // gaps are reported in chronological order.
        var years = await db.FiscalYears.AsNoTracking().Where(f => f.Statut == "Ouvert")
            .OrderBy(f => f.DateDebut).ToListAsync();
        foreach (var fy in years)
        {
            // The trial balance is computed by AccountingService over the fiscal year's own date
            // range, and its totals are compared with a direct sum of the lines below.
            var balance = await AccountingService.GetTrialBalanceAsync(
                fy.Id, fy.DateDebut, fy.DateFin, null, true, db);
            // The upper bound is the last tick of the closing day, so an entry carrying a time of
            // day on that day is still included. For example, a year ending on the 31st runs up to
            // 23:59:59.9999999 that day.
            var ledger = await TwoAsync(db, $@"
SELECT COALESCE(SUM({DebitCents}), 0) AS A, COALESCE(SUM({CreditCents}), 0) AS B
FROM JournalEntries e JOIN JournalLines l ON l.EntryId = e.Id
WHERE e.FiscalYearId = {{0}} AND e.Date >= {{1}} AND e.Date <= {{2}}",
                fy.Id, fy.DateDebut.Date, fy.DateFin.Date.AddDays(1).AddTicks(-1));
            // The trial balance totals are decimals. Math.Round with its default midpoint-to-even
            // mode turns them into cents so they compare exactly with the integer sums from SQL.
            var balanceDebit = (long)Math.Round(balance.TotalMouvementsDebit * 100m);
            var balanceCredit = (long)Math.Round(balance.TotalMouvementsCredit * 100m);
            // A gap in either the debit or the credit total records the year with both pairs of
            // figures.
            if (balanceDebit != ledger.A || balanceCredit != ledger.B)
                gaps.Add($"{fy.Libelle} : balance {Amount(balanceDebit)} / {Amount(balanceCredit)}, " +
                         $"écritures {Amount(ledger.A)} / {Amount(ledger.B)}");
        }

        // The check is Ok only when none of the four findings (orphan account, orphan entry,
        // inactive account with movements, per-year gap) occurred.
        if (orphanAccount == 0 && orphanEntry == 0 && inactive.Count == 0 && gaps.Count == 0)
            return Ok("La balance de " + (years.Count == 1 ? "l'exercice ouvert" : $"chacun des {years.Count} exercices ouverts") +
                      " reprend exactement toutes les lignes d'écritures.");

        var parts = new List<string>();
        if (orphanAccount > 0)
            parts.Add($"{orphanAccount} ligne(s) d'écriture sur un compte qui n'existe plus");
        if (orphanEntry > 0)
            parts.Add($"{orphanEntry} ligne(s) rattachée(s) à aucune écriture");
        if (inactive.Count > 0)
            parts.Add("compte(s) désactivé(s) avec des mouvements, absents de la balance : " + Sample(inactive, inactive.Count));
        parts.AddRange(gaps);
        // The advice depends on whether orphan lines exist. Without orphans, reactivating accounts
        // is suggested. With orphans, restoring a backup is added.
        return Problem(HealthStatus.Error, string.Join(" ; ", parts) + ".",
            orphanAccount == 0 && orphanEntry == 0
                ? "Réactivez les comptes cités dans Comptabilité > Plan comptable : un compte qui a des mouvements " +
                  "ne doit pas être désactivé. Si aucun compte n'est cité, relancez le contrôle puis prévenez l'assistance."
                : "Réactivez les comptes cités dans le plan comptable. Pour des lignes sans compte ou sans " +
                  "écriture, restaurez la dernière sauvegarde dont le contrôle était vert et prévenez l'assistance.");
    }

    // ---------------------------------------------------------------
    // 3. Stock des articles = somme des variantes
    // ---------------------------------------------------------------

    private static async Task<HealthCheckItem> VariantStockAsync(AppDbContext db)
    {
        // Compares each product's quantity with the sum of its variants, rounded to three decimals
        // to absorb floating-point noise. A product without variants is compared with 0. For
        // example, a quantity of 10 against variants of 4 and 5 is listed as "REF (10 / 9)".
        var products = await TextsAsync(db, @"
SELECT p.Reference || ' (' || p.Quantity || ' / ' || COALESCE(v.Total, 0) || ')' AS Value
FROM Products p
LEFT JOIN (SELECT ProductId, SUM(Quantity) AS Total FROM ProductVariants GROUP BY ProductId) v
    ON v.ProductId = p.Id
WHERE ROUND(p.Quantity, 3) <> ROUND(COALESCE(v.Total, 0), 3)");
        // For products tracked by serial number, the quantity must equal the count of serials
        // whose status is 'En stock'. This comparison is exact, without ROUND.
        var serials = await TextsAsync(db, @"
SELECT p.Reference || ' (' || p.Quantity || ' / ' || COALESCE(s.Total, 0) || ' n° en stock)' AS Value
FROM Products p
LEFT JOIN (SELECT ProductId, COUNT(*) AS Total FROM SerialNumbers WHERE Statut = 'En stock' GROUP BY ProductId) s
    ON s.ProductId = p.Id
WHERE p.TracksSerialNumbers = 1 AND p.Quantity <> COALESCE(s.Total, 0)");
        // The third comparison, stock against the sum of movements, is delegated to
        // StockMovementService. Its result supplies IsConforme, ProductsChecked and the list of
        // discrepancies.
        var drift = await StockMovementService.CheckStockAsync(db);
        if (products.Count == 0 && serials.Count == 0 && drift.IsConforme)
            return Ok($"Le stock de chaque article est la somme de ses variantes, celui des articles suivis " +
                      $"par numéro de série égale leurs numéros « En stock », et chacun correspond à ses " +
                      $"mouvements ({drift.ProductsChecked} articles contrôlés).");

        // All findings are joined into one Error item, so a single run reports all three kinds of
        // gap.
        var parts = new List<string>();
        if (products.Count > 0)
            parts.Add("stock de l'article différent de la somme de ses variantes (article / variantes) : " + Sample(products, products.Count));
        if (serials.Count > 0)
            parts.Add("stock différent du nombre de numéros de série en stock : " + Sample(serials, serials.Count));
        if (!drift.IsConforme)
            parts.Add("stock différent de la somme des mouvements : " +
                      Sample(drift.Discrepancies.Select(d => d.Name + " (" + d.EcartDisplay + ")").ToList(), drift.Discrepancies.Count));
        return Problem(HealthStatus.Error, string.Join(" ; ", parts) + ".",
            "Un administrateur peut lancer « Contrôler le stock » dans l'écran Stock, qui recalcule les " +
            "quantités à partir des mouvements. Pour un écart de numéros de série, faites un inventaire de l'article concerné.");
    }

    // ---------------------------------------------------------------
    // 4. Lots
    // ---------------------------------------------------------------

    private static async Task<HealthCheckItem> LotsAsync(AppDbContext db)
    {
        // When no product tracks lots, the check returns Ok at once and the lot queries are
        // skipped.
        var tracked = await ScalarAsync(db, "SELECT COUNT(*) AS Value FROM Products WHERE TracksLots = 1");
        if (tracked == 0)
            return Ok("Aucun article n'est suivi par lots.");

        // Les lots se rattachent à la variante : la somme des lots doit
        // égaler la quantité de cette variante.
        var gaps = await TextsAsync(db, @"
SELECT p.Reference || COALESCE(' — ' || NULLIF(v.Libelle, ''), '') || ' (stock '
       || v.Quantity || ', lots ' || COALESCE(l.Total, 0) || ')' AS Value
FROM ProductVariants v JOIN Products p ON p.Id = v.ProductId
LEFT JOIN (SELECT VariantId, SUM(Quantity) AS Total FROM ProductLots GROUP BY VariantId) l
    ON l.VariantId = v.Id
WHERE p.TracksLots = 1 AND ROUND(v.Quantity, 3) <> ROUND(COALESCE(l.Total, 0), 3)");
        // Negative lots are counted across all ProductLots rows, whether or not the product still
        // tracks lots.
        var negative = await ScalarAsync(db, "SELECT COUNT(*) AS Value FROM ProductLots WHERE Quantity < 0");
        // For example, a variant with a stock of 12 and lots of 5 and 7 passes. Lots of 5 and 6
        // would be listed as "(stock 12, lots 11)".
        if (gaps.Count == 0 && negative == 0)
            return Ok($"Pour les {tracked} article(s) suivi(s) par lots, la somme des lots égale le stock de chaque variante.");

        var parts = new List<string>();
        if (gaps.Count > 0)
            parts.Add("somme des lots différente du stock : " + Sample(gaps, gaps.Count));
        if (negative > 0)
            parts.Add($"{negative} lot(s) avec une quantité négative");
        // Both findings are joined into one Error item.
        return Problem(HealthStatus.Error, string.Join(" ; ", parts) + ".",
            "Faites un inventaire des articles cités en saisissant la quantité de chaque lot : il réaligne les " +
            "lots et le stock. Vérifiez aussi les dernières sorties manuelles de ces articles.");
    }

    // ---------------------------------------------------------------
    // 5. Compte de stock (inventaire intermittent)
    // ---------------------------------------------------------------

    private static async Task<HealthCheckItem> StockAccountAsync(AppDbContext db)
    {
        // "3" is the account-number prefix of the stock accounts. The balance covers the period
        // since the latest opening date.
        var balance = await AccountBalanceCentsAsync(db, "3");
        // Lists up to six distinct entries touching a class-3 account whose Source is not closing
        // or opening and whose SourceType is not go-live or initial stock. This query is not
        // limited by date.
        var outside = await TextsAsync(db, $@"
SELECT DISTINCT COALESCE(e.Numero, '#' || e.Id) AS Value
FROM Accounts a JOIN JournalLines l ON l.AccountId = a.Id JOIN JournalEntries e ON e.Id = l.EntryId
WHERE a.Numero LIKE '3%'
  AND COALESCE(e.Source, '') NOT IN ('Cloture', 'A_Nouveaux')
  AND COALESCE(e.SourceType, '') NOT IN ('GoLive', 'ProductInitialStock', 'VariantInitialStock')
LIMIT 6");
        // Takes the closed fiscal year with the latest end date, or null when no year is closed.
        var closed = await db.FiscalYears.AsNoTracking().Where(f => f.Statut == "Cloture")
            .OrderByDescending(f => f.DateFin).FirstOrDefaultAsync();
        // Valeur actuelle du stock au coût : somme des variantes des articles stockés.
        var stockNow = await ScalarAsync(db, @"
SELECT COALESCE(SUM(CAST(ROUND(v.Quantity * CAST(v.PrixAchat AS REAL) * 100) AS INTEGER)), 0) AS Value
FROM ProductVariants v JOIN Products p ON p.Id = v.ProductId
WHERE p.ItemType = 'Stocke'");
        // This comparison text is appended to every outcome of this check, so the user always sees
        // both values.
        var info = $"Valeur actuelle du stock au coût (somme des variantes) : {Amount(stockNow)} ; " +
                   $"solde des comptes de stock : {Amount(balance)}.";

        // The closing comparison runs only when a closed year exists and has a non-null
        // StockFinalCloture. The pattern binds its value to finalStock.
        if (closed?.StockFinalCloture is { } finalStock)
        {
            // À la clôture, la variation de stock est constatée : le compte de
            // stock vaut le stock final validé de l'exercice clos.
            var finalCents = (long)Math.Round(finalStock * 100m);
            // The opening date for the closed year comes from AccountingService and bounds the
            // start of the sum, just as AccountBalanceCentsAsync does for the current period.
            var opening = await AccountingService.GetBalanceMinDateAsync(db, closed.DateFin);
            // As in the trial balance check, the bound is the last tick of the closing day.
            var atClosing = closed.DateFin.Date.AddDays(1).AddTicks(-1);
            // The cents expressions are written inline here instead of through DebitCents and
            // CreditCents, with the same effect. Without an opening date, every line up to the
            // closing day is summed.
            var balanceAtClosing = opening > DateTime.MinValue
                ? await ScalarAsync(db, $@"
SELECT COALESCE(SUM(CAST(ROUND(CAST(l.Debit AS REAL) * 100) AS INTEGER) - CAST(ROUND(CAST(l.Credit AS REAL) * 100) AS INTEGER)), 0) AS Value
FROM Accounts a JOIN JournalLines l ON l.AccountId = a.Id JOIN JournalEntries e ON e.Id = l.EntryId
WHERE a.Numero LIKE '3%' AND e.Date >= {{0}} AND e.Date <= {{1}}", opening, atClosing)
                : await ScalarAsync(db, @"
SELECT COALESCE(SUM(CAST(ROUND(CAST(l.Debit AS REAL) * 100) AS INTEGER) - CAST(ROUND(CAST(l.Credit AS REAL) * 100) AS INTEGER)), 0) AS Value
FROM Accounts a JOIN JournalLines l ON l.AccountId = a.Id JOIN JournalEntries e ON e.Id = l.EntryId
WHERE a.Numero LIKE '3%' AND e.Date <= {0}", atClosing);
            // A mismatch returns an Error at once, so entries outside opening and closing are not
            // reported in the same run.
            if (balanceAtClosing != finalCents)
                return Problem(HealthStatus.Error,
                    $"À la clôture de {closed.Libelle}, le compte de stock vaut {Amount(balanceAtClosing)} " +
                    $"alors que le stock final validé vaut {Amount(finalCents)}. {info}",
                    "Ouvrez Comptabilité > Contrôles de cohérence sur l'exercice clos et vérifiez l'écriture " +
                    "de variation de stock de clôture. Prévenez votre comptable avant toute correction.");
        }

        // Precedence is as follows: a closing mismatch gives Error, entries outside opening and
        // closing give Warning, and anything else is Ok.
        if (outside.Count > 0)
            return Problem(HealthStatus.Warning,
                "Des écritures autres que l'ouverture et les clôtures touchent le compte de stock : " +
                Sample(outside, outside.Count) + ". " + info,
                "En inventaire intermittent, le compte de stock ne doit bouger qu'à la clôture. Faites vérifier " +
                "ces écritures par votre comptable ; si elles sont erronées, contre-passez-les.");
        return Ok("Le compte de stock ne bouge qu'à l'ouverture et aux clôtures (inventaire intermittent) ; " +
                  "la variation de l'exercice sera constatée à la clôture. " + info);
    }

    // ---------------------------------------------------------------
    // 6. Comptes clients
    // ---------------------------------------------------------------

    private static async Task<HealthCheckItem> CustomersAsync(AppDbContext db)
    {
        // The customer account prefix comes from the accounting settings rather than being fixed
        // in code.
        var settings = await AccountingService.GetSettingsAsync(db);
        // This is the ledger side of the comparison: the balance in cents of every account
        // starting with that prefix since the latest opening date.
        var account = await AccountBalanceCentsAsync(db, settings.CompteClient);
        // Restes à payer des ventes validées et des soldes d'ouverture clients,
        // à la date du jour.
        var sql = @"SELECT COALESCE(SUM(CAST(ROUND(c.Reste * 100) AS INTEGER)), 0) FROM (
        SELECT s.Id AS SaleId, s.CustomerId AS CustomerId, s.NomClient AS NomClient, s.DateVente AS DateVente, s.Numero AS Numero,
               COALESCE(s.DateEcheance, datetime(s.DateVente, '+30 days')) AS DateEcheance,
               MAX(0,
                   MAX(0, MAX(0, CAST(s.Total AS REAL) + COALESCE(CAST(s.ArrondiCommercial AS REAL), 0)) - COALESCE((SELECT SUM(CAST(cn.TotalTTC AS REAL)) FROM CreditNotes cn WHERE cn.SaleId = s.Id AND cn.Date <= @asOf), 0))
                 - MAX(0, (CASE WHEN @asOfNow = 1 THEN CAST(s.MontantPaye AS REAL)
                                ELSE COALESCE((SELECT SUM(CAST(pm.Montant AS REAL)) FROM Payments pm WHERE pm.SaleId = s.Id AND pm.Date <= @asOf), 0) END)
                        - COALESCE((SELECT SUM(CAST(rf.Montant AS REAL)) FROM Refunds rf JOIN CreditNotes cn ON cn.Id = rf.CreditNoteId
                                    WHERE cn.SaleId = s.Id AND rf.Date <= @asOf), 0))) AS Reste
        FROM Sales s
        WHERE s.Statut IN ('Payée', 'Partiellement payée') AND s.DateVente <= @asOf
          AND (@asOfNow = 0 OR CAST(s.Total AS REAL) + COALESCE(CAST(s.ArrondiCommercial AS REAL), 0) > CAST(s.MontantPaye AS REAL) + 0.005 OR s.Id IN (SELECT cnx.SaleId FROM CreditNotes cnx))
        UNION ALL
        SELECT NULL AS SaleId, ob.TiersId AS CustomerId, NULL AS NomClient, ob.DatePiece AS DateVente,
               CASE WHEN ob.Reference <> '' THEN ob.Reference ELSE 'Solde d''ouverture' END AS Numero,
               COALESCE(ob.DateEcheance, ob.DatePiece) AS DateEcheance,
               MAX(0, CAST(ob.MontantTTC AS REAL)
                      - COALESCE((SELECT SUM(CAST(pm.Montant AS REAL)) FROM Payments pm
                                  WHERE pm.OpeningBalanceItemId = ob.Id AND pm.Date <= @asOf), 0)) AS Reste
        FROM OpeningBalanceItems ob
        WHERE ob.Type = 'Client' AND ob.Statut = 'Valide'
          AND EXISTS (SELECT 1 FROM GoLive g WHERE g.Statut = 'Validee' AND g.DateBascule <= @asOf)) c";
        // ReportSql.AsOfParams supplies the @asOf and @asOfNow parameters the query reads, here
        // both based on the current time. For each paid or partially paid sale, the remainder is
        // max(0, max(0, total + rounding − credit notes) − max(0, paid − refunds)). For example, a
        // total of 120 with a 20 credit note and 50 paid leaves 50. Validated customer opening
        // balances add their amount minus payments, but only once go-live is validated. Each
        // remainder is rounded to cents before summing.
        var customers = (long)await ReportEngine.NumberAsync(db, sql, ReportSql.AsOfParams(DateTime.Now, DateTime.Now));
        // Both sides are integer cents, so this equality is exact.
        if (account == customers)
            return Ok($"Le solde du compte {settings.CompteClient} ({Amount(account)}) égale la somme des " +
                      $"restes à payer des clients.");
        return Problem(HealthStatus.Error,
            $"Le compte {settings.CompteClient} vaut {Amount(account)} alors que les restes à payer des clients " +
            $"totalisent {Amount(customers)} (écart {Amount(Math.Abs(account - customers))}).",
            "Ouvrez Comptabilité > Contrôles de cohérence : la ligne « Créances clients » détaille l'écart. Un " +
            "règlement ou un avoir enregistré sans écriture se rattrape par « Rattraper les écritures " +
            "manquantes » ; une écriture manuelle sur le compte clients se contre-passe.");
    }

    // ---------------------------------------------------------------
    // 7. Comptes fournisseurs
    // ---------------------------------------------------------------

    private static async Task<HealthCheckItem> SuppliersAsync(AppDbContext db)
    {
        // SupplierDebtService performs the whole comparison. This method only formats its result.
        var check = await SupplierDebtService.CheckSupplierAccountAsync(db);
        if (check.IsConforme)
            return Ok($"Le solde du compte fournisseurs ({AppConfig.FormatAmount(check.Solde401)}) égale les " +
                      $"restes dus moins les crédits non imputés.");
        // Suppliers are cited only when the service identified some, otherwise the detail text
        // ends after the gap amount.
        var suppliers = check.FournisseursEnEcart.Count > 0
            ? " Fournisseurs concernés : " + Sample(check.FournisseursEnEcart, check.FournisseursEnEcart.Count) + "."
            : string.Empty;
        return Problem(HealthStatus.Error,
            $"Le compte fournisseurs vaut {AppConfig.FormatAmount(check.Solde401)} alors que les restes dus " +
            $"moins les crédits non imputés valent {AppConfig.FormatAmount(check.SoldeAttendu)} " +
            $"(écart {AppConfig.FormatAmount(check.Ecart)}).{suppliers}",
            "Ouvrez la fiche de chaque fournisseur cité et comparez ses factures, règlements et avoirs à son " +
            "compte. Une écriture manuelle sur le compte fournisseurs se contre-passe.");
    }

    // ---------------------------------------------------------------
    // 8. Caisse et sessions
    // ---------------------------------------------------------------

    private static async Task<HealthCheckItem> CashSessionsAsync(AppDbContext db)
    {
        // Espèces attendues = fond + règlements en espèces + entrées − sorties − remboursements
        // en espèces : toute opération passée ou annulée depuis la clôture rompt l'égalité.
        var sql = $@"
SELECT s.Numero AS Value FROM CashSessions s
WHERE s.Statut <> 'Ouverte' AND (
    MAX(0, {Cents("s.FondCaisse")}
        + COALESCE((SELECT SUM({Cents("p.Montant")}) FROM Payments p
                    WHERE p.CashSessionId = s.Id AND p.Mode LIKE {{0}} || '%'), 0)
        + COALESCE((SELECT SUM({Cents("m.Montant")}) FROM CashMovements m
                    WHERE m.SessionId = s.Id AND m.Type = {{1}}), 0)
        - COALESCE((SELECT SUM({Cents("m.Montant")}) FROM CashMovements m
                    WHERE m.SessionId = s.Id AND m.Type = {{2}}), 0)
        - COALESCE((SELECT SUM({Cents("r.Montant")}) FROM Refunds r
                    WHERE r.CashSessionId = s.Id AND r.Mode = {{0}}), 0))
    <> {Cents("s.EspecesAttendues")}
    OR {Cents("s.Ecart")} <> {Cents("s.EspecesComptees")} - {Cents("s.EspecesAttendues")})";
        // Sessions with any status other than 'Ouverte' count as closed.
        var closed = await ScalarAsync(db, "SELECT COUNT(*) AS Value FROM CashSessions WHERE Statut <> 'Ouverte'");
        // This runs before the main query, so a database with no closed session is Ok at once.
        if (closed == 0)
            return Ok("Aucune session de caisse close à contrôler.");
        // {0} "Espèces" is used twice: with LIKE as a prefix for payment modes, and exactly for
        // refund modes. {1} and {2} select entries and exits. For example, a fund of 100 plus 250
        // in cash payments, plus a 20 entry, minus a 30 exit and a 15 refund gives 325.00, or
        // 32500 cents, which must equal EspecesAttendues. The query also requires Ecart to equal
        // counted cash minus expected cash.
        var inconsistent = await TextsAsync(db, sql,
            "Espèces", "Entree", "Sortie");
        if (inconsistent.Count == 0)
            return Ok($"Pour les {closed} session(s) close(s), les espèces attendues correspondent toujours " +
                      $"aux ventes, règlements, entrées, sorties et remboursements en espèces.");
        // A mismatch is reported as a Warning, not an Error.
        return Problem(HealthStatus.Warning,
            $"{inconsistent.Count} session(s) close(s) dont les espèces attendues ne correspondent plus aux " +
            $"opérations enregistrées : {Sample(inconsistent, inconsistent.Count)}.",
            "Une opération en espèces a été ajoutée, annulée ou modifiée après la clôture de ces sessions. " +
            "Ouvrez Caisse > Historique des sessions, comparez le rapport de clôture aux opérations et consignez " +
            "l'explication ; prévenez votre comptable si l'écart est réel.");
    }

    // ---------------------------------------------------------------
    // 9. TVA
    // ---------------------------------------------------------------

    private static async Task<HealthCheckItem> VatAsync(AppDbContext db)
    {
        // Pour chaque exercice ouvert, la TVA collectée et la TVA déductible des
        // comptes doivent égaler les totaux recalculés par taux.
        var years = await db.FiscalYears.AsNoTracking().Where(f => f.Statut == "Ouvert")
            .OrderBy(f => f.DateDebut).ToListAsync();
        // With no open fiscal year there is nothing to compare, and the check is Ok.
        if (years.Count == 0)
            return Ok("Aucun exercice ouvert : pas de TVA à contrôler.");
        var gaps = new List<string>();
        foreach (var fy in years)
        {
            // The VAT summary is computed by AccountingService per open year. Only its two gap
            // fields decide the outcome, while the four totals are just shown.
            var summary = await AccountingService.GetVatSummaryAsync(fy.DateDebut, fy.DateFin, db, false);
            // Any nonzero gap on either collected or deductible VAT records the year.
            if (summary.EcartCollectee != 0 || summary.EcartRecuperable != 0)
                gaps.Add($"{fy.Libelle} : collectée {AppConfig.FormatAmount(summary.TvaCollectee)} au compte pour " +
                         $"{AppConfig.FormatAmount(summary.TotalTvaCollecteeParTaux)} par taux, déductible " +
                         $"{AppConfig.FormatAmount(summary.TvaRecuperable)} au compte pour " +
                         $"{AppConfig.FormatAmount(summary.TotalTvaRecuperableParTaux)} par taux");
        }

        if (gaps.Count == 0)
            return Ok($"La TVA collectée et la TVA déductible des comptes correspondent aux ventes, aux achats " +
                      $"et aux opérations diverses ({years.Count} exercice(s) ouvert(s)).");
        return Problem(HealthStatus.Error, string.Join(" ; ", gaps) + ".",
            "Ouvrez Comptabilité > TVA sur la période citée : le détail par taux montre la pièce sans TVA " +
            "comptabilisée. Une écriture manuelle sur un compte de TVA doit porter un taux ; sinon " +
            "contre-passez-la et passez-la par l'écran Opérations diverses.");
    }

    // ---------------------------------------------------------------
    // 10. Numéros de série
    // ---------------------------------------------------------------

    private static async Task<HealthCheckItem> SerialsAsync(AppDbContext db)
    {
        // When no serial number exists, all three queries are skipped.
        var total = await ScalarAsync(db, "SELECT COUNT(*) AS Value FROM SerialNumbers");
        if (total == 0)
            return Ok("Aucun numéro de série enregistré.");

        // Builds an SQL IN list from SerialStatus.All, doubling each apostrophe so that every
        // status stays a valid string literal. For example, En stock becomes 'En stock'.
        var allowed = string.Join(", ", SerialStatus.All.Select(s => "'" + s.Replace("'", "''") + "'"));
        // LIMIT 6 fetches one more row than Sample shows, but the total it prints is the list
        // length, so it never exceeds 6.
        var unknown = await TextsAsync(db,
            "SELECT Numero || ' (' || Statut || ')' AS Value FROM SerialNumbers WHERE Statut NOT IN ("
            + allowed + ") LIMIT 6");
        // Numéro vendu alors qu'aucune vente ne le concerne : ni ligne de
        // vente, ni historique de vente.
        var soldWithoutSale = await TextsAsync(db, @"
SELECT s.Numero AS Value FROM SerialNumbers s
WHERE s.Statut = 'Vendu'
  AND NOT EXISTS (SELECT 1 FROM SaleLines l WHERE l.SerialNumberId = s.Id)
  AND NOT EXISTS (SELECT 1 FROM SerialSaleHistory h WHERE h.SerialNumberId = s.Id)
LIMIT 6");
        // Flags serials marked 'En stock' that appear on a paid or partially paid sale and on no
        // credit note line. A return through a credit note is what legitimately puts a sold serial
        // back in stock.
        var inStockButSold = await TextsAsync(db, @"
SELECT s.Numero AS Value FROM SerialNumbers s
JOIN SaleLines l ON l.SerialNumberId = s.Id
JOIN Sales v ON v.Id = l.SaleId
WHERE s.Statut = 'En stock'
  AND v.Statut IN ('Payée', 'Partiellement payée')
  AND NOT EXISTS (SELECT 1 FROM CreditNoteLines c WHERE c.SerialNumberId = s.Id)
LIMIT 6");
        // Every list is empty only when each serial has a known status consistent with sales and
        // returns.
        if (unknown.Count == 0 && soldWithoutSale.Count == 0 && inStockButSold.Count == 0)
            return Ok($"Les {total} numéros de série ont un état connu, cohérent avec les ventes et les retours.");

        var parts = new List<string>();
        if (unknown.Count > 0)
            parts.Add("état inconnu : " + Sample(unknown, unknown.Count));
        if (soldWithoutSale.Count > 0)
            parts.Add("« Vendu » sans vente correspondante : " + Sample(soldWithoutSale, soldWithoutSale.Count));
        if (inStockButSold.Count > 0)
            parts.Add("« En stock » alors qu'ils figurent sur une vente validée sans retour : "
                      + Sample(inStockButSold, inStockButSold.Count));
        // All findings are joined into one Error item.
        return Problem(HealthStatus.Error, string.Join(" ; ", parts) + ".",
            "Recherchez chaque numéro dans Stock > Numéros de série (sa traçabilité montre la dernière " +
            "opération). Un numéro vendu remis en stock par erreur se corrige par un avoir de retour ; sinon " +
            "faites un inventaire de l'article.");
    }

    // ---------------------------------------------------------------
    // 11. Numérotation séquentielle
    // ---------------------------------------------------------------

    private static string SequenceSource(string table, string prefix)
    {
        // Une facture de vente validée figure aussi dans la table des ventes sous
        // le même numéro : elle n'est comptée qu'une fois.
        var source = $"SELECT Numero FROM \"{table}\" WHERE Numero GLOB '{prefix}-[0-9][0-9][0-9][0-9]-[0-9]*'";
        // Only for SalesDocuments, final sales invoices whose number also exists in Sales are
        // excluded, so the union in NumberingAsync does not count them twice.
        if (table == nameof(AppDbContext.SalesDocuments))
            source += " AND NOT (TypeDocument = 'Facture de vente' AND EstBrouillon = 0 AND EXISTS (SELECT 1 FROM \"Sales\" s WHERE s.Numero = \"SalesDocuments\".Numero))";
        // The GLOB keeps only numbers made of the prefix, a dash, four digits, a dash and a
        // counter starting with a digit, so numbers in any other format are ignored.
        return source;
    }

    /// <summary>
    /// Numérotation annuelle continue. On contrôle toutes les clés réellement
    /// présentes (nombre total, nombre de valeurs distinctes, valeur maximale) :
    /// un trou ou un doublon se voit forcément comme un écart.
    /// </summary>
    private static readonly (string Label, string Prefix, string[] Tables)[] Sequences =
    [
        ("Factures", "FAC", [nameof(AppDbContext.Sales), nameof(AppDbContext.SalesDocuments)]),
        ("Avoirs", "AV", [nameof(AppDbContext.CreditNotes)]),
        ("Écritures comptables", "ECR", [nameof(AppDbContext.JournalEntries)]),
        ("Opérations diverses", "OP", [nameof(AppDbContext.MiscOperations)]),
        ("Dépenses", "DEP", [nameof(AppDbContext.Expenses)]),
        ("Sessions de caisse", "SES", [nameof(AppDbContext.CashSessions)]),
    ];

    /// <summary>
    /// For each sequence and year, the number count, the distinct counter count and the maximum
    /// counter are compared. A run numbered from 1 without gaps has all three equal.
    /// </summary>
    private static async Task<HealthCheckItem> NumberingAsync(AppDbContext db)
    {
        var duplicates = new List<string>();
        var holes = new List<string>();
        // This is the total of numbers examined, shown in the Ok message.
        long checkedCount = 0;

        // All tables of a sequence are combined with UNION ALL, so a duplicate across two tables
        // is detected too.
        foreach (var (label, prefix, tables) in Sequences)
        {
            // Numéro annuel : <préfixe>-<AAAA>-<compteur>.
            var yearStart = prefix.Length + 2; // position SQL (1-indexé) de l'année
            // For example, with the prefix "AV" the year starts at position 4 and the counter at
            // position 9. With "FAC" they start at 5 and 10.
            var counterStart = prefix.Length + 2 + 4 + 1;
            var source = string.Join(" UNION ALL ", tables.Select(t => SequenceSource(t, prefix)));
            // SQLite's CAST of text to INTEGER keeps the leading digits of the counter. GROUP BY 1
            // groups on the first column, the year.
            var rows = await db.Database.SqlQueryRaw<SequenceRow>(
                $"SELECT substr(Numero, {yearStart}, 4) AS Annee, "
                + $"COUNT(*) AS Nombre, "
                + $"COUNT(DISTINCT CAST(substr(Numero, {counterStart}) AS INTEGER)) AS Distincts, "
                + $"MAX(CAST(substr(Numero, {counterStart}) AS INTEGER)) AS Maximum "
                + $"FROM ({source}) GROUP BY 1").ToListAsync();
            foreach (var row in rows)
            {
                checkedCount += row.Nombre;
                // For example, counters 1, 2, 2 and 4 give Nombre 4, Distincts 3 and Maximum 4,
                // which is one duplicate.
                if (row.Nombre != row.Distincts)
                    duplicates.Add($"{label} {row.Annee} : {row.Nombre - row.Distincts} numéro(s) en double");
                // With the same counters, Maximum − Distincts = 1 missing number, namely 3. This
                // assumes the counter starts at 1.
                if (row.Maximum != row.Distincts)
                    holes.Add($"{label} {row.Annee} : {row.Maximum - row.Distincts} numéro(s) manquant(s) entre 1 et {row.Maximum}");
            }
        }

        if (duplicates.Count == 0 && holes.Count == 0)
            return Ok($"Factures, avoirs, écritures, opérations diverses, dépenses et sessions de caisse : " +
                      $"{checkedCount:N0} numéros continus, sans trou ni doublon.");

        // When duplicates exist, the item is an Error and also lists the holes.
        if (duplicates.Count > 0)
            return Problem(HealthStatus.Error, string.Join(" ; ", duplicates.Concat(holes)) + ".",
                "Un numéro en double rend les pièces ambiguës pour l'administration fiscale. Ne supprimez rien : " +
                "exportez le rapport PDF du contrôle et prévenez l'assistance, qui indiquera la correction (avoir " +
                "et nouvelle pièce).");
        // When there are only holes, the item is a Warning, since a missing number can have a
        // justification.
        return Problem(HealthStatus.Warning, string.Join(" ; ", holes) + ".",
            "Un numéro manquant doit pouvoir être justifié (pièce supprimée avant validation, changement de date " +
            "système). Recherchez le numéro dans l'historique d'audit ; conservez l'explication pour un contrôle " +
            "fiscal.");
    }
}
