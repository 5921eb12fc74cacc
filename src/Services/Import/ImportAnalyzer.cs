/*
 * Checks an import table against the database before anything is written, and records for each row
 * what importing it would do. AnalyzeAsync resolves the definition for the import type and wraps
 * the table, mapping and options in an ImportAnalysis. An ImportRowReader reads that analysis; its
 * Begin(index) selects a row before that row's values are read and its errors and warnings are
 * recorded. A bad column mapping stops the analysis before any row is read or any data is loaded.
 * Otherwise a per-type analyzer fills each row's action, plan and preview. In the warranty path,
 * data is loaded once up front, and each row is then checked for its product, serial-number
 * uniqueness, sale date and customer.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using System.Text.RegularExpressions;

namespace Mon_Gestionnaire_Pro.Services.Import;

/// <summary>Lit le fichier, le valide et calcule l'effet exact des écritures avant exécution.</summary>
public static partial class ImportAnalyzer
{
    /// <summary>
    /// Keys pass through ImportText.Key before they are stored. Two pairs whose keys give the same
    /// result keep only the last value, because the indexer overwrites instead of throwing.
    /// </summary>
    private static Dictionary<string, string> Map(params (string Key, string Value)[] pairs)
    {
        var dictionary = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach ((string key, string value) in pairs)
        {
            dictionary[ImportText.Key(key)] = value;
        }
        return dictionary;
    }

    /// <summary>
    /// A type that matches no case below gets no row analysis, only the column check and the
    /// missing-cost warning.
    /// </summary>
    public static async Task<ImportAnalysis> AnalyzeAsync(
        AppDbContext db, string type, ImportTable table, IReadOnlyDictionary<string, int> mapping, ImportOptions options,
        CancellationToken cancellationToken = default)
    {
        ImportDefinition definition = ImportDefinitions.Get(type);
        var analysis = new ImportAnalysis(definition, table, mapping, options);
        var rows = new ImportRowReader(analysis);

        // The column check runs before any per-type analyzer, so a faulty mapping returns without
        // querying the database.
        CheckColumns(analysis, rows);
        if (analysis.HasFileError)
        {
            return analysis; // Les lignes seraient illisibles.
        }

        switch (type)
        {
            case "Produits":
                await AnalyzeProductsAsync(analysis, db, rows, cancellationToken);
                break;
            case "NumerosSerie":
                await Analyze(analysis, db, rows, cancellationToken);
                break;
            case "GarantiesHistorique":
                await AnalyzeWarrantiesAsync(db, analysis, rows, cancellationToken);
                break;
            case "Fournisseurs":
                await AnalyzeSuppliersAsync(db, analysis, rows, cancellationToken);
                break;
            case "Clients":
                await AnalyzeCustomersAsync(db, analysis, rows, cancellationToken);
                break;
            case "SoldesClients":
            // Both balance types go through the same analyzer.
            case "SoldesFournisseurs":
                await AnalyzeOpeningBalancesAsync(db, analysis, rows, cancellationToken);
                break;
        }

        // The row analyzers fill MissingCostCount. N0 formats it with the current culture's group
        // separator and no decimals.
        if (analysis.MissingCostCount > 0)
        {
            analysis.FileWarning($"Coût d'achat manquant pour {analysis.MissingCostCount:N0} produit(s) : leurs marges seront fausses.");
        }
        return analysis;
    }

    /// <summary>
    /// Mappings with a negative column index are left out, so unmapped fields are never counted as
    /// sharing a column. For example, if two fields both point to column 3, one error names both
    /// fields and quotes Table.Headers[3].
    /// </summary>
    private static void CheckColumns(ImportAnalysis a, ImportRowReader r)
    {
        // Une même colonne du fichier ne peut pas alimenter deux champs différents : la seconde
        // écraserait la première sans jamais être signalée, et l'import écrirait des données fausses.
        var doubled = a.Mapping.Where(m => m.Value >= 0)
            .GroupBy(m => m.Value)
            .Where(g => g.Count() > 1)
            .ToList();
        foreach (var group in doubled)
        {
            string names = string.Join(" et ", group.Select(m => "« " + a.Definition.Field(m.Key).Header + " »"));
            a.FileError($"La colonne « {a.Table.Headers[group.Key]} » du fichier est associée à plusieurs colonnes attendues ({names}). " +
                        "Corrigez la correspondance des colonnes.");
        }

        // In update mode, a required field such as a price can stay unmapped without an error.
        // Reference, numero, nom and fournisseur are always reported when unmapped. The one
        // exception is the product reference when GenerateReferences is set.
        foreach (ImportField field in a.Definition.Fields.Where(f => f.Required && !r.IsMapped(f.Key)))
        {
            // Référence absente sur les produits : elle peut être générée automatiquement.
            bool libelle = field.Key is "reference" or "numero" or "nom" or "fournisseur";
            if (a.Definition.Type == "Produits" && field.Key == "reference" && a.Options.GenerateReferences)
            {
                continue;
            }
            // En mise à jour, un champ obligatoire peut rester absent des colonnes : la valeur
            // enregistrée est alors conservée. La référence et les libellés restent indispensables.
            if (libelle || !a.Options.IsUpdateMode)
            {
                a.FileError($"La colonne obligatoire « {field.Header} » n'est associée à aucune colonne du fichier. " +
                            "Corrigez la correspondance des colonnes.");
            }
        }
    }

    /// <summary>
    /// Ligne d'exemple du modèle : importée, elle polluerait la base avec des données fictives.
    /// Elle est donc ignorée, quel que soit le mode d'import.
    /// </summary>
    private static bool IsExample(string? value) =>
        value is not null && value.StartsWith("EXEMPLE", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Callers skip the rest of the row's checks right after this call, so an example row never
    /// gets a plan or a preview.
    /// </summary>
    private static void IgnoreExample(ImportRow row, ImportRowReader r, string key)
    {
        row.Action = ImportRowAction.Ignore;
        r.Warn(key, "Ligne d'exemple du modèle : elle est ignorée.");
    }

    // ---- Produits ----

    private static int GeneratedNumber(string reference)
    {
        // Returns 0 for a null reference, a failed match, or a captured group too large for int.
        Match match = GeneratedReference.Match(reference?.Trim() ?? string.Empty);
        return match.Success && int.TryParse(match.Groups[1].Value, out int value) ? value : 0;
    }

    /// <summary>
    /// Builds a case-insensitive map from a trimmed name to the first trimmed spelling seen, and
    /// skips blank values. For "Samsung" then "SAMSUNG", both look up to "Samsung".
    /// </summary>
    private static Dictionary<string, string> Known(IEnumerable<string> values)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                map.TryAdd(value.Trim(), value.Trim());
            }
        }
        return map;
    }

    /// <summary>Résout un nom de lookup : l'associe s'il existe, sinon il sera créé (si autorisé).</summary>
    private static string? Resolve(ImportAnalysis a, ImportRowReader r, string key,
        Dictionary<string, string> known, List<string> created, string label)
    {
        // Returns the stored spelling, so "samsung" in the file resolves to an existing "Samsung".
        string? value = r.Name(key);
        if (value is null)
        {
            return null;
        }
        if (known.TryGetValue(value, out string? existing))
        {
            return existing;
        }
        if (!a.Options.AutoCreate)
        {
            r.Error(key, label + " « " + value + " » n'existe pas. Créez-la d'abord, ou cochez " +
                         "« Créer automatiquement les catégories, marques, emplacements et fournisseurs manquants ».");
            return null;
        }
        // The new name is added to known, so later rows with the same name in any case resolve to
        // it. It therefore appears in created only once.
        known[value] = value;
        created.Add(value);
        return value;
    }

    // ---- Numéros de série ----

    private static ProductInfo? ResolveSerialProduct(ImportRowReader r, Dictionary<string, ProductInfo> products)
    {
        // The checks run in order. The first one that fails records a single error on the
        // reference column and returns null.
        string? reference = r.Name("reference");
        if (reference is null)
        {
            r.Error("reference", "La référence du produit est obligatoire.");
            return null;
        }
        if (!products.TryGetValue(reference, out ProductInfo? product))
        {
            r.Error("reference", "Produit introuvable pour la référence « " + reference + " ». " +
                                 "Importez ou créez d'abord le produit.");
            return null;
        }
        if (!product.Tracks)
        {
            r.Error("reference", $"Le produit « {product.Name} » ({product.Reference}) n'est pas suivi par " +
                                 "numéros de série. Activez ce suivi dans sa fiche avant d'importer ses numéros.");
            return null;
        }

        // A product with variants is accepted only when the entry found by reference carries a
        // VariantId.
        if (product.HasVariants && product.VariantId is null)
        {
            r.Error("reference", "« " + product.Name + " » a des variantes : indiquez la référence de " +
                                 "la variante à laquelle appartient ce numéro.");
            return null;
        }

        return product;
    }

    private static DuplicateTracker CollectSerials(ImportTable table, ImportRowReader r)
    {
        // This full pass runs before the main loop, so every copy of a repeated number, including
        // the first, can see the others. Upper-casing makes "ab12" and "AB12" duplicates. The main
        // loop calls Begin again for each row, which resets the reader's position.
        var seen = new DuplicateTracker();
        for (int index = 0; index < table.Rows.Count; index++)
        {
            r.Begin(index);
            // Un modèle copié deux fois peut produire des lignes d'exemple identiques : on les
            // compte donc comme des exemples (jamais importés), pas comme des doublons à rejeter.
            string? numero = r.Name("numero");
            if (numero is not null && !IsExample(numero))
            {
                seen.Add(numero.ToUpperInvariant(), index);
            }
        }
        return seen;
    }

    // ---- Garanties ----

    private static async Task AnalyzeWarrantiesAsync(AppDbContext db, ImportAnalysis a, ImportRowReader r, CancellationToken ct)
    {
        // Products, serials, sale histories and customers are all loaded before the loop, and
        // nothing is written here; the rows only receive plans and previews.
        a.PreviewHeaders = ImportApply.WarrantyPreviewHeaders;
        ImportTable table = a.Table;
        Dictionary<string, ProductInfo> products = await LoadProductsAsync(db, ct);
        Dictionary<string, SerialInfo> serials = await LoadSerialsAsync(db, ct);
        List<SerialSaleHistory> allHistories = await db.SerialSaleHistories.AsNoTracking().ToListAsync(ct);
        // Une seule vente d'historique par numéro : la plus ancienne.
        Dictionary<int, SerialSaleHistory> histories = allHistories
            .GroupBy(h => h.SerialNumberId)
            .ToDictionary(g => g.Key, g => g.OrderBy(h => h.Id).First());
        List<Customer> customers = await db.Customers.AsNoTracking().ToListAsync(ct);
        // These keys use the same "id:" form as historyKey below, so a CustomerKey taken from a
        // history can be looked up to fill the preview.
        Dictionary<string, Customer> customersByKey = customers.ToDictionary(c => $"id:{c.Id}", c => c);
        var matcher = new CustomerMatcher(customers, a.NewCustomers);
        DuplicateTracker inFile = CollectSerials(table, r);
        var warnedProducts = new HashSet<int>();
        // Read once, so every row is compared against the same day.
        DateTime today = DateTime.Today;

        for (int index = 0; index < table.Rows.Count; index++)
        {
            ct.ThrowIfCancellationRequested();
            r.Begin(index);
            var row = new ImportRow { Index = index, Line = table.Lines[index] };
            a.Rows.Add(row);

            string? numero = r.Name("numero");
            // A row is an example row if either its number or its product reference starts with
            // the example marker.
            if (IsExample(numero) || IsExample(r.Name("reference")))
            {
                IgnoreExample(row, r, "numero");
                continue;
            }
            ProductInfo? product = ResolveSerialProduct(r, products);
            SerialInfo? existing = null;
            SerialSaleHistory? history = null;
            if (numero is null)
            {
                r.Error("numero", "Le numéro de série est obligatoire.");
            }
            else
            {
                // Each copy of a repeated number gets its own error listing every line where it
                // appears.
                IReadOnlyList<int>? duplicate = inFile.Duplicates(numero.ToUpperInvariant());
                if (duplicate is not null)
                {
                    r.Error("numero", $"Numéro de série « {numero} » en double dans le fichier (lignes {DuplicateTracker.Lines(table, duplicate)}).");
                }
                if (serials.TryGetValue(numero, out existing))
                {
                    // The history is looked up before the mode checks because it later decides
                    // whether the date may be empty and supplies the default date, invoice and
                    // customer.
                    histories.TryGetValue(existing.Id, out history);
                    // A number that already exists is accepted only in update mode, only when it
                    // has an import history, and only for the same product.
                    if (!a.Options.IsUpdateMode)
                    {
                        r.Error("numero", $"Le numéro de série « {numero} » existe déjà dans la base (statut « {existing.Statut} »). " +
                                          "Un numéro de série est unique dans toute la base.");
                    }
                    else if (history is null)
                    {
                        r.Error("numero", $"Le numéro de série « {numero} » existe déjà (statut « {existing.Statut} ») et ne vient pas " +
                                          "d'un import de garanties : il ne peut pas être modifié ici.");
                    }
                    else if (product is not null && existing.ProductId != product.Id)
                    {
                        r.Error("numero", "Le numéro de série « " + numero + " » existe déjà pour un autre produit. " +
                                          "Un numéro de série est unique dans toute la base.");
                    }
                }
            }

            DateTime? date = r.Date("date");
            // An empty date column is allowed only when a history exists.
            if (r.Raw("date").Length == 0)
            {
                if (history is null)
                {
                    r.Error("date", "La date de vente est obligatoire.");
                }
            }
            else if (date is { } saleDate)
            {
                if (saleDate > today)
                {
                    r.Error("date", "Valeur lue « " + r.Raw("date") + " » : la date de vente ne peut pas être dans le futur.");
                }
                else if (saleDate.Year < 1990)
                {
                    r.Error("date", "Valeur lue « " + r.Raw("date") + " » : la date de vente est trop ancienne (avant 1990).");
                }
            }

            string? client = r.Name("client");
            string? telephone = r.Name("telephone");
            string? invoice = r.Name("facture");
            // A row with any recorded error, including errors from earlier steps, is marked Error
            // and gets no plan or preview.
            if (r.HasError || product is null || numero is null)
            {
                row.Action = ImportRowAction.Error;
                continue;
            }

            // The warning applies only to new histories; an existing history keeps its recorded
            // customer.
            if (client is null && history is null)
            {
                r.Warn("client", telephone is null
                    ? "Nom du client non renseigné : la garantie sera enregistrée sans client."
                    : "Nom du client non renseigné : la garantie sera enregistrée sans client et le téléphone est ignoré.");
            }
            // HashSet.Add returns false after the first time, so this warning appears once per
            // product across the whole file.
            if (product.Garantie <= 0 && warnedProducts.Add(product.Id))
            {
                r.Warn("reference", "Le produit « " + product.Name + " » n'a pas de durée de garantie : ses numéros " +
                                    "n'apparaîtront pas dans le rapport « Garanties à expirer ».");
            }

            string historyKey = history?.CustomerId is int customerId ? $"id:{customerId}" : string.Empty;
            // The customer named in the file is resolved through the matcher, which also knows
            // a.NewCustomers. Without a name, the history's customer is kept; with neither, the
            // key is empty.
            string customerKey = client is not null ? matcher.Resolve(client, telephone) : historyKey;
            var plan = new WarrantyPlan
            {
                ExistingSerialId = existing?.Id,
                ExistingHistoryId = history?.Id,
                ProductId = product.Id,
                VariantId = product.VariantId,
                Numero = numero,
                Date = date ?? history!.DateVente,
                CustomerKey = customerKey,
                Facture = invoice ?? history?.FactureOrigine ?? string.Empty,
            };
            row.Plan = plan;

            // Dates are compared by day only, so the same day at another time counts as unchanged.
            // A row is Unchanged only when the day, the invoice and the customer key all match the
            // history.
            bool changed = history is null
                           || history.DateVente.Date != plan.Date.Date
                           || history.FactureOrigine != plan.Facture
                           || historyKey != plan.CustomerKey;
            // Create means the number has no history. Existing numbers without a history were
            // rejected above, so a created row always brings a new number.
            row.Action = history is null ? ImportRowAction.Create
                : changed ? ImportRowAction.Update
                : ImportRowAction.Unchanged;

            // Name and phone come from the file first. Otherwise they are taken from the customer
            // found by key, or left empty when the key matches no loaded customer.
            string customerName = client ?? (customersByKey.TryGetValue(plan.CustomerKey, out Customer? named) ? named.Nom : string.Empty);
            string customerPhone = telephone ?? (customersByKey.TryGetValue(plan.CustomerKey, out Customer? reached) ? reached.Telephone : string.Empty);
            row.Preview = new[]
            {
                row.ActionLabel, product.Reference, product.Name, numero,
                AppConfig.FormatDate(plan.Date),
                customerName, customerPhone, plan.Facture,
                product.Garantie > 0 ? AppConfig.FormatDate(plan.Date.AddMonths(product.Garantie)) : "Sans garantie",
            };
        }
    }
}
