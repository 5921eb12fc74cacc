/*
 * Checks the variant rows and unit cells of an import file without writing anything, resolving
 * each value to the spelling the software will store. ParseVariant reads a row's attribute/value
 * pairs, reference, barcode and amounts. The group's first row must be parsed before the others,
 * because it fixes the attribute list that the later rows are compared against.
 * AnalyzeVariantFollower handles the later rows of a group and hands each parsed plan to
 * AddVariant, which adjusts quantity and cost to the group's stock flags before attaching the
 * variant to the group's plan. LoadUnitsAsync builds the map of known units, and ResolveUnit reads
 * it and adds any new units it creates.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Catalog;

namespace Mon_Gestionnaire_Pro.Services.Import;

/// <summary>
/// Contrôle un fichier d'import ligne par ligne SANS rien écrire.
///
/// Les erreurs et avertissements sont portés par la colonne en cause ; un
/// doublon dans le fichier cite les lignes concernées.
///
/// Les valeurs sont <em>résolues</em> au passage (orthographe canonique d'une
/// unité, statut, type, conditions de paiement) pour que l'aperçu et
/// l'application montrent la même chose.
/// </summary>
public static partial class ImportAnalyzer
{
    // Référence générée : « REF- » suivi de chiffres.
    private static readonly Regex GeneratedReference = new(@"^REF-(\d+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly string[] DefaultCategories =
    [
        "Général", "Ordinateurs", "Imprimantes & Scanners", "Accessoires & Périphériques", "Réseaux & Télécoms",
        "Sécurité & Onduleurs", "Consommables & Cartouches", "Logiciels & Licences", "Composants & Pièces",
        "Mobilier & Fournitures"
    ];

    // Statuts des articles et des fournisseurs reconnus dans un fichier,
    // ramenés aux valeurs du logiciel.
    private static readonly Dictionary<string, string> ProductStatusMap = Map(
        ("Actif", "Actif"), ("Active", "Actif"),
        ("Archivé", "Archivé"), ("Archivée", "Archivé"),
        ("Archive", "Archivé"), ("Inactif", "Archivé"));

    /// <summary>
    /// Unlike the product map, this one accepts « Suspendu » and has no « Active » spelling.
    /// </summary>
    private static readonly Dictionary<string, string> SupplierStatusMap = Map(
        ("Actif", "Actif"), ("Suspendu", "Suspendu"),
        ("Archivé", "Archivé"), ("Archive", "Archivé"),
        ("Inactif", "Archivé"));

    // Clients et fournisseurs : le type et les conditions de paiement d'un
    // fichier sont ramenés aux valeurs closes du logiciel.
    private static readonly Dictionary<string, string> CustomerTypeMap = Map(
        ("Particulier", "Particulier"), ("Personne", "Particulier"),
        ("Entreprise", "Entreprise"), ("Société", "Entreprise"), ("Professionnel", "Entreprise"));

    /// <summary>
    /// A bare number of days maps to its label, so « 30 » becomes « 30 jours », and « 0 » means
    /// cash payment.
    /// </summary>
    private static readonly Dictionary<string, string> PaymentTermsMap = Map(
        ("Comptant", "Comptant"), ("Au comptant", "Comptant"), ("Cash", "Comptant"), ("0", "Comptant"),
        ("15", "15 jours"), ("15 jours", "15 jours"), ("15 j", "15 jours"),
        ("30", "30 jours"), ("30 jours", "30 jours"), ("30 j", "30 jours"),
        ("45", "45 jours"), ("45 jours", "45 jours"), ("45 j", "45 jours"),
        ("60", "60 jours"), ("60 jours", "60 jours"), ("60 j", "60 jours"),
        ("Autre", "Autre"));

    /// <summary>Un produit existant, tel que le contrôle le consulte.</summary>
    private sealed record ProductInfo(
        int Id,
        string Reference,
        string Name,
        bool Tracks,
        decimal PrixAchat,
        int Garantie,
        bool HasVariants = false,
        int? VariantId = null);

    /// <summary>Un numéro de série existant : son produit, son statut et son coût.</summary>
    private sealed record SerialInfo(int Id, int ProductId, string Statut, decimal? Cout);

    /// <summary>
    /// Repère qui valide une entrée contre les existants ET contre le reste du
    /// fichier.
    /// </summary>
    private sealed partial class ContactChecker(string label, Func<string, string> normalize)
    {
        private readonly string _label = label;
        private readonly Func<string, string> _normalize = normalize;
        /// <summary>
        /// Maps the normalized form of an existing value to the owner that already holds it; keys
        /// are compared ordinally.
        /// </summary>
        private readonly Dictionary<string, string> _existing = new(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _inFile = new(StringComparer.Ordinal);

        /// <summary>Mémorise une entrée déjà en base, occupée par <paramref name="owner"/>.</summary>
        public void Known(string value, string owner)
        {
            // A null value is treated as empty, and a value that normalizes to nothing is never
            // stored. TryAdd keeps the first owner when two existing records share a key.
            var key = _normalize(value ?? string.Empty);
            if (key.Length > 0) _existing.TryAdd(key, owner);
        }
    }

    /// <summary>
    /// Lit les attributs, la référence, le code-barres et les montants d'une
    /// variante. Renvoie null si la ligne est en erreur.
    /// </summary>
    private static VariantPlan ParseVariant(ImportAnalysis analysis, ImportRowReader reader, VariantGroup group,
        VariantAttributeCatalog catalog, DuplicateTracker barcodes, Dictionary<string, Product> byBarcode,
        Dictionary<string, string> variantByBarcode, Dictionary<string, string> variantByReference,
        Dictionary<string, Product> byReference, DuplicateTracker variantReferences, HashSet<string> fileReferences,
        bool isLeader)
    {
        // These two lists stay parallel: a pair is added only when both its attribute and its
        // value resolve, so index i of each belongs together.
        var attributes = new List<string>();
        var values = new List<string>();
        // Pairs that are entirely empty are skipped, so gaps are allowed; pairs 1 and 3 filled
        // with pair 2 empty gives a two-attribute variant.
        for (var n = 1; n <= 3; n++)
        {
            var attributeText = reader.Name($"attribut{n}");
            var valueText = reader.Name($"valeur{n}");
            if (attributeText == null && valueText == null) continue;

            if (attributeText == null)
            {
                reader.Error($"attribut{n}", $"Valeur « {valueText} » sans attribut : renseignez « Attribut {n} ».");
            }
            else if (valueText == null)
            {
                reader.Error($"valeur{n}", $"Attribut « {attributeText} » sans valeur : renseignez « Valeur {n} ».");
            }
            else
            {
                // When the catalog gives null, the pair is skipped. The HasError check after the
                // loop then stops the row if an error was recorded.
                var attribute = catalog.Attribute(analysis, reader, $"attribut{n}", attributeText);
                if (attribute == null) continue;
                var value = catalog.Value(analysis, reader, $"valeur{n}", attribute, valueText);
                if (value == null) continue;
                attributes.Add(attribute);
                values.Add(value);
            }
        }
        // Any error so far stops parsing before the attribute comparisons, which assume complete
        // pairs.
        if (reader.HasError) return null;

        // Duplicates are compared by normalized form, so two spellings of the same attribute on
        // one row count as a repeat.
        if (attributes.Select(ProductCategory.Normalize).Distinct().Count() != attributes.Count)
        {
            reader.Error("attribut1", "Le même attribut figure deux fois sur la ligne : chaque attribut de la variante n'apparaît qu'une fois.");
            return null;
        }

        // The leader row sets the group's attributes. Each later row must give the same normalized
        // list in the same order, so a reordered list or a subset is refused.
        if (isLeader)
        {
            group.Attributes = attributes;
        }
        else if (!attributes.Select(ProductCategory.Normalize).SequenceEqual(group.Attributes.Select(ProductCategory.Normalize)))
        {
            reader.Error("attribut1", $"Les attributs de cette ligne ({string.Join(", ", attributes)}) diffèrent de ceux de la première ligne de l'article ({string.Join(", ", group.Attributes)}). Gardez les mêmes attributs, dans le même ordre, pour toutes ses variantes.");
            return null;
        }

        // The key is the normalized values joined with "|". HashSet.Add returns false for a key
        // already seen in this group, which marks the repeated variant.
        var combination = string.Join("|", values.Select(ProductCategory.Normalize));
        if (!group.Combinations.Add(combination))
        {
            reader.Error("valeur1", $"La variante « {string.Join(" / ", values)} » figure deux fois pour l'article « {group.ArticleName} ».");
            return null;
        }
        // The count is checked after the add, so the 201st distinct combination is refused even
        // though its key stays in the set.
        if (group.Combinations.Count > 200)
        {
            reader.Error("valeur1", "Un article ne peut pas avoir plus de 200 variantes.");
            return null;
        }

        var plan = new VariantPlan { RowIndex = reader.Row, Values = values };

        // An explicit reference is tested against file duplicates (by upper-cased key), then
        // existing product references, then existing variant references, then article references
        // in the file; only the first match is reported.
        var reference = reader.Name("refvariante");
        if (reference != null)
        {
            var duplicateLines = variantReferences.Duplicates(reference.ToUpperInvariant());
            if (duplicateLines != null)
                reader.Error("refvariante", $"Référence de variante « {reference} » en double dans le fichier (lignes {DuplicateTracker.Lines(analysis.Table, duplicateLines)}).");
            else if (byReference.TryGetValue(reference, out var product))
                reader.Error("refvariante", $"La référence « {reference} » est déjà celle du produit « {product.Name} ».");
            else if (variantByReference.TryGetValue(reference, out var variantName))
                reader.Error("refvariante", $"La référence « {reference} » est déjà celle de la variante « {variantName} ».");
            else if (fileReferences.Contains(reference))
                reader.Error("refvariante", "La référence « " + reference + " » est aussi la référence d'un article du fichier.");
        }
        else
        {
            // With no reference given, the proposal gets "-2", "-3" and so on until it clashes
            // with nothing. For example, if the proposal and proposal-2 are both taken, the row
            // gets proposal-3.
            var proposed = VariantService.ProposeReference(group.ArticleReference, values);
            var candidate = proposed;
            var suffix = 2;
            while (byReference.ContainsKey(candidate)
                   || variantByReference.ContainsKey(candidate)
                   || fileReferences.Contains(candidate)
                   || variantReferences.Contains(candidate.ToUpperInvariant())
                   || analysis.GeneratedVariantReferences.Contains(candidate))
            {
                candidate = $"{proposed}-{suffix}";
                suffix++;
            }
            reference = candidate;
        }
        // Explicit references are recorded too, so that a reference generated for a later row
        // never reuses one already given.
        analysis.GeneratedVariantReferences.Add(reference);
        plan.Reference = reference;

        var barcode = reader.Name("codebarre");
        if (barcode != null)
        {
            // The duplicate and existing-barcode checks run only for follower rows. The format
            // check below runs for every row that has a barcode.
            if (!isLeader)
            {
                var duplicateLines = barcodes.Duplicates(barcode.ToUpperInvariant());
                if (duplicateLines != null)
                    reader.Error("codebarre", $"Code-barres « {barcode} » en double dans le fichier (lignes {DuplicateTracker.Lines(analysis.Table, duplicateLines)}).");
                else if (byBarcode.TryGetValue(barcode, out var product))
                    reader.Error("codebarre", $"Le code-barres « {barcode} » est déjà celui du produit « {product.Name} » ({product.Reference}).");
                else if (variantByBarcode.TryGetValue(barcode, out var variantName))
                    reader.Error("codebarre", $"Le code-barres « {barcode} » est déjà celui de la variante « {variantName} ».");
            }
            var formatError = ProductService.ValidateBarcodeFormat(barcode);
            if (formatError != null) reader.Error("codebarre", formatError);
            plan.CodeBarre = barcode;
        }

        // A price read as zero from a non-empty cell is an error; an empty cell stays null and
        // sets no price.
        var price = reader.Amount("prix");
        if (price == 0m && reader.Raw("prix").Length > 0)
            reader.Error("prix", "Valeur lue « " + reader.Raw("prix") + " » : le prix de vente TTC doit être strictement positif.");

        // Un prix identique à celui de l'article n'est pas repris sur la variante.
        plan.Prix = !isLeader && price.HasValue && price != group.ArticlePrice ? price : null;
        // A missing cost or quantity becomes zero. AddVariant later treats a zero cost as missing.
        plan.Cout = reader.Amount("cout") ?? 0m;
        plan.Quantite = reader.Measure("quantite") ?? 0m;
        // Lot and expiry date are read only for follower rows.
        if (!isLeader)
        {
            plan.Lot = reader.Name("lot");
            plan.Peremption = reader.Date("peremption");
        }

        // A plan is built even when errors were recorded on the way, but it is returned only if
        // the row has no error.
        return reader.HasError ? null : plan;
    }

    private static void AnalyzeVariantFollower(ImportAnalysis analysis, ImportRowReader reader, ImportRow row,
        VariantGroup group, VariantAttributeCatalog catalog, DuplicateTracker barcodes,
        Dictionary<string, Product> byBarcode, Dictionary<string, string> variantByBarcode,
        Dictionary<string, string> variantByReference, Dictionary<string, Product> byReference,
        DuplicateTracker variantReferences, HashSet<string> fileReferences)
    {
        // A follower cannot be imported when its leader failed or left no plan. The error quotes
        // the leader's line number in the file.
        if (group.LeaderFailed || group.Plan == null)
        {
            reader.Error("reference", $"La première ligne de l'article (ligne {analysis.Table.Lines[group.LeaderIndex]}) est en erreur : cette variante ne peut pas être importée.");
            row.Action = ImportRowAction.Error;
            return;
        }

        var variant = ParseVariant(analysis, reader, group, catalog, barcodes, byBarcode, variantByBarcode,
            variantByReference, byReference, variantReferences, fileReferences, false);
        // Both checks are needed, since an error may be recorded on the row even when a plan comes
        // back.
        if (variant == null || reader.HasError)
        {
            row.Action = ImportRowAction.Error;
            return;
        }

        AddVariant(analysis, reader, row, group, variant);
    }

    private static void AddVariant(ImportAnalysis analysis, ImportRowReader reader, ImportRow row, VariantGroup group, VariantPlan variant)
    {
        // The quantity is reset to zero when the group is not stocked, is tracked by serial
        // number, or does not apply stock. The warning gives only the first of these reasons that
        // holds.
        if (variant.Quantite > 0m)
        {
            if (!group.Stocked)
                reader.Warn("quantite", "Quantité initiale ignorée : un service ou un article non stocké n'a pas de stock.");
            else if (group.Tracks)
                reader.Warn("quantite", "Quantité initiale ignorée : l'article est suivi par numéros de série ; importez ensuite les numéros de chaque variante (avec la référence de la variante).");
            else if (!group.ApplyStock)
                reader.Warn("quantite", "Stock initial ignoré : la mise en service est validée. Le stock d'une variante entre désormais par une réception ou un ajustement.");

            if (!group.Stocked || group.Tracks || !group.ApplyStock)
                variant.Quantite = 0m;
        }

        // This runs after the reset above, so an ignored quantity never requires a lot number. A
        // missing lot rejects the row before the variant joins the plan.
        if (group.TracksLots && variant.Quantite > 0m)
        {
            if (variant.Lot == null)
            {
                reader.Error("lot", "Article suivi par lots : indiquez le numéro de lot du stock initial de cette variante.");
                row.Action = ImportRowAction.Error;
                return;
            }
            if (!variant.Peremption.HasValue)
                reader.Warn("peremption", "Date de péremption du lot " + variant.Lot + " inconnue : le lot sortira en dernier et restera signalé « à régulariser ».");
        }

        // Without stock application the cost is cleared. Otherwise, a zero cost on a stocked group
        // is counted in MissingCostCount and flagged.
        if (!group.ApplyStock)
        {
            variant.Cout = 0m;
        }
        else if (variant.Cout == 0m && group.Stocked)
        {
            analysis.MissingCostCount++;
            reader.Warn("cout", "Coût d'achat manquant : les marges de cette variante seront fausses.");
        }

        // The leader row's plan is the whole group plan, while each follower row carries only its
        // own variant.
        group.Plan.Variants.Add(variant);
        row.Action = ImportRowAction.Create;
        if (row.Index != group.LeaderIndex)
            row.Plan = variant;
        else
            row.Plan = group.Plan;
        row.Preview = ImportApply.VariantPreview(row, group.Target, variant);
    }

    /// <summary>
    /// Les unités connues, par nom normalisé : celles du catalogue (ou les
    /// unités prédéfinies s'il n'en a aucune), puis celles des articles.
    /// </summary>
    private static async Task<Dictionary<string, string>> LoadUnitsAsync(AppDbContext db, IEnumerable<Product> products, CancellationToken ct)
    {
        // Keys are normalized names compared ordinally; values are the cleaned display spelling.
        var known = new Dictionary<string, string>(StringComparer.Ordinal);
        var names = await db.ProductUnits.AsNoTracking().Select(u => u.Name).ToListAsync(ct);
        // The predefined units are used only when the unit table is empty.
        IEnumerable<string> predefined = names.Count != 0
            ? Array.Empty<string>()
            : ProductUnit.Predefined.Select(p => p.Item1);

        foreach (var name in names.Concat(predefined))
        {
            var key = ProductCategory.Normalize(name);
            // TryAdd keeps the first spelling when two names normalize to the same key.
            if (key.Length > 0) known.TryAdd(key, ProductCategory.CleanName(name));
        }

        // A unit found on an article is added unless it is an alias of a unit already known, so an
        // alias spelling does not create a second entry.
        foreach (var unit in products.Select(p => p.UniteMesure))
        {
            var key = ProductCategory.Normalize(unit);
            if (key.Length == 0) continue;
            var aliasKey = CatalogService.TryResolveUnitAliasKey(key);
            if (aliasKey == null || !known.ContainsKey(aliasKey))
                known.TryAdd(key, ProductCategory.CleanName(unit));
        }

        return known;
    }

    /// <summary>
    /// Returns null for an empty cell. Otherwise it tries the normalized key first, then the key
    /// the alias resolves to.
    /// </summary>
    private static string ResolveUnit(ImportAnalysis analysis, ImportRowReader reader, Dictionary<string, string> known)
    {
        var unit = reader.Name("unite");
        if (unit == null) return null;

        var key = ProductCategory.Normalize(unit);
        if (known.TryGetValue(key, out var name)) return name;

        var aliasKey = CatalogService.TryResolveUnitAliasKey(key);
        if (aliasKey != null && known.TryGetValue(aliasKey, out var aliasName)) return aliasName;

        // Without auto-creation, an unknown unit is an error on the row and no unit is returned.
        if (!analysis.Options.AutoCreate)
        {
            reader.Error("unite", "L'unité « " + unit + " » n'existe pas. Créez-la dans Articles > Catalogue > Unités, ou cochez « Créer automatiquement les catégories, marques, emplacements et fournisseurs manquants ».");
            return null;
        }

        // The new unit is stored under its key, so later rows with the same normalized name return
        // early at the lookup above. It is therefore added to NewUnits only once per key, with the
        // first spelling seen.
        known[key] = unit;
        analysis.NewUnits.Add(unit);
        return unit;
    }
}
