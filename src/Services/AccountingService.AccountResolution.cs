using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Plan comptable SYSCOHADA — résolution des comptes propres à chaque opération.
/// </summary>
public static partial class AccountingService
{
    /// <summary>Résout le compte de trésorerie d'une vente ou d'un paiement.</summary>
    public static async Task<(Account? account, string modeStored, string compteNumero)> ResolveTreasuryAsync(
        AppDbContext db, string? mode, AccountingSetting settings, int? explicitTreasuryAccountId = null)
    {
        // Exact ordinal match on "Espèces"; cash never uses the explicit account and may return a
        // null account.
        if (string.Equals(mode, "Espèces", StringComparison.Ordinal))
        {
            Account? caisseDefaut = await db.Accounts.FirstOrDefaultAsync(
                a => a.Numero == settings.CompteCaisse);
            return (caisseDefaut, "CAI", settings.CompteCaisse);
        }
        bool isMm = IsMobileMoneyMode(mode);

        if (explicitTreasuryAccountId.HasValue)
        {
            Account? byId = await db.Accounts.FirstOrDefaultAsync(
                a => a.Id == explicitTreasuryAccountId.Value);
            // An explicit account equal to the cash account is ignored and resolution falls
            // through to the mode-based rules.
            if (byId != null && byId.Numero != settings.CompteCaisse)
            {
                // MM when the account is Mobile Money by type or by a 5212 number, or when the
                // mode itself is Mobile Money; BQ otherwise.
                string code = (byId.Type == "MobileMoney" || byId.Numero.StartsWith("5212", StringComparison.Ordinal))
                              || isMm ? "MM" : "BQ";
                return (byId, code, byId.Numero);
            }
        }

        if (isMm)
        {
            // On essaie d'abord de matcher le compte Mobile Money correspondant
            // a l'operateur saisi. Si rien ne matche, on retombe sur le compte
            // Mobile Money parametre, puis sur le compte SYSCOHADA 521.
            List<Account> allMm = await db.Accounts
                .Where(a => a.Actif && a.Type == "MobileMoney")
                .OrderBy(a => a.Numero)
                .ToListAsync();

            // Operator match first; falls back to the configured Mobile Money account, first among
            // active ones, then any account with that number, then 521.
            Account? matched = MatchTreasuryAccountByOperator(allMm, mode);
            if (matched != null)
                return (matched, "MM", matched.Numero);

            // Compte MM par defaut configurable par societe.
            Account? byDefault = allMm.FirstOrDefault(a => a.Numero == settings.CompteMobileMoney);
            if (byDefault == null)
            {
                byDefault = await db.Accounts.FirstOrDefaultAsync(
                    a => a.Numero == settings.CompteMobileMoney);
            }

            if (byDefault == null)
            {
                Account? canonical521 = await db.Accounts.FirstOrDefaultAsync(
                    a => a.Numero == "521");
                byDefault = canonical521;
            }
            // The returned number stays the configured one even when 521 or null was used as the
            // account.
            return (byDefault, "MM", settings.CompteMobileMoney);
        }
        else
        {
            // Meme principe pour la banque.
            Account? byDefault = await db.Accounts.FirstOrDefaultAsync(
                a => a.Numero == settings.CompteBanque);
            if (byDefault == null)
            {
                Account? canonical521 = await db.Accounts.FirstOrDefaultAsync(
                    a => a.Numero == "521");
                byDefault = canonical521;
            }
            return (byDefault, "BQ", settings.CompteBanque);
        }
    }

    /// <summary>Compte de produits (ou de charges) d'après son numéro ; à défaut, le compte marchandises.</summary>
    private static async Task<Account> ResolveSaleAccountAsync(AppDbContext db, string? numero, Account fallback)
        => (string.IsNullOrWhiteSpace(numero) ? null : await db.Accounts.FirstOrDefaultAsync(a => a.Numero == numero.Trim())) ?? fallback;

    /// <summary>Ventile <paramref name="total"/> par nature d'article (Stocke / Service / NonStocke).</summary>
    private static Task<List<(Account account, decimal montant)>> SplitByItemTypeAsync(AppDbContext db, decimal total,
        IReadOnlyCollection<(int PrId, decimal LineTotal)> lines, Account goodsAccount, string servicesNumero, string nonStockNumero)
        => ResolveSaleLineAccountsAsync(db, goodsAccount, servicesNumero, nonStockNumero, lines, total);

