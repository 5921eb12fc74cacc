/*
 * Records, cancels and categorises expenses through an AppDbContext that is either supplied by the
 * caller or created and disposed locally. CreateExpenseAsync validates the request and the user's
 * rights, then works inside a nestable transaction. There it resolves the category, supplier, open
 * fiscal year and either the cash session or the treasury account, saves the Expense, adds a cash
 * outflow for cash payments, posts the accounting entry and records a cloud outbox event before
 * committing. CancelExpenseAsync reverses the matching journal entry, returns cash to the drawer
 * for cash expenses and marks the expense "Annulee". PreviewEntryAsync shows the same debit/credit
 * split without writing, and both creation and preview get their amounts from ComputeAmounts.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Cloud;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>Enregistrement, annulation et catégories des dépenses (Espèces, Mobile Money, Banque, À payer).</summary>
public static class ExpenseService
{
    /// <summary>Répertoire des pièces justificatives copiées, sous DataDirectory.</summary>
    public static string JustificatifsDirectory => Path.Combine(AppConfig.DataDirectory, "justificatifs");

    /// <summary>Taux de TVA récupérable proposés : exonéré ou taux général.</summary>
    public static readonly decimal[] TauxTvaAutorises = [0m, 18m];

    /// <summary>TVA (arrondie au franc) et montant TTC d'un montant HT.</summary>
    public static (decimal Tva, decimal Ttc) ComputeAmounts(decimal montantHT, decimal tauxTVA)
    {
        // Math.Round with no mode rounds half to even, to the whole franc: 10 005 HT at 18 gives 1
        // 800.9, so VAT 1 801 and TTC 11 806, while 25 HT at 18 gives 4.5, which rounds to 4.
        var tva = Math.Round(montantHT * (tauxTVA / 100m));
        return (tva, montantHT + tva);
    }

    /// <summary>
    /// Only categories with Actif set are returned, untracked, with their charge account loaded and
    /// sorted by label.
    /// </summary>
    public static Task<List<ExpenseCategory>> GetActiveCategoriesAsync(AppDbContext db) =>
        db.ExpenseCategories.AsNoTracking().Include(c => c.Account)
            .Where(c => c.Actif).OrderBy(c => c.Libelle).ToListAsync();

    /// <summary>Libellé lisible du compte de contrepartie crédité selon le mode de règlement.</summary>
    private static string CreditAccountLabel(string mode) => mode switch
    {
        "Espèces" => "la caisse",
        "APayer" => "le compte fournisseur",
        _ => "le compte de trésorerie"
    };

    /// <summary>Aperçu, sans rien écrire en base, des écritures qui seraient créées par cette dépense :
    /// compte de charge débité (HT), TVA déductible débitée si présente, puis compte de contrepartie
    /// crédité du montant TTC.</summary>
    public static async Task<List<EntryPreviewLine>> PreviewEntryAsync(AppDbContext db, ExpenseRequest request)
    {
        // The settings supply the configured account numbers for the cash drawer, suppliers and
        // deductible VAT.
        var settings = await AccountingService.GetSettingsAsync(db);
        // A missing category does not throw here; the debit line falls back to a generic "Compte
        // de charge" label.
        var category = await db.ExpenseCategories.AsNoTracking().Include(c => c.Account)
            .FirstOrDefaultAsync(c => c.Id == request.CategoryId);

        // The preview accepts unvalidated input, so the HT amount is rounded first (1 500.6
        // becomes 1 501), whereas CreateExpenseAsync rejects any non-whole amount.
        var (tva, ttc) = ComputeAmounts(Math.Round(request.MontantHT), request.TauxTVA);

        // Cash and "APayer" use configured account numbers; every other mode gets an empty string,
        // which means the treasury account chosen in the request.
        var creditNumero = request.ModeReglement switch
        {
            "Espèces" => settings.CompteCaisse,
            "APayer" => settings.CompteFournisseur,
            _ => string.Empty
        };

        Account? credit;
        // When no account matches, credit stays null and the credit line asks the user to choose
        // the counterpart account.
        if (creditNumero.Length > 0)
            credit = await db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Numero == creditNumero);
        else
            credit = await db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == request.TreasuryAccountId);

        var tvaAccount = await db.Accounts.AsNoTracking()
            .FirstOrDefaultAsync(a => a.Numero == settings.CompteTvaDeductible);

        // The debit uses the same rounded HT as ComputeAmounts, so HT plus VAT equals the TTC
        // credit and the preview balances: 10 005 + 1 801 = 11 806.
        var lines = new List<EntryPreviewLine>
        {
            new()
            {
                Compte = category?.Account?.DisplayCodeAndName ?? "Compte de charge",
                Libelle = request.Libelle,
                Debit = Math.Round(request.MontantHT)
            }
        };
        // No VAT line appears at rate 0, or when the rounded VAT is zero, for example 2 HT at 18
        // gives 0.36, which rounds to 0.
        if (tva > 0)
            lines.Add(new EntryPreviewLine
            {
                Compte = tvaAccount?.DisplayCodeAndName ?? settings.CompteTvaDeductible,
                Libelle = "TVA récupérable",
                Debit = tva
            });
        lines.Add(new EntryPreviewLine
        {
            Compte = credit?.DisplayCodeAndName ?? "Choisir " + CreditAccountLabel(request.ModeReglement),
            Libelle = ExpensePaymentMode.Display(request.ModeReglement),
            Credit = ttc
        });
        return lines;
    }

    /// <summary>Enregistre une dépense catégorisée : contrôle du mode de règlement et des montants,
    /// sortie de caisse pour un paiement en espèces, écriture comptable et envoi vers le cloud.
    /// Mode « À payer » : aucun mouvement de trésorerie, la dépense reste due au fournisseur.</summary>
    public static async Task<Expense> CreateExpenseAsync(
        ExpenseRequest request, User currentUser, AppDbContext? existingDb = null)
    {
        // All request checks run before any context or transaction is opened, so a rejected
        // request touches nothing.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(currentUser);
        if (!ExpensePaymentMode.All.Contains(request.ModeReglement))
            throw new InvalidOperationException("Mode de règlement inconnu.");
        var isCash = request.ModeReglement == "Espèces";
        var isAPayer = request.ModeReglement == "APayer";
        if (string.IsNullOrWhiteSpace(request.Libelle))
            throw new InvalidOperationException("Le libellé de la dépense est obligatoire.");
        // Fractional amounts fail because Math.Round changes them: 1 500.5 rounds to 1 500, which
        // differs from the input.
        if (request.MontantHT <= 0 || request.MontantHT != Math.Round(request.MontantHT))
            throw new InvalidOperationException("Le montant HT doit être un nombre entier de FCFA supérieur à 0.");
        if (!TauxTvaAutorises.Contains(request.TauxTVA))
            throw new InvalidOperationException("Le taux de TVA récupérable doit être 0 % ou 18 %.");
        // This requires a reference for every mode other than cash and "APayer", that is Mobile
        // Money and bank payments.
        if (!isCash && !isAPayer && string.IsNullOrWhiteSpace(request.Reference))
            throw new InvalidOperationException(
                "La référence est obligatoire pour un règlement par " + request.ModeReglement + ".");
        if (request.ModeReglement == "Mobile Money" && string.IsNullOrWhiteSpace(request.Operateur))
            throw new InvalidOperationException("L'opérateur Mobile Money est obligatoire.");
        // Une dépense « À payer » doit être rattachée à un fournisseur enregistré.
        if (isAPayer && request.SupplierId is null)
            throw new InvalidOperationException("Une dépense « À payer » exige un fournisseur enregistré.");

        // A context is created only when the caller passes none; the outer finally disposes it,
        // and a caller's context is never disposed here.
        var ownedDb = existingDb == null ? new AppDbContext() : null;
        try
        {
            var db = existingDb ?? ownedDb!;
            // A user without CanManageExpenses may still record a cash expense if
            // AutoriseParUserId names an active admin; any non-cash request from such a user is
            // refused.
            if (!currentUser.CanManageExpenses)
            {
                var doc = (isCash && request.AutoriseParUserId is { } aid)
                    ? await db.Users.FindAsync(aid) : null;
                if (doc is null || !doc.IsAdmin || !doc.Actif)
                    throw new UnauthorizedAccessException(
                        "Seuls l'administrateur et le comptable peuvent enregistrer une dépense.");
            }

            // Every write below happens before CommitAsync; an exception skips the commit, and the
            // finally disposes tx.
            var tx = await db.Database.BeginNestableTransactionAsync();
            try
            {
                // The category is loaded with its account because a category without an account is
                // rejected, and the cash movement stores that account's number.
                var category = await db.ExpenseCategories.Include(c => c.Account)
                    .FirstOrDefaultAsync(c => c.Id == request.CategoryId);
                if (category is null || !category.Actif || category.Account is null)
                    throw new InvalidOperationException("Choisissez une catégorie de dépense.");

                Supplier? supplier = null;
                // A supplier is optional except in "APayer" mode, but an id that is given must
                // exist.
                if (request.SupplierId is { } sid)
                    supplier = await db.Suppliers.FindAsync(sid)
                               ?? throw new InvalidOperationException("Fournisseur introuvable.");

                // The requested day is kept and the current clock time is added, so entries of the
                // same day keep their recording order.
                var date = request.Date.Date.Add(DateTime.Now.TimeOfDay);
                // Exercice ouvert requis pour toute créance ou écriture datée de cette dépense
                await AccountingService.EnsureOpenFiscalYearAsync(date, db);
                // MontantHT is already checked to be whole, so no extra rounding is needed before
                // computing VAT and TTC.
                var (tva, ttc) = ComputeAmounts(request.MontantHT, request.TauxTVA);

                Account? treasuryAccount = null;
                CashSession? session = null;
                // A cash payment needs an active session holding enough expected cash: 11 806 TTC
                // against 10 000 expected is refused.
                if (isCash)
                {
                    session = await CashRegisterService.ResolveActiveSessionAsync(db)
                              ?? throw new InvalidOperationException(
                                  "Aucune caisse n'est ouverte. Ouvrez une session de caisse pour payer en espèces.");
                    var availableCash = CashRegisterService.ComputeExpectedCash(session.Id, db);
                    if (ttc > availableCash)
                        throw new InvalidOperationException(
                            $"La dépense ({AppConfig.FormatAmount(ttc)}) dépasse les espèces attendues en caisse " +
                            $"({AppConfig.FormatAmount(availableCash)}).");
                }
                else if (!isAPayer)
                {
                    // Mobile Money and bank payments need an existing, active treasury account
                    // whose type matches the payment mode.
                    treasuryAccount = request.TreasuryAccountId == null ? null
                        : await db.Accounts.FindAsync(request.TreasuryAccountId.Value);
                    var requiredType = SupplierPaymentMode.TreasuryAccountType(request.ModeReglement);
                    if (treasuryAccount is null || !treasuryAccount.Actif || treasuryAccount.Type != requiredType)
                        throw new InvalidOperationException(request.ModeReglement == "Mobile Money"
                            ? "Choisissez un compte de trésorerie Mobile Money."
                            : "Choisissez un compte bancaire.");
                }

                // The number comes from the expense's own year. The beneficiary name is kept only
                // when there is no supplier. The due date defaults to the expense day for
                // "APayer". Status is "APayer" for deferred payments and "Payee" otherwise.
                var expense = new Expense
                {
                    Numero = AppDbContext.GetNextExpenseNumber(db, date.Year),
                    Date = date,
                    CategoryId = category.Id,
                    Libelle = request.Libelle.Trim(),
                    SupplierId = supplier?.Id,
                    NomBeneficiaire = supplier == null && !string.IsNullOrWhiteSpace(request.NomBeneficiaire)
                        ? request.NomBeneficiaire.Trim() : null,
                    NumeroPiece = string.IsNullOrWhiteSpace(request.NumeroPiece) ? null : request.NumeroPiece.Trim(),
                    MontantHT = request.MontantHT,
                    TauxTVA = request.TauxTVA,
                    MontantTVA = tva,
                    MontantTTC = ttc,
                    ModeReglement = request.ModeReglement,
                    Operateur = request.ModeReglement == "Mobile Money" ? request.Operateur?.Trim() : null,
                    TreasuryAccountId = treasuryAccount?.Id,
                    Reference = string.IsNullOrWhiteSpace(request.Reference) ? null : request.Reference.Trim(),
                    DateEcheance = isAPayer ? (request.DateEcheance ?? date).Date : null,
                    Statut = isAPayer ? "APayer" : "Payee",
                    CashSessionId = session?.Id,
                    UserId = currentUser.Id,
                    Notes = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim()
                };

                // The file copy is not part of the database transaction, so its path is kept for
                // the catch to delete it if any later step fails.
                string? copiedFile = null;
                try
                {
                    // A missing source file throws from CopyJustificatif before the expense is
                    // added.
                    if (!string.IsNullOrWhiteSpace(request.PieceJustificativeSourcePath))
                        copiedFile = expense.PieceJustificative =
                            CopyJustificatif(request.PieceJustificativeSourcePath, expense.Numero);

                    db.Expenses.Add(expense);
                    // This first save gives expense.Id, which the cash movement, the entry posting
                    // and the outbox payload all refer to.
                    await db.SaveChangesAsync();

                    if (session != null)
                    {
                        // The cash outflow is the full TTC, with its VAT part recorded separately,
                        // and is tagged with the expense as its source.
                        db.CashMovements.Add(new CashMovement
                        {
                            SessionId = session.Id,
                            Type = "Sortie",
                            Montant = ttc,
                            MontantTVA = tva,
                            Motif = "Dépense",
                            CategorieDepense = category.Account.Numero,
                            Libelle = expense.Libelle,
                            Date = date,
                            UserId = currentUser.Id,
                            AutoriseParUserId = request.AutoriseParUserId,
                            SourceType = "Expense",
                            SourceId = expense.Id
                        });
                        // The movement is saved before ComputeExpectedCash runs, so the recomputed
                        // drawer total can include this outflow.
                        await db.SaveChangesAsync();
                        session.EspecesAttendues = CashRegisterService.ComputeExpectedCash(session.Id, db);
                    }

                    // The entry is posted and saved, then the outbox event is recorded in the same
                    // transaction, with its payload built from the saved expense.
                    await AccountingService.PostExpenseEntryAsync(expense, db, currentUser.Id,
                        "Depense");
                    await db.SaveChangesAsync();
                    await CloudOutbox.RecordAsync(db, "misc_operation.validated", () => CloudPayloads.ExpenseValidatedAsync(db, expense.Id));
                    await tx.CommitAsync();
                }
                catch
                {
                    // Errors while deleting the copy are only logged, so the bare throw below
                    // rethrows the original failure.
                    if (copiedFile != null)
                    {
                        try { File.Delete(copiedFile); }
                        catch (Exception ex) { LoggerService.LogException(ex, "ExpenseService - suppression pièce justificative"); }
                    }
                    throw;
                }

                // Logging and the session notification run only after a successful commit, so they
                // report only persisted expenses.
                LoggerService.Log("DEPENSES",
                    $"Dépense {expense.Numero} « {expense.Libelle} » de {AppConfig.FormatAmount(ttc)} " +
                    $"({expense.ModeDisplay}, {category.Libelle}) par {currentUser.Nom} (#{currentUser.Id}).");

                if (session != null)
                    CashRegisterService.NotifySessionChanged();
                return expense;
            }
            finally
            {
                if (tx is not null) await tx.DisposeAsync();
            }
        }
        finally
        {
            // Only a context created by this method is disposed.
            if (ownedDb != null)
                await ownedDb.DisposeAsync();
        }
    }

    /// <summary>
    /// The target name is the expense number, a 32-digit GUID and the lowercased extension (".PDF"
    /// becomes ".pdf"), so copies never share a name and overwrite is off.
    /// </summary>
    private static string CopyJustificatif(string sourcePath, string numero)
    {
        if (!File.Exists(sourcePath))
            throw new InvalidOperationException("La pièce justificative sélectionnée est introuvable.");
        Directory.CreateDirectory(JustificatifsDirectory);
        var dest = Path.Combine(JustificatifsDirectory,
            $"{numero}_{Guid.NewGuid():N}{Path.GetExtension(sourcePath).ToLowerInvariant()}");
        File.Copy(sourcePath, dest, overwrite: false);
        return dest;
    }

    /// <summary>Recalcule le statut d'une dépense « à payer » d'après la vue des dettes fournisseur.</summary>
    public static async Task RefreshPaidStatusAsync(AppDbContext db, int expenseId)
    {
        // Cancelled expenses, expenses not in "APayer" mode and expenses without a debt row are
        // left unchanged. The method only changes the tracked entity and does not save.
        var expense = await db.Expenses.FindAsync(expenseId);
        if (expense == null || expense.Statut == "Annulee" || expense.ModeReglement != "APayer")
            return;
        var debt = await db.SupplierDebts.AsNoTracking()
            .FirstOrDefaultAsync(d => d.SourceType == "Expense" && d.SourceId == expenseId);
        if (debt == null)
            return;
        // With MontantTTC 11 806: a Reste of 11 806 or more stays "APayer", a Reste of 5 000 gives
        // "PartiellementPayee", and a Reste of 0 or less gives "Payee".
        expense.Statut = debt.Reste >= debt.MontantTTC ? "APayer"
                         : debt.Reste <= 0 ? "Payee"
                         : "PartiellementPayee";
    }

    /// <summary>Annule une dépense : contre-passe son écriture et, si elle a été payée en espèces,
    /// réintègre le montant en caisse. Refusée si un règlement ou un avoir a déjà été imputé dessus.</summary>
    public static async Task<Expense> CancelExpenseAsync(int expenseId, User currentUser, AppDbContext? existingDb = null)
    {
        ArgumentNullException.ThrowIfNull(currentUser);
        // Unlike creation, there is no exception for an admin-authorised cash operation: only
        // users with CanManageExpenses may cancel.
        if (!currentUser.CanManageExpenses)
            throw new UnauthorizedAccessException(
                "Seuls l'administrateur et le comptable peuvent annuler une dépense.");

        var ownedDb = existingDb == null ? new AppDbContext() : null;
        try
        {
            var db = existingDb ?? ownedDb!;
            var tx = await db.Database.BeginNestableTransactionAsync();
            try
            {
                var expense = await db.Expenses.Include(x => x.Category).FirstOrDefaultAsync(x => x.Id == expenseId)
                              ?? throw new InvalidOperationException("Dépense introuvable.");
                if (expense.Statut == "Annulee")
                    throw new InvalidOperationException("Cette dépense est déjà annulée.");
                // Any supplier payment or credit allocation on the expense blocks cancellation,
                // because reversing it would leave those allocations pointing at a cancelled
                // expense.
                if (await db.SupplierPaymentAllocations.AnyAsync(a => a.SourceType == "Expense" && a.SourceId == expenseId))
                    throw new InvalidOperationException(
                        "Un règlement a déjà été imputé sur cette dépense : elle ne peut plus être annulée.");
                if (await db.SupplierCreditAllocations.AnyAsync(a => a.SourceType == "Expense" && a.SourceId == expenseId))
                    throw new InvalidOperationException(
                        "Un avoir fournisseur a déjà été imputé sur cette dépense : elle ne peut plus être annulée.");

                // One timestamp is used for the reversal, the fiscal-year check and the cash
                // movement, so they all carry the same date.
                var now = DateTime.Now;
                // Écriture d'origine de la dépense, non encore contre-passée.
                var entry = await db.JournalEntries.FirstOrDefaultAsync(e =>
                    e.SourceType == "Expense" && e.SourceId == expenseId && !e.EstContrePassee && e.ContrePasseDeId == null);
                // Repli sur les écritures sans SourceId : recherche par numéro de pièce.
                if (entry == null && !string.IsNullOrWhiteSpace(expense.Numero))
                {
                    // The number is copied into a local so the query compares against a plain
                    // value.
                    var expNumero = expense.Numero;
                    entry = await db.JournalEntries.FirstOrDefaultAsync(e =>
                        e.SourceType == "Expense" && e.SourceId == null && e.Piece == expNumero
                        && !e.EstContrePassee && e.ContrePasseDeId == null);
                }
                // Without an entry to reverse, the method still requires an open fiscal year for
                // today before cancelling.
                if (entry is null)
                    await AccountingService.EnsureOpenFiscalYearAsync(now, db);
                else
                    await AccountingService.ReverseEntryAsync(entry.Id, now,
                        "Annulation de la dépense " + expense.Numero, currentUser.Id, db);

                CashSession? session = null;
                if (expense.ModeReglement == "Espèces")
                {
                    // The refund goes into whichever session is active now, which may not be the
                    // expense's own CashSessionId.
                    session = await CashRegisterService.ResolveActiveSessionAsync(db)
                              ?? throw new InvalidOperationException(
                                  "Aucune caisse n'est ouverte. Ouvrez une session de caisse pour annuler une dépense payée en espèces.");
                    db.CashMovements.Add(new CashMovement
                    {
                        SessionId = session.Id,
                        Type = "Entree",
                        Montant = expense.MontantTTC,
                        MontantTVA = expense.MontantTVA,
                        Motif = "Annulation dépense",
                        Libelle = "Annulation de la dépense " + expense.Numero,
                        Date = now,
                        UserId = currentUser.Id,
                        SourceType = "Expense",
                        SourceId = expense.Id
                    });
                    // The movement is saved first so the recomputed expected cash can include the
                    // refund of MontantTTC.
                    await db.SaveChangesAsync();
                    session.EspecesAttendues = CashRegisterService.ComputeExpectedCash(session.Id, db);
                }

                // The status change, the outbox event and the commit come last, after the reversal
                // and any cash refund have succeeded.
                expense.Statut = "Annulee";
                await db.SaveChangesAsync();
                await CloudOutbox.RecordAsync(db, "misc_operation.cancelled", () => CloudPayloads.ExpenseCancelledAsync(db, expense.Id, currentUser.Id));
                await tx.CommitAsync();

                // The log entry and the session notification run only after the commit.
                LoggerService.Log("DEPENSES",
                    $"Annulation de la dépense {expense.Numero} ({AppConfig.FormatAmount(expense.MontantTTC)}) " +
                    $"par {currentUser.Nom} (#{currentUser.Id}).");
                if (session != null)
                    CashRegisterService.NotifySessionChanged();
                return expense;
            }
            finally
            {
                if (tx is not null) await tx.DisposeAsync();
            }
        }
        finally
        {
            if (ownedDb != null)
                await ownedDb.DisposeAsync();
        }
    }

    /// <summary>Ajoute une catégorie de dépense en la rattachant à un compte de charge de classe 6.
    /// Refuse un doublon ; une catégorie désactivée se réactive via <see cref="SetCategoryActiveAsync"/>.</summary>
    public static async Task<ExpenseCategory> AddCategoryAsync(
        string libelle, int accountId, User currentUser, AppDbContext? existingDb = null)
    {
        ArgumentNullException.ThrowIfNull(currentUser);
        if (!currentUser.CanManageExpenseCategories)
            throw new UnauthorizedAccessException(
                "Seuls l'administrateur et le comptable peuvent gérer les catégories de dépenses.");
        if (string.IsNullOrWhiteSpace(libelle))
            throw new InvalidOperationException("Le libellé de la catégorie est obligatoire.");

        var ownedDb = existingDb == null ? new AppDbContext() : null;
        try
        {
            var db = existingDb ?? ownedDb!;
            var account = await db.Accounts.FindAsync(accountId);
            // Only existing accounts whose Classe is 6 are accepted.
            if (account is null || account.Classe != 6)
                throw new InvalidOperationException(
                    "La catégorie doit être liée à un compte de charge de classe 6 existant.");
            var name = libelle.Trim();
            // The duplicate check compares the trimmed label against all categories, active or
            // not, since it does not filter on Actif.
            if (await db.ExpenseCategories.AnyAsync(c => c.Libelle == name))
                throw new InvalidOperationException("La catégorie « " + name + " » existe déjà.");

            // New categories start active, so they appear at once in GetActiveCategoriesAsync.
            var category = new ExpenseCategory { Libelle = name, AccountId = account.Id, Actif = true };
            db.ExpenseCategories.Add(category);
            await db.SaveChangesAsync();
            LoggerService.Log("DEPENSES",
                $"Catégorie de dépense « {name} » ajoutée (compte {account.Numero}) par {currentUser.Nom} (#{currentUser.Id}).");
            return category;
        }
        finally
        {
            if (ownedDb != null)
                await ownedDb.DisposeAsync();
        }
    }

    /// <summary>
    /// Sets Actif on a category without checking its current value, so setting the same value still
    /// saves and logs. An inactive category disappears from GetActiveCategoriesAsync and is refused
    /// by CreateExpenseAsync, while existing expenses keep their CategoryId. A missing id throws,
    /// and a context created here is disposed in the finally.
    /// </summary>
    public static async Task SetCategoryActiveAsync(
        int categoryId, bool actif, User currentUser, AppDbContext? existingDb = null)
    {
        ArgumentNullException.ThrowIfNull(currentUser);
        if (!currentUser.CanManageExpenseCategories)
            throw new UnauthorizedAccessException(
                "Seuls l'administrateur et le comptable peuvent gérer les catégories de dépenses.");

        var ownedDb = existingDb == null ? new AppDbContext() : null;
        try
        {
            var db = existingDb ?? ownedDb!;
            var category = await db.ExpenseCategories.FindAsync(categoryId)
                ?? throw new InvalidOperationException("Catégorie introuvable.");
            category.Actif = actif;
            await db.SaveChangesAsync();
            LoggerService.Log("DEPENSES",
                $"Catégorie de dépense « {category.Libelle} » {(actif ? "activée" : "désactivée")} " +
                $"par {currentUser.Nom} (#{currentUser.Id}).");
        }
        finally
        {
            if (ownedDb != null)
                await ownedDb.DisposeAsync();
        }
    }
}
