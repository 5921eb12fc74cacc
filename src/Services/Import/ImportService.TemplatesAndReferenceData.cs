/*
 * Builds the two Excel workbooks around an import: the blank template, with its instructions and
 * dropdown lists, and the error report, which repeats the flagged rows so they can be fixed.
 * During a batch write it also creates any missing reference data (attributes and their values,
 * categories, units) before products point at them. Each creation adds the entity, saves at once
 * so the database Id exists, and records it with Created so the batch can later be undone. Names
 * are matched by their ProductCategory.Normalize key with ordinal comparison.
 * EnsureAttributesAsync must run before AddVariants for the same plans, because AddVariants looks
 * up the id maps it returns.
 */
using System.Collections.Concurrent;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Catalog;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Services.Import;

/// <summary>
/// Service d'import des données depuis un fichier Excel (.xlsx) ou CSV :
/// génération des modèles, rapport d'erreurs et import par lots annulables.
/// </summary>
public static partial class ImportService
{
    // ==================================================================================
    // Administration
    // ==================================================================================

    /// <summary>Génère un modèle Excel à 2 feuilles :
    /// une feuille "Instructions" et une feuille de saisie des colonnes attendues
    /// avec validation des listes déroulantes.</summary>
    public static void CreateTemplate(User user, string type, string path)
    {
        // The check runs before the workbook is built, so whatever EnsureAdmin rejects stops the
        // method before anything is written to path.
        EnsureAdmin(user);
        var def = ImportDefinitions.Get(type);

        using var wb = new XLWorkbook();

        // Feuille 1 : instructions détaillées, rédigées à partir de la définition réelle de l'import.
        var ws = wb.Worksheets.Add("Instructions");
        ws.Cell(1, 1).Value = "Modèle d'import — " + def.Label;
        ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Cell(1, 1).Style.Font.FontSize = 16;
        ws.Cell(2, 1).Value = def.Description;

        // Instructions start on row 4, which leaves row 3 blank under the description; n then
        // moves down one row per written line.
        var n = 4;
        string[] instructions =
        {
            "1. Saisissez vos données dans la feuille « " + def.SheetName + " », une ligne par enregistrement, sans modifier la ligne d'en-têtes.",
            "2. Les colonnes marquées « Oui » ci-dessous sont obligatoires ; les autres peuvent rester vides ou être supprimées.",
            "3. La ligne d'exemple (elle commence par « EXEMPLE ») est ignorée à l'import : vous pouvez la laisser ou la supprimer.",
            "4. Les montants sont des nombres entiers en FCFA, sans décimales. Les dates s'écrivent jj/mm/aaaa.",
            "5. Enregistrez le fichier au format .xlsx (ou .csv), puis importez-le depuis Paramètres > Données. 20 000 lignes au maximum par fichier."
        };
        // The fixed steps are followed by the definition's own notes, each with a bullet prefix;
        // afterwards n is one past the last written row.
        foreach (var instruction in instructions.Concat(def.Notes.Select(n2 => "• " + n2)))
            ws.Cell(n++, 1).Value = instruction;

        // Tableau resume des colonnes attendues.
        n++;
        // The n++ above leaves one blank row before the summary table. For example, five steps and
        // two notes fill rows 4 to 10, n ends at 11, and the header lands on row 12.
        var headerRow = n;
        string[] summaryHeaders = { "Colonne", "Obligatoire", "Format attendu", "Exemple" };
        for (int i = 0; i < summaryHeaders.Length; i++)
            ws.Cell(headerRow, i + 1).Value = summaryHeaders[i];
        var header = ws.Range(headerRow, 1, headerRow, summaryHeaders.Length);
        header.Style.Font.Bold = true;
        header.Style.Font.FontColor = XLColor.White;
        header.Style.Fill.BackgroundColor = XLColor.FromHtml("#0066FF");

        // One summary row per field, in definition order, directly under the header row.
        foreach (var f in def.Fields)
        {
            n++;
            ws.Cell(n, 1).Value = f.Header;
            ws.Cell(n, 2).Value = f.Required ? "Oui" : "Non";
            ws.Cell(n, 3).Value = f.Format;
            SetText(ws.Cell(n, 4), f.Example);
        }
        ws.Column(1).Width = 34;
        ws.Column(2).Width = 14;
        ws.Column(3).Width = 62;
        ws.Column(4).Width = 34;

        // Feuille 2 : donnees a saisir, prete a coller sous la ligne d'exemple.
        var data = wb.Worksheets.Add(def.SheetName);
        // The field at index i fills column i + 1 of the data sheet: its header goes in row 1 and
        // its example in row 2.
        for (int i = 0; i < def.Fields.Count; ++i)
        {
            var f = def.Fields[i];
            var col = i + 1;
            var cell = data.Cell(1, col);
            cell.Value = f.Header;
            cell.Style.Font.Bold = true;
            cell.Style.Font.FontColor = XLColor.White;
            // Required headers share the blue of the summary header, and optional headers are
            // grey, so the two sheets read alike.
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml(f.Required ? "#0066FF" : "#64748B");
            if (f.Required) cell.CreateComment().AddText("Colonne obligatoire");

            // Les codes-barres et les numeros de telephone sont des chaines : on empeche Excel
            // de les convertir en nombres (perte des zeros de tete, notation scientifique).
            if (f.Kind == ImportFieldKind.Text)
                data.Column(col).Style.NumberFormat.Format = "@";

            // The example row is styled grey and italic; instruction 3 tells users that this row,
            // beginning with EXEMPLE, is skipped.
            SetText(data.Cell(2, col), f.Example);
            data.Cell(2, col).Style.Font.Italic = true;
            data.Cell(2, col).Style.Font.FontColor = XLColor.FromHtml("#94A3B8");

            // Liste des valeurs acceptées, avec déroulant et message d'erreur.
            var choices = f.Kind == ImportFieldKind.Boolean ? ImportDefinitions.YesNo : f.Choices;
            if (choices.Length > 0)
            {
                // The rule covers rows 2 to 5000 of the column, example row included.
                var rule = data.Range(2, col, 5000, col).CreateDataValidation();
                // The choices are given inline as one quoted, comma-joined string rather than as a
                // cell range, and true turns on the in-cell dropdown.
                rule.List("\"" + string.Join(",", choices) + "\"", true);
                rule.IgnoreBlanks = true;
                rule.ErrorTitle = f.Header;
                rule.ErrorMessage = "Choisissez une valeur de la liste : " + string.Join(", ", choices);
            }
            // The width is the longer of header and example plus 4, kept between 14 and 40. An
            // 8-character header with a 30-character example gives 34, a 50-character example
            // gives 40, and two 5-character texts give 14.
            data.Column(col).Width = Math.Max(14, Math.Min(40, Math.Max(f.Header.Length, f.Example.Length) + 4));
        }
        data.SheetView.FreezeRows(1);

        wb.SaveAs(path);
        LoggerService.Log("Import", $"Modèle d'import « {def.Label} » téléchargé par {user.Nom}.");
    }

