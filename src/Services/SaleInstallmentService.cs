using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Cloud;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Ligne d'échéancier d'une vente à crédit : montant de l'échéance, part déjà payée
/// et nombre de jours de retard à la date de calcul.
/// </summary>
public sealed record InstallmentLine(int Rang, DateTime DateEcheance, decimal Montant, decimal Paye, int JoursRetard)
{
    /// <summary>
    /// The remaining balance never goes negative, even if the paid part is larger than the amount.
    /// </summary>
    public decimal Reste => Math.Max(0m, Montant - Paye);

    /// <summary>
    /// A remaining balance of half a centime or less counts as paid, which absorbs rounding. Being
    /// paid takes priority over being late.
    /// </summary>
    public string Statut =>
        Reste <= 0.005m ? "Payée"
        : JoursRetard > 0 ? "En retard"
        : Paye > 0 ? "Partiellement payée"
        : "À échoir";

    public string FormattedDate => DateEcheance.ToString("dd/MM/yyyy");
    public string FormattedMontant => AppConfig.FormatAmount(Montant);
    public string FormattedReste => AppConfig.FormatAmount(Reste);
}

public static class SaleInstallmentService
{
    /// <summary>
    /// Construit un plan d'échéances régulier à partir d'une première date, d'un nombre
    /// d'échéances et d'un intervalle. Le reliquat d'arrondi est porté par la dernière
    /// échéance, pour que le total soit exact. Les montants sont arrondis à l'unité,
    /// dates calées en jours calendaires.
    /// </summary>
    public static List<(DateTime Date, decimal Montant)> BuildEqualPlan(decimal amount, int count, DateTime firstDate, int intervalDays)
    {
        const int maxCount = 36;
        if (count < 1 || count > maxCount)
        {
            throw new ArgumentException($"Le nombre d'échéances doit être compris entre 1 et {maxCount}.");
        }
        if (intervalDays < 1)
        {
            throw new ArgumentException("L'intervalle entre deux échéances doit être d'au moins un jour.");
        }
        // The amount is rounded to a whole unit first, so that Floor gives whole installments.
        amount = Math.Round(amount, 0, MidpointRounding.AwayFromZero);
        // Every installment except the last gets the floored quotient.
        var regular = Math.Floor(amount / count);
        var list = new List<(DateTime, decimal)>();
        for (var i = 0; i < count; i++)
        {
            // The last installment takes the remainder, so the parts always add up to the rounded
            // amount. Example: 1,000 over 3 gives 333, 333, 334.
            var montant = i == count - 1 ? amount - regular * (count - 1) : regular;
            // Dates are whole days from the first date, with the time of day dropped.
            list.Add((firstDate.Date.AddDays(i * intervalDays), montant));
        }
        return list;
    }

    private static async Task<Sale> LoadSaleAsync(AppDbContext db, int saleId)
    {
        return await db.Sales
            .Include(s => s.Customer)
            .Include(s => s.CreditNotes).ThenInclude(c => c.Refunds)
            .FirstOrDefaultAsync(s => s.Id == saleId)
            ?? throw new InvalidOperationException("Vente introuvable.");
    }

