/*
 * Records a VAT payment as a balanced two-line journal entry. After permission, lock-date and
 * treasury-account checks, the amount is rounded and capped by the credit balance of account 4441.
 * Then 4441 is debited and the treasury account credited for the same amount. A caller-supplied
 * context is used as is and left open; otherwise one is created and disposed here. A successful
 * save is followed by a cloud catalog sync request and a log line.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Cloud;

namespace Mon_Gestionnaire_Pro.Services
{
    public static partial class AccountingService
    {
        /// <summary>
        /// Enregistre le paiement de la TVA due (4441) depuis un compte de trésorerie.
        /// </summary>
        public static async Task<JournalEntry> RecordTvaPaymentAsync(int userId, DateTime date, int treasuryAccountId, decimal montant, string? reference, AppDbContext? existingDb = null)
        {
            // isLocal marks whether this method owns the context, which decides disposal in the
            // finally block.
            bool isLocal = existingDb == null;
            var db = existingDb ?? new AppDbContext();
            try
            {
                var user = await db.Users.FindAsync(userId);
                // An unknown user id is not refused here; only a found user without CanPayVat is
                // rejected.
                if (user != null && !user.CanPayVat)
                    throw new UnauthorizedAccessException("Vous n'avez pas l'autorisation d'enregistrer le paiement de la TVA.");

                AssertDateNotLocked(date, db);

                var treasury = await db.Accounts.FindAsync(treasuryAccountId);
                // Only active class-5 accounts other than 571 pass, so a bank account is accepted
                // while cash account 571 throws.
                if (treasury == null || !treasury.Actif || treasury.Classe != 5 || treasury.Numero == "571")
                    throw new InvalidOperationException("Le paiement de la TVA doit être effectué depuis un compte de trésorerie actif (banque ou Mobile Money, jamais la caisse 571).");

                // Math.Round defaults to rounding midpoints to even, so 1500.5 becomes 1500 and
                // 1501.5 becomes 1502.
                montant = Math.Round(montant);

                var tvaAccount = await db.Accounts.FirstOrDefaultAsync(a => a.Numero == "4441");
                if (tvaAccount == null)
                    throw new InvalidOperationException("Compte 4441 (État, TVA due) introuvable.");

                // The 4441 balance only counts entries dated on or after the date
                // GetBalanceMinDateAsync returns for this payment date.
                var minDate4441 = await GetBalanceMinDateAsync(db, date);
                // Credit minus debit gives VAT still owed, e.g. 500000 credited and 200000 already
                // paid leaves 300000.
                var tvaBalance = await db.JournalLines
                    .Include(l => l.Entry)
                    .Include(l => l.Account)
                    .Where(l => l.Entry != null && l.Entry.Date >= minDate4441 && l.Account != null && l.Account.Numero == "4441")
                    .SumAsync(l => l.Credit - l.Debit);

                // A zero result after rounding (0.4 becomes 0) or any amount above the owed
                // balance is rejected.
                if (montant <= 0 || montant > tvaBalance)
                    throw new InvalidOperationException($"Le montant ({montant:N0}) doit être supérieur à zéro et inférieur ou égal au solde de TVA due ({tvaBalance:N0} FCFA).");

                var fiscalYear = await EnsureOpenFiscalYearAsync(date, db);

                // Mobile Money accounts, or numbers starting with 5212, post to journal MM; all
                // others post to BQ.
                var journalCode = treasury.Type == "MobileMoney" || treasury.Numero.StartsWith("5212") ? "MM" : "BQ";
                // Without a usable reference, the piece is PAI-TVA- followed by the date as year,
                // month and day digits.
                var pieceRef = string.IsNullOrWhiteSpace(reference) ? $"PAI-TVA-{date:yyyyMMdd}" : reference.Trim();

                var entry = new JournalEntry
                {
                    Numero = AppDbContext.GetNextJournalEntryNumber(db, fiscalYear.Id, date.Year),
                    Date = date,
                    JournalCode = journalCode,
                    Piece = pieceRef,
                    Libelle = $"Paiement TVA — {treasury.Libelle} (Réf : {pieceRef})",
                    FiscalYearId = fiscalYear.Id,
                    Source = "PaiementTva",
                    CreeParUserId = userId,
                    DateCreation = DateTime.Now
                };

                entry.Lines.Add(new JournalLine
                {
                    AccountId = tvaAccount.Id,
                    Libelle = $"Règlement TVA due {pieceRef}",
                    Debit = montant,
                    Credit = 0
                });
                entry.Lines.Add(new JournalLine
                {
                    AccountId = treasury.Id,
                    Libelle = $"Paiement TVA ({pieceRef})",
                    Debit = 0,
                    Credit = montant
                });

                // The balance check runs before Add, so an unbalanced entry is never tracked or
                // saved.
                ValidateEntryBalance(entry);
                db.JournalEntries.Add(entry);
                await db.SaveChangesAsync();
                // The sync request is only reached after SaveChangesAsync succeeds, since a failed
                // save throws past it.
                CloudSync.RequestCatalogSync(false);

                LoggerService.Log("COMPTA_TVA", $"Paiement de TVA de {montant:N0} FCFA enregistré (Écriture {entry.Numero}) sur {treasury.Libelle} par #{userId}");
                return entry;
            }
            finally
            {
                // Disposal runs even when a check throws, but only for a context created by this
                // method.
                if (isLocal) await db.DisposeAsync();
            }
        }
    }
}
