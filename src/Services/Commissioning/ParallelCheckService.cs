/*
 * Restricts a go-live comparison workflow to permitted users and runs it: a checklist that users
 * tick, a daily set of figures computed from the software's own data, saved comparisons against
 * figures typed from an older tool, and a PDF report. Each public method calls EnsureAllowed
 * before touching the database. SaveAsync recomputes the day's figures through
 * GetSoftwareFiguresAsync and matches each input by its indicator label, so those labels are the
 * key shared by both methods. ExportPdfAsync reads the history and the checklist, writes the file,
 * then registers it.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Reports;

namespace Mon_Gestionnaire_Pro.Services.Commissioning;

/// <summary>
/// Comparaison en parallèle pendant l'adoption : l'utilisateur saisit les chiffres de son ancien outil
/// et le logiciel lui dit où l'écart se trouve. Lecture seule côté comptabilité : rien n'est posté.
/// </summary>
public static class ParallelCheckService
{
    /// <summary>
    /// Shared text of the exception thrown by EnsureAllowed.
    /// </summary>
    public const string AccessMessage = "Accès refusé : la comparaison en parallèle est réservée à l'administrateur et au comptable.";

    public static void EnsureAllowed(User user)
    {
        // A null user, an inactive user and a user without the parallel-check flag all get the
        // same exception, before any query runs.
        if (user == null || !user.Actif || !user.CanUseParallelCheck)
            throw new UnauthorizedAccessException(AccessMessage);
    }

    /// <summary>Toute la liste, y compris les points à faire.</summary>
    public static async Task<List<GoLiveChecklistItem>> GetChecklistAsync(AppDbContext db, User user)
    {
        EnsureAllowed(user);
        // Items are read without tracking and ordered by Id, so the checklist always comes back in
        // the same order.
        return await db.GoLiveChecklistItems.AsNoTracking()
            .Include(i => i.User).OrderBy(i => i.Id).ToListAsync();
    }

    /// <summary>Coche ou décoche un point — c'est un geste de mise en service, il est journalisé.</summary>
    public static async Task<GoLiveChecklistItem> SetChecklistItemAsync(
        AppDbContext db, User user, int itemId, bool done)
    {
        EnsureAllowed(user);
        // The item is loaded with tracking so that SaveChangesAsync writes the change; an unknown
        // id raises GoLiveException.
        var item = await db.GoLiveChecklistItems.FirstOrDefaultAsync(i => i.Id == itemId)
            ?? throw new GoLiveException("Ce point de la liste de contrôle n'existe plus.");
        // A call that repeats the current state saves nothing and writes no log entry.
        if (item.Fait != done)
        {
            item.Fait = done;
            // Unticking clears the date and the user, so an open item carries no author.
            item.DateFait = done ? DateTime.Now : null;
            item.UserId = done ? user.Id : null;
            await db.SaveChangesAsync();
            LoggerService.Log("MISE_EN_SERVICE", $"Liste de contrôle — « {item.Libelle} » : {(done ? "fait" : "à refaire")} (par {user.Nom})");
        }
        // Fills the navigation in memory so the caller can show the author without reloading.
        item.User = done ? user : null;
        return item;
    }

    // ---- Comparaison en parallèle -----------------------------------------------------------

    /// <summary>
    /// Les indicateurs clés du logiciel pour une journée. Chacun est une valeur comparable au livre
    /// de caisse ou à l'extrait bancaire.
    /// </summary>
    public static async Task<List<ParallelIndicator>> GetSoftwareFiguresAsync(AppDbContext db, User user, DateTime date)
    {
        EnsureAllowed(user);
        var day = date.Date;
        // The last tick of the day, so every "<= end" filter below takes in all entries dated that
        // day, up to 23:59:59.9999999.
        var end = day.AddDays(1).AddTicks(-1);
        var list = new List<ParallelIndicator>();

        // Chiffre d'affaires TTC du jour, net des avoirs.
        var sales = await BusinessMetricsService.GetSalesKpiAsync(db, day, end);
        list.Add(new ParallelIndicator
        {
            Indicateur = "CA TTC du jour",
            ValeurLogiciel = Math.Round(sales.CaTTC),
            Aide = "Ventes du jour, nettes des avoirs"
        });

        // Trésorerie : le solde de chaque compte de caisse, de banque ou de mobile money en fin de journée (cumul des écritures ≤ date).
        var setting = await AccountingService.GetSettingsAsync(db);
        // Cash accounts come first, then the others by account number; inactive accounts and
        // number 521 are left out.
        var accounts = await db.Accounts.AsNoTracking()
            .Where(a => a.Actif && a.Numero != "521" && (a.Type == "Caisse" || a.Type == "Banque" || a.Type == "MobileMoney"))
            .OrderBy(a => a.Type == "Caisse" ? 0 : 1).ThenBy(a => a.Numero).ToListAsync();
        // Debit minus credit is summed per account over every entry up to the end of the day,
        // grouped in the database.
        var solde = await db.JournalLines.AsNoTracking()
            .Where(l => l.Entry != null && l.Entry.Date <= end)
            .GroupBy(l => l.AccountId)
            .Select(g => new { g.Key, Solde = g.Sum(l => l.Debit - l.Credit) })
            .ToListAsync();
        var byAccount = solde.ToDictionary(g => g.Key, g => g.Solde);

        foreach (var a in accounts)
        {
            // An account with no journal lines is missing from the dictionary, and TryGetValue
            // leaves v at 0, so it is shown with a zero balance.
            byAccount.TryGetValue(a.Id, out var v);
            list.Add(new ParallelIndicator
            {
                // Le compte de caisse est nommé par ce qu'il vaut, pas par son intitulé comptable.
                Indicateur = a.Numero == setting.CompteCaisse ? "Espèces en caisse" : $"Solde {a.Libelle} ({a.Numero})",
                ValeurLogiciel = v,
                Aide = a.Numero == setting.CompteCaisse ? "Solde du compte de caisse en fin de journée" : "Solde comptable en fin de journée"
            });
        }

        // The stock value takes no date, so a past day still shows today's value, as the help text
        // says.
        var stock = await BusinessMetricsService.GetStockValueAsync(db);
        list.Add(new ParallelIndicator
        {
            Indicateur = "Valeur du stock",
            ValeurLogiciel = Math.Round(stock.Cout),
            Aide = day >= DateTime.Today ? "Stock actuel au coût (PUMP)" : "Stock ACTUEL au coût : le logiciel ne recalcule pas la valeur du stock à une date passée"
        });

        // Receivables are measured at the end of the compared day.
        var receivables = await BusinessMetricsService.GetReceivablesAsync(db, end);
        list.Add(new ParallelIndicator
        {
            Indicateur = "Total des créances clients",
            ValeurLogiciel = Math.Round(receivables.Encours),
            Aide = "Restes à encaisser, créances d'ouverture comprises"
        });

        // Each supplier debt is floored at zero before summing, e.g. 100 due, 80 paid, 30 in
        // credit notes gives -10, counted as 0, so one overpaid debt does not lower the others;
        // COALESCE returns 0 when there are no debts.
        var dues = ReportValue.ToDecimal(await ReportEngine.NumberAsync(db,
            "SELECT COALESCE(SUM(MAX(0, d.MontantTTC - d.DejaRegle - d.AvoirsImputes)), 0) FROM ("
            + AppDbContext.SupplierDebtsSource("@asOf") + ") d",
            ReportEngine.Params(("@asOf", end))));
        list.Add(new ParallelIndicator
        {
            Indicateur = "Total des dettes fournisseurs",
            ValeurLogiciel = dues,
            Aide = "Restes dus, dettes d'ouverture comprises"
        });
        // Order: sales, then one line per treasury account, then stock, receivables and supplier
        // debts.
        return list;
    }

    public static async Task<List<ParallelCheck>> SaveAsync(AppDbContext db, User user,
        DateTime date, IEnumerable<ParallelInput> inputs, string? commentaire)
    {
        EnsureAllowed(user);
        var day = date.Date;
        // Today is allowed; only later dates are refused.
        if (day > DateTime.Today)
            throw new GoLiveException("La date comparée ne peut pas être dans le futur.");
        var entered = inputs.ToList();
        if (entered.Count == 0)
            throw new GoLiveException("Saisissez au moins un chiffre de votre ancien outil.");

        // Software figures are keyed by their exact label, which each input must match.
        var software = (await GetSoftwareFiguresAsync(db, user, day)).ToDictionary(f => f.Indicateur);
        // One timestamp shared by every row of this save.
        var saved = DateTime.Now;
        var checks = new List<ParallelCheck>();
        foreach (var input in entered)
        {
            // Every input is checked before anything is added, so one bad label rejects the whole
            // batch and nothing is stored.
            if (!software.TryGetValue(input.Indicateur, out var f))
                throw new GoLiveException($"Indicateur inconnu : « {input.Indicateur} ».");
            // Whole amounts only: 1250 passes, 1250.5 is refused.
            if (input.ValeurExterne != Math.Round(input.ValeurExterne))
                throw new GoLiveException($"« {input.Indicateur} » : saisissez un nombre entier de {AppConfig.Currency}.");
            // Ecart is external minus software, e.g. 10000 typed against 9500 computed gives +500.
            checks.Add(new ParallelCheck
            {
                Date = day,
                Indicateur = input.Indicateur,
                ValeurExterne = input.ValeurExterne,
                ValeurLogiciel = f.ValeurLogiciel,
                Ecart = input.ValeurExterne - f.ValeurLogiciel,
                Commentaire = string.IsNullOrWhiteSpace(commentaire) ? null : commentaire.Trim(),
                UserId = user.Id, DateSaisie = saved
            });
        }
        // All rows of the batch are written in a single SaveChangesAsync call.
        db.ParallelChecks.AddRange(checks);
        await db.SaveChangesAsync();

        // The log line counts the non-conforming rows and lists each with its gap.
        var ecarts = checks.Count(c => !c.IsConforme);
        LoggerService.Log("MISE_EN_SERVICE", $"Comparaison en parallèle du {AppConfig.FormatDate(day)} par {user.Nom} : {checks.Count} indicateur(s), {ecarts} écart(s)"
            + (ecarts > 0 ? " — " + string.Join(", ", checks.Where(c => !c.IsConforme).Select(c => c.Indicateur + " : " + AppConfig.FormatAmount(c.Ecart))) : string.Empty));
        // Navigation set in memory only, for the caller's display.
        foreach (var c in checks) c.User = user;
        return checks;
    }

    /// <summary>
    /// Newest compared date first, then the latest entry, with Id as a tie-break; limit caps the
    /// row count.
    /// </summary>
    public static async Task<List<ParallelCheck>> HistoryAsync(AppDbContext db, User user, int limit = 500)
    {
        EnsureAllowed(user);
        return await db.ParallelChecks.AsNoTracking()
            .Include(c => c.User)
            .OrderByDescending(c => c.Date).ThenByDescending(c => c.DateSaisie).ThenBy(c => c.Id)
            .Take(limit).ToListAsync();
    }

    /// <summary>Le compte rendu de comparaison, signé par l'utilisateur qui l'a mené.</summary>
    public static async Task<string> ExportPdfAsync(AppDbContext db, User user)
    {
        EnsureAllowed(user);
        // A larger cap than the default so that the report covers more history.
        var history = await HistoryAsync(db, user, 5000);
        if (history.Count == 0) throw new GoLiveException("Aucune comparaison n'a encore été enregistrée.");
        var checklist = await GetChecklistAsync(db, user);
        // The period runs from the earliest to the latest compared date in the fetched rows,
        // collapsing to one date when they are equal.
        var first = history.Min(c => c.Date);
        var last = history.Max(c => c.Date);
        var period = first == last ? AppConfig.FormatDate(last) : AppConfig.FormatDate(first) + " au " + AppConfig.FormatDate(last);
        var path = ReportStorageService.BuildFilePath("Rapport de comparaison", period, "PDF");
        PdfExportService.GenerateParallelCheckPdf(history, checklist, user.Nom, path);
        // Registered under the code CMP-PAR with empty parameters; the path of the written file is
        // returned.
        await ReportStorageService.RegisterAsync(db, user, "CMP-PAR", "Rapport de comparaison", "PDF", period, "{}", path);
        return path;
    }
}