    /// <summary>
    /// Has no permission check of its own; ExportErrorReport adds the admin check and the log entry
    /// around it.
    /// </summary>
    public static void WriteErrorReport(ImportAnalysis analysis, string path)
    {
        using var wb = new XLWorkbook();

        // Réplique les colonnes reçues avec leur ligne d'origine, ce qui permet de corriger puis ré-importer.
        var table = analysis.Table;
        var ws = wb.Worksheets.Add("Lignes à corriger");
        // The received headers come first, then three added columns: source line, severity and
        // problem text.
        var headers = table.Headers.Concat(new[] { "Ligne d'origine", "Gravité", "Problème" }).ToList();
        for (int i = 0; i < headers.Count; ++i)
        {
            SetText(ws.Cell(1, i + 1), headers[i]);
            ws.Cell(1, i + 1).Style.Font.Bold = true;
            // Received columns get grey headers and the three added columns get yellow ones.
            ws.Cell(1, i + 1).Style.Fill.BackgroundColor = XLColor.FromHtml(i < table.Headers.Count ? "#E2E8F0" : "#FDE68A");
        }

        int current = 1;
        // Issues with a negative RowIndex are left out of this sheet and appear only on the
        // Problèmes sheet. Grouping gives one output row per source row, in row order, with all of
        // that row's issues combined.
        foreach (var byRow in analysis.Issues.Where(i => i.RowIndex >= 0).GroupBy(i => i.RowIndex).OrderBy(g => g.Key))
        {
            current++;
            // RowIndex indexes both table.Rows and table.Lines, and Lines supplies the value
            // written in the "Ligne d'origine" column.
            var row = table.Rows[byRow.Key];
            for (int col = 0; col < table.Headers.Count; ++col) SetText(ws.Cell(current, col + 1), row[col]);
            ws.Cell(current, table.Headers.Count + 1).Value = table.Lines[byRow.Key];
            // A row is marked Erreur if any of its issues is an error. For example, one warning
            // plus one error gives Erreur with red text, and two warnings give Avertissement.
            var hasError = byRow.Any(i => i.IsError);
            ws.Cell(current, table.Headers.Count + 2).Value = hasError ? "Erreur" : "Avertissement";
            SetText(ws.Cell(current, table.Headers.Count + 3),
                string.Join(" | ", byRow.Select(i => i.ColumnDisplay + " : " + i.Message)));
            if (hasError)
                ws.Range(current, table.Headers.Count + 2, current, table.Headers.Count + 3).Style.Font.FontColor = XLColor.FromHtml("#B91C1C");
        }
        ws.SheetView.FreezeRows(1);
        // The auto-filter is added only when at least one data row was written below the header.
        if (current > 1) ws.Range(1, 1, current, headers.Count).SetAutoFilter();
        // The last column, the joined problem text, is 90 wide and every other column is 20.
        for (int col = 1; col <= headers.Count; ++col) ws.Column(col).Width = col == headers.Count ? 90 : 20;

        // Feuille de référence qui liste chaque problème relevé, par ligne.
        var issues = wb.Worksheets.Add("Problèmes");
        string[] issueHeaders = { "Ligne", "Colonne", "Gravité", "Message" };
        for (int i = 0; i < issueHeaders.Length; i++)
        {
            issues.Cell(1, i + 1).Value = issueHeaders[i];
            issues.Cell(1, i + 1).Style.Font.Bold = true;
            issues.Cell(1, i + 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#E2E8F0");
        }
        int r = 1;
        // Unlike the first sheet, this one lists every issue, including those with a negative
        // RowIndex, ordered by Line.
        foreach (var issue in analysis.Issues.OrderBy(i => i.Line))
        {
            r++;
            SetText(issues.Cell(r, 1), issue.LineDisplay);
            SetText(issues.Cell(r, 2), issue.ColumnDisplay);
            issues.Cell(r, 3).Value = issue.SeverityLabel;
            SetText(issues.Cell(r, 4), issue.Message);
        }
        issues.SheetView.FreezeRows(1);
        issues.Column(1).Width = 10; issues.Column(2).Width = 28; issues.Column(3).Width = 16; issues.Column(4).Width = 110;

        wb.SaveAs(path);
    }

    /// <summary>Export du rapport d'erreurs (administrateur) : classeur de correction.</summary>
    public static void ExportErrorReport(User user, ImportAnalysis analysis, string path)
    {
        EnsureAdmin(user);
        WriteErrorReport(analysis, path);
        LoggerService.Log("Import", $"Rapport d'erreurs de « {analysis.Table.FileName} » téléchargé par {user.Nom}.");
    }

    // ==================================================================================
    // Écriture d'un lot
    // ==================================================================================

    /// <summary>Les attributs et leurs valeurs sont identifiés par leur forme normalisée.
    /// Les attributs créés par un lot sont annulables : s'ils n'ont plus de valeurs ni de variantes, l'annulation les supprime.</summary>
    private static async Task<Dictionary<string, (int Id, Dictionary<string, int> Values)>> EnsureAttributesAsync(BatchWriter w, List<ProductPlan> plans)
    {
        var db = w.Db;
        // Maps each normalized attribute name to the attribute id and to a map from normalized
        // value name to value id.
        var result = new Dictionary<string, (int Id, Dictionary<string, int> Values)>(StringComparer.Ordinal);
        // With no plans the method returns an empty map without querying the database.
        if (plans.Count == 0) return result;

        var existing = await db.ProductAttributes.Include(a => a.Values).ToListAsync(w.Token);
        foreach (var a in existing)
            result[a.NameKey] = (a.Id, a.Values.GroupBy(v => v.NameKey).ToDictionary(g => g.Key, g => g.First().Id, StringComparer.Ordinal));

        var createdAttributes = new List<string>();
        var createdValues = new List<string>();
        // New attributes are numbered after the highest existing SortOrder; with no attributes at
        // all, numbering starts at 1.
        var nextAttributeOrder = (existing.Select(a => a.SortOrder).DefaultIfEmpty(0).Max()) + 1;
        foreach (var plan in plans)
            for (int i = 0; i < plan.AttributeNames.Count; i++)
            {
                var name = plan.AttributeNames[i];
                var key = ProductCategory.Normalize(name);
                // entry is used by the value loop below whether the attribute was found or just
                // created.
                if (!result.TryGetValue(key, out var entry))
                {
                    var attribute = new ProductAttribute { Name = name, NameKey = key, SortOrder = nextAttributeOrder++, DateCreation = w.Now };
                    db.ProductAttributes.Add(attribute);
                    // Saved immediately so attribute.Id is set before Created records it and
                    // before new values use it as AttributeId.
                    await w.SaveAsync();
                    w.Created("ProductAttribute", attribute.Id);
                    result[key] = entry = (attribute.Id, new Dictionary<string, int>(StringComparer.Ordinal));
                    createdAttributes.Add(name);
                }

                // Values[i] of each variant is that variant's value for AttributeNames[i]; the two
                // lists are parallel by position.
                foreach (var value in plan.Variants.Select(v => v.Values[i]))
                {
                    var valueKey = ProductCategory.Normalize(value);
                    // Values already known are skipped, including ones created earlier in this
                    // same call.
                    if (entry.Values.ContainsKey(valueKey)) continue;
                    // The highest SortOrder is read from the database, and each new value was just
                    // saved, so successive values follow one another: an existing maximum of 3
                    // gives 4, then 5. An attribute with no values gives 1.
                    var order = await db.ProductAttributeValues.Where(v => v.AttributeId == entry.Id).MaxAsync(v => (int?)v.SortOrder, w.Token) ?? 0;
                    var created = new ProductAttributeValue
                    {
                        AttributeId = entry.Id, Name = value, NameKey = valueKey, SortOrder = order + 1,
                        ColorHex = key == "couleur" ? AttributeSuggestions.ColorFor(value) : null
                    };
                    db.ProductAttributeValues.Add(created);
                    await w.SaveAsync();
                    w.Created("ProductAttributeValue", created.Id);
                    entry.Values[valueKey] = created.Id;
                    createdValues.Add(name + " : " + value);
                }
            }

        if (createdAttributes.Count + createdValues.Count > 0)
        {
            // Trace des attributs et valeurs créés après confirmation à l'écran de contrôle.
            await w.FlushAsync();
            // The counts include every creation, but the message names at most the first 20
            // attributes and values.
            AuditService.Log("Stock", "ATTRIBUTE_IMPORTED",
                $"Import {w.Batch.Numero} : {createdAttributes.Count} attribut(s) et {createdValues.Count} valeur(s) créé(s) après confirmation à l'écran de contrôle : {string.Join(", ", createdAttributes.Concat(createdValues).Take(20))}",
                nameof(ImportBatch), w.Batch.Id.ToString(), user: w.User, context: db);
        }
        return result;
    }

    /// <summary>Décline un produit en variantes selon le plan : liens vers les attributs,
    /// valeurs, prix et stock de chaque variante. Renvoie chaque variante créée avec sa quantité.</summary>
    private static List<(ProductVariant Variant, decimal Quantity)> AddVariants(
        BatchWriter w, Product product, ProductPlan plan,
        Dictionary<string, (int Id, Dictionary<string, int> Values)> attributeIds)
    {
        // Once the product has variants, it keeps no barcode or quantity of its own; those move to
        // the variants.
        product.HasVariants = true;
        product.CodeBarre = null;
        product.Quantity = 0;
        // The keys are normalized exactly as in EnsureAttributesAsync, so every name must already
        // be in attributeIds or the lookup throws KeyNotFoundException.
        var attributeKeys = plan.AttributeNames.Select(ProductCategory.Normalize).ToList();
        for (int i = 0; i < attributeKeys.Count; ++i)
            product.AttributeLinks.Add(new ProductAttributeLink { AttributeId = attributeIds[attributeKeys[i]].Id, Position = i });

        var created = new List<(ProductVariant, decimal)>();
        // Variant SortOrder follows plan order, starting at 0.
        var order = 0;
        foreach (var variantPlan in plan.Variants)
        {
            var variant = new ProductVariant
            {
                Product = product, Reference = variantPlan.Reference, CodeBarre = variantPlan.CodeBarre, Libelle = variantPlan.Libelle,
                PrixAchat = variantPlan.Cout, Price = variantPlan.Prix, Quantity = variantPlan.Quantite,
                SortOrder = order++, DateCreation = w.Now, DateModification = w.Now
            };
            for (int i = 0; i < attributeKeys.Count; ++i)
                variant.Values.Add(new ProductVariantValue { AttributeValueId = attributeIds[attributeKeys[i]].Values[ProductCategory.Normalize(variantPlan.Values[i])] });
            // Nothing is saved here: the new links and variants are only added to the product's
            // collections.
            product.Variants.Add(variant);
            created.Add((variant, variantPlan.Quantite));
        }
        return created;
    }

    /// <summary>Crée les catégories absentes (<c>"A > B"</c> pour une sous-catégorie) tout en
    /// renvoyant, pour chaque chemin de la demande, l'identifiant à pointer dans le produit.</summary>
    private static async Task<Dictionary<string, int>> EnsureCategoriesAsync(BatchWriter w, IEnumerable<string> paths)
    {
        var db = w.Db;
        // The default category is ensured first; its id is registered under the normalized
        // "Général" key unless an existing path already holds that key.
        var general = await CatalogService.EnsureDefaultCategoryAsync(db);

        // AsNoTracking suits these rows because they are used only as lookup data.
        var existing = await db.ProductCategories.AsNoTracking().ToListAsync(w.Token);
        var byKey = existing.ToDictionary(c => c.NameKey, StringComparer.Ordinal);
        var byId = existing.ToDictionary(c => c.Id);

        var ids = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var e in existing)
        {
            // A subcategory's key is its normalized "Parent > Child" path and a top-level
            // category's key is its name; only one parent level is looked up.
            var path = e.ParentId is int p && byId.TryGetValue(p, out var parentCategory) ? parentCategory.Name + " > " + e.Name : e.Name;
            ids[ProductCategory.Normalize(path)] = e.Id;
        }
        ids.TryAdd(ProductCategory.Normalize("Général"), general.Id);

        var created = new List<string>();

        // Blank paths are dropped. Duplicates are removed on the raw text, so two spellings that
        // normalize alike are caught by the ids check instead.
        foreach (var path in paths.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.Ordinal))
        {
            var fullKey = ProductCategory.Normalize(path);
            if (ids.ContainsKey(fullKey)) continue;
            // "Mode > Robes" splits into ["Mode", "Robes"] after trimming. Only the first two
            // parts are used, so any third level is ignored.
            var parts = path.Split('>', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length == 0) continue;
            // Create reuses an existing category with the same key and parent before it creates a
            // new one.
            var current = await Create(parts[0], null);
            if (parts.Length > 1) current = await Create(parts[1], current);
            // The full requested key points at the deepest category found or created, which is the
            // one a product should reference.
            ids[fullKey] = current.Id;
        }

