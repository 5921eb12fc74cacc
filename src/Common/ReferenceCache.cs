using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Common;

/// <summary>
/// Cache mémoire partagé, par base de données active, des listes RÉFÉRENTIELLES
/// (catégories produits, comptes, catégories de dépense, préférences).
/// </summary>
/// <remarks>
/// Chaque entrée est rangée sous la clé
/// {<see cref="AppDbContext.Database"/>.DataSource, clé}, afin qu'un changement de base
/// ne resserve jamais les données en cache de la base précédente.
/// </remarks>
public static class ReferenceCache
{
    /// <summary>Clés stables réutilisées par les appelants.</summary>
    public const string ProductCategories   = "ProductCategories";
    /// <summary>
    /// These names are shared by TouchedKeys and the typed helpers; renaming one without the other
    /// leaves an entry that is never invalidated.
    /// </summary>
    public const string Accounts            = "Accounts";
    public const string ExpenseCategories   = "ExpenseCategories";
    public const string Settings            = "Settings";

    // ── Observabilité ────────────────────────────────────────────────────────

    private static long _hits;
    /// <summary>
    /// Both counters are updated with Interlocked because readers on several threads can increment
    /// them at the same time.
    /// </summary>
    private static long _loads;

    /// <summary>Lectures satisfaites sans toucher la base de données (diagnostic).</summary>
    public static long Hits  => Interlocked.Read(ref _hits);

    /// <summary>Lectures ayant effectivement interrogé la base (diagnostic).</summary>
    public static long Loads => Interlocked.Read(ref _loads);

    // ── Cache principal ──────────────────────────────────────────────────────

    // Objects, pas generics : une entrée peut être une liste, un dictionnaire ou n'importe
    // quoi d'autre.
    private static readonly ConcurrentDictionary<(string Database, string Key), object> Entries = new();

    /// <summary>
    /// Retourne la valeur en cache pour <paramref name="key"/> sur cette base, ou l'obtient
    /// via <paramref name="loader"/> puis la mémorise.
    /// </summary>
    /// <remarks>
    /// Le résultat est partagé entre tous les appelants : il ne doit pas être muté.
    /// </remarks>
    public static T GetOrLoad<T>(DbContext db, string key, Func<T> loader)
        where T : class
    {
        // The database's data source is part of the key, so two open databases never share an
        // entry even under the same key name.
        var cacheKey = (DatabaseKey(db), key);

        // A stored value of another type for the same key counts as a miss, and the reload below
        // then overwrites it with a value of type T.
        if (Entries.TryGetValue(cacheKey, out var cached) && cached is T typed)
        {
            Interlocked.Increment(ref _hits);
            return typed;
        }

        // Chargement avant l'écriture : si le chargeur lance une exception, rien n'est mis
        // en cache et l'appel suivant retente le chargement.
        var value = loader();
        // There is no lock between the lookup and this write, so concurrent callers can each run
        // the loader; the last write wins and every run counts as a load.
        Entries[cacheKey] = value;
        Interlocked.Increment(ref _loads);
        return value;
    }

    /// <summary>
    /// Retire une entrée pour que le prochain <see cref="GetOrLoad{T}"/> rafraîchisse.
    /// </summary>
    public static void Invalidate(DbContext db, string key)
        => Entries.TryRemove((DatabaseKey(db), key), out _);

    /// <summary>
    /// Vide tout. À utiliser quand la base change (fermeture, restauration, changement de
    /// répertoire).
    /// </summary>
    public static void Clear() => Entries.Clear();

