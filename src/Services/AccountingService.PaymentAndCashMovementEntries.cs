/*
 * Posts double-entry journal entries for customer payments and cash-register movements, and gives
 * balance start dates taken from closed fiscal years. Both posting methods take the same path:
 * return null for non-positive or excluded input, check the date lock, return null if the source
 * is already posted, find or open the fiscal year, build a two-line entry, check that it balances,
 * then add it to the context without saving. Counterpart accounts come from settings, fixed
 * numbers or accounts created on demand. A missing counterpart flags the entry for
 * reclassification.
 */
using System.Threading.Tasks;
using System.Linq;
using System;
using System.Text.Json;
using CommunityToolkit.Mvvm.Messaging;
using Mon_Gestionnaire_Pro.Common;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services
{
    public static partial class AccountingService
    {
        /// <summary>
        /// Returns the first day after the closed fiscal year that precedes the period containing
        /// asOfDate, or DateTime.MinValue when there is none, meaning no lower bound. If closed
        /// years A then B follow each other and asOfDate falls inside B, the result is the day
        /// after A ends, so B itself stays inside the range. If asOfDate falls after B, the result
        /// is the day after B ends.
        /// </summary>
        internal static async Task<DateTime> GetBalanceMinDateAsync(AppDbContext db, DateTime asOfDate)
        {
            // Drops the time part so boundary dates compare by whole day.
            var targetDate = asOfDate.Date;
            // When closed years overlap the date, the one starting latest is taken.
            var closedCovering = await db.FiscalYears.AsNoTracking().Where(f => f.Statut == "Cloture" && f.DateDebut <= targetDate && f.DateFin >= targetDate).OrderByDescending(f => f.DateDebut).FirstOrDefaultAsync();
            // Looks for the closed year ending before the covering year starts; the property
            // pattern binds it as prev only when it is not null.
            if (closedCovering != null) return await db.FiscalYears.AsNoTracking().Where(f => f.Statut == "Cloture" && f.DateFin < closedCovering.DateDebut.Date).OrderByDescending(f => f.DateFin).FirstOrDefaultAsync() is { } prev ? prev.DateFin.Date.AddDays(1) : DateTime.MinValue;
            // asOfDate is not inside a closed year, so the latest closed year ending strictly
            // before it sets the start.
            var lastClosed = await db.FiscalYears.AsNoTracking().Where(f => f.Statut == "Cloture" && f.DateFin < targetDate).OrderByDescending(f => f.DateFin).FirstOrDefaultAsync();
            return lastClosed != null ? lastClosed.DateFin.Date.AddDays(1) : DateTime.MinValue;
        }

        /// <summary>
        /// Same rule without a reference date: the day after the end of the latest closed year.
        /// </summary>
        internal static async Task<DateTime> GetLatestBalanceMinDateAsync(AppDbContext db)
        {
            var lastClosed = await db.FiscalYears.AsNoTracking().Where(f => f.Statut == "Cloture").OrderByDescending(f => f.DateFin).FirstOrDefaultAsync();
            return lastClosed != null ? lastClosed.DateFin.Date.AddDays(1) : DateTime.MinValue;
        }

        /// <summary>
        /// Uses the configured number, trimmed, or the default when blank. It returns the matching
        /// account or creates it as an active system account.
        /// </summary>
        private static async Task<Account> ResolveOrCreateSyscohadaAccountAsync(AppDbContext db, string configuredNumero, string defaultNumero, string defaultLibelle, int classe, string sensNormal)
        {
            var numero = string.IsNullOrWhiteSpace(configuredNumero) ? defaultNumero : configuredNumero.Trim();
            // Local is searched first so that an account added earlier in this context but not yet
            // saved is reused rather than duplicated.
            var acc = db.Accounts.Local.FirstOrDefault(a => a.Numero == numero) ?? await db.Accounts.FirstOrDefaultAsync(a => a.Numero == numero);
            if (acc != null) return acc;

            acc = new Account
            {
                Numero = numero, Libelle = defaultLibelle, Classe = classe, SensNormal = sensNormal, Type = "Autre", Actif = true, EstSysteme = true
            };
            db.Accounts.Add(acc);
            // Saving here gives the new account its Id before callers put acc.Id on journal lines.
            // This call also writes every other pending change in the context.
            await db.SaveChangesAsync();
            return acc;
        }

        /// <summary>
        /// Records a payment as a debit to the treasury account and a credit to the customer
        /// account for the same rounded amount. Returns null for non-positive amounts, for the
        /// "Avoir client" mode (compared ignoring case) and for payments already posted. The entry
        /// is added to the context but not saved.
        /// </summary>
        public static async Task<JournalEntry?> PostPaymentEntryAsync(Payment payment, Customer? customer, string invoiceNumero, AppDbContext db, int? userId, string source = "Paiement")
        {
            if (payment.Montant <= 0 || string.Equals(payment.Mode, "Avoir client", StringComparison.OrdinalIgnoreCase)) return null;

            AssertDateNotLocked(payment.Date, db);

            // Keeps posting idempotent: a second call for the same payment Id adds nothing.
            var exists = await HasEntryForSourceAsync("Payment", payment.Id, db);
            if (exists) return null;

            var fy = await EnsureOpenFiscalYearAsync(payment.Date, db);
            var settings = await GetSettingsAsync(db);

            // The treasury account, journal code and expected account number all depend on the
            // payment mode and optional treasury account.
            var (treasuryAcc, journalCode, targetAccountNumero) = await ResolveTreasuryAsync(db, payment.Mode, settings, payment.TreasuryAccountId);
            var acc411 = await db.Accounts.FirstOrDefaultAsync(a => a.Numero == settings.CompteClient);
            
            if (treasuryAcc == null || acc411 == null)
                throw new InvalidOperationException($"Compte de trésorerie ({targetAccountNumero}) ou compte client introuvable.");

            // Math.Round with no mode rounds to even at zero decimals, so 1500.5 gives 1500 and
            // 1501.5 gives 1502. Both lines use this value, so the entry stays balanced.
            var montant = Math.Round(payment.Montant);
            var entryNumero = AppDbContext.GetNextJournalEntryNumber(db, fy.Id, payment.Date.Year);
            // A payment without a customer is labelled as a walk-in sale on the client line.
            var clientNom = customer?.Nom ?? "Client comptant";
            
            var entry = new JournalEntry
            {
                Numero = entryNumero,
                Date = payment.Date,
                JournalCode = journalCode,
                Piece = !string.IsNullOrWhiteSpace(payment.Reference) ? payment.Reference.Trim() : invoiceNumero,
                Libelle = $"Règlement {payment.Mode} — Facture {invoiceNumero} ({clientNom})",
                FiscalYearId = fy.Id,
                Source = source,
                SourceType = "Payment",
                SourceId = payment.Id,
                CreeParUserId = await ResolveValidUserIdAsync(userId ?? payment.UserId, db),
                DateCreation = DateTime.Now
            };

            entry.Lines.Add(new JournalLine
            {
                AccountId = treasuryAcc.Id,
                Libelle = $"Encaissement {payment.Mode} ({invoiceNumero})",
                Debit = montant,
                Credit = 0m
            });
            // The client line carries the third-party fields so customer ledgers can pick it up;
            // TiersId stays null for walk-in payments.
            entry.Lines.Add(new JournalLine
            {
                AccountId = acc411.Id,
                TiersType = "Client",
                TiersId = customer?.Id,
                TiersNom = clientNom,
                Libelle = "Règlement client " + clientNom,
                Debit = 0m,
                Credit = montant
            });

            // Checks the balance before the entry is tracked, so an unbalanced entry is never
            // added.
            ValidateEntryBalance(entry);
            db.JournalEntries.Add(entry);
            return entry;
        }

        /// <summary>
        /// Posts a cash movement against the cash account. "Sortie" credits cash and debits a
        /// counterpart chosen by Motif. Any other Type debits cash and credits a counterpart.
        /// Movements with a SourceType, non-positive amounts and movements already posted return
        /// null.
        /// </summary>
        public static async Task<JournalEntry?> PostCashMovementEntryAsync(CashMovement movement, string sessionNumero, AppDbContext db, int? userId, string source = "MouvementCaisse")
        {
            if (movement.Montant <= 0) return null;
            if (!string.IsNullOrEmpty(movement.SourceType)) return null;

            AssertDateNotLocked(movement.Date, db);
            var exists = await HasEntryForSourceAsync("CashMovement", movement.Id, db);
            if (exists) return null;

            var fy = await EnsureOpenFiscalYearAsync(movement.Date, db);
            var settings = await GetSettingsAsync(db);
            var acc571 = await db.Accounts.FirstOrDefaultAsync(a => a.Numero == settings.CompteCaisse) ?? throw new InvalidOperationException("Compte de caisse (571) introuvable dans le plan comptable.");

            var montant = Math.Round(movement.Montant);
            var entryNumero = AppDbContext.GetNextJournalEntryNumber(db, fy.Id, movement.Date.Year);

            var entry = new JournalEntry
            {
                Numero = entryNumero,
                Date = movement.Date,
                JournalCode = "CAI",
                Piece = sessionNumero,
                Libelle = $"Caisse : {movement.Libelle} ({movement.Motif})",
                FiscalYearId = fy.Id,
                Source = source,
                SourceType = "CashMovement",
                SourceId = movement.Id,
                CreeParUserId = await ResolveValidUserIdAsync(userId ?? movement.UserId, db),
                DateCreation = DateTime.Now
            };

            // Only the exact value "Sortie" is an outflow; every other Type, including null, goes
            // to the inflow branch.
            if (movement.Type == "Sortie")
            {
                var credit571 = new JournalLine { AccountId = acc571.Id, Libelle = "Sortie caisse : " + movement.Libelle, Debit = 0m, Credit = montant };
                Account? debitAcc = null;
                bool reclasser = false;

                if (movement.Motif == "Dépense")
                {
                    // The expense category is used as an account number, defaulting to 658. An
                    // unknown number also falls back to 658.
                    var codeCompte = !string.IsNullOrWhiteSpace(movement.CategorieDepense) ? movement.CategorieDepense.Trim() : "658";
                    debitAcc = await db.Accounts.FirstOrDefaultAsync(a => a.Numero == codeCompte) ?? await db.Accounts.FirstOrDefaultAsync(a => a.Numero == "658");
                }
                else if (movement.Motif == "Retrait du propriétaire")
                    debitAcc = await db.Accounts.FirstOrDefaultAsync(a => a.Numero == settings.CompteRetraitProprietaire);
                else if (movement.Motif == "Dépôt en banque")
                    debitAcc = await db.Accounts.FirstOrDefaultAsync(a => a.Numero == settings.CompteBanque);
                else if (movement.Motif == "Dégagement coffre")
                {
                    var numero = string.IsNullOrWhiteSpace(AppConfig.SafeTreasuryAccountNumber) ? "572" : AppConfig.SafeTreasuryAccountNumber.Trim();
                    // The label is only used if the account has to be created.
                    var libelle = numero == "585" ? "Virements internes (Coffre)" : "Coffre-fort / Caisse secondaire";
                    debitAcc = await ResolveOrCreateSyscohadaAccountAsync(db, numero, "572", libelle, 5, "Debit");
                }
                else if (movement.Motif == "Remboursement d'acompte")
                    debitAcc = await ResolveOrCreateSyscohadaAccountAsync(db, settings.CompteAvancesClients, "4191", "Clients, avances et acomptes reçus", 4, "Credit");
                else if (movement.Motif == "Déconsignation emballage")
                    debitAcc = await ResolveOrCreateSyscohadaAccountAsync(db, settings.CompteEmballagesConsignes, "4194", "Clients, dettes pour emballages et matériels consignés", 4, "Credit");
                else
                {
                    // An unrecognised motif goes to the configured debit suspense account and is
                    // flagged for reclassification.
                    debitAcc = await db.Accounts.FirstOrDefaultAsync(a => a.Numero == settings.CompteAttenteDebiteur);
                    reclasser = true;
                }

                if (debitAcc == null)
                {
                    // The last fallback is the cash account itself. Then both lines hit the same
                    // account and cancel out, but the entry still passes the balance check.
                    debitAcc = await db.Accounts.FirstOrDefaultAsync(a => a.Numero == "4711") ?? acc571;
                    reclasser = true;
                }

                entry.AReclasser = reclasser;
                // A customer is only loaded for refunds of advances and packaging deposits, and
                // only when the movement names one.
                var customer = (movement.Motif == "Remboursement d'acompte" || movement.Motif == "Déconsignation emballage") && movement.CustomerId != null ? await db.Customers.FindAsync(movement.CustomerId.Value) : null;

                entry.Lines.Add(new JournalLine
                {
                    AccountId = debitAcc.Id,
                    TiersType = customer != null ? "Client" : null,
                    TiersId = customer?.Id,
                    TiersNom = customer?.Nom,
                    Libelle = movement.Libelle,
                    Debit = montant,
                    Credit = 0m
                });
                // The debit line is added before the cash credit so the order stays debit then
                // credit.
                entry.Lines.Add(credit571);
            }
            else
            {
                var debit571 = new JournalLine { AccountId = acc571.Id, Libelle = "Entrée caisse : " + movement.Libelle, Debit = montant, Credit = 0m };
                Account? creditAcc = null;
                bool reclasser = false;

                if (movement.Motif == "Apport")
                    creditAcc = await db.Accounts.FirstOrDefaultAsync(a => a.Numero == settings.CompteApportExploitant);
                else if (movement.Motif == "Acompte client")
                    creditAcc = await ResolveOrCreateSyscohadaAccountAsync(db, settings.CompteAvancesClients, "4191", "Clients, avances et acomptes reçus", 4, "Credit");
                else
                {
                    // An unrecognised inflow motif goes to the configured credit suspense account
                    // and is flagged for reclassification.
                    creditAcc = await db.Accounts.FirstOrDefaultAsync(a => a.Numero == settings.CompteAttenteCrediteur);
                    reclasser = true;
                }

                if (creditAcc == null)
                {
                    // Same fallback chain as for outflows: 4721, then the cash account.
                    creditAcc = await db.Accounts.FirstOrDefaultAsync(a => a.Numero == "4721") ?? acc571;
                    reclasser = true;
                }

                entry.AReclasser = reclasser;
                entry.Lines.Add(debit571);

                // Customer details are attached only for client advances that name a customer.
                var customer2 = movement.Motif == "Acompte client" && movement.CustomerId != null ? await db.Customers.FindAsync(movement.CustomerId.Value) : null;
                entry.Lines.Add(new JournalLine
                {
                    AccountId = creditAcc.Id,
                    TiersType = customer2 != null ? "Client" : null,
                    TiersId = customer2?.Id,
                    TiersNom = customer2?.Nom,
                    Libelle = movement.Libelle,
                    Debit = 0m,
                    Credit = montant
                });
            }

            ValidateEntryBalance(entry);
            db.JournalEntries.Add(entry);
            return entry;
        }

        /// <summary>
        /// Requires at least two lines, equal debit and credit totals, and one positive side per
        /// line. For example, debits of 1000 against credits of 999 fail with a gap of 1.
        /// </summary>
        private static void ValidateEntryBalance(JournalEntry entry)
        {
            if (entry.Lines.Count < 2) throw new InvalidOperationException($"L'écriture {entry.Numero} doit comporter au moins 2 lignes.");
            var totalDebit = entry.Lines.Sum(l => l.Debit);
            var totalCredit = entry.Lines.Sum(l => l.Credit);
            // Totals are compared exactly with no tolerance, so callers round amounts before
            // building the lines.
            if (totalDebit != totalCredit) throw new InvalidOperationException($"L'écriture {entry.Numero} n'est pas équilibrée (Total Débit = {totalDebit}, Total Crédit = {totalCredit}, Écart = {Math.Abs(totalDebit - totalCredit)}).");
            foreach (var line in entry.Lines)
            {
                // A line cannot carry both a debit and a credit.
                if (line.Debit > 0 && line.Credit > 0) throw new InvalidOperationException("Une ligne d'écriture ne peut pas comporter à la fois un débit et un crédit.");
                // A line with zero or negative amounts on both sides is rejected, which also
                // covers zero amounts.
                if (line.Debit <= 0 && line.Credit <= 0) throw new InvalidOperationException("Chaque ligne d'écriture doit comporter soit un débit soit un crédit non nul.");
            }
        }
    }
}
