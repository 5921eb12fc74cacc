using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Import;

/// <summary>
/// Lit un fichier et le confronte à la base : ce qui sera créé, ce qui sera ignoré, ce qui posera problème.
/// Rien n'est écrit ici : le rapport permet de corriger le fichier avant de lancer.
/// </summary>
public static partial class ImportAnalyzer
{
    private sealed partial class ContactChecker
    {
        public void Check(ImportRowReader r, ImportTable table, string field, string? value, string self, string kind)
        {
            if (value is null) return;
            var key = _normalize(value);
            // A value that normalizes to nothing is neither checked nor recorded, so blank-looking
            // entries never collide with each other.
            if (key.Length == 0) return;
            // A contact already stored for the same owner (self) is not a conflict, which lets a
            // row update its own record without a warning.
            if (_existing.TryGetValue(key, out var owner) && !string.Equals(owner, self, StringComparison.Ordinal))
                r.Warn(field, $"{_label} « {value} » est déjà celui du {kind} « {owner} ».");
            else if (_inFile.TryGetValue(key, out var row))
                r.Warn(field, $"{_label} « {value} » figure déjà à la ligne {table.Lines[row]} du fichier.");
            // The value is recorded even when a warning was just raised, and TryAdd keeps the
            // first row, so every later duplicate points back to that first occurrence.
            _inFile.TryAdd(key, r.Row);
        }
    }

    /// <summary>Un article déclaré sur plusieurs lignes du fichier, une par variante.</summary>
    private sealed class VariantGroup
    {
        /// <summary>Ligne du fichier qui fixe les données de l'article (sa première variante).</summary>
        public int LeaderIndex { get; init; }

        /// <summary>Toutes les lignes du fichier de l'article, la première comprise.</summary>
        public List<int> Rows { get; } = [];
        /// <summary>
        /// Reference, name and attribute list come from the leader row and are what later variant
        /// rows are compared against.
        /// </summary>
        public string ArticleReference { get; set; } = "";
        public string ArticleName { get; set; } = "";
        public List<string> Attributes { get; set; } = [];

        /// <summary>Combinaisons déjà rencontrées parmi les lignes du fichier.</summary>
        public HashSet<string> Combinations { get; } = new(StringComparer.Ordinal);

        /// <summary>Le leader est en échec : ses variantes échouent elles aussi.</summary>
        public bool LeaderFailed { get; set; }

        /// <summary>Le leader suit le stock.</summary>
        public bool Stocked { get; set; } = true;

        /// <summary>Le prix de vente unique du leader, s'il en a un.</summary>
        public decimal? ArticlePrice { get; set; }

        /// <summary>Le plan de l'article déjà résolu.</summary>
        public ProductPlan Plan { get; set; }

        /// <summary>
        /// Whether the leader's stock figures are to be applied to the target article.
        /// </summary>
        public bool ApplyStock { get; set; } = true;

        /// <summary>
        /// The stored article the group maps to, if any; null when none is known.
        /// </summary>
        public Product? Target { get; set; }

        /// <summary>Le leader suit les lots.</summary>
        public bool TracksLots { get; set; }

        /// <summary>Le leader suit les numéros de série.</summary>
        public bool Tracks { get; set; }
    }

    /// <summary>Les catégories que le fichier demande, avec le classement déjà connu à Mgp.</summary>
    private sealed class CategoryCatalog
    {
        /// <summary>Une catégorie connue : son nom et la clé de sa catégorie principale (aucune pour une catégorie principale).</summary>
        private sealed record Known(string Name, string? ParentKey);

        private readonly Dictionary<string, Known> _byKey = new(StringComparer.Ordinal);