    /// <summary>
    /// Retrouve, parmi les entités ajoutées, modifiées ou supprimées du
    /// <paramref name="tracker"/>, les clés de cache devenues périmées. À appeler avant
    /// <c>ChangeTracker.Clear()</c>, car il ne reste plus rien à lire ensuite.
    /// </summary>
    public static HashSet<string> TouchedKeys(ChangeTracker tracker)
    {
        // A set, so many changed rows of one kind produce a single invalidation.
        var keys = new HashSet<string>();
        foreach (var entry in tracker.Entries())
        {
            // Unchanged and detached entries are skipped, so a read-only context yields an empty
            // set.
            if (entry.State is not (EntityState.Added or EntityState.Modified or EntityState.Deleted)) continue;

            switch (entry.Entity)
            {
                case Account:         keys.Add(Accounts); break;
                case ExpenseCategory: keys.Add(ExpenseCategories); break;
                case ProductCategory: keys.Add(ProductCategories); break;
                // Both setting entity types feed the same Settings entry, so a change to either
                // drops it.
                case AppSetting:
                case AccountingSetting: keys.Add(Settings); break;
                // Adding or deleting a product always refreshes the category list, since the set
                // of active categories can change. An edit refreshes it only when the category or
                // the archive flag changed.
                case Product:
                    // Une modification qui ne touche ni la catégorie ni l'archivage ne
                    // change pas la liste des catégories.
                    if (entry.State != EntityState.Modified
                        || entry.Property(nameof(Product.Categorie)).IsModified
                        || entry.Property(nameof(Product.IsArchived)).IsModified)
                        keys.Add(ProductCategories);
                    break;
            }
        }
        // The caller keeps this set until after the save and then passes it to Invalidate, because
        // the tracker may be cleared by then.
        return keys;
    }

    /// <summary>Retire les entrées périmées calculées pendant la transaction.</summary>
    public static void Invalidate(DbContext db, IEnumerable<string> keys)
    {
        // The keys are copied once before any removal, so a lazily built sequence is enumerated
        // only a single time.
        foreach (var key in keys.ToList())
            Invalidate(db, key);
    }

    private static string DatabaseKey(DbContext db)
        => db.Database.GetDbConnection().DataSource ?? string.Empty;

    // ── Helpers typés ────────────────────────────────────────────────────────

    /// <summary>
    /// Catégories des produits actifs, dédoublonnées et triées alphabétiquement.
    /// </summary>
    public static IReadOnlyList<string> Categories(AppDbContext db)
        => GetOrLoad(db, ProductCategories, () =>
            db.Products.AsNoTracking()
              .Where(p => !p.IsArchived && p.Categorie != null && p.Categorie != "")
              .Select(p => p.Categorie!)
              .Distinct()
              .OrderBy(c => c)
              .ToList());

    /// <summary>
    /// Comptes par numéro → libellé. En cas de numéro en doublon, le premier libellé lu
    /// est retenu.
    /// </summary>
    public static IReadOnlyDictionary<string, string> AccountLabels(AppDbContext db)
        => GetOrLoad(db, Accounts, () =>
            db.Accounts.AsNoTracking()
              .Select(a => new { a.Numero, a.Libelle })
              .ToList()
              .GroupBy(a => a.Numero)
              .ToDictionary(g => g.Key, g => g.First().Libelle));

    /// <summary>
    /// Catégories de dépense par id → libellé.
    /// </summary>
    public static IReadOnlyDictionary<int, string> ExpenseCategoryLabels(AppDbContext db)
        => GetOrLoad(db, ExpenseCategories, () =>
            db.ExpenseCategories.AsNoTracking()
              .Select(c => new { c.Id, c.Libelle })
              .ToDictionary(c => c.Id, c => c.Libelle));

    /// <summary>
    /// Paramètres clé → valeur. GroupBy avant ToDictionary : les clés en doublon existent
    /// et ToDictionary seul y lancerait une exception.
    /// </summary>
    public static IReadOnlyDictionary<string, string> SettingValues(AppDbContext db)
        => GetOrLoad(db, Settings, () =>
            db.Settings.AsNoTracking()
              .Select(s => new { s.Key, s.Value })
              .ToList()
              .GroupBy(s => s.Key)
              .ToDictionary(g => g.Key, g => g.First().Value));
}
