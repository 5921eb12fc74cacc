using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Cloud;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>Ligne du classement d'un commercial pour une période et ses conditions.</summary>
public partial class SellerPerformance
{
    /// <summary>Attainment de l'objectif (0-1+) ; 0 sans objectif.</summary>
    public decimal Atteinte => Objectif <= 0 ? 0m : CaHtNet / Objectif;

    /// <summary>Encaissé HT rapporté au CA HT net, borné entre 0 et 1.</summary>
    public decimal RatioEncaissement =>
        CaHtNet <= 0 ? 0m : Math.Clamp(EncaisseHtNet / CaHtNet, 0m, 1m);

    /// <summary>Commission du COMMERCIAL (naît à l'encaissement).</summary>
    public decimal CommissionAcquise => Math.Round(EncaisseHtNet * TauxCommission / 100m, 2);
}

/// <summary>
/// Classement commercial et objectifs mensuels.
/// </summary>
public static class SellerPerformanceService
{
    /// <summary>Clé d'un commercial : e-mail, à défaut nom, en minuscules.</summary>
    public static string SellerKeyOf(User user) =>
        string.IsNullOrWhiteSpace(user.Email) ? (user.Nom ?? string.Empty).Trim().ToLowerInvariant()
                                              : user.Email.Trim().ToLowerInvariant();

    /// <summary>
    /// Objectif le plus récent défini pour la période ou antérieur (reconduction :
    /// un mois sans objectif reprend celui du dernier mois où il existe).
    /// </summary>
    private static SalesObjective? ResolveObjective(
        IEnumerable<SalesObjective> objectives, string sellerKey, int year, int month)
    {
        // Year and month fold into one month count so comparisons cross year boundaries; e.g.
        // 2024-12 is 24300 and 2025-01 is 24301.
        int target = year * 12 + month;
        return objectives
            .Where(o => string.Equals(o.SellerKey, sellerKey, StringComparison.OrdinalIgnoreCase)
                     && o.Annee * 12 + o.Mois <= target)
            .OrderByDescending(o => o.Annee * 12 + o.Mois)
            .FirstOrDefault();
    }