    /// <summary>
    /// Fixe l'échéancier d'une vente et en reporte la date de la première échéance dans
    /// <c>Sale.DateEcheance</c>.
    ///
    /// Le total des montants doit égaler le reste à payer de la vente (à 1 franc près).
    /// Un échéancier existant est remplacé.
    /// </summary>
    public static async Task<List<SaleInstallment>> SetPlanAsync(AppDbContext db, int saleId, IReadOnlyList<(DateTime Date, decimal Montant)> items, User currentUser)
    {
        // The same permission check is used by ClearPlanAsync. An inactive user is always refused,
        // even an administrator.
        if (!currentUser.Actif || (currentUser.Role != "Administrateur" && !currentUser.CanEncaisserReglements && !currentUser.CanCreateSales))
        {
            throw new UnauthorizedAccessException("Vous n'avez pas la permission de modifier l'échéancier.");
        }

        var sale = await LoadSaleAsync(db, saleId);
        if (sale.Statut is "Annulée" or "Brouillon")
        {
            throw new InvalidOperationException("Cette vente est annulée ou en brouillon.");
        }
        if (sale.Customer == null || sale.Customer.IsClientComptant)
        {
            throw new InvalidOperationException("Un échéancier se fixe pour un client identifié.");
        }
        var reste = sale.ResteAPayerNet;
        if (reste <= 0.005m)
        {
            throw new InvalidOperationException("Cette vente est déjà soldée.");
        }
        if (items.Count == 0)
        {
            throw new ArgumentException("Ajoutez au moins une échéance.");
        }
        if (items.Any(i => i.Montant <= 0m))
        {
            throw new ArgumentException("Chaque échéance doit avoir un montant positif.");
        }
        if (items.Any(i => i.Date.Date < sale.DateVente.Date))
        {
            throw new ArgumentException("Une échéance ne peut pas précéder la date de la vente.");
        }
        var total = items.Sum(i => i.Montant);
        // A gap of up to 1 is tolerated, which matches the whole-unit rounding of BuildEqualPlan.
        if (Math.Abs(total - reste) > 1m)
        {
            throw new ArgumentException($"Le total des échéances ({AppConfig.FormatAmount(total)}) doit égaler le reste à payer ({AppConfig.FormatAmount(reste)}).");
        }

        // The old rows are removed and the new ones added in the same SaveChanges call, so a
        // replacement is written as a whole.
        var existing = await db.SaleInstallments.Where(i => i.SaleId == saleId).ToListAsync();
        db.SaleInstallments.RemoveRange(existing);

        var now = DateTime.Now;
        // Ranks follow date order, not the order in which the items were given.
        var ordered = items.OrderBy(i => i.Date).ToList();
        var rows = ordered.Select((i, idx) => new SaleInstallment
        {
            SaleId = saleId,
            Rang = idx + 1,
            DateEcheance = i.Date.Date,
            Montant = Math.Round(i.Montant, 2),
            DerniereModification = now,
            ModifiePar = currentUser.DisplayName
        }).ToList();
        db.SaleInstallments.AddRange(rows);
        // Date de la première échéance.
        sale.DateEcheance = rows[0].DateEcheance;

        await db.SaveChangesAsync();
        CloudSync.RequestCatalogSync(false);
        return rows;
    }

    /// <summary>Supprime l'échéancier d'une vente.</summary>
    public static async Task ClearPlanAsync(AppDbContext db, int saleId, User currentUser)
    {
        if (!currentUser.Actif || (currentUser.Role != "Administrateur" && !currentUser.CanEncaisserReglements && !currentUser.CanCreateSales))
        {
            throw new UnauthorizedAccessException("Vous n'avez pas la permission de modifier l'échéancier.");
        }
        var rows = await db.SaleInstallments.Where(i => i.SaleId == saleId).ToListAsync();
        if (rows.Count == 0)
        {
            return;
        }
        // The sale is loaded only once rows are known to exist. An empty plan leaves the sale and
        // the sync untouched.
        var sale = await db.Sales.FirstAsync(s => s.Id == saleId);
        // L'échéancier disparaît : la date d'échéance de la vente devient celle de la
        // dernière échéance du plan.
        sale.DateEcheance = rows.Max(r => r.DateEcheance);
        db.SaleInstallments.RemoveRange(rows);
        await db.SaveChangesAsync();
        // Marqueur de suppression de l'échéancier, propagé par la synchro catalogue.
        lock (CloudModuleSyncPayload.ClearedInstallmentPlans)
        {
            // The dictionary is shared, so writes to it are done under its own lock.
            CloudModuleSyncPayload.ClearedInstallmentPlans[sale.SaleUid] = DateTime.Now;
        }
        CloudSync.RequestCatalogSync(false);
    }

