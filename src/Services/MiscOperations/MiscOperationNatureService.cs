/*
 * Keeps a catalogue of operation natures, each tying a label and a kind ("Depense" or "Recette")
 * to a class 6 or class 7 account. SeedDefaultNatures fills an empty table from a fixed list. For
 * each entry it looks for an account through a legacy expense category, then through label
 * keywords, then through the fallback entry of the same kind. Entries that only found an account
 * through the fallback are flagged for checking. The add, update and confirm methods require an
 * administrator or "Comptable" user, save their change, then request a catalogue sync. Normalize
 * lets duplicate checks, category lookups and keyword matching ignore case and accents.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Cloud;

namespace Mon_Gestionnaire_Pro.Services.MiscOperations;

public static class MiscOperationNatureService
{
    /// <summary>
    /// Lowercases the text, decomposes it to FormD so accents become separate non-spacing marks,
    /// drops those marks and recomposes; for example "  Électricité " becomes "electricite". Null
    /// or blank input gives an empty string.
    /// </summary>
    public static string Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;

        var value = text.Trim().ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD);
        var builder = new System.Text.StringBuilder(value.Length);
        foreach (var ch in value)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
                builder.Append(ch);
        }
        return builder.ToString().Normalize(System.Text.NormalizationForm.FormC);
    }

    /// <summary>
    /// Categories are legacy expense-category labels tried first, and Keywords are tried in order
    /// against normalized account labels. IsFallback marks an entry whose keywords other entries of
    /// the same kind borrow when they find no account.
    /// </summary>
    private sealed record DefaultNature(string Libelle, string Kind, bool Tva, string[] Categories, string[] Keywords, bool IsFallback = false);

    /// <summary>
    /// The order of this list sets each seeded nature's Ordre. Recette entries have no categories,
    /// so they are matched only by keywords. Each kind has at least one fallback entry, which the
    /// fallback lookup in SeedDefaultNatures relies on.
    /// </summary>
    private static readonly DefaultNature[] Defaults =
    {
        new("Loyer", "Depense", true, new[] { "Loyer" }, new[] { "loyer", "location" }),
        new("Électricité et eau", "Depense", true, new[] { "Électricité et eau" }, new[] { "electricite", "eau" }),
        new("Téléphone et internet", "Depense", true, new[] { "Télécom", "Téléphone" }, new[] { "telecommunication", "telephone", "internet" }),
        new("Assurance", "Depense", false, new[] { "Assurance" }, new[] { "assurance" }),
        new("Frais bancaires", "Depense", false, new[] { "Frais bancaires" }, new[] { "frais bancaires", "services bancaires" }),
        new("Honoraires et conseils", "Depense", true, new[] { "Honoraires" }, new[] { "honoraires" }),
        new("Entretien et réparations", "Depense", true, new[] { "Entretien" }, new[] { "entretien", "reparation" }),
        new("Carburant et transport", "Depense", true, new[] { "Carburant" }, new[] { "carburant" }),
        new("Fournitures de bureau", "Depense", true, new[] { "Fournitures de bureau" }, new[] { "fournitures de bureau", "fournitures" }),
        new("Publicité et communication", "Depense", true, new[] { "Publicité" }, new[] { "publicite" }),
        new("Impôts et taxes", "Depense", false, new[] { "Impôts et taxes" }, new[] { "impots" }),
        new("Autres charges", "Depense", true, new[] { "Autre" }, new[] { "charges diverses" }, true),
        new("Subvention", "Recette", false, Array.Empty<string>(), new[] { "subvention" }),
        new("Produit divers", "Recette", false, Array.Empty<string>(), new[] { "produits divers" }, true),
        new("Intérêts et produits financiers", "Recette", false, Array.Empty<string>(), new[] { "interets", "produits financiers", "revenus financiers" }),
        new("Autres produits", "Recette", false, Array.Empty<string>(), new[] { "autres produits", "produits divers" }, true),
    };

    public static void SeedDefaultNatures(AppDbContext db)
    {
        // Any existing nature, active or not, stops seeding, so the defaults run only on an empty
        // table.
        if (db.OperationNatures.Any()) return;

        var accounts = db.Accounts.AsNoTracking().Where(a => a.Actif).ToList();
        // Without active accounts nothing can be linked, so the method returns before writing
        // anything.
        if (accounts.Count == 0) return;
        var categories = db.ExpenseCategories.AsNoTracking().ToList();
        var settings = db.AccountingSettings.AsNoTracking().FirstOrDefault();
        var excluded = ExcludedNatureAccountIds(accounts, settings);
        // Incremented only when a nature is actually added, so skipped defaults leave no gap in
        // Ordre.
        var order = 0;

        foreach (var def in Defaults)
        {
            // "Recette" maps to class 7 and any other kind to class 6.
            var wantedClass = def.Kind == "Recette" ? 7 : 6;
            var candidates = accounts.Where(a => a.Classe == wantedClass && !excluded.Contains(a.Id)).ToList();
            int? accountId = null;
            int? legacyCategoryId = null;
            var accountToCheck = false;

            var category = categories.FirstOrDefault(c => def.Categories.Any(name => Normalize(c.Libelle) == Normalize(name)));
            // A category's account is used only if it is a candidate (active, right class, not
            // excluded). Only this path sets LegacyCategoryId.
            if (category != null && candidates.Any(a => a.Id == category.AccountId))
            {
                accountId = category.AccountId;
                legacyCategoryId = category.Id;
            }
            // The keyword search runs only when the category gave no account.
            accountId ??= FindByKeywords(candidates, def.Keywords)?.Id;
            if (accountId == null)
            {
                // First picks the earliest fallback of the kind, so for Recette it is "Produit
                // divers". For example, if no account label contains "subvention", "Subvention"
                // takes an account matching "produits divers" and is flagged CompteAVerifier.
                var fallback = Defaults.First(d => d.Kind == def.Kind && d.IsFallback);
                var fallbackCategory = categories.FirstOrDefault(c => fallback.Categories.Any(name => Normalize(c.Libelle) == Normalize(name)));
                accountId = fallbackCategory != null && candidates.Any(a => a.Id == fallbackCategory.AccountId)
                    ? fallbackCategory.AccountId
                    : FindByKeywords(candidates, fallback.Keywords)?.Id;
                // A fallback entry matched by its own rules is not flagged, since the account was
                // found for it directly.
                accountToCheck = accountId != null && !def.IsFallback;
            }

            // Defaults that still have no account are skipped without any message.
            if (accountId != null)
            {
                db.OperationNatures.Add(new OperationNature
                {
                    Libelle = def.Libelle,
                    Kind = def.Kind,
                    AccountId = accountId.Value,
                    TvaParDefaut = def.Tva,
                    Actif = true,
                    Ordre = ++order,
                    LegacyCategoryId = legacyCategoryId,
                    CompteAVerifier = accountToCheck
                });
            }
        }
        // All seeded natures are committed in a single save.
        db.SaveChanges();
    }

    /// <summary>
    /// Tries the keywords in order and stops at the first one that appears in some account label.
    /// Among the matches it prefers the longest Numero, with ties broken by ordinal order. For
    /// example, "loyer" matching 613 "Loyers" and 6132 "Loyer bureau" returns 6132.
    /// </summary>
    private static Account? FindByKeywords(IEnumerable<Account> accounts, IEnumerable<string> keywords)
    {
        // Materialized once because the list is scanned again for each keyword.
        var list = accounts.ToList();
        foreach (var keyword in keywords)
        {
            var key = Normalize(keyword);
            var match = list.Where(a => Normalize(a.Libelle).Contains(key, StringComparison.Ordinal))
                            .OrderByDescending(a => a.Numero.Length)
                            .ThenBy(a => a.Numero, StringComparer.Ordinal)
                            .FirstOrDefault();
            if (match != null) return match;
        }
        return null;
    }

    /// <summary>
    /// Excludes an account when its Numero exactly equals one of the six sales or purchase account
    /// numbers in the settings. An account is also excluded when its normalized label contains both
    /// "variation" and "stock".
    /// </summary>
    private static HashSet<int> ExcludedNatureAccountIds(List<Account> accounts, AccountingSetting? settings)
    {
        var excluded = new HashSet<int>();
        // With no settings row nothing is excluded, not even stock-variation accounts, because the
        // label check below is skipped too.
        if (settings == null) return excluded;
        var numbers = new[]
            {
                settings.CompteVentes, settings.CompteVentesServices, settings.CompteVentesNonStockes,
                settings.CompteAchats, settings.CompteAchatsServices, settings.CompteAchatsNonStockes
            }.Where(n => !string.IsNullOrWhiteSpace(n)).ToHashSet(StringComparer.Ordinal);
        foreach (var account in accounts)
        {
            if (numbers.Contains(account.Numero))
            {
                excluded.Add(account.Id);
                continue;
            }
            var label = Normalize(account.Libelle);
            if (label.Contains("variation", StringComparison.Ordinal) && label.Contains("stock", StringComparison.Ordinal))
                excluded.Add(account.Id);
        }
        return excluded;
    }

    /// <summary>
    /// A null kind returns both kinds, and inactive natures are left out unless requested.
    /// Filtering happens in the query. Sorting by Kind, Ordre and then label with a culture-aware,
    /// case-insensitive comparer happens after loading.
    /// </summary>
    public static async Task<List<OperationNature>> GetNaturesAsync(AppDbContext db, string? kind = null, bool includeInactive = false)
    {
        var query = db.OperationNatures.AsNoTracking().Include(n => n.Account).AsQueryable();
        if (kind != null) query = query.Where(n => n.Kind == kind);
        if (!includeInactive) query = query.Where(n => n.Actif);
        return (await query.ToListAsync())
            .OrderBy(n => n.Kind)
            .ThenBy(n => n.Ordre)
            .ThenBy(n => n.Libelle, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>Comptes de charges ou de produits choisissables, exclusion des comptes déjà gérés par
    /// le module Ventes ou Achats/stock.</summary>
    public static async Task<List<Account>> GetSelectableAccountsAsync(AppDbContext db, string kind)
    {
        // Any kind other than "Recette" is treated as class 6. The result is ordered by Numero
        // using ordinal comparison.
        var wantedClass = kind == "Recette" ? 7 : 6;
        var accounts = await db.Accounts.AsNoTracking().Where(a => a.Actif && a.Classe == wantedClass).ToListAsync();
        var settings = await db.AccountingSettings.AsNoTracking().FirstOrDefaultAsync();
        var excluded = ExcludedNatureAccountIds(accounts, settings);
        return accounts.Where(a => !excluded.Contains(a.Id)).OrderBy(a => a.Numero, StringComparer.Ordinal).ToList();
    }

    private static void EnsureCanManage(User? user)
    {
        // A null user is refused, and the role must equal "Comptable" exactly unless the user is
        // an administrator.
        if (user == null || (!user.IsAdmin && user.Role != "Comptable"))
            throw new UnauthorizedAccessException("Seuls l'administrateur et le comptable peuvent gérer les natures.");
    }

    private static async Task<Account> CheckAccountAsync(AppDbContext db, string kind, int accountId)
    {
        // Validation reuses the selectable list, so an inactive, wrong-class or excluded account
        // is rejected with a message specific to the kind.
        var accounts = await GetSelectableAccountsAsync(db, kind);
        var account = accounts.FirstOrDefault(a => a.Id == accountId)
                      ?? throw new InvalidOperationException(kind == "Recette"
                          ? "Choisissez un compte de produits (classe 7) qui n'est pas géré par le module Ventes."
                          : "Choisissez un compte de charges (classe 6) qui n'est pas géré par le module Achats ou Stock.");
        return account;
    }

    public static async Task<OperationNature> AddNatureAsync(AppDbContext db, string libelle, string kind, int accountId, bool tvaParDefaut, User? user)
    {
        // The checks run in this order: permission, label, kind, account, then duplicate name.
        // Failures throw before anything is written.
        EnsureCanManage(user);
        libelle = (libelle ?? string.Empty).Trim();
        if (libelle.Length == 0) throw new InvalidOperationException("Indiquez le nom de la nature.");
        if (kind != "Depense" && kind != "Recette")
            throw new InvalidOperationException("Une nature est une dépense ou une recette.");
        var account = await CheckAccountAsync(db, kind, accountId);
        // Loads every nature of this kind, inactive ones included. Names are unique only within a
        // kind, so a Depense and a Recette may share a label.
        var natures = await db.OperationNatures.Where(n => n.Kind == kind).ToListAsync();
        if (natures.Any(n => Normalize(n.Libelle) == Normalize(libelle)))
            throw new InvalidOperationException("La nature « " + libelle + " » existe déjà.");
        // Ordre is the highest Ordre of the kind plus one, or 1 when there are none; existing
        // values 1, 2 and 5 give 6.
        var nature = new OperationNature
        {
            Libelle = libelle,
            Kind = kind,
            AccountId = account.Id,
            TvaParDefaut = tvaParDefaut,
            Actif = true,
            Ordre = natures.Count == 0 ? 1 : natures.Max(n => n.Ordre) + 1
        };
        db.OperationNatures.Add(nature);
        // Saving first gives the nature its Id, which the audit entry uses.
        await db.SaveChangesAsync();
        CloudSync.RequestCatalogSync(false);
        AuditService.Log("Comptabilite", "NatureCreee", $"Nature « {libelle} » ({nature.KindDisplay}) créée sur le compte {account.Numero}.", "OperationNature", nature.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
            new { Libelle = libelle, Compte = account.Numero }, user, db);
        return nature;
    }

    /// <summary>
    /// The kind cannot be changed here; the account is checked against the nature's current kind.
    /// </summary>
    public static async Task UpdateNatureAsync(AppDbContext db, int id, string libelle, int accountId, bool tvaParDefaut, bool actif, User? user)
    {
        EnsureCanManage(user);
        var nature = await db.OperationNatures.Include(n => n.Account).FirstOrDefaultAsync(n => n.Id == id)
                     ?? throw new InvalidOperationException("Nature introuvable.");
        libelle = (libelle ?? string.Empty).Trim();
        if (libelle.Length == 0) throw new InvalidOperationException("Indiquez le nom de la nature.");
        // The nature being edited is left out of the duplicate check, so saving under its own
        // name, or with only case or accents changed, is allowed.
        var conflict = await db.OperationNatures.Where(n => n.Kind == nature.Kind && n.Id != id).Select(n => n.Libelle).ToListAsync();
        if (conflict.Any(l => Normalize(l) == Normalize(libelle)))
            throw new InvalidOperationException("La nature « " + libelle + " » existe déjà.");
        var account = await CheckAccountAsync(db, nature.Kind, accountId);
        // This snapshot is taken before any field changes so the audit entry can show the old
        // values.
        var before = new { nature.Libelle, Compte = nature.Account?.Numero, nature.TvaParDefaut, nature.Actif };
        // Choosing a different account clears the "to check" flag, while keeping the same account
        // leaves the flag as it was.
        if (nature.AccountId != account.Id)
            nature.CompteAVerifier = false;
        nature.Libelle = libelle;
        nature.AccountId = account.Id;
        nature.TvaParDefaut = tvaParDefaut;
        nature.Actif = actif;
        await db.SaveChangesAsync();
        CloudSync.RequestCatalogSync(false);
        AuditService.Log("Comptabilite", "NatureModifiee", $"Nature « {libelle} » modifiée (compte {account.Numero}{(actif ? "" : ", désactivée")}).", "OperationNature", id.ToString(System.Globalization.CultureInfo.InvariantCulture),
            new { Avant = before, Apres = new { Libelle = libelle, Compte = account.Numero, TvaParDefaut = tvaParDefaut, Actif = actif } }, user, db);
    }

    /// <summary>
    /// Clears the "to check" flag without changing the account. Unlike add and update, it writes no
    /// audit entry.
    /// </summary>
    public static async Task ConfirmAccountAsync(AppDbContext db, int id, User? user)
    {
        EnsureCanManage(user);
        var nature = await db.OperationNatures.FirstOrDefaultAsync(n => n.Id == id) ?? throw new InvalidOperationException("Nature introuvable.");
        nature.CompteAVerifier = false;
        await db.SaveChangesAsync();
        CloudSync.RequestCatalogSync(false);
    }
}
