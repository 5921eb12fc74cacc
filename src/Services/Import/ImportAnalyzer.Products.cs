/*
 * Checks an already-loaded table of product rows against the database and builds a plan, errors,
 * warnings and a preview for each row; nothing is saved, and the products read from the database
 * are untracked. Lookups are loaded once up front: products by reference and barcode, variant
 * references and barcodes with display names, attributes, products with stock movements or serial
 * numbers, suppliers, categories, units, brands and locations. A first pass records every
 * reference, barcode and variant label in the file, so a duplicate can be reported on every line
 * that has it. This pass also groups variant rows by reference, and the first row of each group
 * becomes its leader. The second pass passes each non-leader row of a group to
 * AnalyzeVariantFollower. For the leader or a plain article it fills a ProductPlan, settles the
 * type, serial tracking, lot tracking and stock, and sets the row action. New brands, locations
 * and suppliers, and the file-level warnings, are collected on the shared result.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Commissioning;

namespace Mon_Gestionnaire_Pro.Services.Import;

public static partial class ImportAnalyzer
{
    /// <summary>
    /// Contrôle d'un fichier d'articles déjà chargé, ligne par ligne, contre la base
    /// (doublons, référentiels, suivi, stock), puis construction du plan et de l'aperçu.
    /// Aucune écriture.
    /// </summary>
    private static async Task AnalyzeProductsAsync(ImportAnalysis result, AppDbContext db, ImportRowReader row, CancellationToken ct)
    {
        // Preview headers are set before any row is added, so each row preview built later lines
        // up with the product column layout.
        result.PreviewHeaders = ImportApply.ProductPreviewHeaders;
        var table = result.Table;

        // Both dictionaries are keyed on the trimmed value and ignore case. TryAdd keeps the first
        // product met when two products share a key, and later ones are not indexed.
        var products = await db.Products.AsNoTracking().ToListAsync(ct);
        var byReference = new Dictionary<string, Product>(StringComparer.OrdinalIgnoreCase);
        var byBarcode = new Dictionary<string, Product>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in products)
        {
            byReference.TryAdd(p.Reference.Trim(), p);
            if (!string.IsNullOrWhiteSpace(p.CodeBarre)) byBarcode.TryAdd(p.CodeBarre.Trim(), p);
        }

        // Références et codes-barres des variantes déjà en base, avec le nom affiché de
        // chaque variante pour les messages
        var dejaEnBase = await db.ProductVariants.AsNoTracking()
            .Where(productVariant => !productVariant.IsDefault || productVariant.Libelle != "")
            .Select(productVariant => new
                { productVariant.ProductId, productVariant.Reference, productVariant.CodeBarre, productVariant.Libelle,
                    ProductName = productVariant.Product.Name })
            .ToListAsync(ct);
        // Maps a variant's trimmed reference or barcode to its display name, used only in error
        // messages. Default variants with an empty label are excluded by the query, so they never
        // trigger a variant message.
        var enBaseByReference = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var enBaseByBarcode = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var v in dejaEnBase)
        {
            var nom = ProductVariant.DisplayName(v.ProductName, v.Libelle);
            enBaseByReference.TryAdd(v.Reference.Trim(), nom);
            if (!string.IsNullOrWhiteSpace(v.CodeBarre)) enBaseByBarcode.TryAdd(v.CodeBarre.Trim(), nom);
        }
        var attributes = await db.ProductAttributes.AsNoTracking().Include(x => x.Values).ToListAsync(ct);
        var catalogue = new VariantAttributeCatalog(attributes);
        // Holds the ids of products with at least one stock movement whose motif is not
        // "StockInitial". Such a product blocks type and tracking changes below, and its initial
        // stock and cost are not imported.
        var hasStock = (await db.StockMovements.AsNoTracking().Where(m => m.MotifCode != "StockInitial")
            .Select(m => m.ProductId).Distinct().ToListAsync(ct)).ToHashSet();
        // Holds the ids of products that already own serial numbers. Like hasStock, it blocks
        // changes to the type and to serial tracking.
        var hasSerial = (await db.SerialNumbers.AsNoTracking().Select(s => s.ProductId).Distinct().ToListAsync(ct)).ToHashSet();

        // Mise en service validée : le stock initial et le coût d'achat ne s'importent plus
        bool validated = await GoLiveService.IsValidatedAsync(db);
        // Counts the rows whose cost or positive quantity was dropped because the go-live is
        // validated; it feeds the single file-level warning at the end.
        int sansStockIgnores = 0;

        // Fournisseurs connus, par nom normalisé
        var suppliersByKey = new Dictionary<string, string>(StringComparer.Ordinal);
        // The key is the normalized name and the value is the stored spelling. A file name that
        // normalizes to the same key is rewritten to the database spelling.
        foreach (var supplier in await db.Suppliers.AsNoTracking().Select(s => new { s.Name, s.NameKey }).ToListAsync(ct))
            suppliersByKey.TryAdd(SupplierNameNormalization.Normalize(supplier.Name), supplier.Name);

        // Categories, units, brands and locations are resolved per row later. decimalsByCategory
        // is looked up by the normalized unit name to get the number of decimals allowed for
        // quantities.
        var categories = await CategoryCatalog.LoadAsync(db, products, DefaultCategories, ct);

        var units = await LoadUnitsAsync(db, products, ct);
        var decimalsByCategory = await LoadExistingUnitsAsync(db, ct);
        var marques = Known(products.Select(p => p.Marque));
        var emplacements = Known(products.Select(p => p.Emplacement));

        // Premier passage : références, codes-barres et groupes de variantes du fichier,
        // recensés avant le contrôle ligne par ligne pour connaître tous les doublons.
        var seenArticle = new DuplicateTracker();
        // References, barcodes and variant labels are uppercased before counting, so duplicates
        // are found regardless of case.
        var seenBarcode = new DuplicateTracker();
        var groups = new Dictionary<string, VariantGroup>(StringComparer.Ordinal);
        // articleRefsInFile holds the uppercased references of plain article rows only.
        // variantRefsInFile holds the reference of every non-example row, compared without regard
        // to case.
        var articleRefsInFile = new HashSet<string>(StringComparer.Ordinal);
        var seenVariant = new DuplicateTracker();
        var variantRefsInFile = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Starts at the highest number GeneratedNumber extracts from existing references, or 0
        // with no products, and is raised by file references. If the existing maximum is 12 and a
        // file reference yields 40, the first generated reference is REF-0041.
        int generated = products.Select(p => ImportAnalyzer.GeneratedNumber(p.Reference)).DefaultIfEmpty(0).Max();
        for (int i = 0; i < table.Rows.Count; i++)
        {
            row.Begin(i);
            var reference = row.Name("reference");
            // Example rows are skipped in both passes; the second pass marks them through
            // IgnoreExample.
            if (ImportAnalyzer.IsExample(reference))
                continue;

            if (reference is not null)
            {
                var key = reference.ToUpperInvariant();
                variantRefsInFile.Add(reference);
                // Variant rows that share a reference form one group, and the first row index
                // becomes its leader. Only plain rows go into seenArticle, so a reference repeated
                // across a variant group is not reported as a duplicate.
                if (ImportAnalyzer.IsVariantRow(row))
                {
                    if (!groups.TryGetValue(key, out var group))
                        groups[key] = group = new VariantGroup { LeaderIndex = i };
                    group.Rows.Add(i);
                }
                else { seenArticle.Add(key, i); articleRefsInFile.Add(key); }
                generated = Math.Max(generated, GeneratedNumber(reference));
            }

            var barcode = row.Name("codebarre");
            // Barcodes from every row, variant rows included, are counted, so a barcode shared by
            // an article and a variant in the file is a duplicate.
            if (barcode is not null) seenBarcode.Add(barcode.ToUpperInvariant(), i);

            var libelleVariante = row.Name("refvariante");
            if (libelleVariante is not null) seenVariant.Add(libelleVariante.ToUpperInvariant(), i);
        }

        // Second passage : contrôle de chaque ligne.
        for (int i = 0; i < table.Rows.Count; i++)
        {
            // Cancellation is checked once per row; throwing here leaves the result partly filled.
            ct.ThrowIfCancellationRequested();
            row.Begin(i);
            // Every row, even one that is skipped or fails, gets an entry in result.Rows in table
            // order.
            var plan = new ImportRow { Index = i, Line = table.Lines[i] };
            result.Rows.Add(plan);

            var reference = row.Name("reference");
            if (ImportAnalyzer.IsExample(reference))
            {
                ImportAnalyzer.IgnoreExample(plan, row, "reference");
                continue;
            }
            // A variant row without a reference was never grouped in the first pass, so it cannot
            // be attached to an article and fails at once.
            if (reference is null && ImportAnalyzer.IsVariantRow(row))
            {
                row.Error("reference", "Une ligne de variante doit porter la référence de son article (la même sur toutes les lignes de ses variantes).");
                plan.Action = ImportRowAction.Error;
                continue;
            }

            // Ligne-variante d'un article : rattachée à son article sans créer de produit
            VariantGroup? group = null;
            // The group is found by reference alone. Any row that matches a group and is not its
            // leader is handled by AnalyzeVariantFollower and ends there; for the leader, group
            // stays set for the steps below.
            if (reference is not null && groups.TryGetValue(reference.ToUpperInvariant(), out group)
                && group.LeaderIndex != i)
            {
                ImportAnalyzer.AnalyzeVariantFollower(result, row, plan, group, catalogue, seenBarcode, byBarcode, enBaseByBarcode, enBaseByReference, byReference, seenVariant, variantRefsInFile);
                continue;
            }

            if (reference is null)
            {
                // The counter is incremented before formatting, so each row missing a reference
                // gets a distinct number. Without the option an error is recorded, but the checks
                // go on so all of the row's errors are collected, with an empty plan reference.
                if (result.Options.GenerateReferences)
                    reference = $"REF-{++generated:D4}";
                else
                    row.Error("reference", "La référence est obligatoire. Renseignez-la ou cochez l'option « Générer les références manquantes ».");
            }

            var planRow = new ProductPlan { Reference = reference ?? string.Empty };
            Product? existing = null;
            if (reference is not null)
            {
                // A non-null result lists the other lines of the file that carry the same
                // reference.
                var dup = seenArticle.Duplicates(reference.ToUpperInvariant());
                if (dup is not null) row.Error("reference", $"Référence « {reference} » en double dans le fichier (lignes {DuplicateTracker.Lines(table, dup)}).");

                // A known reference is an error for a variant group, and also for a plain row
                // outside update mode. In update mode the plain row updates the existing product.
                if (byReference.TryGetValue(reference, out existing))
                {
                    planRow.ExistingId = existing.Id;
                    if (group is not null)
                        row.Error("reference", $"L'article « {existing.Name} » ({reference}) existe déjà : ses variantes s'ajoutent depuis sa fiche (Articles > Modifier). L'import ne crée des variantes que pour un nouvel article.");
                    else if (!result.Options.IsUpdateMode)
                        row.Error("reference", $"La référence « {reference} » existe déjà (produit « {existing.Name} »). Pour le modifier, choisissez le mode « Créer et mettre à jour ».");
                }
                else if (enBaseByReference.TryGetValue(reference, out var nomVariante))
                {
                    // References are unique across products and variants together, so a reference
                    // already held by a variant is refused.
                    row.Error("reference", $"La référence « {reference} » est déjà celle de la variante « {nomVariante} ». Une référence est unique dans tout le catalogue.");
                }

                // A reference used both on plain rows and on variant rows is refused on the leader
                // row.
                if (group is not null && articleRefsInFile.Contains(reference.ToUpperInvariant()))
                    row.Error("reference", $"La référence « {reference} » est à la fois sur une ligne d'article simple et sur des lignes de variantes. Un article a des variantes sur toutes ses lignes, ou n'en a pas.");
            }

            planRow.Name = row.Name("designation");
            // The designation is required only when creating; an update row may leave it blank.
            if (existing is null && planRow.Name is null)
                row.Error("designation", "La désignation est obligatoire.");

            planRow.CodeBarre = row.Name("codebarre");
            if (planRow.CodeBarre is not null)
            {
                var dup = seenBarcode.Duplicates(planRow.CodeBarre.ToUpperInvariant());
                if (dup is not null) row.Error("codebarre", $"Code-barres « {planRow.CodeBarre} » en double dans le fichier (lignes {DuplicateTracker.Lines(table, dup)}).");
                // Comparing against the existing id, or 0 when creating, lets an update keep the
                // product's own barcode. The variant barcodes are checked only when no product
                // owns the barcode.
                if (byBarcode.TryGetValue(planRow.CodeBarre, out var owner) && owner.Id != (existing?.Id ?? 0))
                {
                    row.Error("codebarre", $"Le code-barres « {planRow.CodeBarre} » est déjà celui du produit « {owner.Name} » ({owner.Reference}).");
                }
                else if (enBaseByBarcode.TryGetValue(planRow.CodeBarre, out var nomVariante))
                {
                    row.Error("codebarre", $"Le code-barres « {planRow.CodeBarre} » est déjà celui de la variante « {nomVariante} ».");
                }
            }

            planRow.Prix = row.Amount("prix");
            // An empty cell is an error only for a new product. A filled cell read as 0 is always
            // an error, for new and existing products alike.
            if (row.Raw("prix").Length == 0)
            {
                if (existing is null) row.Error("prix", "Le prix de vente TTC est obligatoire.");
            }
            else if (planRow.Prix == 0)
            {
                row.Error("prix", $"Valeur lue « {row.Raw("prix")} » : le prix de vente TTC doit être strictement positif.");
            }
            planRow.Cout = row.Amount("cout");
            planRow.Tva = row.Percent("tva");
            // A rate of 20 gives a warning only; the row stays valid.
            if (planRow.Tva is { } tva && tva != 0 && tva != 18)
                row.Warn("tva", $"Taux de TVA de {tva:0.##} % : seuls 0 et 18 sont habituels. Vérifiez la valeur.");
            planRow.Seuil = row.Measure("seuil");
            planRow.Garantie = row.Quantity("garantie");
            planRow.Quantite = row.Measure("quantite");
            planRow.Suivi = row.Bool("suivi");
            var enService = row.Choice("statut", ProductStatusMap, "« Actif » ou « Archivé »");
            // Archive stays null when the status is blank, is true for "Archivé", and is false for
            // the other accepted choice.
            planRow.Archive = enService is null ? null : enService == "Archivé";

            planRow.Unite = ImportAnalyzer.ResolveUnit(result, row, units);
            planRow.Description = row.Text("description");
            planRow.Categorie = categories.Resolve(result, row);
            // An empty type means no change is requested; an unrecognized label is an error.
            var typeLabel = row.Raw("type").Trim();
            if (typeLabel.Length > 0)
            {
                planRow.ItemType = ProductItemType.Parse(typeLabel);
                if (planRow.ItemType is null)
                    row.Error("type", $"Type « {typeLabel} » inconnu : indiquez « Article stocké », « Service » ou « Article non stocké ».");
            }
            planRow.Vendable = row.Bool("vendable");
            planRow.Achetable = row.Bool("achetable");
            planRow.Marque = ImportAnalyzer.Resolve(result, row, "marque", marques, result.NewBrands, "La marque");
            planRow.Emplacement = ImportAnalyzer.Resolve(result, row, "emplacement", emplacements, result.NewLocations, "L'emplacement");

            if (row.Name("fournisseur") is { } supplierName)
            {
                var key = SupplierNameNormalization.Normalize(supplierName);
                if (suppliersByKey.TryGetValue(key, out var known)) supplierName = known;
                else if (result.Options.AutoCreate)
                {
                    // Storing the new name under its key lets later rows with an equivalent
                    // spelling reuse it, so NewSuppliers receives each new supplier once.
                    suppliersByKey[key] = supplierName;
                    result.NewSuppliers.Add(supplierName);
                }
                else
                    row.Error("fournisseur", $"Fournisseur « {supplierName} » introuvable. Créez-le d'abord, ou cochez « Créer automatiquement les catégories, marques, emplacements et fournisseurs manquants ».");
                planRow.Supplier = supplierName;
            }

            VariantPlan? leaderVariant = null;
            if (group is not null)
            {
                // The leader records the article reference, the name (the reference when the name
                // is missing) and the price on the group for its followers. Barcode and stock are
                // cleared only after the checks above, so errors on the leader's barcode are still
                // reported.
                group.ArticleReference = planRow.Reference;
                group.ArticleName = planRow.Name ?? planRow.Reference;
                group.ArticlePrice = planRow.Prix;
                // Variante portée par la ligne de l'article elle-même
                leaderVariant = ImportAnalyzer.ParseVariant(result, row, group, catalogue, seenBarcode, byBarcode, enBaseByBarcode, enBaseByReference, byReference, seenVariant, variantRefsInFile, isLeader: true);
                // Code-barres et stock de la ligne d'article ignorés : ceux des variantes priment
                planRow.CodeBarre = null;
                planRow.Cout = null;
                planRow.Quantite = null;
            }

            // First error gate. LeaderFailed records on the group that its article row failed.
            if (row.HasError)
            {
                plan.Action = ImportRowAction.Error;
                if (group is not null) group.LeaderFailed = true;
                continue;
            }

            // isExisting is true only for an existing product with stock movements other than
            // "StockInitial", not for every existing product.
            var isExisting = existing is not null && hasStock.Contains(existing.Id);
            var isExistingWithSerials = existing is not null && hasSerial.Contains(existing.Id);
            var existingTracksSerial = existing?.TracksSerialNumbers ?? false;
            var existingItemType = existing?.ItemType ?? "Stocke";

            // Type d'article : modifiable tant qu'il n'y a ni mouvement de stock ni numéro de
            // série ni quantité
            if (planRow.ItemType is not null && planRow.ItemType != existingItemType)
            {
                // The type may change for a new product, or for an existing one with no movements,
                // no serials and zero quantity. existingItemType takes the new value so the later
                // checks use it; a new product without a type counts as "Stocke".
                if (existing is null || (isExisting == false && isExistingWithSerials == false && existing.Quantity == 0))
                {
                    planRow.ApplyType = true;
                    existingItemType = planRow.ItemType;
                }
                else
                {
                    row.Warn("type", "Le type n'est pas modifié : le produit a déjà des mouvements de stock, des numéros de série ou du stock.");
                }
            }
            // Un service ou un article non stocké n'a pas de stock : suivi et quantité
            // initiale y sont ignorés, sans bloquer la ligne
            if (!ProductItemType.IsStocked(existingItemType))
            {
                // The warnings appear only when tracking or a positive quantity was asked for.
                // Tracking true becomes false, null and false are kept as they are, and the
                // quantity is always dropped.
                if (planRow.Suivi == true)
                    row.Warn("suivi", "Suivi par numéros de série ignoré : un service ou un article non stocké n'a pas de stock.");
                if (planRow.Quantite is { } ignoredQty && ignoredQty > 0)
                    row.Warn("quantite", "Quantité initiale ignorée : un service ou un article non stocké n'a pas de stock.");
                planRow.Suivi = planRow.Suivi == true ? false : planRow.Suivi;
                planRow.Quantite = null;
            }

            // Suivi des numéros de série : modifiable tant qu'il n'y a ni mouvement de stock
            // ni numéro déjà créé
            if (planRow.Suivi is { } wantedTracking && wantedTracking != existingTracksSerial)
            {
                // Same rule as for the type, without the quantity condition. existingTracksSerial
                // takes the new value so the decimal and stock steps below follow it.
                if (existing is null || (isExisting == false && isExistingWithSerials == false))
                {
                    planRow.ApplyTracking = true;
                    existingTracksSerial = wantedTracking;
                }
                else
                {
                    row.Warn("suivi", "Le suivi par numéros de série n'est pas modifié : le produit a déjà des mouvements de stock ou des numéros de série.");
                }
            }

            // Mise en service validée : stock initial et coût ignorés. Article déjà
            // mouvementé : seule sa fiche est mise à jour.
            planRow.ApplyStock = !isExisting && !validated;
            if (validated)
            {
                if (planRow.Cout is not null || planRow.Quantite is > 0)
                {
                    sansStockIgnores++;
                    // One counted warning per row, attached to "quantite" when the quantity is
                    // positive and to "cout" otherwise.
                    row.Warn(planRow.Quantite is > 0 ? "quantite" : "cout",
                        "Stock initial et coût d'achat ignorés : la mise en service est validée. "
                        + "Le stock d'un produit entre désormais par une réception ou un ajustement.");
                }
            }
            else if (isExisting)
            {
                // ApplyStock is already false here; these warnings only tell the user that a
                // differing cost or quantity will not be applied. The quantity warning is skipped
                // for serial-tracked products.
                if (planRow.Cout is not null && planRow.Cout != existing!.PrixAchat)
                    row.Warn("cout", $"Coût d'achat ignoré : le produit a déjà des mouvements de stock "
                        + $"(coût moyen actuel : {AppConfig.FormatAmount(existing.PrixAchat)}). "
                        + "Seules les données de la fiche sont mises à jour.");
                if (!existingTracksSerial && planRow.Quantite is { } q && q != existing!.Quantity)
                    row.Warn("quantite", $"Quantité initiale ignorée : le produit a déjà des mouvements de stock "
                        + $"(stock actuel : {Qty.Format(existing.Quantity)}). "
                        + "Seules les données de la fiche sont mises à jour.");
            }

            // Suivi des lots et des dates de péremption, réglé sur l'article. « suivilots »
            // absent mais un numéro de lot ou une date de péremption renseigné vaut
            // déclaration de suivi.
            var existingTracksLots = existing?.TracksLots ?? false;
            var lot = row.Name("lot");
            var peremption = row.Date("peremption");
            // An explicit suivilots value wins. Otherwise a lot number or any expiry text means
            // true, and neither means null (no change). For example, suivilots blank and lot "A1"
            // gives true.
            var declaredTracking = row.Bool("suivilots")
                ?? (lot is null && row.Raw("peremption").Length == 0 ? null : true);
            if (declaredTracking is { } wantedLots && wantedLots != existingTracksLots)
            {
                // Lot tracking never changes on an existing product through import; it only warns.
                // For a new product, combining it with serial tracking is an error, and on an
                // unstocked type it is dropped with a warning.
                if (existing is not null)
                    row.Warn("suivilots", "Le suivi par lots ne change pas par un import : "
                        + "activez-le depuis la fiche de l'article (son stock existant y est réparti en lots).");
                else if (wantedLots && existingTracksSerial)
                    row.Error("suivilots", "Un article est suivi par lots OU par numéros de série, jamais les deux.");
                else if (wantedLots && !ProductItemType.IsStocked(existingItemType))
                    row.Warn("suivilots", "Suivi par lots ignoré : un service ou un article non stocké n'a pas de stock.");
                else
                    existingTracksLots = wantedLots;
            }
            planRow.TracksLots = existingTracksLots;
            // Lot and expiry are kept only when lot tracking ends up on.
            planRow.Lot = existingTracksLots ? lot : null;
            planRow.Peremption = existingTracksLots ? peremption : null;

            // Décimales de quantité admises par l'unité de mesure de l'article (aucune pour
            // un article suivi par numéros de série)
            var productUnit = planRow.Unite ?? existing?.UniteMesure ?? "Unité";
            // A serial-tracked product allows 0 decimals. Otherwise the unit is taken from the
            // row, then the existing product, then "Unité", and its normalized name is looked up;
            // an unknown unit gives 0. A unit mapped to 3 gives 3.
            var imported = existingTracksSerial
                ? 0
                : decimalsByCategory.TryGetValue(ProductCategory.Normalize(productUnit), out var allowed) ? allowed : 0;
            planRow.DecimalesQuantite = imported;
            if (planRow.Quantite is { } qty && Qty.ExceedsDecimals(qty, imported))
                row.Error("quantite", Qty.DecimalsError("la quantité initiale", productUnit, imported));
            if (planRow.Seuil is { } thr && Qty.ExceedsDecimals(thr, imported))
                row.Error("seuil", Qty.DecimalsError("le seuil d'alerte", productUnit, imported));

            // Second error gate, covering the lot, decimal and earlier warnings-turned-errors.
            if (row.HasError)
            {
                plan.Action = ImportRowAction.Error;
                if (group is not null) group.LeaderFailed = true;
                continue;
            }

            // Le stock d'un article suivi par numéros de série est le nombre de numéros
            // « En stock » : pas de quantité initiale
            if (existingTracksSerial)
            {
                // The quantity is only warned about here; an existing product that is switching to
                // serial tracking gets StockQuantity 0.
                if (planRow.Quantite is > 0)
                    row.Warn("quantite", "Quantité initiale ignorée : le produit est suivi par numéros de "
                        + "série, son stock est le nombre de numéros « En stock » importés.");
                if (existing is not null && planRow.ApplyTracking)
                    planRow.StockQuantity = 0;
            }
            else if (planRow.ApplyStock)
            {
                // A new product takes the quantity or 0. An existing product takes the given
                // quantity, or keeps its current quantity when only the cost differs; otherwise
                // StockQuantity stays null.
                if (existing is null)
                    planRow.StockQuantity = planRow.Quantite ?? 0;
                else if (planRow.Quantite is not null)
                    planRow.StockQuantity = planRow.Quantite;
                else if (planRow.Cout is not null && planRow.Cout != existing.PrixAchat)
                    planRow.StockQuantity = existing.Quantity;
            }

            if (planRow.TracksLots)
            {
                // Un article suivi par lots reçoit son stock initial par lots : la ligne
                // récapitulative serait un lot anonyme impossible à dater.
                if (planRow.StockQuantity is > 0)
                {
                    // An existing lot-tracked product never receives stock this way. A new one
                    // needs a lot number: the row fails here and skips the rest, while a missing
                    // expiry only warns.
                    if (existing is not null)
                    {
                        row.Warn("quantite", "Stock initial non modifié : l'article est suivi par lots ; "
                            + "son stock change par une réception, un ajustement ou un inventaire.");
                        planRow.StockQuantity = null;
                    }
                    else
                    {
                        if (planRow.Lot is null)
                        {
                            row.Error("lot", "Article suivi par lots : indiquez le numéro de lot de son stock initial.");
                            plan.Action = ImportRowAction.Error;
                            continue;
                        }
                        if (planRow.Peremption is null)
                            row.Warn("peremption", $"Date de péremption du lot {planRow.Lot} inconnue : "
                                + "le lot sortira en dernier et restera signalé « à régulariser ».");
                    }
                }
            }

            if (group is not null && leaderVariant is not null)
            {
                // The group keeps lot, stock and serial settings for its followers, and the leader
                // variant receives the lot and expiry. StockQuantity is cleared because stock
                // belongs to the variants.
                group.TracksLots = existingTracksLots;
                if (existingTracksLots)
                {
                    leaderVariant.Lot = lot;
                    leaderVariant.Peremption = peremption;
                }
                group.Stocked = ProductItemType.IsStocked(existingItemType);
                group.Tracks = existingTracksSerial;
                // Le stock est saisi par déclinaison, jamais sur l'article
                group.ApplyStock = planRow.ApplyStock;
                planRow.StockQuantity = null;
                planRow.AttributeNames = group.Attributes;
                planRow.Variants = new List<VariantPlan>();
                group.Plan = planRow;
                // The target is a new in-memory product built from the plan with HasVariants set.
                // AddVariant then adds the leader's own variant to the group.
                group.Target = new Product { Reference = planRow.Reference, HasVariants = true };
                ImportApply.Product(planRow, group.Target, null, planRow.Supplier);
                ImportAnalyzer.AddVariant(result, row, plan, group, leaderVariant);
            }
            else
            {
                // An existing product comes from an untracked query, so applying the plan to it
                // changes no tracked entity. The returned flag decides between Update and
                // Unchanged.
                var target = existing ?? new Product { Reference = planRow.Reference };
                var changed = ImportApply.Product(planRow, target, null, planRow.Supplier);
                // Only new products with a zero cost before go-live are counted and warned as
                // missing a cost.
                if (existing is null && target.PrixAchat == 0 && !validated)
                {
                    result.MissingCostCount++;
                    row.Warn("cout", "Coût d'achat manquant : les marges de ce produit seront fausses.");
                }
                // For example, a PriceHT of 84.7 against a cost of 90 warns, showing 85 and 90.
                if (target.PrixAchat > 0 && target.PriceHT < target.PrixAchat)
                    row.Warn("prix", $"Prix de vente HT ({AppConfig.FormatAmount(Math.Round(target.PriceHT))}) inférieur au coût d'achat ({AppConfig.FormatAmount(target.PrixAchat)}) : vente à perte.");

                plan.Action = existing is null ? ImportRowAction.Create : changed ? ImportRowAction.Update : ImportRowAction.Unchanged;
                plan.Plan = planRow;
                plan.Preview = ImportApply.ProductPreview(plan, target);
            }
        }

        // A single summary warning for the whole file, with the count formatted with group
        // separators.
        if (sansStockIgnores > 0) result.FileWarning(
            $"La mise en service est validée : le stock initial et le coût de {sansStockIgnores:N0} ligne(s) sont ignorés. Seules les fiches sont créées ou mises à jour.");
    }
}