        if (created.Count > 0)
        {
            await w.FlushAsync();
            AuditService.Log("Stock", "CATEGORY_IMPORTED",
                $"Import {w.Batch.Numero} : {created.Count} catégorie(s) créée(s) après confirmation à l'écran de contrôle : {string.Join(", ", created.Take(20))}",
                nameof(ImportBatch), w.Batch.Id.ToString(), created, w.User, db);
        }
        return ids;

        async Task<ProductCategory> Create(string name, ProductCategory? parent)
        {
            var key = ProductCategory.Normalize(name);
            // The match needs both the normalized name and the same parent, with a null parent
            // meaning top level.
            var match = byKey.Values.FirstOrDefault(c => c.NameKey == key && (parent == null ? c.ParentId == null : c.ParentId == parent.Id));
            if (match != null) return match;

            var category = new ProductCategory { Name = name, NameKey = key, ParentId = parent?.Id, DateCreation = w.Now };
            db.ProductCategories.Add(category);
            // Saved immediately so the Id exists for a child's ParentId and for Created.
            await w.SaveAsync();
            w.Created("ProductCategory", category.Id);
            // Registering the new category lets later paths in this call reuse it instead of
            // creating it again.
            byKey[category.NameKey] = category;

            var global = parent == null ? name : parent.Name + " > " + name;
            created.Add(global);
            return category;
        }
    }

    private static async Task EnsureUnitsAsync(BatchWriter w, IEnumerable<string> names)
    {
        var db = w.Db;
        // The default units are ensured first, so they are among the keys read next.
        await CatalogService.EnsureUnitsAsync(db);
        var keys = (await db.ProductUnits.AsNoTracking().Select(u => u.NameKey).ToListAsync(w.Token)).ToHashSet(StringComparer.Ordinal);
        // New units are numbered after the highest existing SortOrder, or from 1 if there are no
        // units.
        var order = ((await db.ProductUnits.MaxAsync(u => (int?)u.SortOrder, w.Token)) ?? 0) + 1;
        // Names are cleaned and de-duplicated first; names that still normalize to the same key
        // are caught by keys.Add below.
        foreach (var n in names.Where(n => !string.IsNullOrWhiteSpace(n)).Select(ProductCategory.CleanName).Distinct())
        {
            var key = ProductCategory.Normalize(n);
            // HashSet.Add returns false for a key that is already present, which skips both
            // existing units and repeats within this call.
            if (!keys.Add(key)) continue;
            var unit = new ProductUnit { Name = n, NameKey = key, SortOrder = order++ };
            db.ProductUnits.Add(unit);
            await w.SaveAsync();
            w.Created("ProductUnit", unit.Id);
        }
    }

    private static async Task DeleteCreatedAttributesAsync(AppDbContext db, int batchId, List<string> blockers, CancellationToken ct)
    {
        // Any blocker cancels the whole attribute cleanup, so nothing is deleted.
        if (blockers.Count > 0) return;
        // Values go first: the statement deletes values this batch recorded as created that no
        // variant uses. The {0} and {1} placeholders become SQL parameters in ExecuteSqlRawAsync.
        await db.Database.ExecuteSqlRawAsync("DELETE FROM ProductAttributeValues WHERE Id IN (SELECT EntityId FROM ImportBatchRecords WHERE BatchId = {0} AND EntityType = {1} AND Action = 'Create') AND Id NOT IN (SELECT AttributeValueId FROM ProductVariantValues)", new object[] { batchId, nameof(ProductAttributeValue) }, ct);
        // Then the batch's created attributes are deleted once they have no values left and no
        // product links; running this after the value delete lets an attribute emptied by that
        // step be removed.
        await db.Database.ExecuteSqlRawAsync("DELETE FROM ProductAttributes WHERE Id IN (SELECT EntityId FROM ImportBatchRecords WHERE BatchId = {0} AND EntityType = {1} AND Action = 'Create') AND Id NOT IN (SELECT AttributeId FROM ProductAttributeValues) AND Id NOT IN (SELECT AttributeId FROM ProductAttributeLinks)", new object[] { batchId, nameof(ProductAttribute) }, ct);
    }
}
