/*
 * Moves one line of a journal entry to another account by reversing the whole entry and posting a
 * copy in which only that line's account and label change. The caller must be an active
 * administrator or accountant, and the date must not be locked. The entry must exist, must not
 * come from go-live, and must contain the line. The target account must be active and not 571. The
 * reversal, the fiscal-year lookup, the numbering and the new entry share one context and one
 * transaction, and the snapshot refresh and log run only after commit.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Cloud;

namespace Mon_Gestionnaire_Pro.Services
{
    public static partial class AccountingService
    {
        public static async Task<(JournalEntry Original, JournalEntry Nouvelle)> ReclassifyLineAccountAsync(
            int entryId, int lineId, int newAccountId, string motif, DateTime date, int userId, AppDbContext? existingDb = null)
        {
            // A context is created and disposed here only when the caller passes none; a supplied
            // context is left for the caller to dispose.
            await using var ownedDb = existingDb == null ? new AppDbContext() : null;
            var db = existingDb ?? ownedDb!;

            // Only the role and active flag are read, untracked, and a missing user is refused
            // like an unauthorized one.
            var user = await db.Users.AsNoTracking().Where(u => u.Id == userId).Select(u => new { u.Role, u.Actif }).FirstOrDefaultAsync();
            if (user == null || !user.Actif || (user.Role != "Administrateur" && user.Role != "Comptable"))
            {
                throw new UnauthorizedAccessException("Seuls un administrateur ou un comptable peuvent reclasser une écriture.");
            }

            AssertDateNotLocked(date, db);

            var entry = await db.JournalEntries.Include(e => e.Lines).FirstOrDefaultAsync(e => e.Id == entryId);
            if (entry == null) throw new InvalidOperationException("Écriture introuvable.");
            if (entry.SourceType == "GoLive")
                throw new InvalidOperationException(
                    "L'écriture d'ouverture de la mise en service est définitive : ses lignes ne peuvent pas être reclassées.");
            if (entry.Lines.FirstOrDefault(l => l.Id == lineId) == null) throw new InvalidOperationException("Ligne d'écriture introuvable.");

            var newAccount = await db.Accounts.FindAsync(newAccountId);
            if (newAccount == null || !newAccount.Actif) throw new InvalidOperationException("Nouveau compte introuvable ou inactif.");
            if (newAccount.Numero == "571")
            {
                throw new InvalidOperationException("Le reclassement direct vers le compte Caisse (571) est interdit : utilisez un mouvement de caisse.");
            }

            // The reversal and the replacement are written under this transaction, so an exception
            // in either one triggers the rollback below and leaves neither in place.
            await using var transaction = await db.Database.BeginNestableTransactionAsync();
            JournalEntry originalEntry;
            JournalEntry replacementEntry;
            try
            {
                // The whole original entry is reversed first, labelled with the target account
                // number.
                originalEntry = await ReverseEntryAsync(entryId, date, $"Reclassement vers {newAccount.Numero}", userId, db);

                // The fiscal year and the next number follow the reclassification date, not the
                // original entry's date.
                var fiscalYear = await EnsureOpenFiscalYearAsync(date, db);
                var nextNumber = AppDbContext.GetNextJournalEntryNumber(db, fiscalYear.Id, date.Year);

                replacementEntry = new JournalEntry
                {
                    Numero = nextNumber,
                    Date = date,
                    JournalCode = entry.JournalCode,
                    Piece = entry.Piece,
                    Libelle = "Reclassement de " + entry.Numero + " : " + entry.Libelle + (!string.IsNullOrWhiteSpace(motif) ? " (" + motif + ")" : ""),
                    FiscalYearId = fiscalYear.Id,
                    Source = "Manuelle",
                    CreeParUserId = userId,
                    DateCreation = DateTime.Now
                };

                // Each line keeps its amounts and third-party data, and only the line matching
                // lineId is changed. For example, 601 debit 100 / 401 credit 100, with the 601
                // line moved to 602, becomes 602 debit 100 / 401 credit 100.
                foreach (var line in entry.Lines)
                {
                    replacementEntry.Lines.Add(new JournalLine
                    {
                        AccountId = line.Id == lineId ? newAccount.Id : line.AccountId,
                        TiersType = line.TiersType,
                        TiersId = line.TiersId,
                        TiersNom = line.TiersNom,
                        Libelle = line.Id == lineId ? "Reclassé vers " + newAccount.Numero : line.Libelle,
                        Debit = line.Debit,
                        Credit = line.Credit
                    });
                }
                // The balance is checked before the entry is added, so an unbalanced copy never
                // reaches the context.
                ValidateEntryBalance(replacementEntry);

                db.JournalEntries.Add(replacementEntry);

                await db.SaveChangesAsync();
                await transaction.CommitAsync();
            }
            catch (Exception)
            {
                await transaction.RollbackAsync();
                throw;
            }

            // Demande de rafraîchissement des instantanés cloud après le reclassement.
            CloudSync.RequestSnapshotRefresh(
                new[] { "dashboard", "treasury" },
                new[] { "income_statement_monthly", "trial_balance_monthly", "expenses_by_nature" });

            // The log records the original and new entry numbers, and it is reached only when the
            // commit succeeded.
            LoggerService.Log("COMPTA", $"Reclassement de {entry.Numero} ligne #{lineId} vers compte {newAccount.Numero} (Nouvelle écriture : {replacementEntry.Numero}) par #{userId}.");
            return (originalEntry, replacementEntry);
        }
    }
}