        public static async Task<CategoryCatalog> LoadAsync(AppDbContext db,
            IEnumerable<Product> products, IEnumerable<string> legacy, CancellationToken ct)
        {
            CategoryCatalog catalog = new();
            var stored = await db.ProductCategories.AsNoTracking()
                .Select(c => new { c.Id, c.Name, c.NameKey, c.ParentId }).ToListAsync(ct);
            var byId = stored.ToDictionary(c => c.Id, c => c.NameKey);
            foreach (var c in stored)
                catalog._byKey[c.NameKey] = new Known(c.Name, c.ParentId is { } pid && byId.TryGetValue(pid, out var p) ? p : null);

            // Une base d'avant la matière des catégories la tire encore de la colonne des produits.
            foreach (var path in stored.Count == 0
                ? legacy.Concat(products.Select(p => p.Categorie)) : products.Select(p => p.Categorie))
                catalog.Learn(path);
            return catalog;
        }

        /// <summary>Apprend le classement déjà connu d'un chemin « catégorie > sous-catégorie ».</summary>
        private void Learn(string path)
        {
            var parts = Split(path);
            if (parts.Length == 0) return;
            var head = ProductCategory.Normalize(parts[0]);
            // TryAdd keeps the first classification seen, so stored categories win over paths
            // learnt later and a later path cannot move a known category.
            _byKey.TryAdd(head, new Known(parts[0], null));
            if (parts.Length > 1)
                _byKey.TryAdd(ProductCategory.Normalize(parts[1]), new Known(parts[1], head));
        }

        private static string[] Split(string? path) =>
            (path ?? "").Split('>', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(ProductCategory.CleanName).ToArray();

        /// <summary>
        /// Assumes key is present; callers only pass keys already added by LoadAsync, Learn or
        /// Propose. Example: child "Pulls" under "Vêtements" gives "Vêtements &gt; Pulls".
        /// </summary>
        private string FullName(string key)
        {
            var c = _byKey[key];
            return c.ParentKey != null && _byKey.TryGetValue(c.ParentKey, out var parent)
                ? parent.Name + " > " + c.Name : c.Name;
        }

        /// <summary>
        /// Le chemin saisi dans une ligne, ou null s'il est vide ou s'il a déjà été signalé.
        /// </summary>
        public string? Resolve(ImportAnalysis a, ImportRowReader r)
        {
            var category = r.Name("categorie");
            var sub = r.Name("souscategorie");
            if (category is null) { if (sub != null) r.Error("souscategorie", "Une sous-catégorie demande sa catégorie : renseignez aussi la colonne « Catégorie »."); return null; }

            // The category column may itself hold "A > B"; with a sub-category column too this can
            // reach three parts, which the next check rejects.
            List<string> parts = [..Split(category)];
            if (sub != null) parts.Add(ProductCategory.CleanName(sub));
            if (parts.Count > 2)
            { r.Error(sub != null ? "souscategorie" : "categorie", $"« {string.Join(" > ", parts)} » : deux niveaux au plus (catégorie > sous-catégorie)."); return null; }
            if (parts.Any(part => part.Length > 60))
            { r.Error("categorie", "Un nom de catégorie ne doit pas dépasser 60 caractères."); return null; }

            var head = ProductCategory.Normalize(parts[0]);
            if (parts.Count == 1)
            {
                if (_byKey.ContainsKey(head)) return FullName(head);
                return Propose(a, r, "categorie", parts[0], null) ? parts[0] : null;
            }

            var child = ProductCategory.Normalize(parts[1]);
            // A name can sit at only one level: an existing sub-category cannot become the head of
            // another.
            if (_byKey.TryGetValue(head, out var existingHead) && existingHead.ParentKey != null)
            { r.Error("categorie", $"« {existingHead.Name} » est déjà une sous-catégorie de « {_byKey[existingHead.ParentKey].Name} » : elle ne peut pas avoir de sous-catégorie."); return null; }
            // Names are unique across the whole tree, so a known child must already hang under
            // this same head; a null ParentKey (a main category) also fails.
            if (_byKey.TryGetValue(child, out var existingChild) && existingChild.ParentKey != head)
            { r.Error("souscategorie", $"La catégorie « {existingChild.Name} » existe déjà{(existingChild.ParentKey != null ? " sous « " + _byKey[existingChild.ParentKey].Name + " »" : " comme catégorie principale")} : les noms de catégories sont uniques."); return null; }

            // The head is proposed before the child so that, once both are added, FullName(child)
            // finds its parent and prints the two-level path.
            if (existingHead is null && !Propose(a, r, "categorie", parts[0], null)) return null;
            if (existingChild is null && !Propose(a, r, "souscategorie", parts[1], head)) return null;
            return FullName(child);
        }

        /// <summary>
        /// Returns false after flagging the row when automatic creation is off; the row's path then
        /// resolves to null.
        /// </summary>
        private bool Propose(ImportAnalysis a, ImportRowReader r, string column, string name, string? parentKey)
        {
            if (!a.Options.AutoCreate)
            { r.Error(column, $"La catégorie « {name} » n'existe pas. Créez-la d'abord (Articles > Catalogue), ou cochez « Créer automatiquement les catégories, marques, emplacements et fournisseurs manquants »."); return false; }
            var key = ProductCategory.Normalize(name);
            // Registering the proposal right away means later rows see it as known, so each new
            // category is reported once rather than on every row.
            _byKey[key] = new Known(name, parentKey);
            a.NewCategories.Add(FullName(key));
            return true;
        }
    }

