using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Montants de gestion lus dans le journal comptable (SYSCOHADA), utilisés par le compte de
/// résultat simplifié et les indicateurs de <see cref="AccountingService.GetAccountingKpiAsync"/>.
/// Toutes les bornes sont inclusives ; les écritures contre-passées restent comptées avec leur
/// contre-passation, qui les annule.
/// </summary>
public static class AccountingCalculationService
{
    private static IQueryable<JournalLine> Lines(AppDbContext db, DateTime start, DateTime end) =>
        db.JournalLines.AsNoTracking()
            .Where(l => l.Entry != null && l.Entry.Date >= start && l.Entry.Date <= end && l.Account != null);

    /// <summary>Encaissements au comptant des ventes : débits des comptes de trésorerie (classe 5) des écritures de vente.</summary>
    public static async Task<decimal> GetSalesCollectionAmountAsync(AppDbContext db, DateTime start, DateTime end) =>
        await Lines(db, start, end)
            .Where(l => l.Entry!.SourceType == "Sale" && l.Account!.Classe == 5)
            .SumAsync(l => l.Debit - l.Credit);

    /// <summary>Ventes à crédit : débits des comptes clients (411) des écritures de vente.</summary>
    public static async Task<decimal> GetSalesOnAccountRevenueAsync(AppDbContext db, DateTime start, DateTime end) =>
        await Lines(db, start, end)
            .Where(l => l.Entry!.SourceType == "Sale" && l.Account!.Numero.StartsWith("411"))
            .SumAsync(l => l.Debit - l.Credit);

    /// <summary>Règlements clients reçus : débits de trésorerie des écritures de paiement client.</summary>
    public static async Task<decimal> GetClientPaymentAmountAsync(AppDbContext db, DateTime start, DateTime end) =>
        await Lines(db, start, end)
            .Where(l => l.Entry!.SourceType == "Payment" && l.Account!.Classe == 5)
            .SumAsync(l => l.Debit - l.Credit);

    /// <summary>Coût des marchandises vendues : achats de marchandises (601) et variation de stocks (603).</summary>
    public static async Task<decimal> GetCOGSExpenseAsync(AppDbContext db, DateTime start, DateTime end) =>
        await Lines(db, start, end)
            .Where(l => l.Account!.Numero.StartsWith("601") || l.Account!.Numero.StartsWith("603"))
            .SumAsync(l => l.Debit - l.Credit);

    /// <summary>Charges de classe 6 hors coût des marchandises (601, 603) et dotations (68), par compte.</summary>
    public static async Task<Dictionary<string, decimal>> GetDetailedExpensesByCategoryAsync(AppDbContext db, DateTime start, DateTime end)
    {
        var rows = await Lines(db, start, end)
            .Where(l => l.Account!.Classe == 6
                        && !l.Account.Numero.StartsWith("601") && !l.Account.Numero.StartsWith("603")
                        && !l.Account.Numero.StartsWith("68"))
            .Select(l => new { l.Account!.Numero, l.Account.Libelle, Montant = l.Debit - l.Credit })
            .ToListAsync();
        return rows.GroupBy(r => $"{r.Numero} — {r.Libelle}")
            .ToDictionary(g => g.Key, g => g.Sum(r => r.Montant));
    }

    /// <summary>Dotations aux amortissements de la période (comptes 68).</summary>
    public static async Task<decimal> GetDepreciationExpenseAsync(AppDbContext db, DateTime start, DateTime end) =>
        await Lines(db, start, end)
            .Where(l => l.Account!.Numero.StartsWith("68"))
            .SumAsync(l => l.Debit - l.Credit);

    /// <summary>Valeur nette d'actifs à la date : solde des classes 2 à 5 (actifs moins dettes).</summary>
    public static async Task<decimal> GetNetAssetValueAsync(AppDbContext db, DateTime asOf) =>
        await db.JournalLines.AsNoTracking()
            .Where(l => l.Entry != null && l.Entry.Date <= asOf && l.Account != null
                        && l.Account.Classe >= 2 && l.Account.Classe <= 5)
            .SumAsync(l => l.Debit - l.Credit);

    /// <summary>Immobilisations acquises sur la période : débits des comptes de classe 2 hors amortissements (28).</summary>
    public static async Task<decimal> GetTotalAssetAcquisitionValueAsync(AppDbContext db, DateTime start, DateTime end) =>
        await Lines(db, start, end)
            .Where(l => l.Account!.Classe == 2 && !l.Account.Numero.StartsWith("28"))
            .SumAsync(l => l.Debit);
}