    /// <summary>
    /// Resout les comptes de partie double pour les lignes d'une vente, en
    /// fonction du type d'element vendu (Stocke / Service / NonStocke).
    /// Les elements stockes vont au compte marchandises, les services et les
    /// elements non stockes aux comptes dont les numeros sont fournis.
    /// </summary>
    public static async Task<List<(Account account, decimal montant)>> ResolveSaleLineAccountsAsync(
        AppDbContext db,
        Account goodsAccount,
        string servicesNumero,
        string nonStockNumero,
        IReadOnlyCollection<(int PrId, decimal LineTotal)> lines,
        decimal total)
    {
        // 1) Types produits
        var ids = lines.Select(l => l.PrId).Distinct().ToList();
        Dictionary<int, string> types;
        if (ids.Count > 0)
        {
            types = await db.Products.AsNoTracking()
                .Where(p => ids.Contains(p.Id))
                .Select(p => new { p.Id, p.ItemType })
                .ToDictionaryAsync(p => p.Id, p => p.ItemType);
        }
        else
        {
            types = new();
        }

        // 2) Somme par type
        decimal SumByType(string kind)
        {
            decimal sum = 0m;
            foreach (var l in lines)
            {
                string? t = types.TryGetValue(l.PrId, out var tv) ? tv : null;
                if (string.Equals(t, kind, StringComparison.Ordinal)) sum += l.LineTotal;
            }
            return sum;
        }
        decimal totalStocke = SumByType("Stocke");
        decimal totalService = SumByType("Service");
        decimal totalNonStock = SumByType("NonStocke");
        decimal sumLines = totalStocke + totalService + totalNonStock;

        // Only stocked items, or no typed lines at all: the whole total goes to the goods account.
        // Lines whose product has an unknown type are not counted in sumLines.
        if (sumLines <= 0m || (totalService <= 0m && totalNonStock <= 0m))
        {
            return new List<(Account, decimal)> { (goodsAccount, total) };
        }

        // 3) Compte de chaque type d'element.
        var buckets = new List<(Account acc, decimal amt)>();
        if (totalStocke > 0m) buckets.Add((goodsAccount, totalStocke));

        if (totalService > 0m)
        {
            var acc = await ResolveSaleAccountAsync(db, servicesNumero, goodsAccount);
            buckets.Add((acc, totalService));
        }

        if (totalNonStock > 0m)
        {
            var acc = await ResolveSaleAccountAsync(db, nonStockNumero, goodsAccount);
            buckets.Add((acc, totalNonStock));
        }

        // Consolider : combine tout montant resolu vers le meme compte reel
        var consolides = buckets.GroupBy(b => b.acc.Id)
            .Select(g => (acc: g.First().acc, amt: g.Sum(x => x.amt)))
            .Where(g => g.amt > 0).ToList();

        if (consolides.Count == 0)
        {
            return new List<(Account, decimal)> { (goodsAccount, total) };
        }
        // Cas : un seul compte reel pour toutes les lignes → 1 contrepartie pleine.
        if (consolides.Count == 1)
        {
            // A single real account receives the full total, not its line sum, so the entry
            // balances against the treasury side.
            return new List<(Account, decimal)> { (consolides[0].acc, total) };
        }

        // Plusieurs comptes reels : le plus grand recoit le reste, les autres
        // sont calcules pro rata et arrondis a 0 decimale.
        int biggestIdx = 0;
        for (int i = 1; i < consolides.Count; i++)
        {
            if (consolides[i].amt > consolides[biggestIdx].amt) biggestIdx = i;
        }
        var splits = new decimal[consolides.Count];
        decimal sumSplits = 0m;
        for (int i = 0; i < consolides.Count; i++)
        {
            if (i == biggestIdx) continue;
            // Each part is scaled by total/sumLines, so lines are spread over the sale total even
            // when the two differ (discount, rounding). Rounding to 0 decimals suits a currency
            // without cents.
            decimal part = Math.Round(total * consolides[i].amt / sumLines, 0,
                MidpointRounding.AwayFromZero);
            if (part < 0m) part = 0m;
            // Clamps a part so the running sum never exceeds total; the largest bucket then cannot
            // go negative from rounding.
            if (sumSplits + part > total) part = Math.Max(0m, total - sumSplits);
            splits[i] = part;
            sumSplits += part;
        }
        // The largest bucket takes whatever the others leave, so the postings always sum exactly
        // to total. Example: total 1000, sumLines 1000, buckets 600/250/150: the two smaller round
        // to 250 and 150, the largest gets 600.
        splits[biggestIdx] = total - sumSplits;

        var postings = new List<(Account acc, decimal amt)>();
        for (int i = 0; i < consolides.Count; i++)
        {
            if (splits[i] > 0m) postings.Add((consolides[i].acc, splits[i]));
        }
        // Reached when every split is zero, e.g. total is zero; one posting on the goods account
        // keeps the list non-empty.
        if (postings.Count == 0) postings.Add((goodsAccount, total));
        return postings;
    }
}