    /// <summary>
    /// Les attributs que le fichier demande, avec leurs valeurs déjà connues.
    /// Une clé sans attribut correspond à un attribut proposé, pas encore créé.
    /// </summary>
    private sealed class VariantAttributeCatalog
    {
        /// <summary>Attribut par sa clé de comparaison, puis ses valeurs par la leur, avec leur graphie.</summary>
        private readonly Dictionary<string, (string Name, Dictionary<string, string> Values)> _byKey = new(StringComparer.Ordinal);

        public VariantAttributeCatalog(IEnumerable<ProductAttribute> attributes)
        {
            foreach (var attribute in attributes)
                _byKey[attribute.NameKey] = (attribute.Name, attribute.Values
                    .GroupBy(v => v.NameKey).ToDictionary(g => g.Key, g => g.First().Name, StringComparer.Ordinal));
        }

        /// <summary>Le nom officiel de l'attribut, ou null s'il n'est ni en base ni proposé pour la création.</summary>
        public string? Attribute(ImportAnalysis a, ImportRowReader r, string column, string name)
        {
            var key = ProductCategory.Normalize(name);
            if (_byKey.TryGetValue(key, out var known)) return known.Name;
            if (!a.Options.AutoCreate)
            { r.Error(column, $"L'attribut « {name} » n'existe pas. Créez-le d'abord (Articles > Catalogue > Attributs), ou cochez « Créer automatiquement les catégories, marques, emplacements et fournisseurs manquants »."); return null; }
            var label = ProductCategory.CleanName(name);
            // The proposed attribute starts with no values, so each of its values will be proposed
            // in turn by Value.
            _byKey[key] = (label, new(StringComparer.Ordinal));
            a.NewAttributes.Add(label);
            return label;
        }

        /// <summary>La valeur à garder pour cet attribut : celle déjà enregistrée s'il l'utilise, sinon la saisie nettoyée.</summary>
        public string? Value(ImportAnalysis a, ImportRowReader r, string column, string attribute, string value)
        {
            // Assumes Attribute was called first for this name and did not return null; otherwise
            // the indexer throws.
            var e = _byKey[ProductCategory.Normalize(attribute)];
            var key = ProductCategory.Normalize(value);
            if (e.Values.TryGetValue(key, out var existing)) return existing;
            if (!a.Options.AutoCreate)
            { r.Error(column, $"La valeur « {value} » de l'attribut « {attribute} » n'existe pas. Ajoutez-la d'abord (Articles > Catalogue > Attributs), ou cochez « Créer automatiquement les catégories, marques, emplacements et fournisseurs manquants »."); return null; }
            var label = ProductCategory.CleanName(value);
            // Stored under its key so the same value in another spelling on a later row reuses
            // this label and is listed only once.
            e.Values[key] = label;
            a.NewAttributeValues.Add(attribute + " : " + label);
            return label;
        }
    }
}
