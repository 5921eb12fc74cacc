/*
 * Records a cash-register closing discrepancy as a two-line journal entry in the CAI journal. The
 * first method only forwards to the second. The second rounds the session's gap and skips it when
 * it is zero or already posted. It then fixes the date and an open fiscal year and looks up the
 * cash account and 658 or 758 according to the sign. The entry is checked for balance and added to
 * the context without saving, so the caller must save changes.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services;

public static partial class AccountingService
{
    /// <summary>Écriture d'écart de caisse à la clôture (nom utilisé par CashRegisterService).</summary>
    public static Task<JournalEntry?> PostCashCloseDifferenceEntryAsync(CashSession session, AppDbContext db, int? userId = null)
        => TryGenerateCashClosureEcartJournalAsync(session, db, userId);

    /// <summary>
    /// Journal d'un écart de caisse détecté à la clôture. Ecart &lt; 0 (manquant) →
    /// débit 658 (Charges sur opérations exceptionnelles). Ecart &gt; 0 (excédent) → crédit 758 (Produits
    /// exceptionnels). Contrepartie sur le compte de caisse. Ecart nul ou journal déjà généré → null.
    /// </summary>
    public static async Task<JournalEntry?> TryGenerateCashClosureEcartJournalAsync(
        CashSession session, AppDbContext db, int? userId = null)
    {
        // Rounds to a whole unit with the default to-even midpoint rule, so 0.4 gives 0 and no
        // entry, while 2.5 gives 2.
        decimal ecart = Math.Round(session.Ecart);
        if (ecart == 0) return null;

        // The key matches the SourceType and SourceId set below, which keeps repeated closes of
        // one session from posting twice.
        if (await HasEntryForSourceAsync("CashSessionEcart", session.Id, db)) return null;

        // An unclosed session falls back to the current time, which then drives the lock check,
        // the fiscal year and the entry number.
        DateTime entryDate = session.DateCloture ?? DateTime.Now;
        AssertDateNotLocked(entryDate, db);
        FiscalYear fiscalYear = await EnsureOpenFiscalYearAsync(entryDate, db);

        AccountingSetting settings = await GetSettingsAsync(db);

        Account caisse = await db.Accounts
            .FirstOrDefaultAsync(a => a.Numero == settings.CompteCaisse)
            ?? throw new InvalidOperationException("Compte de caisse (571) introuvable dans le plan comptable.");

        Account compteEcart = await db.Accounts
            .FirstOrDefaultAsync(a => a.Numero == (ecart < 0 ? "658" : "758"))
            ?? throw new InvalidOperationException(
                $"Compte {(ecart < 0 ? "658" : "758")} introuvable dans le plan comptable.");

        decimal montant = Math.Abs(ecart);
        string sens = ecart < 0 ? "Manquant" : "Excédent";
        string libelle = $"{sens} de caisse constaté à la clôture de {session.Numero}";

        // The entry number depends on both the fiscal year and the calendar year of entryDate.
        var entry = new JournalEntry
        {
            Numero = AppDbContext.GetNextJournalEntryNumber(db, fiscalYear.Id, entryDate.Year),
            Date = entryDate,
            JournalCode = "CAI",
            Piece = session.Numero,
            Libelle = libelle,
            FiscalYearId = fiscalYear.Id,
            Source = "ClotureCaisse",
            SourceType = "CashSessionEcart",
            SourceId = session.Id,
            CreeParUserId = await ResolveValidUserIdAsync(userId, db),
            DateCreation = DateTime.Now,
        };

        // Example: a gap of -3 debits 658 for 3 and credits cash for 3, while +3 debits cash and
        // credits 758.
        if (ecart < 0)
        {
            // Manquant : charge exceptionnelle
            entry.Lines.Add(new JournalLine { AccountId = compteEcart.Id, Libelle = libelle, Debit = montant, Credit = 0 });
            entry.Lines.Add(new JournalLine { AccountId = caisse.Id,      Libelle = libelle, Debit = 0,       Credit = montant });
        }
        else
        {
            // Excédent : produit exceptionnel
            entry.Lines.Add(new JournalLine { AccountId = caisse.Id,      Libelle = libelle, Debit = montant, Credit = 0 });
            entry.Lines.Add(new JournalLine { AccountId = compteEcart.Id, Libelle = libelle, Debit = 0,       Credit = montant });
        }

        ValidateEntryBalance(entry);
        // Only tracked here; nothing is persisted until the caller saves.
        db.JournalEntries.Add(entry);
        return entry;
    }
}