    /// <summary>
    /// Classement du mois : ventes datées du mois hors Annulée et Brouillon,
    /// commercial = VendeurId COALESCE CreatedByUserId. Les crédits rejoignent le
    /// commercial de la vente rattachée et se déduisent dans la période. Les
    /// CreditNote sans vente rattachée ne sont pas attribuables, exclus.
    /// </summary>
    public static async Task<List<SellerPerformance>> GetMonthAsync(
        AppDbContext db, int year, int month, User? viewer = null)
    {
        var start = new DateTime(year, month, 1);
        var end = start.AddMonths(1);

        // Un commercial archivé avec des ventes apparaît aussi.
        var users = await db.Users.AsNoTracking().ToListAsync();

        // Vendeur résolu côté base (VendeurId, à défaut CreatedByUserId),
        // agrégation en mémoire.
        var lignes = await db.Sales.AsNoTracking()
            .Where(s => s.DateVente >= start && s.DateVente < end
                   && s.Statut != "Annulée" && s.Statut != "Brouillon")
            .Select(s => new
            {
                s.Id,
                Seller = s.VendeurId ?? s.CreatedByUserId,
                TotalHT = s.TotalHT,
                s.Total,
                s.MontantPaye
            }).ToListAsync();

        // Credits are filtered on their own date, not the sale's, so a credit this month against
        // last month's sale lowers this month's figures.
        var creditLignes = await db.CreditNotes.AsNoTracking()
            .Where(c => c.Date >= start && c.Date < end && c.Sale != null)
            .Select(c => new
            {
                Seller = c.Sale!.VendeurId ?? c.Sale.CreatedByUserId,
                TotalHT = c.TotalHT
            }).ToListAsync();

        // All objectives are loaded because the carry-over can reach any earlier month.
        var objectifs = await db.SalesObjectives.AsNoTracking().ToListAsync();

        // Commerciaux ayant au moins une vente dans la période.
        var ventesParVendeur = lignes
            .Where(s => s.Seller.HasValue)
            .Select(s => s.Seller!.Value)
            .ToHashSet();

        var result = new List<SellerPerformance>();

        foreach (var u in users)
        {
            var key = SellerKeyOf(u);
            var obj = ResolveObjective(objectifs, key, year, month);
            bool actif = u.Actif && u.Role == "Vendeur";
            // Kept when the user sold this month, has an objective for this month or an earlier
            // one, or is an active "Vendeur"; a row can therefore have zero sales.
            if (!ventesParVendeur.Contains(u.Id) && obj == null && !actif) continue;

            var ventes = lignes.Where(s => s.Seller == u.Id).ToList();
            decimal credits = creditLignes.Where(c => c.Seller == u.Id).Sum(c => c.TotalHT);
            // Paid share is MontantPaye / Total, clamped to 0..1 and applied to TotalHT so
            // collection stays excluding tax; e.g. TotalHT 100, Total 120, paid 60 gives 50. A
            // zero or negative Total counts the whole TotalHT as collected.
            decimal encaisse = ventes.Sum(s =>
                s.Total <= 0 ? s.TotalHT
                             : s.TotalHT * Math.Min(1m, Math.Max(0m, s.MontantPaye) / s.Total));

            result.Add(new SellerPerformance
            {
                UserId = u.Id,
                SellerKey = key,
                Vendeur = u.DisplayName,
                NbVentes = ventes.Count,
                CaHtNet = Math.Round(ventes.Sum(s => s.TotalHT) - credits, 2),
                EncaisseHtNet = Math.Round(encaisse - credits, 2),
                Objectif = obj?.ObjectifCA ?? 0m,
                TauxCommission = obj?.TauxCommission ?? 0m,
                ObjectifReconduit = obj != null && (obj.Annee != year || obj.Mois != month)
            });
        }

        // Classement par CA HT net décroissant, puis par nom.
        var ranked = result.OrderByDescending(r => r.CaHtNet)
                           .ThenBy(r => r.Vendeur, StringComparer.CurrentCultureIgnoreCase)
                           .ToList();

        for (int i = 0; i < ranked.Count; i++)
        {
            ranked[i].Rang = i + 1;
            // Rank and count are set before the viewer filter, so a salesperson keeps their place
            // in the full ranking.
            ranked[i].NbCommerciaux = ranked.Count;
        }

        // Un commercial ne voit que sa propre ligne.
        if (viewer != null && viewer.Role == "Vendeur")
            ranked = ranked.Where(r => r.UserId == viewer.Id).ToList();

        return ranked;
    }

    /// <summary>
    /// Creates or updates the objective for one salesperson and month, keyed by SellerKeyOf, so a
    /// change of e-mail starts a new key and earlier objectives no longer match.
    /// </summary>
    public static async Task<SalesObjective> SetObjectiveAsync(
        AppDbContext db, User seller, int year, int month,
        decimal objectifCa, decimal tauxCommission, User currentUser)
    {
        // Only an active administrator may proceed; this is checked before any argument
        // validation.
        if (currentUser.Role != "Administrateur" || !currentUser.Actif)
            throw new UnauthorizedAccessException(
                "Seul un administrateur peut fixer les objectifs et les commissions.");
        if (objectifCa < 0)
            throw new ArgumentException("L'objectif ne peut pas être négatif.");
        if (tauxCommission < 0 || tauxCommission > 100)
            throw new ArgumentException("Le taux de commission doit être compris entre 0 et 100 %.");

        string key = SellerKeyOf(seller);
        // An empty key would match every user whose e-mail and name are both blank.
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("Ce commercial n'a ni e-mail ni nom.");

        // The uid makes the seller-month pair unique, so a repeated call updates the existing row
        // instead of adding another.
        string uid = SalesObjective.BuildUid(key, year, month);
        var objective = await db.SalesObjectives.FirstOrDefaultAsync(o => o.ObjectiveUid == uid);
        if (objective == null)
        {
            objective = new SalesObjective
            {
                ObjectiveUid = uid,
                SellerKey = key,
                Annee = year,
                Mois = month
            };
            db.SalesObjectives.Add(objective);
        }

        objective.SellerName = seller.DisplayName;
        objective.ObjectifCA = Math.Round(objectifCa, 2);
        objective.TauxCommission = Math.Round(tauxCommission, 2);
        objective.DerniereModification = DateTime.Now;
        objective.ModifiePar = currentUser.DisplayName;

        await db.SaveChangesAsync();

        // Demande de synchronisation cloud après enregistrement.
        CloudSync.RequestCatalogSync(false);
        return objective;
    }
}
