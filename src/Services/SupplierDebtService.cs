using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Cloud;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Dettes fournisseur et règlements. Une dette fournisseur est la part impayée d'une pièce
/// fournisseur (facture d'achat ou charge fournisseur). Les regrouper dans une liste permet de
/// ventiler UN règlement sur PLUSIEURS dettes.
/// <para>
/// L'échéance se calcule depuis la date de facture + le délai des conditions de paiement du
/// fournisseur. Une réception au comptant donne une échéance égale à sa date.
/// </para>
/// </summary>
public static class SupplierDebtService
{
    /// <summary>
    /// Total HT, TVA et TTC d'une réception : chaque ligne est arrondie en FCFA avant la somme.
    /// </summary>
    public static (decimal Ht, decimal Tva, decimal Ttc) ComputeReceptionTotals(
        IEnumerable<(decimal Qte, decimal PU, decimal Tva)> lines)
    {
        decimal ht = 0, tva = 0;
        foreach (var (qte, pu, taux) in lines)
        {
            // Each line is rounded before it is added; for example 3 × 333.5 = 1000.5 rounds to
            // 1000 (banker's rounding), and 18 % VAT on that is 180.
            var lht = Math.Round(qte * pu);
            ht += lht;
            // VAT is rounded line by line too, so the VAT total can differ by a few francs from
            // rounding 18 % of the whole HT.
            tva += Math.Round(lht * (taux / 100m));
        }
        return (ht, tva, ht + tva);
    }

    /// <summary>
    /// Échéance d'une facture d'achat : date de facture + délai inscrit en tête des conditions de
    /// paiement (« 30 jours fin de mois », « 60 jours »…). Sans chiffre exploitable (« Comptant »,
    /// vide), l'échéance est la date de la facture elle-même.
    /// </summary>
    public static DateTime ComputeDueDate(DateTime dateReception, string? conditionsPaiement)
    {
        // Only digits at the very start count: "30 jours fin de mois" gives 30, "Net 30" gives
        // none and falls back to the invoice date. The "fin de mois" wording is not applied.
        var digits = new string((conditionsPaiement ?? string.Empty).TakeWhile(char.IsDigit).ToArray());
        // A non-numeric text, an empty or null string, zero, or a number too large for an int all
        // give the invoice date itself.
        if (!int.TryParse(digits, out var jours) || jours <= 0)
            return dateReception.Date;
        return dateReception.Date.AddDays(jours);
    }

    /// <summary>
    /// Vue « dettes fournisseur » : toutes les pièces qui ont un reste à payer, quel que soit le
    /// fournisseur.
    /// </summary>
    public static IQueryable<SupplierDebtRow> OpenDebts(AppDbContext db)
        => db.SupplierDebts.AsNoTracking().Where(d => d.Reste > 0);

    /// <summary>
    /// Dettes ouvertes d'un fournisseur, triées par échéance puis par date, sans limite.
    /// </summary>
    public static Task<List<SupplierDebtRow>> GetOpenDebtsAsync(AppDbContext db, int supplierId)
        => OpenDebts(db).Where(d => d.SupplierId == supplierId)
            .OrderBy(d => d.DateEcheance).ThenBy(d => d.Date)
            .ToListAsync();

