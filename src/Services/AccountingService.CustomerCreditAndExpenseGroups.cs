/*
 * Reads posted journal lines to produce two figures: a customer's outstanding advance balance, and
 * a breakdown of class 6 expenses into six groups for a period. Each public alias forwards to its
 * real method. The balance query takes the account number from accounting settings and limits
 * lines to a start date supplied by a helper. The distribution query builds its own database
 * context when none is passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Mon_Gestionnaire_Pro.Services;

public static partial class AccountingService
{
    /// <summary>Solde des avances du client (nom utilisé par les ventes et la caisse).</summary>
    public static Task<decimal> GetCustomerAdvanceBalanceAsync(AppDbContext db, int customerId)
        => GetClientCreditBalanceAsync(db, customerId);

    /// <summary>
    /// Solde du token de crédit d'un client, en lisant le compte d'avances configuré
    /// (par défaut "4191" pour PCE Congo — le solde est CRÉDITEUR d'où le signe "Crédit - Débit").
    /// </summary>
    public static async Task<decimal> GetClientCreditBalanceAsync(AppDbContext db, int customerId)
    {
        AccountingSetting settings = await GetSettingsAsync(db);
        // A blank or missing setting falls back to "4191". Any other value is trimmed so that
        // stray spaces still match Account.Numero.
        string numero = string.IsNullOrWhiteSpace(settings.CompteAvancesClients) ? "4191" : settings.CompteAvancesClients.Trim();

        DateTime minDate = await GetLatestBalanceMinDateAsync(db);

        IQueryable<JournalLine> query = db.JournalLines.AsNoTracking()
            .Where(l => l.Entry != null
                        && l.Account != null
                        && l.Account.Numero == numero
                        && l.TiersType == "Client"
                        && l.TiersId == customerId);

        // The date filter is added only when the helper returns a real date. A DateTime.MinValue
        // result means every matching line is counted.
        if (minDate > DateTime.MinValue)
        {
            query = query.Where(l => l.Entry!.Date >= minDate);
        }

        var lines = await query
            .Select(l => new { l.Credit, l.Debit })
            .ToListAsync();

        // Le token est un crédit net : positif -> on doit des avances au client.
        decimal balance = lines.Sum(a => a.Credit - a.Debit);
        // A negative net is reported as zero. For example, credits of 500 and debits of 700 give
        // -200, which is returned as 0.
        return Math.Max(0, balance);
    }

    // ──── R. Tableau de répartition par grande catégorie OHADA (classe 6) ────
    // Classifie chaque compte de classe 6 dans un des 6 groupes OHADA principaux.
    public static Task<List<ExpenseGroupDistribution>> GetExpensesDistributionAsync(DateTime startDate, DateTime endDate, AppDbContext? existingDb = null)
        => GetExpenseGroupDistributionAsync(startDate, endDate, existingDb);

    public static async Task<List<ExpenseGroupDistribution>> GetExpenseGroupDistributionAsync(
        DateTime startDate, DateTime endDate, AppDbContext? existingDb = null)
    {
        // Only a context created here is disposed at the end of the method. A caller's context is
        // left open.
        await using var ownedDb = existingDb == null ? new AppDbContext() : null;
        var db = existingDb ?? ownedDb!;

        DateTime dStart = startDate.Date;
        // The end bound is moved to the last tick of endDate's day. An endDate of 31 March at
        // 15:00 becomes 31 March 23:59:59.9999999, so the whole final day is included.
        DateTime dEnd = endDate.Date.AddDays(1).AddTicks(-1);

        var lines = await db.JournalLines
            .Include(l => l.Entry)
            .Include(l => l.Account)
            .Where(l => l.Entry != null && l.Entry.Date >= dStart && l.Entry.Date <= dEnd
                && !(l.Entry.Source == "Cloture" && l.Entry.Piece != null && l.Entry.Piece.EndsWith("-RES"))
                && l.Account != null && l.Account.Classe == 6)
            .Select(l => new { Numero = l.Account!.Numero, Montant = l.Debit - l.Credit })
            .ToListAsync();

        decimal total = lines.Sum(l => l.Montant);
        // Returning early when the net total is zero or negative also prevents a division by zero
        // in the percentage step.
        if (total <= 0) return new List<ExpenseGroupDistribution>();

        // Définition des 6 groupes OHADA principaux (dont Autres)
        var groupDefs = new[]
        {
            ("60", "Achats marchandises", "#0066FF", (Func<string, bool>)(n => n.StartsWith("60"))),
            ("61", "Transports", "#00C49F", n => n.StartsWith("61")),
            ("62_63", "Services & Loyers", "#8884D8", n => n.StartsWith("62") || n.StartsWith("63")),
            ("64", "Impôts & taxes", "#FFBB28", n => n.StartsWith("64")),
            ("66", "Charges de personnel", "#FF8042", n => n.StartsWith("66")),
            ("65", "Autres charges", "#94A3B8", n => n.StartsWith("65") || (!n.StartsWith("60") && !n.StartsWith("61") && !n.StartsWith("62") && !n.StartsWith("63") && !n.StartsWith("64") && !n.StartsWith("66")))
        };

        var result = new List<ExpenseGroupDistribution>();
        foreach (var def in groupDefs)
        {
            decimal montant = lines.Where(l => def.Item4(l.Numero)).Sum(l => l.Montant);
            // Groups with a net of zero or less are skipped, so the listed percentages may not add
            // up to 100.
            if (montant <= 0) continue;
            result.Add(new ExpenseGroupDistribution
            {
                GroupCode = def.Item1,
                Libelle = def.Item2,
                Montant = montant,
                Pourcentage = Math.Round((double)(montant / total) * 100.0, 1),
                Color = def.Item3
            });
        }
        return result;
    }
}
