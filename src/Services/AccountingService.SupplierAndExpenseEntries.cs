/*
 * Builds balanced double-entry journal entries for supplier payments, expenses, supplier credit
 * notes, supplier refunds and initial stock. Each method follows the same path: return null for a
 * non-positive amount, check the date lock, return null if an entry already exists for the source
 * type and id, resolve the open fiscal year and the settings, look up the accounts, and build
 * lines from rounded amounts. Each then checks the balance and adds the entry to the AppDbContext
 * passed in without saving it, so the caller's SaveChangesAsync must follow.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Moteur d'écritures comptables en partie double.
///
/// Les méthodes <c>PostXxxAsync</c> ne sauvegardent PAS : elles ajoutent l'écriture au
/// <see cref="AppDbContext.JournalEntries"/> et laissent l'appelant faire
/// <c>SaveChangesAsync</c>. Ainsi l'écriture commit avec le document dans la même
/// transaction atomique.
/// </summary>
public static partial class AccountingService
{
    /// <summary>
    /// Comptabilise un règlement fournisseur.
    /// Débit 401 (Fournisseur) / Crédit 5xx (Trésorerie).
    /// </summary>
    public static async Task<JournalEntry?> PostSupplierPaymentEntryAsync(
        SupplierPayment payment,
        Supplier supplier,
        AppDbContext db,
        int? userId,
        string source = "ReglementFournisseur")
    {
        // A zero or negative amount produces no entry and no exception; callers must treat a null
        // result as "nothing posted".
        if (payment.Montant <= 0) return null;
        // Payments whose Mode is "CreditFournisseur" are never posted here, so they also return
        // null.
        if (payment.Mode == "CreditFournisseur") return null;

        // The lock check runs before the duplicate lookup and before any account or fiscal-year
        // work.
        AssertDateNotLocked(payment.Date, db);

        // Idempotence is keyed on the pair ("SupplierPayment", payment.Id), so posting the same
        // payment twice returns null the second time instead of duplicating it.
        if (await HasEntryForSourceAsync("SupplierPayment", payment.Id, db))
            return null;

        // The fiscal year comes from the payment date, and its Id feeds both FiscalYearId and the
        // entry numbering below.
        var fy = await EnsureOpenFiscalYearAsync(payment.Date, db);
        var settings = await GetSettingsAsync(db);

        // The supplier account is located by the number stored in settings, not by a fixed number.
        var acc401 = await db.Accounts.FirstOrDefaultAsync(a => a.Numero == settings.CompteFournisseur);

        // Trésorerie : compte choisi (TreasuryAccountId) hors espèces,
        // compte de caisse pour espèces.
        var treasury = payment.Mode == "Espèces"
            ? await db.Accounts.FirstOrDefaultAsync(a => a.Numero == settings.CompteCaisse)
            : await db.Accounts.FirstOrDefaultAsync(a => a.Id == payment.TreasuryAccountId);

        // Both accounts are required before anything is added to the context; otherwise
        // InvalidOperationException is thrown.
        if (acc401 == null || treasury == null)
            throw new InvalidOperationException(
                "Compte fournisseur (401) ou compte de trésorerie introuvable dans le plan comptable.");

        // Math.Round with no digits rounds half to even, so 1250.5 becomes 1250 and 1251.5 becomes
        // 1252; the same rounded value is used on both lines.
        var montant = Math.Round(payment.Montant);

        // The entry number depends on the fiscal year and the calendar year of the payment date,
        // and DateCreation uses local time.
        var entry = new JournalEntry
        {
            Numero = AppDbContext.GetNextJournalEntryNumber(db, fy.Id, payment.Date.Year),
            Date = payment.Date,
            JournalCode = SupplierPaymentMode.JournalCode(payment.Mode),
            Piece = payment.Numero,
            Libelle = $"Règlement fournisseur {payment.Numero} — {supplier.Name} ({payment.ModeDisplay})",
            FiscalYearId = fy.Id,
            Source = source,
            SourceType = "SupplierPayment",
            SourceId = payment.Id,
            CreeParUserId = await ResolveValidUserIdAsync(userId ?? payment.UserId, db),
            DateCreation = DateTime.Now,
        };

        // Debit the supplier account with third-party details, so the payment reduces that
        // supplier's balance.
        entry.Lines.Add(new JournalLine
        {
            AccountId = acc401.Id,
            TiersType = "Fournisseur",
            TiersId = supplier.Id,
            TiersNom = supplier.Name,
            Libelle = $"Règlement {payment.Numero} — {supplier.Name}",
            Debit = montant,
            Credit = 0,
        });
        // The credit to treasury uses the same rounded amount as the debit, so the two lines
        // balance by construction.
        entry.Lines.Add(new JournalLine
        {
            AccountId = treasury.Id,
            Libelle = $"Règlement {payment.Numero} ({payment.ModeDisplay})",
            Debit = 0,
            Credit = montant,
        });

        // The balance check happens before Add, so an entry that fails it is never tracked by the
        // context.
        ValidateEntryBalance(entry);
        db.JournalEntries.Add(entry);
        return entry;
    }

    /// <summary>
    /// Comptabilise une dépense : débit charge (HT) + TVA récupérable,
    /// crédit trésorerie, ou fournisseur (401) si la dépense est à payer.
    /// </summary>
    public static async Task<JournalEntry?> PostExpenseEntryAsync(
        Expense expense,
        AppDbContext db,
        int? userId,
        string source = "Depense")
    {
        // Only MontantTTC is checked here; MontantHT is not tested before use.
        if (expense.MontantTTC <= 0) return null;

        AssertDateNotLocked(expense.Date, db);

        if (await HasEntryForSourceAsync("Expense", expense.Id, db))
            return null;

        var fy = await EnsureOpenFiscalYearAsync(expense.Date, db);
        var settings = await GetSettingsAsync(db);

        // The category's account is loaded eagerly; a missing category or a category without an
        // account both throw.
        var category = await db.ExpenseCategories.Include(c => c.Account)
            .FirstOrDefaultAsync(c => c.Id == expense.CategoryId);
        var chargeAcc = category?.Account
            ?? throw new InvalidOperationException("Compte de charge de la catégorie de dépense introuvable.");

        // FindAsync can return null for an unknown id, in which case the beneficiary name falls
        // back to NomBeneficiaire.
        var supplier = expense.SupplierId.HasValue
            ? await db.Suppliers.FindAsync(expense.SupplierId.Value)
            : null;
        var beneficiaire = supplier?.Name ?? expense.NomBeneficiaire;
        var isAPayer = expense.ModeReglement == "APayer";

        string journalCode;
        Account? creditAcc;

        // Three cases: "APayer" credits the supplier account in journal AC, "Espèces" credits the
        // cash account in journal CAI, and any other mode credits TreasuryAccountId with the
        // journal given by SupplierPaymentMode.
        if (isAPayer)
        {
            journalCode = "AC";
            creditAcc = await db.Accounts.FirstOrDefaultAsync(
                a => a.Numero == settings.CompteFournisseur);
        }
        else if (expense.ModeReglement == "Espèces")
        {
            journalCode = "CAI";
            creditAcc = await db.Accounts.FirstOrDefaultAsync(
                a => a.Numero == settings.CompteCaisse);
        }
        else
        {
            journalCode = SupplierPaymentMode.JournalCode(expense.ModeReglement);
            creditAcc = await db.Accounts.FirstOrDefaultAsync(
                a => a.Id == expense.TreasuryAccountId);
        }

        // Whichever branch ran, a missing counterpart account stops the posting here.
        if (creditAcc == null)
            throw new InvalidOperationException(
                "Compte de contrepartie de la dépense introuvable dans le plan comptable.");

        // TTC and HT are rounded separately and VAT is their difference, so the lines still
        // balance. For example, TTC 11800.4 becomes 11800 and HT 10000.6 becomes 10001, which
        // gives VAT 799, and 10001 + 799 = 11800.
        var ttc = Math.Round(expense.MontantTTC);
        var ht  = Math.Round(expense.MontantHT);
        var tva = ttc - ht;

        var entry = new JournalEntry
        {
            Numero = AppDbContext.GetNextJournalEntryNumber(db, fy.Id, expense.Date.Year),
            Date = expense.Date,
            JournalCode = journalCode,
            Piece = expense.Numero,
            Libelle = string.IsNullOrWhiteSpace(beneficiaire)
                ? $"Dépense {expense.Numero} : {expense.Libelle}"
                : $"Dépense {expense.Numero} : {expense.Libelle} [{beneficiaire}]",
            FiscalYearId = fy.Id,
            Source = source,
            SourceType = "Expense",
            SourceId = expense.Id,
            CreeParUserId = await ResolveValidUserIdAsync(userId ?? expense.UserId, db),
            DateCreation = DateTime.Now,
        };

        // Débit charge (HT)
        entry.Lines.Add(new JournalLine
        {
            AccountId = chargeAcc.Id,
            Libelle = expense.Libelle,
            Debit = ht,
            Credit = 0,
        });
        // Débit TVA récupérable
        if (tva > 0)
        {
            // The deductible VAT account is only looked up when there is VAT, so its absence only
            // matters for taxed expenses.
            var tvaAcc = await db.Accounts.FirstOrDefaultAsync(
                a => a.Numero == settings.CompteTvaDeductible)
                ?? throw new InvalidOperationException(
                    "Compte de TVA récupérable (4452) introuvable dans le plan comptable.");
            // The format G29 drops trailing zeros from the decimal rate, so 18.00 prints as "18".
            entry.Lines.Add(new JournalLine
            {
                AccountId = tvaAcc.Id,
                Libelle = $"TVA récupérable {expense.TauxTVA:G29} % sur {expense.Libelle}",
                Debit = tva,
                Credit = 0,
            });
        }
        // Crédit trésorerie ou fournisseur
        entry.Lines.Add(new JournalLine
        {
            AccountId = creditAcc.Id,
            TiersType = isAPayer ? "Fournisseur" : null,
            TiersId   = isAPayer ? supplier?.Id : null,
            TiersNom  = isAPayer ? supplier?.Name : null,
            Libelle   = isAPayer
                ? $"Facture {expense.Numero} — {beneficiaire}"
                : $"Règlement {expense.Numero} ({expense.ModeDisplay})",
            Debit = 0,
            Credit = ttc,
        });

        // The charge and VAT debits must equal the TTC credit at this point.
        ValidateEntryBalance(entry);
        db.JournalEntries.Add(entry);
        return entry;
    }

    /// <summary>
    /// Comptabilise un avoir fournisseur (retour de marchandises).
    /// Débit 401 Fournisseur / Crédit 6011 Achats + Crédit TVA récupérable annulée.
    /// </summary>
    public static async Task<JournalEntry?> PostSupplierCreditNoteEntryAsync(
        SupplierCreditNote creditNote,
        Supplier supplier,
        AppDbContext db,
        int? userId,
        string source = "AvoirFournisseur")
    {
        // Only TotalTTC gates the posting; zero parts are handled line by line below.
        if (creditNote.TotalTTC <= 0) return null;

        AssertDateNotLocked(creditNote.Date, db);

        if (await HasEntryForSourceAsync("SupplierCreditNote", creditNote.Id, db))
            return null;

        var fy = await EnsureOpenFiscalYearAsync(creditNote.Date, db);
        var settings = await GetSettingsAsync(db);

        // The supplier and purchases accounts are both required up front, even when the HT part
        // rounds to zero.
        var acc401 = await db.Accounts.FirstOrDefaultAsync(a => a.Numero == settings.CompteFournisseur);
        var acc6011 = await db.Accounts.FirstOrDefaultAsync(a => a.Numero == settings.CompteAchats);

        if (acc401 == null || acc6011 == null)
            throw new InvalidOperationException(
                "Compte d'achats (6011) ou compte fournisseur (401) introuvable.");

        // VAT is derived the same way as for expenses. For example, TTC 5900 and HT 5000 give VAT
        // 900, so the 5900 debit matches the credits of 5000 and 900.
        var ttc = Math.Round(creditNote.TotalTTC);
        var ht  = Math.Round(creditNote.TotalHT);
        var tva = ttc - ht;

        // The supplier's own number becomes the Piece, while the internal Numero appears only in
        // the labels.
        var entry = new JournalEntry
        {
            Numero = AppDbContext.GetNextJournalEntryNumber(db, fy.Id, creditNote.Date.Year),
            Date = creditNote.Date,
            JournalCode = "AC",
            Piece = creditNote.NumeroFournisseur,
            Libelle = $"Avoir fournisseur {creditNote.Numero} (n° {creditNote.NumeroFournisseur}) — {supplier.Name}",
            FiscalYearId = fy.Id,
            Source = source,
            SourceType = "SupplierCreditNote",
            SourceId = creditNote.Id,
            CreeParUserId = await ResolveValidUserIdAsync(userId ?? creditNote.UserId, db),
            DateCreation = DateTime.Now,
        };

        // Ligne 1 — DÉBIT compte 401 Fournisseurs (annulation de la dette)
        entry.Lines.Add(new JournalLine
        {
            AccountId = acc401.Id,
            TiersType = "Fournisseur",
            TiersId = supplier.Id,
            TiersNom = supplier.Name,
            Libelle = $"Avoir {creditNote.NumeroFournisseur} — {supplier.Name}",
            Debit = ttc,
            Credit = 0,
        });

        // Ligne 2 — CRÉDIT compte 6011 Achats (retour marchandises)
        if (ht > 0)
        {
            // Added only when HT is positive, so no zero-value purchases line is written.
            entry.Lines.Add(new JournalLine
            {
                AccountId = acc6011.Id,
                Libelle = $"Retour de marchandises {creditNote.Numero}",
                Debit = 0,
                Credit = ht,
            });
        }

        // Ligne 3 — CRÉDIT compte de TVA récupérable annulée
        if (tva > 0)
        {
            // As with expenses, the VAT account is only required when the credit note carries VAT.
            var tvaAcc = await db.Accounts.FirstOrDefaultAsync(
                a => a.Numero == settings.CompteTvaDeductible)
                ?? throw new InvalidOperationException(
                    "Compte de TVA récupérable (4452) introuvable dans le plan comptable.");
            entry.Lines.Add(new JournalLine
            {
                AccountId = tvaAcc.Id,
                Libelle = $"TVA récupérable annulée {creditNote.Numero}",
                Debit = 0,
                Credit = tva,
            });
        }

        // The single 401 debit must equal the sum of the purchases and VAT credits.
        ValidateEntryBalance(entry);
        db.JournalEntries.Add(entry);
        return entry;
    }

    /// <summary>
    /// Comptabilise un remboursement reçu du fournisseur.
    /// Débit 5xxx Trésorerie / Crédit 401 Fournisseur.
    /// </summary>
    public static async Task<JournalEntry?> PostSupplierRefundEntryAsync(
        SupplierRefundReceived refund,
        Supplier supplier,
        AppDbContext db,
        int? userId,
        string source = "RemboursementFournisseur")
    {
        // A non-positive refund amount returns null without any check or lookup.
        if (refund.Montant <= 0) return null;

        AssertDateNotLocked(refund.Date, db);

        // The source type is "SupplierRefund", and duplicates are detected by that string together
        // with refund.Id.
        if (await HasEntryForSourceAsync("SupplierRefund", refund.Id, db))
            return null;

        var fy = await EnsureOpenFiscalYearAsync(refund.Date, db);
        var settings = await GetSettingsAsync(db);

        var acc401 = await db.Accounts.FirstOrDefaultAsync(a => a.Numero == settings.CompteFournisseur);
        // Unlike supplier payments, the treasury account always comes from TreasuryAccountId,
        // whatever the mode.
        var treasury = await db.Accounts.FirstOrDefaultAsync(a => a.Id == refund.TreasuryAccountId);

        if (acc401 == null || treasury == null)
            throw new InvalidOperationException(
                "Compte fournisseur (401) ou compte de trésorerie introuvable dans le plan comptable.");

        // Rounded once, so the debit and credit below are identical.
        var montant = Math.Round(refund.Montant);

        var entry = new JournalEntry
        {
            Numero = AppDbContext.GetNextJournalEntryNumber(db, fy.Id, refund.Date.Year),
            Date = refund.Date,
            JournalCode = SupplierPaymentMode.JournalCode(refund.Mode),
            Piece = refund.Numero,
            Libelle = $"Remboursement fournisseur {refund.Numero} — {supplier.Name} ({refund.ModeDisplay})",
            FiscalYearId = fy.Id,
            Source = source,
            SourceType = "SupplierRefund",
            SourceId = refund.Id,
            CreeParUserId = await ResolveValidUserIdAsync(userId ?? refund.UserId, db),
            DateCreation = DateTime.Now,
        };

        // Ligne 1 — DÉBIT compte 5xxx Trésorerie (rentrée d'argent)
        entry.Lines.Add(new JournalLine
        {
            AccountId = treasury.Id,
            Libelle = $"Remboursement {refund.Numero} ({refund.ModeDisplay})",
            Debit = montant,
            Credit = 0,
        });

        // Ligne 2 — CRÉDIT compte 401 Fournisseurs (diminution de créance)
        entry.Lines.Add(new JournalLine
        {
            AccountId = acc401.Id,
            TiersType = "Fournisseur",
            TiersId = supplier.Id,
            TiersNom = supplier.Name,
            Libelle = $"Remboursement {refund.Numero} — {supplier.Name}",
            Debit = 0,
            Credit = montant,
        });

        // This check happens before the entry is added, as in the other methods.
        ValidateEntryBalance(entry);
        db.JournalEntries.Add(entry);
        return entry;
    }

    /// <summary>
    /// Comptabilise un stock initial : débit 311 (Marchandises) / crédit du compte d'attente
    /// <c>CompteAttenteCrediteur</c> des réglages (à défaut 4721).
    /// </summary>
    public static async Task<JournalEntry?> PostInitialStockEntryAsync(
        Product product,
        decimal quantity,
        decimal unitCost,
        DateTime date,
        AppDbContext db,
        int? userId,
        string? sourceType = null,
        int? sourceId = null,
        string? label = null,
        string? piece = null)
    {
        // The value is computed and rounded before any check. For example, quantity 2.5 at unit
        // cost 1999 gives 4997.5, which rounds half to even to 4998.
        var amount = Math.Round(quantity * unitCost);
        if (amount <= 0) return null;

        // With no explicit source, the key defaults to InitialStockSourceType and the product Id,
        // which allows one default initial-stock entry per product.
        var type = sourceType ?? InitialStockSourceType;
        var id = sourceId ?? product.Id;
        var name = label ?? product.Name;
        var reference = piece ?? product.Reference;

        // The lock check uses the given date, not any date stored on the product.
        AssertDateNotLocked(date, db);

        // Idempotence par couple (type, id).
        if (await HasEntryForSourceAsync(type, id, db))
            return null;

        var fy = await EnsureOpenFiscalYearAsync(date, db);
        var settings = await GetSettingsAsync(db);

        // The merchandise account number is fixed as "311" rather than read from settings.
        var acc311 = await db.Accounts.FirstOrDefaultAsync(a => a.Numero == "311")
            ?? throw new InvalidOperationException("Le compte 311 (Marchandises) est absent du plan comptable.");

        // Falls back from the settings account to "4721", and only if both are absent does it
        // throw, naming the settings number.
        var counterpart = await db.Accounts.FirstOrDefaultAsync(a => a.Numero == settings.CompteAttenteCrediteur)
            // Recours : compte 4721.
            ?? await db.Accounts.FirstOrDefaultAsync(a => a.Numero == "4721")
            ?? throw new InvalidOperationException(
                $"Le compte d'attente {settings.CompteAttenteCrediteur} est absent du plan comptable.");

        // The journal is always "OD" and the Source is always "Manuelle"; the creator comes only
        // from userId, with no fallback from the product.
        var entry = new JournalEntry
        {
            Numero = AppDbContext.GetNextJournalEntryNumber(db, fy.Id, date.Year),
            Date = date,
            JournalCode = "OD",
            Piece = reference,
            Libelle = $"Stock initial — {name} ({Common.Qty.Format(quantity)} × {unitCost:N0})",
            FiscalYearId = fy.Id,
            Source = "Manuelle",
            SourceType = type,
            SourceId = id,
            CreeParUserId = await ResolveValidUserIdAsync(userId, db),
            DateCreation = DateTime.Now,
        };

        // The stock account is debited with the rounded value.
        entry.Lines.Add(new JournalLine
        {
            AccountId = acc311.Id,
            Libelle = "Stock initial " + reference,
            Debit = amount,
            Credit = 0,
        });
        // The same amount is credited to the waiting account, so the entry balances.
        entry.Lines.Add(new JournalLine
        {
            AccountId = counterpart.Id,
            Libelle = "Stock initial " + reference + " — contrepartie à valider par l'expert-comptable",
            Debit = 0,
            Credit = amount,
        });

        // Validated before being tracked; as elsewhere, saving is left to the caller.
        ValidateEntryBalance(entry);
        db.JournalEntries.Add(entry);
        return entry;
    }
}