    /// <summary>
    /// Répartit les règlements déjà reçus (total du plan moins reste actuel) sur
    /// l'échéancier : chaque échéance consomme ces règlements à concurrence de son
    /// montant, par ordre chronologique. Une échéance non soldée dont la date est passée
    /// porte son nombre de jours de retard.
    /// </summary>
    public static List<InstallmentLine> Allocate(IReadOnlyList<SaleInstallment> plan, decimal resteActuel, DateTime today)
    {
        var ordered = plan.OrderBy(p => p.DateEcheance).ThenBy(p => p.Rang).ToList();
        // The plan total minus what is still owed is treated as already paid, and it is floored at
        // zero. Example: a plan of 30,000 with 12,000 still owed gives 18,000 to spread.
        var paiementSurEcheancier = Math.Max(0m, ordered.Sum(p => p.Montant) - resteActuel);
        var lines = new List<InstallmentLine>(ordered.Count);
        foreach (var line in ordered)
        {
            // Each installment takes what it can from the remaining pool in date order, so earlier
            // installments are settled first. Example: with 18,000 to spread over three
            // installments of 10,000, the result is 10,000, then 8,000, then 0.
            var paye = Math.Min(line.Montant, paiementSurEcheancier);
            paiementSurEcheancier -= paye;
            // Lateness counts only if more than half a centime is still unpaid and the due date is
            // strictly before today. An installment falling due today is never late.
            var retard = line.Montant - paye > 0.005m && line.DateEcheance.Date < today.Date
                ? (today.Date - line.DateEcheance.Date).Days
                : 0;
            lines.Add(new InstallmentLine(line.Rang, line.DateEcheance, line.Montant, paye, retard));
        }
        return lines;
    }

    /// <summary>Lecture à plat de l'échéancier d'une vente, ordre chronologique.</summary>
    public static async Task<List<InstallmentLine>> GetPlanAsync(AppDbContext db, int saleId, DateTime? today = null)
    {
        var plan = await db.SaleInstallments.AsNoTracking().Where(i => i.SaleId == saleId).ToListAsync();
        if (plan.Count == 0)
        {
            return new List<InstallmentLine>();
        }
        // The credit notes and their refunds are loaded because ResteAPayerNet is computed from
        // the sale with them.
        var sale = await db.Sales.AsNoTracking().Include(s => s.CreditNotes).ThenInclude(c => c.Refunds)
            .FirstAsync(s => s.Id == saleId);
        return Allocate(plan, sale.ResteAPayerNet, today ?? DateTime.Today);
    }

    /// <summary>
    /// Part de la créance actuelle déjà échue (date d'échéance antérieure à la limite) :
    /// reste à payer moins les échéances tombant à la limite ou après.
    /// Renvoie null s'il n'y a rien d'échu. La date renvoyée est celle de la première
    /// échéance non soldée, ou à défaut la plus ancienne du plan.
    /// </summary>
    public static (decimal Montant, DateTime DateEcheance)? OverduePart(IReadOnlyList<SaleInstallment> plan, decimal resteActuel, DateTime limit)
    {
        // Installments due on the limit date or later are not yet due, so they are subtracted from
        // what is owed. Example: 12,000 owed with 10,000 due later gives 2,000 overdue.
        var dueFuture = plan.Where(p => p.DateEcheance.Date >= limit.Date).Sum(p => p.Montant);
        var overdue = Math.Round(resteActuel - dueFuture, 2);
        if (overdue <= 0.005m)
        {
            return null;
        }
        // Allocation is computed as of the limit, and the first line still showing an unpaid
        // balance supplies the date. If every line is settled, the earliest date in the plan is
        // used.
        var firstOverdue = Allocate(plan, resteActuel, limit).FirstOrDefault(l => l.Reste > 0.005m);
        // The overdue part is capped at the amount actually owed.
        return (Math.Min(overdue, resteActuel), firstOverdue?.DateEcheance ?? plan.Min(p => p.DateEcheance));
    }
}
