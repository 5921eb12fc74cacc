/*
 * Manages the single commissioning record and the draft opening balances (stock, treasury,
 * customer receivables, supplier debts, capital and other balances) that are entered before the
 * software takes over from the previous bookkeeping, then posts them as one opening journal entry.
 * Every method that changes the draft first goes through EditableAsync, which checks the manage
 * right, refuses changes once the record is validated and moves the status from NonDemarree to
 * EnPreparation. BuildSummaryAsync turns the draft into balance-sheet rows and entry lines, and
 * posts the difference to 121 or 129 so that debit equals credit. GetBlockersAsync and
 * ValidateAsync both rely on that summary. ValidateAsync takes a backup, then in one transaction
 * writes the entry, statuses, lock date, checklist, PDF and a JSON snapshot of the summary, which
 * later reads use instead of the live draft.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Cloud;
using Mon_Gestionnaire_Pro.Services.Reports;

namespace Mon_Gestionnaire_Pro.Services.Commissioning;

/// <summary>
/// Assistant de mise en service : le passage du cahier de papier au logiciel.
///
/// Il prépare l'écriture d'ouverture en <b>brouillon</b>
/// (<see cref="GoLive"/>, <see cref="OpeningBalanceItem"/>, <see cref="OpeningDraftLine"/>) :
/// seul l'administrateur peut la modifier, et seulement tant que la mise en service n'est pas validée.
///
/// Validation (<see cref="ValidateAsync"/>) : sauvegarde nommée <c>avant-mise-en-service_{date}</c>, puis <b>une</b>
/// transaction : écriture d'ouverture, validation des soldes d'ouverture, verrou comptable, liste de contrôle,
/// bilan d'ouverture en PDF et statut — ou <b>rien</b>. Toute action est journalisée (catégorie MISE_EN_SERVICE).
/// </summary>
public static class GoLiveService
{
    /// <summary>
    /// ValidateAsync trims the typed word and compares it to this constant ignoring case, so
    /// surrounding spaces and a lower-case spelling are both accepted.
    /// </summary>
    public const string ConfirmationWord = "DÉMARRER";
    /// <summary>
    /// The piece, the source type and the report id mark what validation creates: the journal entry
    /// gets Piece and SourceType, with SourceId set to the commissioning record's Id, and the
    /// GeneratedReport row gets the report id.
    /// </summary>
    public const string OpeningPiece = "OUVERTURE";
    public const string OpeningSourceType = "GoLive";
    public const string OpeningReportId = "BIL-OUV";
    public const string OpeningReportName = "Bilan d'ouverture";

    public const string ManageOnlyMessage =
        "Accès refusé : seul un administrateur peut préparer ou valider la mise en service.";

    public const string ViewOnlyMessage =
        "Accès refusé : la mise en service est réservée à l'administrateur et au comptable.";

    /// <summary>
    /// Draft edits and the validation outcome are logged under this category. Account and
    /// fiscal-year creations made from the assistant are logged under "COMPTA" instead.
    /// </summary>
    private const string LogCategory = "MISE_EN_SERVICE";

    /// <summary>
    /// The same options serialize the summary snapshot in ValidateAsync and deserialize it in
    /// BuildSummaryAsync and GetOpeningCashFloat, so the stored ResumeJson is read back with the
    /// settings it was written with. The output is compact, not indented.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    /// <summary>Contrôle d'accès lecture (administrateur + comptable).</summary>
    public static void EnsureCanView(User user)
    {
        // A null or inactive user is refused before any right is read. This is the wider right,
        // checked by GetPreparationAsync.
        if (user is null || !user.Actif || !user.CanViewGoLive)
            throw new UnauthorizedAccessException(ViewOnlyMessage);
    }

    /// <summary>Contrôle d'accès modification (<b>administrateur seul</b>).</summary>
    public static void EnsureCanManage(User user)
    {
        // This is the narrower right, needed for every change. EditableAsync and ValidateAsync
        // call it before touching any data.
        if (user is null || !user.Actif || !user.CanManageGoLive)
            throw new UnauthorizedAccessException(ManageOnlyMessage);
    }

    /// <summary>Enregistrement unique : créé au premier accès.</summary>
    public static async Task<GoLive> GetAsync(AppDbContext db)
    {
        // The first row found is used whatever its Id. Only when the table is empty is a row with
        // Id 1 and status NonDemarree created and saved at once, so even a read through this
        // method can write. The returned entity is tracked, so a caller's later SaveChangesAsync
        // persists changes made to it.
        var golive = await db.GoLives.FirstOrDefaultAsync();
        if (golive is not null) return golive;
        golive = new GoLive { Id = 1, Statut = "NonDemarree" };
        db.GoLives.Add(golive);
        await db.SaveChangesAsync();
        return golive;
    }

    /// <summary>
    /// Unlike GetAsync this never creates the row: it returns null when the table is empty,
    /// untracked and with the validating user loaded, so read-only screens do not write.
    /// </summary>
    public static async Task<GoLive?> FindAsync(AppDbContext db) =>
        await db.GoLives.AsNoTracking().Include(g => g.ValideePar).FirstOrDefaultAsync();

    /// <summary>La mise en service est validée.</summary>
    public static bool IsValidated(AppDbContext db) => db.GoLives.AsNoTracking().Any(g => g.Statut == "Validee");
    public static async Task<bool> IsValidatedAsync(AppDbContext db) =>
        await db.GoLives.AsNoTracking().AnyAsync(g => g.Statut == "Validee");

    /// <summary>
    /// Returns null before validation, and also when the validated row has no DateBascule. The time
    /// part is dropped, so callers compare whole days.
    /// </summary>
    public static async Task<DateTime?> GetGoLiveDateAsync(AppDbContext db)
        => (await db.GoLives.AsNoTracking()
            .Where(g => g.Statut == "Validee")
            .Select(g => g.DateBascule)
            .FirstOrDefaultAsync())?.Date;

    // ====== Préparation : date de bascule + exercice ======

    private static async Task<GoLive> EditableAsync(AppDbContext db, User user)
    {
        // The permission check comes before the record is loaded, so an unauthorised call cannot
        // create the row through GetAsync.
        EnsureCanManage(user);
        var golive = await GetAsync(db);
        if (golive.IsValidated)
            throw new GoLiveException("La mise en service est validée : l'ouverture n'est plus modifiable.");
        // The promotion to EnPreparation is only made in memory. It is stored by the caller's own
        // SaveChangesAsync, so a call that saves nothing leaves the status unchanged.
        if (golive.Statut == "NonDemarree") golive.Statut = "EnPreparation";
        return golive;
    }

    private static void LogDraft(User user, string message) =>
        LoggerService.Log(LogCategory, $"Brouillon d'ouverture — {message} (par {user.Nom})");

    public static async Task SetStepAsync(AppDbContext db, User user, int step)
    {
        var golive = await EditableAsync(db, user);
        // The stored step always stays within 1 to 8: a request for 0 is stored as 1 and one for
        // 12 as 8. Eight is also the value validation sets.
        golive.EtapeCourante = Math.Clamp(step, 1, 8);
        await db.SaveChangesAsync();
    }

    public static async Task<GoLivePreparation> GetPreparationAsync(AppDbContext db, User user, DateTime? today = null)
    {
        EnsureCanView(user);
        var day = (today ?? DateTime.Today).Date;
        var golive = await FindAsync(db);
        // This reads the fiscal year that contains the day, taking the latest start if several
        // overlap. Nothing is created here; SavePreparationAsync creates it through
        // EnsureFiscalYearAsync.
        var fiscalYear = await db.FiscalYears.AsNoTracking().Where(f => f.DateDebut <= day && f.DateFin >= day)
            .OrderByDescending(f => f.DateDebut).FirstOrDefaultAsync();
        var settings = await db.AccountingSettings.AsNoTracking().FirstOrDefaultAsync();
        var numbers = (await db.Accounts.AsNoTracking().Select(a => a.Numero).ToListAsync()).ToHashSet();
        // The fixed accounts are those the summary posts to: 311 stock, 101 capital, and 121 and
        // 129 for the report à nouveau.
        var required = new[] { "311", "101", "121", "129" };
        var settingsAccounts = settings is null
            ? Array.Empty<string>()
            : new[] { settings.CompteClient, settings.CompteFournisseur, settings.CompteCaisse,
                settings.CompteBanque, settings.CompteMobileMoney };
        // The settings mapping is added to the fixed numbers, and Distinct keeps a number that
        // appears twice from being listed twice. For example, if CompteCaisse points to an account
        // number that does not exist, only that number is reported. With no settings row, only the
        // four fixed numbers are checked, but the prerequisite still fails because settings is
        // null.
        var missing = required.Concat(settingsAccounts).Distinct().Where(n => !numbers.Contains(n)).ToList();
        var products = await db.Products.CountAsync(p => !p.IsArchived);
        var users = await db.Users.CountAsync(u => u.Actif);
        // Both the company name and the phone are required. A name alone leaves this prerequisite
        // unmet.
        var company = !string.IsNullOrWhiteSpace(AppConfig.CompanyName)
                      && !string.IsNullOrWhiteSpace(AppConfig.Telephone);
        return new GoLivePreparation
        {
            Today = day,
            DateBasculePrevue = golive?.DateBasculePrevue,
            FiscalYear = fiscalYear,
            FiscalYearOk = fiscalYear?.IsOpen == true,
            FiscalYearText = fiscalYear is null
                ? $"Aucun exercice ne contient le {AppConfig.FormatDate(day)} : l'exercice {day.Year} (du 01/01/{day.Year} au 31/12/{day.Year}) sera créé."
                : fiscalYear.IsOpen
                    ? $"{fiscalYear.Libelle} ({fiscalYear.PeriodeDisplay}) — ouvert"
                    : $"{fiscalYear.Libelle} ({fiscalYear.PeriodeDisplay}) est clôturé : la mise en service demande un exercice ouvert.",
            Prerequisites = new List<GoLivePrerequisite>
            {
                new GoLivePrerequisite
                {
                    // An empty chart shows the "will be created" detail but still counts as not
                    // OK. SavePreparationAsync seeds the chart when accounts or journals are
                    // empty.
                    Libelle = "Plan comptable et correspondance des comptes",
                    Ok = numbers.Count > 0 && settings is not null && missing.Count == 0,
                    Detail = numbers.Count == 0
                        ? "Le plan comptable est vide : il sera créé."
                        : missing.Count == 0
                            ? $"{numbers.Count} comptes, correspondances complètes"
                            : "Comptes manquants : " + string.Join(", ", missing),
                },
                new GoLivePrerequisite
                {
                    Libelle = "Catalogue importé",
                    Ok = products > 0,
                    Detail = products > 0 ? $"{products:N0} produit(s) au catalogue" : "Aucun produit : importez le catalogue (Paramètres > Données > Import de données).",
                },
                new GoLivePrerequisite
                {
                    Libelle = "Utilisateurs créés",
                    Ok = users > 0,
                    Detail = $"{users:N0} utilisateur(s) actif(s)",
                },
                new GoLivePrerequisite
                {
                    Libelle = "Informations de l'entreprise renseignées",
                    Ok = company,
                    Detail = company ? AppConfig.CompanyName : "Renseignez la raison sociale et le téléphone (Paramètres > Entreprise).",
                },
            },
        };
    }

    /// <summary>
    /// Reseeding happens when either accounts or journals are missing. Then the fiscal year for
    /// today is found or created.
    /// </summary>
    public static async Task<FiscalYear> SavePreparationAsync(AppDbContext db, User user, DateTime? datePrevue, DateTime? today = null)
    {
        var golive = await EditableAsync(db, user);
        golive.DateBasculePrevue = datePrevue?.Date;
        if (!await db.Accounts.AnyAsync() || !await db.Journals.AnyAsync())
            AppDbContext.SeedAccountingData(db);
        await AccountingService.GetSettingsAsync(db);
        var fiscalYear = await EnsureFiscalYearAsync(db, (today ?? DateTime.Today).Date);
        // When EnsureFiscalYearAsync creates a year, its own save already stores the planned date
        // and the status change. This save covers the case where the year already existed.
        await db.SaveChangesAsync();
        LogDraft(user, "date de bascule prévue : " + (datePrevue.HasValue ? AppConfig.FormatDate(datePrevue.Value) : "non renseignée")
                       + $", {fiscalYear.Libelle}");
        return fiscalYear;
    }

    /// <summary>L'exercice du jour doit exister et être <b>ouvert</b>.</summary>
    private static async Task<FiscalYear> EnsureFiscalYearAsync(AppDbContext db, DateTime day)
    {
        // A year that contains the day is reused only when it is open. A closed one stops the
        // preparation rather than a second year being created over it.
        var existing = await db.FiscalYears.Where(f => f.DateDebut <= day && f.DateFin >= day)
            .OrderByDescending(f => f.DateDebut).FirstOrDefaultAsync();
        if (existing is not null)
        {
            if (!existing.IsOpen)
                throw new GoLiveException($"L'exercice « {existing.Libelle} » qui contient le {AppConfig.FormatDate(day)} est clôturé. "
                                          + "La mise en service demande un exercice ouvert.");
            return existing;
        }
        var start = new DateTime(day.Year, 1, 1);
        var end = new DateTime(day.Year, 12, 31);
        // This is a plain interval-overlap test against the calendar year. For example, if a year
        // covers January to March and the day falls in June, no year contains the day but the
        // calendar year would overlap it, so nothing is created and the user must fix the years by
        // hand.
        if (await db.FiscalYears.AnyAsync(f => f.DateDebut <= end && f.DateFin >= start))
            throw new GoLiveException($"Un exercice chevauche l'année {day.Year} sans contenir le {AppConfig.FormatDate(day)}. "
                                      + "Corrigez les exercices dans Comptabilité > Paramètres comptables.");
        var created = new FiscalYear { Libelle = $"Exercice {day.Year}", DateDebut = start, DateFin = end, Statut = "Ouvert" };
        db.FiscalYears.Add(created);
        // The new year is saved at once, outside any caller transaction, and logged under COMPTA.
        await db.SaveChangesAsync();
        LoggerService.Log("COMPTA", $"Création de l'exercice comptable « {created.Libelle} » ({created.PeriodeDisplay}) par l'assistant de mise en service");
        return created;
    }

    // ====== Étape 2 : stock ======

    public static async Task<OpeningStockSummary> GetStockAsync(AppDbContext db)
    {
        // Only non-archived products are read, projected to the columns the totals need.
        var products = await db.Products.AsNoTracking().Where(p => !p.IsArchived)
            .Select(p => new { p.Id, p.Reference, p.Name, p.Categorie, p.Quantity, p.PrixAchat, p.TracksSerialNumbers })
            .ToListAsync();
        // Serial numbers still "En stock" are counted per product in the database. The dictionary
        // is keyed by ProductId for the lookup below.
        var serials = (await db.SerialNumbers.AsNoTracking().Where(s => s.Statut == "En stock")
                .GroupBy(s => s.ProductId).Select(g => new { g.Key, Count = g.Count() }).ToListAsync())
            .ToDictionary(x => x.Key, x => x.Count);
        var rows = products.Select(p =>
        {
            // For serial-tracked products the count of serials in stock replaces Quantity. A
            // tracked product with no serial in stock gets 0 from GetValueOrDefault and is
            // dropped.
            var qty = p.TracksSerialNumbers ? serials.GetValueOrDefault(p.Id) : p.Quantity;
            return new
            {
                p.Reference,
                p.Name,
                Categorie = string.IsNullOrWhiteSpace(p.Categorie) ? "Non classé" : p.Categorie.Trim(),
                Unites = Math.Max(0, qty),
                p.PrixAchat,
                Valeur = Math.Round(Math.Max(0, qty) * p.PrixAchat),
            };
        }).Where(r => r.Unites > 0).ToList();
        // Products without cost are looked for only among rows that still have units, sorted by
        // reference. Ten of them are kept as examples for display.
        var noCost = rows.Where(r => r.PrixAchat <= 0).OrderBy(r => r.Reference).ToList();
        return new OpeningStockSummary
        {
            Produits = rows.Count,
            Unites = rows.Sum(r => r.Unites),
            Valeur = rows.Sum(r => r.Valeur),
            Categories = rows.GroupBy(r => r.Categorie).OrderByDescending(g => g.Sum(r => r.Valeur)).ThenBy(g => g.Key)
                .Select(g => new OpeningStockCategory { Categorie = g.Key, Produits = g.Count(), Unites = g.Sum(r => r.Unites), Valeur = g.Sum(r => r.Valeur) })
                .ToList(),
            SansCout = noCost.Count,
            SansCoutExemples = noCost.Take(10).Select(r => $"{r.Reference} — {r.Name}").ToList(),
        };
    }

    public static async Task ConfirmStockWithoutCostAsync(AppDbContext db, User user, bool confirmed)
    {
        var golive = await EditableAsync(db, user);
        // The flag is saved and logged only when it actually changes, so repeating the same choice
        // neither writes nor adds a log line.
        if (golive.StockSansCoutConfirme != confirmed)
        {
            golive.StockSansCoutConfirme = confirmed;
            await db.SaveChangesAsync();
            LogDraft(user, confirmed
                ? "produits en stock sans coût d'achat : poursuite confirmée"
                : "confirmation des produits sans coût retirée");
        }
    }

    // ====== Étape 3 : trésorerie ======

    /// <summary>Comptes de trésorerie proposables pour un solde d'ouverture (caisse, banque, mobile money),
    /// hors compte <c>521</c>.</summary>
    private static IQueryable<Account> TreasuryAccounts(AppDbContext db) => db.Accounts
        .Where(a => a.Actif && a.Numero != "521"
                    && (a.Type == "Caisse" || a.Type == "Banque" || a.Type == "MobileMoney"));

    public static async Task<List<TreasuryOpeningRow>> GetTreasuryAsync(AppDbContext db)
    {
        var accounts = await TreasuryAccounts(db).AsNoTracking().ToListAsync();
        var lines = await db.OpeningDraftLines.AsNoTracking().Where(l => l.Type == "Tresorerie").ToListAsync();
        // Cash accounts are listed first, then the other accounts by number. Each account shows at
        // most one draft line.
        return accounts.OrderBy(a => a.Type == "Caisse" ? 0 : 1).ThenBy(a => a.Numero)
            .Select(a =>
            {
                var line = lines.FirstOrDefault(l => l.AccountId == a.Id);
                return new TreasuryOpeningRow
                {
                    AccountId = a.Id, Numero = a.Numero, Libelle = a.Libelle, Type = a.Type,
                    Solde = line is null ? 0m : (line.Sens == "Credit" ? -line.Montant : line.Montant),
                };
            }).ToList();
    }

    /// <summary>Enregistre les soldes de trésorerie en <b>remplaçant</b> les lignes de type Trésorerie.
    /// Un solde positif est en Débit ; un découvert bancaire (solde négatif saisi) est
    /// en Crédit <b>avec le libellé « Découvert »</b> et tombe ainsi au passif.</summary>
    public static async Task SaveTreasuryAsync(AppDbContext db, User user, IEnumerable<(int AccountId, decimal Solde)> balances)
    {
        await EditableAsync(db, user);
        var accounts = await TreasuryAccounts(db).ToDictionaryAsync(a => a.Id);
        var existing = await db.OpeningDraftLines.Where(l => l.Type == "Tresorerie").ToListAsync();
        var wanted = balances.ToList();
        // Every balance is checked before anything is removed, so one invalid entry leaves all
        // existing treasury lines untouched.
        foreach (var (accountId, solde) in wanted)
        {
            if (!accounts.TryGetValue(accountId, out var account))
                throw new GoLiveException("Un des comptes de trésorerie n'existe plus ou n'est plus actif.");
            // Amounts must be whole: 1500.5 is refused. A negative balance is allowed only on a
            // Banque account.
            if (solde != Math.Round(solde))
                throw new GoLiveException($"Le solde du compte {account.Numero} — {account.Libelle} doit être un nombre entier de {AppConfig.Currency}.");
            if (solde < 0 && account.Type != "Banque")
                throw new GoLiveException($"Le solde du compte {account.Numero} — {account.Libelle} ne peut pas être négatif : "
                                          + "seul un compte bancaire peut être à découvert.");
        }
        // This is a full replacement: an account missing from the input loses its line, and a zero
        // balance creates none.
        db.OpeningDraftLines.RemoveRange(existing);
        foreach (var (accountId, solde) in wanted.Where(w => w.Solde != 0))
        {
            // This indexer cannot miss, because the first loop has already confirmed every id.
            var account = accounts[accountId];
            db.OpeningDraftLines.Add(new OpeningDraftLine
            {
                Type = "Tresorerie",
                AccountId = accountId,
                Montant = Math.Abs(solde),
                Sens = solde < 0 ? "Credit" : "Debit",
                Libelle = solde < 0 ? "Découvert d'ouverture — " + account.Libelle : "Solde d'ouverture — " + account.Libelle,
            });
        }
        await db.SaveChangesAsync();
        // The log lists every submitted balance, zeros included, even though zeros produce no
        // line.
        LogDraft(user, "trésorerie : " + (wanted.Count == 0 ? "aucun solde"
            : string.Join(", ", wanted.Select(w => accounts[w.AccountId].Numero + " = " + AppConfig.FormatAmount(w.Solde)))));
    }

    /// <summary>Crée un sous-compte de banque ou de mobile money pour l'assistant.</summary>
    public static async Task<Account> AddTreasuryAccountAsync(AppDbContext db, User user, string libelle, string type, string? externalNumber)
    {
        await EditableAsync(db, user);
        if (string.IsNullOrWhiteSpace(libelle))
            throw new GoLiveException("Le nom du compte est obligatoire.");
        // Only bank and mobile money sub-accounts can be created here; a cash account cannot.
        // Creation and numbering are left to AccountingService.
        if (type != "Banque" && type != "MobileMoney")
            throw new GoLiveException("Choisissez un compte de type Banque ou Mobile Money.");
        return await AccountingService.AddTreasurySubAccountAsync(libelle, type, externalNumber, db);
    }

    // ====== Étape 4 : créances et dettes ======

    public static async Task<List<OpeningBalanceItem>> GetItemsAsync(AppDbContext db, string type)
    {
        // Items come back in document-date order, with Id breaking ties. Any type other than
        // "Client" takes names from suppliers.
        var items = await db.OpeningBalanceItems.AsNoTracking().Where(i => i.Type == type)
            .OrderBy(i => i.DatePiece).ThenBy(i => i.Id).ToListAsync();
        Dictionary<int, string> names = type == "Client"
            ? await db.Customers.AsNoTracking().ToDictionaryAsync(c => c.Id, c => c.Nom)
            : await db.Suppliers.AsNoTracking().ToDictionaryAsync(s => s.Id, s => s.Name);
        foreach (var item in items)
            item.TiersNom = names.TryGetValue(item.TiersId, out var name) ? name : "Tiers supprimé";
        return items;
    }

    /// <summary>Ajoute ou modifie une ligne de créance/dette. Une date de pièce <b>future</b> est
    /// refusée : c'est une pièce de l'ancien outil.</summary>
    public static async Task<OpeningBalanceItem> SaveItemAsync(AppDbContext db, User user, OpeningBalanceItem input, DateTime? today = null)
    {
        await EditableAsync(db, user);
        var isCustomer = input.Type == "Client";
        // Only "Client" and "Fournisseur" are accepted.
        if (!isCustomer && input.Type != "Fournisseur")
            throw new GoLiveException("Type de solde inconnu.");
        var name = isCustomer
            ? await db.Customers.Where(c => c.Id == input.TiersId).Select(c => c.Nom).FirstOrDefaultAsync()
            : await db.Suppliers.Where(s => s.Id == input.TiersId).Select(s => s.Name).FirstOrDefaultAsync();
        // The third party must exist in the table that matches the type. Its name is reused for
        // the log and the returned item.
        if (name is null)
            throw new GoLiveException(isCustomer ? "Choisissez un client." : "Choisissez un fournisseur.");
        // The generic walk-in customer is refused whatever its case, because a receivable must
        // name a real debtor.
        if (isCustomer && name.Equals("Client comptant", StringComparison.OrdinalIgnoreCase))
            throw new GoLiveException("Une créance d'ouverture doit porter sur un client identifié, pas sur « Client comptant ».");
        // The amount must be strictly positive and whole: 0, -10 and 99.5 are all refused.
        if (input.MontantTTC <= 0)
            throw new GoLiveException("Le montant restant dû doit être strictement positif.");
        if (input.MontantTTC != Math.Round(input.MontantTTC))
            throw new GoLiveException($"Le montant doit être un nombre entier de {AppConfig.Currency}.");
        var day = (today ?? DateTime.Today).Date;
        // Dates are compared as whole days against today, which can be supplied by the caller, so
        // a document dated later today is still accepted.
        if (input.DatePiece.Date > day)
            throw new GoLiveException("La date de la pièce ne peut pas être dans le futur : c'est une pièce de l'ancien outil.");
        if (input.DatePiece.Year < 1990)
            throw new GoLiveException("La date de la pièce est trop ancienne.");
        // The due-date check applies only to suppliers, since a customer's due date is discarded
        // below.
        if (!isCustomer && input.DateEcheance.HasValue && input.DateEcheance.Value.Date < input.DatePiece.Date)
            throw new GoLiveException("L'échéance ne peut pas précéder la date de la pièce.");
        OpeningBalanceItem item;
        if (input.Id > 0)
        {
            // An edit must match both the Id and the Type, so a customer line cannot be rewritten
            // as a supplier line through its Id.
            item = await db.OpeningBalanceItems.FirstOrDefaultAsync(i => i.Id == input.Id && i.Type == input.Type)
                   ?? throw new GoLiveException("Cette ligne n'existe plus.");
        }
        else
        {
            item = new OpeningBalanceItem { Type = input.Type, Statut = "Brouillon" };
            db.OpeningBalanceItems.Add(item);
        }
        item.TiersId = input.TiersId;
        item.Reference = (input.Reference ?? string.Empty).Trim();
        item.DatePiece = input.DatePiece.Date;
        // Customers never keep a due date. A supplier line without one falls back to the document
        // date.
        item.DateEcheance = isCustomer ? null : (input.DateEcheance ?? input.DatePiece).Date;
        item.MontantTTC = input.MontantTTC;
        await db.SaveChangesAsync();
        // The name is set after saving, for the caller's display.
        item.TiersNom = name;
        LogDraft(user, $"{(isCustomer ? "créance" : "dette")} d'ouverture {(input.Id > 0 ? "modifiée" : "ajoutée")} : "
                       + $"{name}, {item.ReferenceDisplay}, {AppConfig.FormatAmount(item.MontantTTC)}");
        return item;
    }

    public static async Task DeleteItemAsync(AppDbContext db, User user, int id)
    {
        await EditableAsync(db, user);
        // An unknown id does nothing and writes no log line.
        var item = await db.OpeningBalanceItems.FirstOrDefaultAsync(i => i.Id == id);
        if (item is not null)
        {
            db.OpeningBalanceItems.Remove(item);
            await db.SaveChangesAsync();
            LogDraft(user, $"{(item.Type == "Client" ? "créance" : "dette")} d'ouverture supprimée : "
                           + $"{item.ReferenceDisplay}, {AppConfig.FormatAmount(item.MontantTTC)}");
        }
    }

    // ====== Étape 6 : capital ======

    public static async Task<decimal> GetCapitalAsync(AppDbContext db) =>
        await db.OpeningDraftLines.AsNoTracking().Where(l => l.Type == "Capital")
            .Select(l => l.Montant).FirstOrDefaultAsync();

    /// <summary>Enregistre le capital social (0 = pas de ligne).</summary>
    public static async Task SaveCapitalAsync(AppDbContext db, User user, decimal capital)
    {
        await EditableAsync(db, user);
        // The value is checked before the account lookup. Account 101 must exist even when the
        // capital is 0.
        if (capital < 0) throw new GoLiveException("Le capital social ne peut pas être négatif.");
        if (capital != Math.Round(capital))
            throw new GoLiveException($"Le capital social doit être un nombre entier de {AppConfig.Currency}.");
        var account = await db.Accounts.FirstOrDefaultAsync(a => a.Numero == "101")
                      ?? throw new GoLiveException("Le compte 101 « Capital social » est absent du plan comptable.");
        // Every capital line is removed and at most one is recreated, so repeated saves never
        // stack capital lines.
        var existing = await db.OpeningDraftLines.Where(l => l.Type == "Capital").ToListAsync();
        db.OpeningDraftLines.RemoveRange(existing);
        if (capital > 0)
            db.OpeningDraftLines.Add(new OpeningDraftLine
            {
                Type = "Capital", AccountId = account.Id, Montant = capital, Sens = "Credit",
                Libelle = "Capital social",
            });
        await db.SaveChangesAsync();
        LogDraft(user, "capital social : " + AppConfig.FormatAmount(capital));
    }

    // ====== Étape 7 : autres soldes ======

    public static async Task<List<OpeningDraftLine>> GetOtherLinesAsync(AppDbContext db) =>
        await db.OpeningDraftLines.AsNoTracking().Where(l => l.Type == "Autre").Include(l => l.Account).OrderBy(l => l.Id).ToListAsync();

    /// <summary>Comptes proposés pour un solde d'ouverture : classes 1 à 5 (pas de charges ni de
    /// produits de la période), hors trésorerie et hors comptes déjà repris par une autre étape.</summary>
    public static async Task<List<Account>> GetOtherAccountsAsync(AppDbContext db)
    {
        // The settings supply the customer and supplier account numbers that this step must
        // exclude.
        var settings = await AccountingService.GetSettingsAsync(db);
        var reserved = ReservedAccounts(settings);
        var accounts = await db.Accounts.AsNoTracking().Where(a => a.Actif && a.Classe >= 1 && a.Classe <= 5)
            .OrderBy(a => a.Numero).ToListAsync();
        // The class filter runs in the query. IsTreasury and the reserved numbers are applied
        // after loading.
        return accounts.Where(a => !a.IsTreasury && !reserved.Contains(a.Numero)).ToList();
    }

    /// <summary>
    /// These are the numbers other steps post to: 311 stock, 101 capital, 121 and 129 for the
    /// report à nouveau, 521, and the mapped customer and supplier accounts. The comparison is
    /// ordinal.
    /// </summary>
    private static HashSet<string> ReservedAccounts(AccountingSetting settings) => new(StringComparer.Ordinal)
    {
        "311", "101", "121", "129", "521",
        settings.CompteClient, settings.CompteFournisseur,
    };

    public static async Task<OpeningDraftLine> SaveOtherLineAsync(AppDbContext db, User user, OpeningDraftLine input)
    {
        await EditableAsync(db, user);
        var account = await db.Accounts.FirstOrDefaultAsync(a => a.Id == input.AccountId)
                      ?? throw new GoLiveException("Choisissez un compte du plan comptable.");
        // The class and reserved-account checks repeat the picker's filter from
        // GetOtherAccountsAsync, so a request cannot save a line on an account the picker would
        // not offer.
        if (account.Classe is < 1 or > 5)
            throw new GoLiveException($"Le compte {account.Numero} est un compte de charges ou de produits : "
                                      + "seuls les comptes des classes 1 à 5 portent un solde d'ouverture.");
        var settings = await AccountingService.GetSettingsAsync(db);
        if (account.IsTreasury || ReservedAccounts(settings).Contains(account.Numero))
            throw new GoLiveException($"Le compte {account.Numero} — {account.Libelle} est déjà repris par une autre étape de l'assistant "
                                      + "(stock, trésorerie, clients, fournisseurs, capital ou report à nouveau).");
        // The amount is positive and whole, and the direction carries the sign. Only "Debit" and
        // "Credit" are valid.
        if (input.Montant <= 0) throw new GoLiveException("Le montant doit être strictement positif.");
        if (input.Montant != Math.Round(input.Montant))
            throw new GoLiveException($"Le montant doit être un nombre entier de {AppConfig.Currency}.");
        if (input.Sens is not "Debit" and not "Credit")
            throw new GoLiveException("Choisissez le sens : débit ou crédit.");
        OpeningDraftLine line;
        if (input.Id > 0)
        {
            // Edits are limited to Type "Autre", so this method cannot rewrite a treasury or
            // capital line by its Id.
            line = await db.OpeningDraftLines.FirstOrDefaultAsync(l => l.Id == input.Id && l.Type == "Autre")
                   ?? throw new GoLiveException("Cette ligne n'existe plus.");
        }
        else
        {
            line = new OpeningDraftLine { Type = "Autre" };
            db.OpeningDraftLines.Add(line);
        }
        line.AccountId = account.Id;
        line.Montant = input.Montant;
        line.Sens = input.Sens;
        // A blank label falls back to the account's label.
        line.Libelle = string.IsNullOrWhiteSpace(input.Libelle) ? account.Libelle : input.Libelle.Trim();
        await db.SaveChangesAsync();
        // The account is attached to the returned line for the caller's display and for the log
        // text.
        line.Account = account;
        LogDraft(user, $"autre solde {(input.Id > 0 ? "modifié" : "ajouté")} : {account.Numero}, "
                       + $"{OpeningSens.Label(line.Sens)} {AppConfig.FormatAmount(line.Montant)}, {line.Libelle}");
        return line;
    }

    public static async Task DeleteOtherLineAsync(AppDbContext db, User user, int id)
    {
        await EditableAsync(db, user);
        // Only an "Autre" line can be deleted here. An unknown id is ignored without a log line.
        var line = await db.OpeningDraftLines.FirstOrDefaultAsync(l => l.Id == id && l.Type == "Autre");
        if (line is not null)
        {
            db.OpeningDraftLines.Remove(line);
            await db.SaveChangesAsync();
            LogDraft(user, $"autre solde supprimé : {AppConfig.FormatAmount(line.Montant)}, {line.Libelle}");
        }
    }

    /// <summary>Crée un compte de détail pour l'assistant (classes 1 à 5). Le numéro doit être libre.</summary>
    public static async Task<Account> AddAccountAsync(AppDbContext db, User user, string numero, string libelle)
    {
        await EditableAsync(db, user);
        // Every non-digit is dropped, so "41-100 A" becomes "41100". Length and uniqueness are
        // checked on that digit-only form.
        var number = new string((numero ?? string.Empty).Where(char.IsDigit).ToArray());
        if (number.Length is < 2 or > 8)
            throw new GoLiveException("Le numéro de compte doit comporter de 2 à 8 chiffres.");
        // The class is the first digit. A number starting with 6, 7, 8, 9 or 0 is refused.
        var classe = number[0] - '0';
        if (classe is < 1 or > 5)
            throw new GoLiveException("Seuls les comptes des classes 1 à 5 peuvent porter un solde d'ouverture "
                                      + "(pas de comptes de charges ni de produits).");
        if (string.IsNullOrWhiteSpace(libelle)) throw new GoLiveException("Le libellé du compte est obligatoire.");
        if (await db.Accounts.AnyAsync(a => a.Numero == number))
            throw new GoLiveException($"Le compte {number} existe déjà dans le plan comptable.");
        var account = new Account
        {
            Numero = number,
            Libelle = libelle.Trim(),
            Classe = classe,
            SensNormal = classe == 1 || (classe == 4 && !number.StartsWith("41", StringComparison.Ordinal))
                ? "Credit"
                : "Debit",
            Type = "Autre",
            Actif = true,
            EstSysteme = false,
        };
        db.Accounts.Add(account);
        await db.SaveChangesAsync();
        LoggerService.Log("COMPTA", $"Création du compte [{account.Numero}] {account.Libelle} depuis l'assistant de mise en service par {user.Nom}");
        return account;
    }

    // ====== Récapitulatif et validation ======

    /// <summary>Résumé de l'ouverture calculé à partir du brouillon (après validation : relit le
    /// résumé enregistré).</summary>
    public static async Task<OpeningSummary> BuildSummaryAsync(AppDbContext db, DateTime? today = null)
    {
        var golive = await FindAsync(db);
        // After validation the stored snapshot is returned, so later data changes do not alter the
        // opening figures. Malformed JSON is logged and the summary is rebuilt from live data, as
        // it is when deserialization returns null.
        if (golive is { IsValidated: true, ResumeJson: { Length: > 0 } json })
        {
            try
            {
                var saved = JsonSerializer.Deserialize<OpeningSummary>(json, Json);
                if (saved is not null) return saved;
            }
            catch (JsonException ex) { LoggerService.LogException(ex, "GoLiveService.BuildSummary"); }
        }
        var settings = await AccountingService.GetSettingsAsync(db);
        var accounts = await db.Accounts.AsNoTracking().ToListAsync();
        // Each required account is looked up only when its amount is non-zero, so a missing 311
        // does not matter when the stock value is 0. The GoLiveException it throws is turned into
        // a blocker message by GetBlockersAsync.
        Account Adj(string numero, string role) => accounts.FirstOrDefault(a => a.Numero == numero)
            ?? throw new GoLiveException($"Le compte {numero} ({role}) est absent du plan comptable. Ouvrez l'étape « Préparation ».");

        var summary = new OpeningSummary { Date = (today ?? DateTime.Today).Date, Stock = await GetStockAsync(db) };
        // Draft lines are read in Id order, which keeps the order of the entry lines stable.
        var draft = await db.OpeningDraftLines.AsNoTracking().OrderBy(l => l.Id).ToListAsync();

        // Actif — stock : 311, valeur au coût d'achat.
        if (summary.Stock.Valeur > 0)
        {
            // Every amount added to Actif also gets a debit entry line of the same size, and every
            // Passif amount gets a credit line. The report à nouveau line at the end therefore
            // balances the entry.
            var stock = Adj("311", "stock de marchandises");
            summary.Actif.Add(new OpeningAmountRow { Libelle = "Stock de marchandises (au coût)", Montant = summary.Stock.Valeur });
            summary.Lines.Add(Line(stock, "Stock d'ouverture", debit: summary.Stock.Valeur));
        }

        // Actif / passif — trésorerie (un découvert bancaire est au passif).
        foreach (var line in draft.Where(l => l.Type == "Tresorerie"))
        {
            // A line whose account no longer exists is skipped in both the balance sheet and the
            // entry, so the totals stay matched.
            var account = accounts.FirstOrDefault(a => a.Id == line.AccountId);
            if (account is null) continue;
            if (line.Sens == "Debit")
            {
                summary.Actif.Add(new OpeningAmountRow { Libelle = account.Libelle + " (" + account.Numero + ")", Montant = line.Montant });
                summary.Lines.Add(Line(account, line.Libelle, debit: line.Montant));
                // Tresorerie is a net figure: 200,000 of cash and a 50,000 overdraft give 150,000.
                summary.Tresorerie += line.Montant;
            }
            else
            {
                summary.Passif.Add(new OpeningAmountRow { Libelle = $"Découvert — {account.Libelle} ({account.Numero})", Montant = line.Montant });
                summary.Lines.Add(Line(account, line.Libelle, credit: line.Montant));
                summary.Tresorerie -= line.Montant;
            }
            // Only a debit balance on the account set as CompteCaisse becomes the opening cash
            // float that GetOpeningCashFloat later returns.
            if (account.Numero == settings.CompteCaisse && line.Sens == "Debit")
                summary.EspecesOuverture = line.Montant;
        }

        // Actif — clients.
        var creances = await GetItemsAsync(db, "Client");
        summary.Creances = creances.Select(ToRow).ToList();
        summary.TotalCreances = summary.Creances.Sum(c => c.Montant);
        if (summary.TotalCreances > 0)
        {
            var client = Adj(settings.CompteClient, "clients");
            // The balance sheet shows one total row with the number of distinct customers. The
            // entry gets one debit per customer: two invoices of 30,000 and 20,000 for the same
            // customer become a single 50,000 line carrying that customer's details.
            summary.Actif.Add(new OpeningAmountRow { Libelle = $"Créances clients ({summary.Creances.Select(c => c.TiersId).Distinct().Count()} client(s))", Montant = summary.TotalCreances });
            foreach (var group in summary.Creances.GroupBy(c => (c.TiersId, c.Nom)).OrderBy(g => g.Key.Nom))
            {
                var line = Line(client, "Créance d'ouverture — " + group.Key.Nom, debit: group.Sum(c => c.Montant));
                line.TiersType = "Client";
                line.TiersId = group.Key.TiersId;
                line.TiersNom = group.Key.Nom;
                summary.Lines.Add(line);
            }
        }

        // Actif — autres soldes au débit.
        foreach (var line in draft.Where(l => l.Type == "Autre" && l.Sens == "Debit"))
        {
            var account = accounts.FirstOrDefault(a => a.Id == line.AccountId);
            if (account is not null)
            {
                summary.Actif.Add(new OpeningAmountRow { Libelle = line.Libelle + " (" + account.Numero + ")", Montant = line.Montant });
                summary.Lines.Add(Line(account, line.Libelle, debit: line.Montant));
            }
        }

        // Passif — fournisseurs.
        var dettes = await GetItemsAsync(db, "Fournisseur");
        summary.Dettes = dettes.Select(ToRow).ToList();
        summary.TotalDettes = summary.Dettes.Sum(d => d.Montant);
        if (summary.TotalDettes > 0)
        {
            var fournisseur = Adj(settings.CompteFournisseur, "fournisseurs");
            // Supplier debts are inserted at the head of the liabilities, before the overdraft
            // rows added earlier.
            summary.Passif.Insert(0, new OpeningAmountRow { Libelle = $"Dettes fournisseurs ({summary.Dettes.Select(d => d.TiersId).Distinct().Count()} fournisseur(s))", Montant = summary.TotalDettes });
            foreach (var group in summary.Dettes.GroupBy(d => (d.TiersId, d.Nom)).OrderBy(g => g.Key.Nom))
            {
                var line = Line(fournisseur, "Dette d'ouverture — " + group.Key.Nom, credit: group.Sum(d => d.Montant));
                line.TiersType = "Fournisseur";
                line.TiersId = group.Key.TiersId;
                line.TiersNom = group.Key.Nom;
                summary.Lines.Add(line);
            }
        }

        // Passif — capital social.
        var capitalLine = draft.FirstOrDefault(l => l.Type == "Capital");
        // A capital of zero, or a missing capital line, adds nothing and leaves Capital at its
        // default.
        if (capitalLine is { Montant: > 0 })
        {
            var capital = Adj("101", "capital social");
            summary.Capital = capitalLine.Montant;
            summary.Passif.Add(new OpeningAmountRow { Libelle = "Capital social (101)", Montant = capitalLine.Montant });
            summary.Lines.Add(Line(capital, "Capital social", credit: capitalLine.Montant));
        }

        // Passif — autres soldes au crédit.
        foreach (var line in draft.Where(l => l.Type == "Autre" && l.Sens == "Credit"))
        {
            var account = accounts.FirstOrDefault(a => a.Id == line.AccountId);
            if (account is not null)
            {
                summary.Passif.Add(new OpeningAmountRow { Libelle = line.Libelle + " (" + account.Numero + ")", Montant = line.Montant });
                summary.Lines.Add(Line(account, line.Libelle, credit: line.Montant));
            }
        }

        summary.TotalActif = summary.Actif.Sum(a => a.Montant);
        summary.TotalPassif = summary.Passif.Sum(p => p.Montant);
        // Report à nouveau = différence entre l'actif et le passif.
        summary.ReportANouveau = summary.TotalActif - summary.TotalPassif;
        // Total assets of 1,000,000 with liabilities of 700,000 give +300,000, credited to 121.
        // Assets of 400,000 with liabilities of 600,000 give -200,000, debited to 129. The flag is
        // raised when the balancing amount exceeds half of the assets, for example 600,000 against
        // assets of 1,000,000, and never when assets are zero.
        summary.ReportEleve = summary.TotalActif > 0
                              && Math.Abs(summary.ReportANouveau) > summary.TotalActif * 0.5m;
        if (summary.ReportANouveau > 0)
            summary.Lines.Add(Line(Adj("121", "report à nouveau créditeur"),
                "Report à nouveau (bénéfices accumulés)", credit: summary.ReportANouveau));
        else if (summary.ReportANouveau < 0)
            summary.Lines.Add(Line(Adj("129", "report à nouveau débiteur"),
                "Report à nouveau (pertes accumulées)", debit: -summary.ReportANouveau));

        // Because each row has a matching line and the report line closes the gap, these two
        // totals come out equal by construction.
        summary.TotalDebit = summary.Lines.Sum(l => l.Debit);
        summary.TotalCredit = summary.Lines.Sum(l => l.Credit);
        return summary;
    }

    /// <summary>
    /// Only one of debit or credit is passed, so the other stays 0.
    /// </summary>
    private static OpeningEntryLine Line(Account account, string libelle, decimal debit = 0m, decimal credit = 0m) => new()
    {
        AccountId = account.Id,
        AccountNumero = account.Numero,
        AccountLibelle = account.Libelle,
        Libelle = libelle,
        Debit = debit,
        Credit = credit,
    };

    /// <summary>
    /// This copies the display fields. Nom is the name filled by GetItemsAsync.
    /// </summary>
    private static OpeningTiersRow ToRow(OpeningBalanceItem item) => new()
    {
        ItemId = item.Id,
        TiersId = item.TiersId,
        Nom = item.TiersNom,
        Reference = item.ReferenceDisplay,
        DatePiece = item.DatePiece,
        DateEcheance = item.DateEcheance,
        Montant = item.MontantTTC,
    };

    /// <summary>Saisies déjà postées qui doivent empêcher l'ouverture. Un stock initial seul
    /// n'empêche rien.</summary>
    public static async Task<List<string>> GetExistingOperationsAsync(AppDbContext db)
    {
        var found = new List<string>();
        // Each count is awaited before the next query is started, so the context never runs two
        // queries at once. Only non-zero counts are listed.
        async Task Add(string label, Task<int> query)
        {
            var count = await query;
            if (count > 0) found.Add($"{count:N0} {label}");
        }
        await Add("vente(s)", db.Sales.CountAsync());
        await Add("réception(s) de marchandises", db.PurchaseReceptions.CountAsync());
        await Add("règlement(s) client", db.Payments.CountAsync());
        await Add("règlement(s) fournisseur", db.SupplierPayments.CountAsync());
        await Add("dépense(s)", db.Expenses.CountAsync());
        await Add("session(s) de caisse", db.CashSessions.CountAsync());
        await Add("mouvement(s) de caisse", db.CashMovements.CountAsync());
        await Add("avoir(s) client", db.CreditNotes.CountAsync());
        await Add("retour(s) fournisseur", db.SupplierReturns.CountAsync());
        await Add("avoir(s) fournisseur", db.SupplierCreditNotes.CountAsync());
        // Only validated inventory counts block, and stock movements block only when they are not
        // an initial-stock movement.
        await Add("inventaire(s) validé(s)", db.InventoryCounts.CountAsync(c => c.Statut == "Valide"));
        await Add("ajustement(s) de stock", db.StockAdjustments.CountAsync());
        await Add("mise(s) au rebut", db.ScrapRecords.CountAsync());
        await Add("écriture(s) comptable(s)", db.JournalEntries.CountAsync());
        await Add("mouvement(s) de stock autre(s) qu'un stock initial",
            db.StockMovements.CountAsync(m => m.MotifCode != "StockInitial"));
        return found;
    }

    /// <summary>Conditions bloquantes de la validation (texte pour l'utilisateur).</summary>
    public static async Task<List<string>> GetBlockersAsync(AppDbContext db, DateTime? today = null)
    {
        var blockers = new List<string>();
        var day = (today ?? DateTime.Today).Date;
        var golive = await FindAsync(db);
        // Once the record is validated, only that single reason is returned and none of the checks
        // below run.
        if (golive is not null && golive.IsValidated)
        {
            blockers.Add("La mise en service a déjà été validée le " + AppConfig.FormatDate(golive.DateBascule ?? day)
                         + " : la validation est définitive.");
            return blockers;
        }
        var existing = await GetExistingOperationsAsync(db);
        if (existing.Count > 0)
            blockers.Add("Des opérations existent déjà dans la base : " + string.Join(", ", existing)
                         + ". La mise en service part d'une base sans activité : réinitialisez les données de test avant de valider.");
        // This uses the same predicate ValidateAsync later passes to FirstAsync, so the fiscal
        // year is checked here before validation depends on it.
        var fiscalYear = await db.FiscalYears.AsNoTracking()
            .FirstOrDefaultAsync(f => f.Statut == "Ouvert" && f.DateDebut <= day && f.DateFin >= day);
        if (fiscalYear is null)
            blockers.Add("Aucun exercice ouvert ne contient le " + AppConfig.FormatDate(day)
                         + ". Ouvrez l'étape « Préparation » pour le créer.");
        var check = await StockMovementService.CheckStockAsync(db);
        if (!check.IsConforme)
            blockers.Add($"Le stock de {check.Discrepancies.Count:N0} produit(s) ne correspond pas à ses mouvements ("
                         + string.Join(", ", check.Discrepancies.Take(5).Select(d => d.Name))
                         + (check.Discrepancies.Count > 5 ? "…" : string.Empty)
                         + "). Lancez « Contrôler le stock » (page Stock, onglet Mouvements) avant de valider.");
        var stock = await GetStockAsync(db);
        // Products without cost block only until the user confirms them at the stock step. With no
        // record yet, they always block.
        if (stock.SansCout > 0 && (golive is null || !golive.StockSansCoutConfirme))
            blockers.Add($"{stock.SansCout:N0} produit(s) en stock n'ont pas de coût d'achat : leur valeur d'ouverture est nulle "
                         + "et leurs marges seront fausses. Corrigez-les ou confirmez à l'étape « Stock ».");
        // Only a GoLiveException, such as a missing account, becomes a blocker message. Any other
        // exception propagates to the caller.
        try
        {
            var summary = await BuildSummaryAsync(db, day);
            if (!summary.IsBalanced)
                blockers.Add($"L'écriture d'ouverture n'est pas équilibrée (débit {AppConfig.FormatAmount(summary.TotalDebit)}, crédit {AppConfig.FormatAmount(summary.TotalCredit)}).");
        }
        catch (GoLiveException ex) { blockers.Add(ex.Message); }
        return blockers;
    }

    /// <summary>
    /// VALIDE la mise en service — <b>tout ou rien</b>.
    ///
    /// 1. Une sauvegarde complète nommée <c>avant-mise-en-service_{date}</c> est faite d'abord.
    /// 2. UNE transaction regroupe : l'écriture d'ouverture (journal AN), la validation des soldes
    ///    d'ouverture, la datation du stock initial, le verrou comptable à la veille de la bascule,
    ///    la liste de contrôle, le bilan d'ouverture en PDF et le statut. En cas d'échec, la transaction
    ///    est annulée et le fichier PDF déjà produit est supprimé.
    /// </summary>
    public static async Task<GoLiveValidationResult> ValidateAsync(AppDbContext db, User user, string? confirmation,
        DateTime? now = null, CancellationToken cancellationToken = default)
    {
        EnsureCanManage(user);
        // The permission is checked before the confirmation word, and both before anything is
        // read.
        if (!string.Equals((confirmation ?? string.Empty).Trim(), ConfirmationWord, StringComparison.OrdinalIgnoreCase))
            throw new GoLiveException("Pour valider, saisissez le mot « " + ConfirmationWord + " ».");
        var moment = now ?? DateTime.Now;
        var day = moment.Date;

        // Liste fraîche : rien n'a pu être posté entre la vue de l'assistant et la validation.
        db.ChangeTracker.Clear();
        var blockers = await GetBlockersAsync(db, day);
        if (blockers.Count > 0)
            throw new GoLiveException("La mise en service ne peut pas être validée :\n\n• " + string.Join("\n• ", blockers));

        // 1) Sauvegarde complète d'abord.
        var backupPath = await BackupService.CreateNamedBackupAsync($"avant-mise-en-service_{moment:yyyyMMdd_HHmmss}", db);

        // 2) Une seule transaction.
        string? reportPath = null;
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            // The summary is rebuilt inside the transaction and its balance checked again. Any
            // exception from here on reaches the catch block and rolls everything back.
            var golive = await GetAsync(db);
            var summary = await BuildSummaryAsync(db, day);
            if (!summary.IsBalanced)
                throw new GoLiveException("L'écriture d'ouverture n'est pas équilibrée.");
            // FirstAsync throws when no open year contains the day. That failure also ends in the
            // rollback.
            var fiscalYear = await db.FiscalYears.FirstAsync(f => f.Statut == "Ouvert" && f.DateDebut <= day && f.DateFin >= day,
                cancellationToken);
            JournalEntry? entry = null;
            // With fewer than two lines no entry is written, and OpeningEntryId stays null.
            if (summary.Lines.Count >= 2)
            {
                entry = new JournalEntry
                {
                    Numero = AppDbContext.GetNextJournalEntryNumber(db, fiscalYear.Id, day.Year),
                    Date = day,
                    JournalCode = "AN",
                    Piece = OpeningPiece,
                    Libelle = "Écriture d'ouverture — mise en service du " + AppConfig.FormatDate(day),
                    FiscalYearId = fiscalYear.Id,
                    Source = "A_Nouveaux",
                    SourceType = OpeningSourceType,
                    SourceId = golive.Id,
                    CreeParUserId = user.Id,
                    DateCreation = moment,
                };
                foreach (var line in summary.Lines)
                    entry.Lines.Add(new JournalLine
                    {
                        AccountId = line.AccountId,
                        TiersType = line.TiersType,
                        TiersId = line.TiersId,
                        TiersNom = line.TiersNom,
                        Libelle = line.Libelle,
                        Debit = line.Debit,
                        Credit = line.Credit,
                    });
                db.JournalEntries.Add(entry);
                // Saving here gives the entry its Id before it is stored on the commissioning
                // record.
                await db.SaveChangesAsync(cancellationToken);
            }

            // ExecuteUpdateAsync runs as a direct UPDATE inside the transaction, bypassing the
            // change tracker. Every draft item becomes "Valide".
            await db.OpeningBalanceItems.Where(i => i.Statut == "Brouillon")
                .ExecuteUpdateAsync(s => s.SetProperty(i => i.Statut, "Valide"), cancellationToken);
            // Every initial-stock movement is dated to the changeover day and revalued at its
            // product's current purchase price. COALESCE keeps the movement's own price when the
            // product row is missing. The {0} and {1} placeholders are passed as parameters.
            await db.Database.ExecuteSqlRawAsync(
                @"UPDATE StockMovements
                  SET DateMouvement = {0},
                      PrixAchatUnitaire = COALESCE((SELECT p.PrixAchat FROM Products p WHERE p.Id = StockMovements.ProductId), PrixAchatUnitaire)
                  WHERE MotifCode = {1}",
                new object[] { day, "StockInitial" }, cancellationToken);

            // Verrou comptable à la veille de la date de bascule.
            var settings = await AccountingService.GetSettingsAsync(db);
            var lockDate = day.AddDays(-1);
            // The lock date only moves forward. An existing lock on or after the day before
            // changeover is left as it is.
            if (!settings.DateVerrouillage.HasValue || settings.DateVerrouillage.Value.Date < lockDate)
            {
                settings.DateVerrouillage = lockDate;
                settings.DerniereMiseAJour = moment;
            }

            var existingCodes = await db.GoLiveChecklistItems.Select(i => i.Code).ToListAsync(cancellationToken);
            // Defaults are added only for codes that are not present yet, so existing checklist
            // items are neither duplicated nor reset.
            foreach (var (code, libelle) in GoLiveChecklistItem.Defaults.Where(d => !existingCodes.Contains(d.Item1)))
                db.GoLiveChecklistItems.Add(new GoLiveChecklistItem { Code = code, Libelle = libelle });

            // Bilan d'ouverture.
            reportPath = ReportStorageService.BuildFilePath(OpeningReportName, AppConfig.FormatDate(day), "PDF", moment);
            PdfExportService.GenerateOpeningBalanceSheetPdf(summary, user.Nom, reportPath);
            db.GeneratedReports.Add(new GeneratedReport
            {
                ReportId = OpeningReportId,
                Nom = OpeningReportName,
                Format = "PDF",
                Periode = "Au " + AppConfig.FormatDate(day),
                Parametres = "{}",
                CheminFichier = reportPath,
                Taille = new FileInfo(reportPath).Length,
                DateGeneration = moment,
                UserId = user.Id,
            });
            golive.Statut = "Validee";
            golive.DateBascule = day;
            golive.ValideeParId = user.Id;
            golive.DateValidation = moment;
            golive.OpeningEntryId = entry?.Id;
            golive.CheminBilanOuverture = reportPath;
            // This snapshot is what BuildSummaryAsync and GetOpeningCashFloat read from now on.
            golive.ResumeJson = JsonSerializer.Serialize(summary, Json);
            golive.EtapeCourante = 8;
            await db.SaveChangesAsync(cancellationToken);
            // A cancellation up to this point rolls everything back. The commit itself ignores the
            // token, so once it starts it is not interrupted.
            cancellationToken.ThrowIfCancellationRequested();
            await transaction.CommitAsync(CancellationToken.None);
            db.ChangeTracker.Clear();

            // The sync request and the success log happen only after the commit.
            CloudSync.RequestCatalogSync(true);
            LoggerService.Log(LogCategory, $"Mise en service VALIDÉE par {user.Nom} — date de bascule {AppConfig.FormatDate(day)}, "
                + $"stock {AppConfig.FormatAmount(summary.Stock.Valeur)}, trésorerie {AppConfig.FormatAmount(summary.Tresorerie)}, "
                + $"créances {AppConfig.FormatAmount(summary.TotalCreances)}, dettes {AppConfig.FormatAmount(summary.TotalDettes)}, "
                + $"capital {AppConfig.FormatAmount(summary.Capital)}, report à nouveau {AppConfig.FormatAmount(summary.ReportANouveau)}, "
                + $"écriture {entry?.Numero ?? "aucune"}. Sauvegarde préalable : {backupPath}");
            // The validating user is attached to the returned record for the caller's display.
            golive.ValideePar = user;
            return new GoLiveValidationResult { GoLive = golive, Entry = entry, Summary = summary, BackupPath = backupPath, ReportPath = reportPath };
        }
        catch (Exception ex)
        {
            // The rollback ignores the token so that a cancellation cannot prevent it. Clearing
            // the tracker drops any pending changes.
            await transaction.RollbackAsync(CancellationToken.None);
            db.ChangeTracker.Clear();
            try
            {
                // A failure to delete the PDF is ignored so that it does not hide the original
                // exception, which is rethrown after the failure is logged.
                if (reportPath is not null && File.Exists(reportPath))
                    File.Delete(reportPath);
            }
            catch (IOException) { }
            LoggerService.Log(LogCategory, $"Validation de la mise en service par {user.Nom} : échec — {ex.Message}. Rien n'a été enregistré.");
            throw;
        }
    }

    /// <summary>Espèces reprises à l'ouverture (solde de caisse saisi), ou <c>null</c> sans mise en service.</summary>
    public static decimal? GetOpeningCashFloat(AppDbContext db)
    {
        // The opening float is offered only until the first cash session exists.
        if (db.CashSessions.Any()) return null;
        var golive = db.GoLives.AsNoTracking().FirstOrDefault(g => g.Statut == "Validee");
        if (golive?.ResumeJson is null) return null;
        try
        {
            var summary = JsonSerializer.Deserialize<OpeningSummary>(golive.ResumeJson, Json);
            // A float of 0, no snapshot, or unreadable JSON all return null.
            return summary is { EspecesOuverture: > 0 } ? summary.EspecesOuverture : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Note d'état pour les rapports : l'exercice de l'entreprise a commencé avant la mise en service
    /// (les opérations antérieures ne sont pas dans le logiciel). Vide si l'exercice est entier dans le logiciel.</summary>
    public static async Task<string> GetPartialYearNoticeAsync(AppDbContext db, DateTime periodStart, DateTime periodEnd)
    {
        var day = await GetGoLiveDateAsync(db);
        if (day is null) return string.Empty;
        var fiscalYear = await db.FiscalYears.AsNoTracking()
            .FirstOrDefaultAsync(f => f.DateDebut <= day && f.DateFin >= day);
        // The notice applies only when the fiscal year that contains the go-live day began before
        // that day.
        if (fiscalYear is null || fiscalYear.DateDebut.Date >= day.Value) return string.Empty;
        // The notice is shown when the period overlaps that fiscal year and starts before the
        // go-live day. For example, with a year starting in January and go-live in April, a
        // February-to-May report gets the notice, while a report starting in May does not.
        return periodEnd.Date < fiscalYear.DateDebut.Date || periodStart.Date > fiscalYear.DateFin.Date || periodStart.Date >= day.Value
            ? string.Empty
            : "Exercice partiel dans le logiciel : les opérations antérieures au " + AppConfig.FormatDate(day.Value)
              + " ne sont pas incluses (reprise par le report à nouveau).";
    }
}

