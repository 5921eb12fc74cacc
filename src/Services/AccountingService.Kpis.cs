/*
 * Computes accounting indicators for a date range: revenue from class-7 journal lines (credit
 * minus debit), expenses from class-6 lines (debit minus credit), and the treasury balance at the
 * end date. Closing entries whose piece ends in "-RES" are left out of both sums. The method then
 * looks at a window of the same length just before the range and, if any journal entry falls in
 * it, fills percentage variations from the same sums taken over that window.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Mon_Gestionnaire_Pro.Services
{
    public static partial class AccountingService
    {
        public static async Task<AccountingKpiResult> GetKpisAsync(DateTime startDate, DateTime endDate, AppDbContext? existingDb = null)
        {
            // When a context is passed in, db is null and nothing is disposed here, so the caller
            // keeps ownership; only a context created here is disposed.
            await using var db = existingDb == null ? new AppDbContext() : null;
            var dbContext = existingDb ?? db!;

            var d1 = startDate.Date;
            // d2 is the last tick of the end day, so entries timestamped later that day still
            // count; for example, 28 Feb becomes 28 Feb 23:59:59.9999999.
            var d2 = endDate.Date.AddDays(1).AddTicks(-1);

            decimal produits = await dbContext.JournalLines
                .Include(l => l.Entry)
                .Include(l => l.Account)
                .Where(l => l.Entry != null && l.Entry.Date >= d1 && l.Entry.Date <= d2
                            && !(l.Entry.Source == "Cloture" && l.Entry.Piece != null && l.Entry.Piece.EndsWith("-RES"))
                            && l.Account != null && l.Account.Classe == 7)
                .SumAsync(l => l.Credit - l.Debit);

            decimal charges = await dbContext.JournalLines
                .Include(l => l.Entry)
                .Include(l => l.Account)
                .Where(l => l.Entry != null && l.Entry.Date >= d1 && l.Entry.Date <= d2
                            && !(l.Entry.Source == "Cloture" && l.Entry.Piece != null && l.Entry.Piece.EndsWith("-RES"))
                            && l.Account != null && l.Account.Classe == 6)
                .SumAsync(l => l.Debit - l.Credit);

            decimal treasury = await GetTreasuryBalanceAsync(endDate, dbContext);

            // Negative totals are clamped to zero here, but the variations below use the raw sums.
            var kpi = new AccountingKpiResult
            {
                ProduitsHT = Math.Max(0, produits),
                ChargesHT = Math.Max(0, charges),
                SoldeTresorerie = treasury
            };

            // Example: for 1 Feb to 28 Feb, the duration is 28 days minus one tick, so the
            // previous window runs from 4 Jan 00:00 to the last tick of 31 Jan.
            var duration = d2 - d1;
            var prevD2 = d1.AddTicks(-1);
            var prevD1 = prevD2 - duration;

            bool hasPrevData = await dbContext.JournalEntries
                .AnyAsync(e => e.Date >= prevD1 && e.Date <= prevD2);

            if (hasPrevData)
            {
                decimal prevProduits = await dbContext.JournalLines
                    .Include(l => l.Entry)
                    .Include(l => l.Account)
                    .Where(l => l.Entry != null && l.Entry.Date >= prevD1 && l.Entry.Date <= prevD2
                                && !(l.Entry.Source == "Cloture" && l.Entry.Piece != null && l.Entry.Piece.EndsWith("-RES"))
                                && l.Account != null && l.Account.Classe == 7)
                    .SumAsync(l => l.Credit - l.Debit);

                decimal prevCharges = await dbContext.JournalLines
                    .Include(l => l.Entry)
                    .Include(l => l.Account)
                    .Where(l => l.Entry != null && l.Entry.Date >= prevD1 && l.Entry.Date <= prevD2
                                && !(l.Entry.Source == "Cloture" && l.Entry.Piece != null && l.Entry.Piece.EndsWith("-RES"))
                                && l.Account != null && l.Account.Classe == 6)
                    .SumAsync(l => l.Debit - l.Credit);

                // A variation stays unset when the previous value is zero or negative, which
                // avoids dividing by zero.
                if (prevProduits > 0)
                    kpi.VariationProduitsPercent = Math.Round(((produits - prevProduits) / prevProduits) * 100, 1);

                if (prevCharges > 0)
                    kpi.VariationChargesPercent = Math.Round(((charges - prevCharges) / prevCharges) * 100, 1);

                decimal prevResultat = prevProduits - prevCharges;
                // The absolute value keeps the sign meaningful: a previous loss of -100 followed
                // by a result of 50 gives (150 / 100) × 100 = +150 %.
                if (prevResultat != 0)
                    kpi.VariationResultatPercent = Math.Round(((kpi.ResultatPeriode - prevResultat) / Math.Abs(prevResultat)) * 100, 1);
            }

            return kpi;
        }
    }
}