    /// <summary>
    /// Vue « sommée » de toutes les dettes fournisseur ouvertes, groupée par fournisseur
    /// (agrégats SQL), complétée des crédits non imputés et des trop-payés.
    /// </summary>
    public static async Task<Dictionary<int, SupplierBalance>> GetSupplierBalancesAsync(
        AppDbContext db)
    {
        // The grouping runs in SQL; pieces with no supplier are left out of these balances.
        var rows = await OpenDebts(db)
            .Where(d => d.SupplierId != null)
            .GroupBy(d => d.SupplierId!.Value)
            .Select(g => new
            {
                SupplierId = g.Key,
                Solde = g.Sum(d => d.Reste),
                Echu = g.Sum(d => d.Statut == "Échue" ? d.Reste : (long)0),
                Prochaine = g.Min(d => d.DateEcheance)
            })
            .ToListAsync();

        var balances = rows.ToDictionary(r => r.SupplierId, r => new SupplierBalance
        {
            SoldeDu = r.Solde,
            DontEchu = r.Echu,
            ProchaineEcheance = r.Prochaine
        });

        // Un fournisseur même SANS dette ouverte doit apparaître s'il a un crédit ou un trop-payé.
        foreach (var (supplierId, credit) in await SupplierReturnService.GetUnallocatedCreditsAsync(db))
        {
            // A supplier with no open debt is created with a zero balance so its credit still
            // appears.
            if (!balances.TryGetValue(supplierId, out var balance))
                balances[supplierId] = balance = new SupplierBalance();
            balance.CreditNonImpute = credit;
        }

        foreach (var (supplierId, tropPaye) in await DoublePaymentDetectionService.GetSupplierOverpaidTotalsAsync(db))
        {
            // Same rule for overpayments: a supplier that appears only here still gets an entry.
            if (!balances.TryGetValue(supplierId, out var balance))
                balances[supplierId] = balance = new SupplierBalance();
            balance.TropPaye = tropPaye;
        }

        return balances;
    }

    /// <summary>
    /// Solde dû + échéances d'un fournisseur, avec son crédit non imputé et son trop-payé.
    /// </summary>
    public static async Task<SupplierBalance> GetSupplierBalanceAsync(
        AppDbContext db, int supplierId)
    {
        var debts = await GetOpenDebtsAsync(db, supplierId);

        var balance = new SupplierBalance
        {
            SoldeDu = debts.Sum(d => d.Reste),
            DontEchu = debts.Where(d => d.Statut == "Échue").Sum(d => d.Reste),
            ProchaineEcheance = debts.Count > 0 ? debts.Min(d => d.DateEcheance) : null
        };

        // Un crédit au compte fournisseur (avoir reçu) n'est pas une dette échue : il est
        // présenté à part.
        balance.CreditNonImpute = await SupplierReturnService.GetUnallocatedCreditAsync(db, supplierId);
        balance.TropPaye = await DoublePaymentDetectionService
            .GetSupplierOverpaidAsync(db, supplierId);
        return balance;
    }

    /// <summary>
    /// Comptes de trésorerie utilisables pour un règlement : comptes actifs du type attendu par
    /// le mode. Le compte 521 est exclu.
    /// </summary>
    public static async Task<List<Account>> GetTreasuryAccountsAsync(AppDbContext db, string mode)
    {
        var type = SupplierPaymentMode.TreasuryAccountType(mode);
        // A mode with no treasury account type (cash or supplier credit) lists no account.
        if (type is null) return [];
        return await db.Accounts.AsNoTracking()
            .Where(a => a.Actif && a.Type == type && a.Numero != "521")
            .OrderBy(a => a.Numero)
            .ToListAsync();
    }

    /// <summary>Remplit <see cref="SupplierPayment.PiecesReglees"/> (résolution des pièces en une
    /// seule requête, pour éviter le N+1 de la grille).</summary>
    public static async Task FillPiecesRegleesAsync(AppDbContext db, IReadOnlyCollection<SupplierPayment> payments)
    {
        if (payments.Count == 0) return;
        // All debt rows are loaded once, so the grid needs a single query however many payments
        // there are.
        var debts = await db.SupplierDebts.AsNoTracking().ToListAsync();
        var pieces = debts.ToDictionary(d => d.Key, d => d.Piece);
        foreach (var payment in payments)
        {
            payment.PiecesReglees = string.Join(", ",
                payment.Allocations.Select(a =>
                    pieces.TryGetValue($"{a.SourceType}:{a.SourceId}", out var p) ? p : $"#{a.SourceId}")
                .Distinct());
        }
    }

    /// <summary>
    /// Écritures qui seront produites par un règlement, sans les enregistrer :
    /// <b>Débit fournisseur</b> (la dette s'éteint) · <b>Crédit trésorerie</b> (sortie d'argent).
    /// Montants entiers en FCFA.
    /// </summary>
    public static async Task<List<EntryPreviewLine>> PreviewPaymentEntryAsync(
        AppDbContext db, SupplierPaymentRequest request)
    {
        var settings = await AccountingService.GetSettingsAsync(db);
        // The preview adds amounts without filtering or checks, so it can show values that
        // RegisterPaymentAsync would refuse; both lines carry the same total so the preview always
        // balances.
        var total = Math.Round(request.Allocations.Sum(a => a.Montant));
        var supplier = await db.Suppliers.AsNoTracking().FirstOrDefaultAsync(s => s.Id == request.SupplierId);
        var acc401 = await db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Numero == settings.CompteFournisseur);
        // A cash preview uses the settings' cash account, and any other mode uses the chosen
        // account; with none selected a placeholder label is shown.
        var treasuryAccount = request.Mode == "Espèces"
            ? await db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Numero == settings.CompteCaisse)
            : await db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == request.TreasuryAccountId);

        return
        [
            new EntryPreviewLine { Compte = acc401?.DisplayCodeAndName ?? settings.CompteFournisseur,
                Libelle = $"Règlement {supplier?.Name}", Debit = total },
            new EntryPreviewLine { Compte = treasuryAccount?.DisplayCodeAndName ?? "Compte de trésorerie à choisir",
                Libelle = request.Mode, Credit = total }
        ];
    }

    /// <summary>
    /// Enregistre un règlement avec sa ventilation sur les dettes, produit l'écriture comptable
    /// équilibrée et journalise tout dans une transaction.
    /// </summary>
    public static async Task<SupplierPayment> RegisterPaymentAsync(
        SupplierPaymentRequest request, User currentUser,
        AppDbContext? existingDb = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(currentUser);

        if (!currentUser.CanPaySuppliers)
            throw new UnauthorizedAccessException("Seuls l'administrateur et le comptable peuvent régler un fournisseur.");

        // Zero and negative amounts are dropped silently, so a line left at 0 in the grid is
        // simply ignored; only the remaining lines are checked and summed.
        var allocations = request.Allocations.Where(supplierDebtAllocationInput => supplierDebtAllocationInput.Montant > 0).ToList();
        if (allocations.Count == 0)
            throw new InvalidOperationException("Sélectionnez au moins une dette et un montant à régler.");
        // A debt may appear only once, because the remainder check further down compares each
        // single amount with the debt's remainder and would let two lines together exceed it.
        if (allocations.GroupBy(supplierDebtAllocationInput => (supplierDebtAllocationInput.SourceType, supplierDebtAllocationInput.SourceId)).Any(g => g.Count() > 1))
            throw new InvalidOperationException("Une même dette ne peut être réglée qu'une fois par règlement.");
        // Amounts are rejected rather than rounded, so the total, the cash outflow and the journal
        // lines all stay whole FCFA amounts.
        if (allocations.Any(supplierDebtAllocationInput => supplierDebtAllocationInput.Montant != Math.Round(supplierDebtAllocationInput.Montant)))
            throw new InvalidOperationException("Les montants doivent être des nombres entiers de FCFA.");

        // CreditFournisseur is accepted even when it is not in SupplierPaymentMode.All; it needs
        // no reference, no treasury account and no cash session.
        var isCredit = request.Mode == "CreditFournisseur";
        if (!isCredit && !SupplierPaymentMode.All.Contains(request.Mode))
            throw new InvalidOperationException("Mode de règlement inconnu.");
        var total = allocations.Sum(supplierDebtAllocationInput => supplierDebtAllocationInput.Montant);
        var isCash = request.Mode == "Espèces";
        if (!isCash && !isCredit && string.IsNullOrWhiteSpace(request.Reference))
            throw new InvalidOperationException("La référence est obligatoire pour un règlement par " + request.Mode + ".");
        if (request.Mode == "Mobile Money" && string.IsNullOrWhiteSpace(request.Operateur))
            throw new InvalidOperationException("L'opérateur Mobile Money est obligatoire.");

        // A context passed in by the caller is used but never disposed here; a transaction nested
        // inside the caller's is committed through BeginNestableTransactionAsync.
        bool ownsContext = existingDb is null;
        var db = existingDb ?? new AppDbContext();
        try
        {
            // Every write below (payment, cash movement, expense status, journal entry, outbox
            // record) commits or rolls back together; the commit is the last step before logging,
            // so a throw anywhere earlier leaves nothing saved.
            await using var tx = await db.Database.BeginNestableTransactionAsync();

            var supplier = await db.Suppliers.FindAsync(request.SupplierId)
                ?? throw new InvalidOperationException("Fournisseur introuvable.");

            // The day comes from the request but the time of day is the current clock, so payments
            // entered for the same day keep their entry order; the lock and fiscal-year checks run
            // on this combined value.
            var date = request.Date.Date.Add(DateTime.Now.TimeOfDay);
            AccountingService.AssertDateNotLocked(date, db);
            await AccountingService.EnsureOpenFiscalYearAsync(date, db);

            // Vérification par mode, avant le parcours des dettes.
            Account? treasuryAccount = null;
            CashSession? session = null;
            if (isCash)
            {
                session = await CashRegisterService.ResolveActiveSessionAsync(db)
                    ?? throw new InvalidOperationException(
                        "Aucune caisse n'est ouverte. Ouvrez une session de caisse pour régler en espèces.");

                // Garde-fou : on ne peut pas régler plus que les espèces attendues en caisse.
                var expected = CashRegisterService.ComputeExpectedCash(session.Id, db);
                // The cap is the session's expected cash before this payment; for example 50 000
                // expected and a 60 000 payment is refused, while exactly 50 000 is accepted.
                if (total > expected)
                    throw new InvalidOperationException(
                        $"Le règlement ({AppConfig.FormatAmount(total)}) dépasse les espèces attendues en caisse " +
                        $"({AppConfig.FormatAmount(expected)}).");
            }
            else if (!isCredit)
            {
                // With no account id the account stays null and the type check below raises the
                // choice message.
                treasuryAccount = request.TreasuryAccountId is null ? null
                    : await db.Accounts.FindAsync(request.TreasuryAccountId.Value);
                var expectedType = SupplierPaymentMode.TreasuryAccountType(request.Mode);
                if (treasuryAccount is null || !treasuryAccount.Actif || treasuryAccount.Type != expectedType)
                    throw new InvalidOperationException(
                        request.Mode == "Mobile Money"
                            ? "Choisissez un compte de trésorerie Mobile Money."
                            : "Choisissez un compte bancaire.");
            }

            // Chaque dette doit appartenir au fournisseur et le montant affecté ne pas dépasser
            // son reste dû.
            foreach (var a in allocations)
            {
                // The check reads the debt view without tracking and inside the transaction, so
                // each amount is compared with the remainder as it stands before this payment is
                // applied.
                var debt = await db.SupplierDebts.AsNoTracking()
                    .FirstOrDefaultAsync(d => d.SourceType == a.SourceType && d.SourceId == a.SourceId);
                if (debt is null || debt.SupplierId != supplier.Id)
                    throw new InvalidOperationException("Une des dettes sélectionnées n'appartient pas à ce fournisseur.");
                // An allocation may equal the remainder, which settles the debt, but never exceed
                // it; overpaying one piece is refused rather than spread across others.
                if (a.Montant > debt.Reste)
                    throw new InvalidOperationException(
                        $"Le montant affecté à {debt.Piece} ({AppConfig.FormatAmount(a.Montant)}) dépasse son reste dû ({AppConfig.FormatAmount(debt.Reste)}).");
            }

            // Compensation : le crédit fournisseur est consommé avant l'enregistrement du règlement.
            if (isCredit)
                await SupplierReturnService.ConsumeCreditAsync(db, supplier.Id, total, true);

            var payment = new SupplierPayment
            {
                Numero = AppDbContext.GetNextSupplierPaymentNumber(db, date.Year),
                SupplierId = supplier.Id,
                Date = date,
                Mode = request.Mode,
                Operateur = request.Mode == "Mobile Money" ? request.Operateur?.Trim() : null,
                Montant = total,
                Reference = string.IsNullOrWhiteSpace(request.Reference) ? null : request.Reference.Trim(),
                TreasuryAccountId = treasuryAccount?.Id,
                CashSessionId = session?.Id,
                UserId = currentUser.Id,
                Notes = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim()
            };

            foreach (var allocation in allocations)
            {
                payment.Allocations.Add(new SupplierPaymentAllocation
                {
                    SourceType = allocation.SourceType,
                    SourceId = allocation.SourceId,
                    Montant = allocation.Montant
                });
            }

            db.SupplierPayments.Add(payment);
            // This first save assigns payment.Id, which the cash movement's SourceId and the cloud
            // payload both need, so it must come before them.
            await db.SaveChangesAsync();

            if (session is not null)
            {
                db.CashMovements.Add(new CashMovement
                {
                    SessionId = session.Id, Type = "Sortie", Montant = total,
                    Motif = "Paiement fournisseur",
                    Libelle = $"Règlement {payment.Numero} — {supplier.Name}",
                    Date = date, UserId = currentUser.Id,
                    SourceType = nameof(SupplierPayment), SourceId = payment.Id
                });
                await db.SaveChangesAsync();
                // The expected cash is recomputed only after the outflow is saved, so it already
                // includes this payment.
                session.EspecesAttendues = CashRegisterService.ComputeExpectedCash(session.Id, db);
            }

            // Une dépense fournisseur réglée bascule en « Réglée » si ce paiement en éteint le reste.
            foreach (var a in allocations.Where(supplierDebtAllocationInput => supplierDebtAllocationInput.SourceType == "Expense"))
                await ExpenseService.RefreshPaidStatusAsync(db, a.SourceId);

            await AccountingService.PostSupplierPaymentEntryAsync(payment, supplier, db, currentUser.Id, "ReglementFournisseur");
            await db.SaveChangesAsync();

            await CloudOutbox.RecordAsync(
                db,
                "supplier_payment.made",
                () => CloudPayloads.SupplierPaymentAsync(db, payment.Id),
                payment.Date);

            await tx.CommitAsync();

            // Le message de journal distingue la compensation par crédit fournisseur du règlement.
            LoggerService.Log("FOURNISSEURS",
                isCredit
                    ? $"Compensation {payment.Numero} : {AppConfig.FormatAmount(total)} de crédit fournisseur imputés sur les dettes de {supplier.Name} par {currentUser.Nom} (#{currentUser.Id})."
                    : $"Règlement {payment.Numero} de {AppConfig.FormatAmount(total)} ({payment.ModeDisplay}) à {supplier.Name} par {currentUser.Nom} (#{currentUser.Id}).");
            // Listeners are told about the session only after the commit.
            if (session is not null)
                CashRegisterService.NotifySessionChanged();

            return payment;
        }
        finally
        {
            if (ownsContext)
                await db.DisposeAsync();
        }
    }

    // ══════════════════════════════════════════════════════════════════
    // VÉRIFICATION DE L'INTÉGRITÉ DES SOLDES FOURNISSEURS
    // ══════════════════════════════════════════════════════════════════
    //
    // Contrôle par fournisseur : le solde du compte fournisseur doit égaler les dettes ouvertes
    // diminuées des crédits restants. Un écart révèle une anomalie.
    //
    // NE CORRIGE RIEN.

    /// <summary>Vérifie la cohérence du solde fournisseur (compte 401).</summary>
    public class SupplierAccountCheck
    {
        /// <summary>Solde du compte fournisseur (401) calculé depuis les écritures.</summary>
        public decimal Solde401 { get; set; }

        /// <summary>Total des dettes fournisseur ouvertes (restes dus).</summary>
        public decimal TotalDettes { get; set; }

        /// <summary>Total des crédits fournisseur non imputés.</summary>
        public decimal TotalCredits { get; set; }

        /// <summary>Solde attendu : <see cref="TotalDettes"/> − <see cref="TotalCredits"/>.</summary>
        public decimal SoldeAttendu => TotalDettes - TotalCredits;

        /// <summary>Écart absolu entre le solde du 401 et le solde attendu.</summary>
        public decimal Ecart => Math.Abs(Solde401 - SoldeAttendu);

        /// <summary>Vrai si aucun écart et aucun fournisseur en écart.</summary>
        public bool IsConforme => Ecart == 0 && FournisseursEnEcart.Count == 0;

        /// <summary>Détail des fournisseurs dont le solde ne correspond pas (libellé + montants).</summary>
        public List<string> FournisseursEnEcart { get; set; } = [];
    }

    /// <summary>
    /// Compare le solde du 401 aux dettes et aux crédits, fournisseur par fournisseur.
    /// Ne modifie rien.
    /// </summary>
    public static async Task<SupplierAccountCheck> CheckSupplierAccountAsync(AppDbContext db)
    {
        // Périmètre comptable — la même règle que pour les clients.
        var settings = await AccountingService.GetSettingsAsync(db);
        var minDate = await AccountingService.GetLatestBalanceMinDateAsync(db);

        // Les lignes du 401 proviennent du journal, avec la même borne de date que la balance.
        IQueryable<JournalLine> accQ = db.JournalLines.AsNoTracking()
            .Where(l => l.Entry != null && l.Account != null
                        && l.Account.Numero == settings.CompteFournisseur);
        // The minimum date means no lower bound; otherwise the 401 lines use the same starting
        // date as the latest balance.
        if (minDate > DateTime.MinValue)
            accQ = accQ.Where(l => l.Entry!.Date >= minDate);
        var accountLines = await accQ.Select(l => new
        {
            l.TiersId,
            l.TiersType,
            l.Debit,
            l.Credit
        }).ToListAsync();
        // Credit minus debit gives a positive figure when money is owed to suppliers, matching the
        // sign of the remainders.
        var account401 = accountLines
            .Sum(l => l.Credit - l.Debit);

        // Les lignes sans fournisseur identifié sont regroupées sous l'identifiant 0.
        var accountByFournisseur = accountLines
            .GroupBy(l => l.TiersType == "Fournisseur" ? l.TiersId : null)
            .ToDictionary(g => g.Key ?? 0, g => g.Sum(l => l.Credit - l.Debit));

        var debts = await OpenDebts(db).ToListAsync();
        var debtsTotal = debts.Sum(d => d.Reste);
        var debtsByFournisseur = debts
            .GroupBy(d => d.SupplierId ?? 0)
            .ToDictionary(g => g.Key, g => (decimal)g.Sum(d => d.Reste));

        var credits = await SupplierReturnService.GetUnallocatedCreditsAsync(db);
        var creditsTotal = credits.Values.Sum();

        var check = new SupplierAccountCheck
        {
            Solde401 = account401,
            TotalDettes = debtsTotal,
            TotalCredits = creditsTotal
        };

        // Comparaison par fournisseur ; l'identifiant 0 désigne les écritures sans tiers identifié.
        var supplierNames = await db.Suppliers.AsNoTracking().ToDictionaryAsync(s => s.Id, s => s.Name);
        // The union of keys lets a supplier found in only one of the three sources still be
        // compared, with zero for the sources where it is missing.
        foreach (var id in accountByFournisseur.Keys.Union(debtsByFournisseur.Keys).Union(credits.Keys).OrderBy(k => k))
        {
            accountByFournisseur.TryGetValue(id, out var solde401);
            debtsByFournisseur.TryGetValue(id, out var dettes);
            credits.TryGetValue(id, out var credit);
            // Exact comparison with no tolerance; any difference, even one franc, is reported.
            if (solde401 != dettes - credit)
            {
                var nom = id == 0 ? "Sans fournisseur identifié"
                    : supplierNames.TryGetValue(id, out var n) ? n : $"Fournisseur #{id}";
                check.FournisseursEnEcart.Add(credit > 0
                    ? $"{nom} (401 : {solde401:N0} / dettes : {dettes:N0} − crédit : {credit:N0})"
                    : $"{nom} (401 : {solde401:N0} / dettes : {dettes:N0})");
            }
        }

        return check;
    }
}
