/*
 * Fills an empty training database with a large, seed-driven demonstration dataset by going
 * through the application's import, purchasing, sales, debt and expense services rather than
 * writing rows directly. GenerateAsync first checks the user's role, the environment and that the
 * database is empty. It then bulk-imports suppliers, customers, products and serial numbers
 * through chunked CSV files, and then replays receptions, sales, customer payments, supplier
 * payments and expenses in committed batches. Each phase reads what the previous ones produced:
 * product, customer and supplier lists, reception totals and credit sales. The phases must
 * therefore run in this order. Cancellation is checked between chunks, batches and phases, and
 * FinishAsync builds the result either way.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Commissioning;
using Mon_Gestionnaire_Pro.Services.Import;

namespace Mon_Gestionnaire_Pro.Services.Performance;

/// <summary>
/// Generates a large, *reproducible* volume of realistic demonstration data inside the training
/// database, so the application can be performance-tested at real-life scale. Everything goes through
/// the real business services, with the same numbering, stock movements, VAT and journal entries
/// as a hand-made sale, reception or payment.
/// </summary>
public static class LoadDataGenerator
{
    /// <summary>
    /// Number of business operations committed per transaction in RunBatchesAsync; the small plan
    /// also passes it as one of its plan values.
    /// </summary>
    public const int BatchSize = 1000;
    public const string AdminOnlyMessage = "Accès refusé : seul un administrateur peut générer un jeu de données volumineux.";
    public const string FormationOnlyMessage = "Le jeu de données volumineux ne se génère que dans la base de formation, jamais dans la base réelle.";
    /// <summary>
    /// Maximum number of data rows written to one temporary CSV file and imported in one
    /// ImportService call.
    /// </summary>
    public const int ImportChunk = 10_000;

    #region Plans

    /// <summary>
    /// Maps a size to a fixed set of counts; the default arm covers Grand and any other enum value,
    /// so an unknown size gives the largest plan.
    /// </summary>
    public static LoadDataPlan PlanFor(LoadDataSize size) => size switch
    {
        LoadDataSize.Petit => new LoadDataPlan("Petit", BatchSize, 500, 20, 5_000, 1, 0, 0, 40, 100, 300, 20),
        LoadDataSize.Moyen => new LoadDataPlan("Moyen", 20_000, 5_000, 200, 100_000, 3, 300, 100, 1_000, 2_000, 8_000, 500),
        _ => new LoadDataPlan("Grand", 40_000, 10_000, 400, 200_000, 3, 600, 100, 2_000, 4_000, 16_000, 1_000)
    };

    #endregion

    #region Permission and environment

    /// <summary>
    /// Requires an existing, active user whose role string is exactly "Administrateur"; the
    /// comparison is ordinal, so a differently cased role is refused.
    /// </summary>
    public static bool CanGenerate(User user) => user != null && user.Actif && user.Role == "Administrateur";

    #endregion

    #region Import helpers

    /// <summary>Import in chunks, so that no single CSV or command stays too long.</summary>
    private static async Task ImportAsync(AppDbContext db, User user, string type, string path, string headers, IEnumerable<string> lines, CancellationToken ct)
    {
        // Every chunk overwrites the same file path, so only one chunk's CSV exists on disk at a
        // time; cancellation is only noticed before a chunk starts, never in the middle of one.
        foreach (var chunk in lines.Chunk(ImportChunk))
        {
            if (ct.IsCancellationRequested)
            {
                return;
            }
            var builder = new StringBuilder();
            // The header row is repeated in each chunk because each file is read and auto-mapped
            // on its own.
            builder.Append(headers).Append("\r\n");
            foreach (var line in chunk)
            {
                builder.Append(line).Append("\r\n");
            }
            // Written as UTF-8 with a byte-order mark, so accented headers such as "Référence"
            // round-trip through ImportFileReader.
            await File.WriteAllTextAsync(path, builder.ToString(), new UTF8Encoding(true));
            var table = ImportFileReader.Read(path);
            await ImportService.ExecuteAsync(
                db, user,
                new ImportRequest { Type = type, Table = table, Mapping = ImportService.AutoMap(ImportDefinitions.Get(type), table.Headers), Options = new ImportOptions() },
                cancellationToken: ct);
            // Clearing the tracker after each chunk stops entities from earlier chunks piling up
            // in memory across a 200,000-row import.
            db.ChangeTracker.Clear();
        }
    }

    /// <summary>Writes CSV values in a way that tolerates unusual characters.</summary>
    private static string Csv(string value) => value.Contains(';') ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;

    #endregion

    #region Progress and transactions

    /// <summary>
    /// Runs operation(index) for indexes 0 to count-1 in groups of BatchSize, one transaction per
    /// group, and returns how many were processed; callers ignore that number and test the token
    /// themselves.
    /// </summary>
    private static async Task<int> RunBatchesAsync(AppDbContext db, string step, int count, Func<int, Task> operation, IProgress<LoadDataProgress>? progress, CancellationToken ct)
    {
        var done = 0;
        // Cancellation is tested only here, between groups, so a group once started always runs to
        // the end.
        while (done < count && !ct.IsCancellationRequested)
        {
            var size = Math.Min(BatchSize, count - done);
            // CancellationToken.None is passed to the transaction calls so that a cancel request
            // cannot abort a group half-committed.
            await using (var transaction = await db.Database.BeginTransactionAsync(CancellationToken.None))
            {
                for (var i = 0; i < size; i++)
                {
                    await operation(done + i);
                    // Clearing after every single operation keeps each service call working from
                    // fresh database state instead of entities left over from the previous
                    // operation.
                    db.ChangeTracker.Clear();
                }
                await transaction.CommitAsync(CancellationToken.None);
            }
            db.ChangeTracker.Clear();
            done += size;
            // Progress advances by whole groups; with count 2,500 it reports 1,000, 2,000, then
            // 2,500.
            progress?.Report(new LoadDataProgress(step, done, count));
        }
        return done;
    }

    #endregion

    #region Generation

    /// <summary>Generates a rich and reproducible dataset in the training database.</summary>
    public static Task<LoadDataResult> GenerateAsync(AppDbContext db, User user, LoadDataSize size,
        IProgress<LoadDataProgress>? progress = null, CancellationToken cancellationToken = default, bool? formationMode = null, int seed = 20_261)
        => GenerateAsync(db, user, PlanFor(size), progress, cancellationToken, formationMode, seed);

    public static async Task<LoadDataResult> GenerateAsync(AppDbContext db, User user, LoadDataPlan plan,
        IProgress<LoadDataProgress>? progress = null, CancellationToken cancellationToken = default, bool? formationMode = null, int seed = 20_261)
    {
        if (!CanGenerate(user))
        {
            throw new UnauthorizedAccessException(AdminOnlyMessage);
        }
        // With formationMode set, its value decides; when it is null the lifted negation stays
        // null and AppEnvironment.IsFormation decides instead.
        if (!formationMode ?? !AppEnvironment.IsFormation)
        {
            throw new GoLiveException(FormationOnlyMessage);
        }
        // Generation refuses to add to existing data: any product or sale already present stops it
        // before anything is written.
        if (await db.Products.AnyAsync(cancellationToken) || await db.Sales.AnyAsync(cancellationToken))
        {
            throw new GoLiveException("La base de formation contient déjà des données. Réinitialisez-la avant de générer un jeu de données volumineux.");
        }
        var watch = Stopwatch.StartNew();
        // All random draws happen in a fixed order from this seed, so the same seed and plan
        // produce the same choices of products, quantities and customers.
        var random = new Random(seed);
        var ct = cancellationToken;

        // This temporary folder contains generated CSV files; it is removed in every case.
        var directory = Path.Combine(Path.GetTempPath(), "mgp-charge-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        // Global messages and bulk insertions must not fill the log of a slow operation.
        var logWasEnabled = SlowOperationLog.Enabled;
        // Switched off for the whole run and restored in the finally block even when an exception
        // is thrown.
        SlowOperationLog.Enabled = false;
        try
        {
            #region Master data in bulk

            progress?.Report(new LoadDataProgress("Fournisseurs et clients", 0, plan.Suppliers + plan.Customers));
            await ImportAsync(db, user, "Fournisseurs", Path.Combine(directory, "fournisseurs.csv"),
                "Nom;Domaine d'activité;Contact (nom);Téléphone;Ville;Pays;Conditions de paiement",
                Enumerable.Range(1, plan.Suppliers).Select(i => $"Fournisseur {i:D4} {Brands[i % Brands.Length]};Distribution;{FirstNames[i % FirstNames.Length]} {LastNames[i % LastNames.Length]};"
                                                              + $"+225 07 {i % 100:D2} {i * 7 % 100:D2} {i * 13 % 100:D2} {i * 3 % 100:D2};Abidjan;Côte d'Ivoire;30 jours"), ct);
            await ImportAsync(db, user, "Clients", Path.Combine(directory, "clients.csv"),
                "Nom;Type;Téléphone;Plafond de crédit",
                Enumerable.Range(1, plan.Customers).Select(i => $"{LastNames[i % LastNames.Length]} {FirstNames[i * 5 % FirstNames.Length]} {i:D5};{(i % 4 == 0 ? "Entreprise" : "Particulier")};"
                                                              + $"+225 05 {i % 100:D2} {i * 3 % 100:D2} {i * 11 % 100:D2} {i * 17 % 100:D2};50000000"), ct);
            if (ct.IsCancellationRequested)
            {
                return await FinishAsync(true);
            }

            progress?.Report(new LoadDataProgress("Produits", 0, plan.Products));
            await ImportAsync(db, user, "Produits", Path.Combine(directory, "produits.csv"),
                "Référence;Désignation;Catégorie;Marque;Coût d'achat HT;Prix de vente TTC;Taux de TVA (%);Quantité initiale;Suivi par numéros de série;Code-barres;Fournisseur principal",
                Enumerable.Range(1, plan.Products).Select(i =>
                {
                    // The first SerialProducts products are tracked by serial number and get an
                    // empty initial quantity; their stock comes only from the serial-number
                    // import.
                    var serial = i <= plan.SerialProducts;
                    // The modulo binds before the addition, so cost ranges from 500 to 60,499; for
                    // i = 1 it is 537.
                    var cost = 500 + i * 37 % 60_000;
                    // Cost is raised by 45% and then by 18% VAT, and the result is rounded to the
                    // nearest hundred: 537 × 1.45 × 1.18 = 918.8, which gives 900.
                    var price = (int)Math.Round(cost * 1.45 * 1.18 / 100) * 100;
                    // Cycles through supplier numbers 1 to Suppliers, which matches the names
                    // produced by the supplier import above.
                    var supplier = 1 + i % plan.Suppliers;
                    return $"CH-{i:D6};{Csv($"{Categories[i % Categories.Length]} {Brands[i % Brands.Length]} modèle {i:D6}")};{Categories[i % Categories.Length]};{Brands[i % Brands.Length]};"
                           + $"{cost};{price};18;{(serial ? string.Empty : "1000")};{(serial ? "Oui" : "Non")};{6_000_000_000_000L + i};"
                           + $"Fournisseur {supplier:D4} {Brands[supplier % Brands.Length]}";
                }), ct);
            progress?.Report(new LoadDataProgress("Produits", plan.Products, plan.Products));

            // Only plans that ask for serial numbers run this step.
            if (plan.SerialNumbers > 0 && !ct.IsCancellationRequested)
            {
                progress?.Report(new LoadDataProgress("Numéros de série", 0, plan.SerialNumbers));
                await ImportAsync(db, user, "NumerosSerie", Path.Combine(directory, "series.csv"),
                    "Référence produit;Numéro de série;Coût unitaire HT",
                    Enumerable.Range(1, plan.SerialProducts).SelectMany(p => Enumerable.Range(1, plan.SerialsPerProduct).Select(s =>
                        $"CH-{p:D6};SN-{p:D6}-{s:D4};{500 + p * 37 % 60_000}")), ct);
                progress?.Report(new LoadDataProgress("Numéros de série", plan.SerialNumbers, plan.SerialNumbers));
            }
            if (ct.IsCancellationRequested)
            {
                return await FinishAsync(true);
            }

            #endregion

            #region Fiscal years and volatile data for payments

            var today = DateTime.Today;
            // With Years = 3 the first year is two years before the current one; the loop below
            // opens fiscal years for those earlier years only and leaves the current year out.
            var firstYear = today.Year - plan.Years + 1;
            for (var year = firstYear; year < today.Year; year++)
            {
                var y = year;
                if (!await db.FiscalYears.AnyAsync(f => f.DateDebut.Year == y, ct))
                {
                    db.FiscalYears.Add(new FiscalYear { Libelle = $"Exercice {y}", DateDebut = new DateTime(y, 1, 1), DateFin = new DateTime(y, 12, 31), Statut = "Ouvert" });
                }
            }
            await db.SaveChangesAsync(ct);

            // Product repeats stay intentional; serialized products have their own movement rules.
            var productIds = await db.Products.AsNoTracking().Where(p => !p.TracksSerialNumbers)
                .OrderBy(p => p.Id)
                .Select(p => new ProductRef(p.Id, p.Name, p.Reference, p.Price, p.PrixAchat, p.TauxTva))
                .ToListAsync(ct);
            var serialProducts = await db.Products.AsNoTracking().Where(p => p.TracksSerialNumbers)
                .OrderBy(p => p.Id)
                .Select(p => new ProductRef(p.Id, p.Name, p.Reference, p.Price, p.PrixAchat, p.TauxTva))
                .ToListAsync(ct);
            // The counter customer named "Client comptant" is left out so credit sales always go
            // to a named customer.
            var customerIds = await db.Customers.AsNoTracking().Where(c => c.Nom != "Client comptant").OrderBy(c => c.Id).Select(c => c.Id).ToListAsync(ct);
            var suppliers = await db.Suppliers.AsNoTracking().OrderBy(s => s.Id).Select(s => new { s.Id, s.Name }).ToListAsync(ct);
            var accounts = await db.Accounts.AsNoTracking().ToDictionaryAsync(a => a.Numero, ct);
            var setting = await AccountingService.GetSettingsAsync(db);
            // The treasury account configured as the bank in the accounting settings funds every
            // supplier payment and expense below.
            var bank = accounts[setting.CompteBanque];
            var categories = await db.ExpenseCategories.AsNoTracking().Select(c => c.Id).ToListAsync(ct);

            #endregion

            #region Receptions (via PurchaseReceptionService)

            // Filled in reception order and consumed by the supplier-payment phase, which pays the
            // first receptions in this list.
            var receptionIds = new List<(int Id, int SupplierId, decimal Total)>();
            await RunBatchesAsync(db, "Réceptions", plan.Receptions, async i =>
            {
                // Suppliers are assigned round-robin by index, not at random.
                var supplier = suppliers[i % suppliers.Count];
                var order = new PurchaseOrder
                {
                    Numero = AppDbContext.GetNextPurchaseOrderNumber(db),
                    SupplierId = supplier.Id,
                    SupplierName = supplier.Name
                };
                // Five draws, but a product drawn twice is skipped, so an order has between one
                // and five lines.
                for (var l = 0; l < 5; l++)
                {
                    var p = productIds[random.Next(productIds.Count)];
                    if (!order.Lines.Any(x => x.ProductId == p.Id))
                    {
                        order.Lines.Add(new PurchaseLine { ProductId = p.Id, QuantiteCommandee = 10 + random.Next(40), CoutUnitaireHT = p.Cost, TauxTVA = 18 });
                    }
                }
                db.PurchaseOrders.Add(order);
                // Saved immediately so the order and its lines get database ids, which the
                // reception request needs.
                await db.SaveChangesAsync(CancellationToken.None);

                // For index 0 the supplier invoice number is FA-CH-000001, due 30 days from today.
                var request = new ReceptionRequest { PurchaseOrderId = order.Id, NumeroFactureFournisseur = $"FA-CH-{(i + 1):D6}", DateEcheance = today.AddDays(30) };
                foreach (var line in order.Lines)
                {
                    // Every line is received in full, for the quantity ordered.
                    request.Lines.Add(new ReceptionLineInput { PurchaseLineId = line.Id, Quantite = line.QuantiteCommandee });
                }
                var reception = await PurchaseReceptionService.ReceiveAsync(request, user, db);
                receptionIds.Add((reception.Id, supplier.Id, reception.TotalTTC));
            }, progress, ct);
            if (ct.IsCancellationRequested)
            {
                return await FinishAsync(true);
            }

            #endregion

            #region Sales (via SaleService, journalised and stock-relevant)

            var start = new DateTime(firstYear, 1, 1);
            // At least one day, so the date spread below never divides a zero-length period.
            var totalDays = Math.Max(1, (today - start).Days);
            var creditSales = new List<(int SaleId, decimal Due, DateTime Date)>();
            var serialCursor = 0;
            var serialStock = plan.SerialNumbers;
            await RunBatchesAsync(db, "Ventes", plan.Sales, async i =>
            {
                // Sales are spread evenly from the first fiscal year to today. With 800 days and
                // 100,000 sales, sale 50,000 lands on day 400 at 08:20, since 50,000 % 10 = 0 and
                // 50,000 % 60 = 20.
                var date = start.AddDays((double)i * totalDays / plan.Sales).AddHours(8 + i % 10);
                date = date.AddMinutes(i % 60);
                // Dates are capped at the current time so the spread never produces a future sale.
                if (date > DateTime.Now)
                {
                    date = DateTime.Now;
                }
                var lines = new List<SaleLineInput>();
                // One to three draws with duplicates skipped, so a sale has one to three distinct
                // product lines, each for one to three units.
                var lineCount = 1 + random.Next(3);
                for (var l = 0; l < lineCount; l++)
                {
                    var product = productIds[random.Next(productIds.Count)];
                    if (!lines.Any(x => x.ProductId == product.Id))
                    {
                        lines.Add(new SaleLineInput
                        {
                            ProductId = product.Id, ProductName = product.Name, Reference = product.Reference,
                            Quantite = 1 + random.Next(3), PrixUnitaireTTC = product.Price, CoutAchatUnitaire = product.Cost, TauxTva = product.Vat,
                            TracksSerialNumbers = false
                        });
                    }
                }
                // One sale in twenty takes a concrete serial number, which leaves the stock and remains traceable
                if (serialProducts.Count > 0 && i % 20 == 0 && serialStock > plan.SerialNumbers / 3)
                {
                    // Serialized products are taken in turn through serialCursor, and the
                    // lowest-id in-stock serial of that product is sold.
                    var product = serialProducts[serialCursor++ % serialProducts.Count];
                    var serial = await db.SerialNumbers.Where(s => s.ProductId == product.Id && s.Statut == "En stock").OrderBy(s => s.Id).FirstOrDefaultAsync(CancellationToken.None);
                    if (serial != null)
                    {
                        // serialStock is a local count, lowered only when a serial was found; once
                        // it reaches a third of the imported serials, no more serial lines are
                        // added.
                        serialStock--;
                        lines.Add(new SaleLineInput
                        {
                            ProductId = product.Id, ProductName = product.Name, Reference = product.Reference,
                            Quantite = 1, PrixUnitaireTTC = product.Price, CoutAchatUnitaire = product.Cost, TauxTva = product.Vat,
                            TracksSerialNumbers = true, SerialNumbers = new List<SerialNumber> { serial }
                        });
                    }
                }

                // Some sales stay on credit and are reimbursed by standard customer payments
                var credit = i % 5 == 0;
                var client = credit || i % 3 == 0 ? await db.Customers.FindAsync(customerIds[random.Next(customerIds.Count)]) : null;
                var totals = SaleService.CalculateTotals(lines, 0, "FCFA");
                // A credit sale collects 40% rounded to a whole amount: a 10,000 sale is paid
                // 4,000 and leaves 6,000 due.
                var paid = credit ? Math.Round(totals.TotalTTC * 0.4m) : totals.TotalTTC;
                var payments = new List<SalePaymentInput>
                {
                    new() { Mode = i % 4 == 0 ? "Orange Money" : "Espèces", Montant = paid }
                };
                var sale = await SaleService.ExecuteSaleTransactionAsync(lines, payments, client, date, totals.TotalTTC, totals.SousTotalHT, totals.TotalTVA,
                    totals.TotalRemise, paid, paid, 0, user.Id, cashSessionId: null, existingDb: db);
                // Only the first CustomerPayments credit sales are kept for settlement, so later
                // credit sales stay partly unpaid.
                if (credit && creditSales.Count < plan.CustomerPayments)
                {
                    creditSales.Add((sale.Id, totals.TotalTTC - paid, date));
                }
            }, progress, ct);
            if (ct.IsCancellationRequested)
            {
                return await FinishAsync(true);
            }

            #endregion

            #region Debt and expense payments

            await RunBatchesAsync(db, "Règlements clients", creditSales.Count, async i =>
            {
                var (saleId, due, date) = creditSales[i];
                // Pays the full remaining balance in cash ten days after the sale, capped at the
                // current time.
                await SaleService.RegisterCustomerPaymentAsync(db, saleId, due, "Espèces", null, date.AddDays(10) > DateTime.Now ? DateTime.Now : date.AddDays(10), user.Id);
            }, progress, ct);

            // Old supplier invoices are paid through bank transfers, generating treasury and journal lines
            await RunBatchesAsync(db, "Règlements fournisseurs", Math.Min(plan.SupplierPayments, receptionIds.Count), async i =>
            {
                var (receptionId, supplierId, total) = receptionIds[i];
                await SupplierDebtService.RegisterPaymentAsync(new SupplierPaymentRequest
                {
                    SupplierId = supplierId, Date = DateTime.Now, Mode = "Virement", TreasuryAccountId = bank.Id, Reference = $"VIR-CH-{(i + 1):D5}",
                    Allocations = { new SupplierDebtAllocationInput { SourceType = "Reception", SourceId = receptionId, Montant = total } }
                }, user, db);
            }, progress, ct);
            if (ct.IsCancellationRequested)
            {
                return await FinishAsync(true);
            }

            // Expenses are spread over the whole period and generate balanced journal entries
            await RunBatchesAsync(db, "Dépenses", plan.Expenses, async i =>
            {
                // Expenses are spread over the same period as sales, at 10:00 each day, and capped
                // at the current time.
                var date = start.AddDays((double)i * totalDays / plan.Expenses).AddHours(10);
                if (date > DateTime.Now)
                {
                    date = DateTime.Now;
                }
                await ExpenseService.CreateExpenseAsync(new ExpenseRequest
                {
                    Date = date, CategoryId = categories[i % categories.Count], Libelle = $"Dépense de fonctionnement {i + 1:D5}",
                    MontantHT = 5_000 + i * 53 % 90_000, TauxTVA = i % 3 == 0 ? 18 : 0, ModeReglement = "Virement",
                    TreasuryAccountId = bank.Id, Reference = $"VIR-DEP-{i + 1:D5}", NomBeneficiaire = "Prestataire de démonstration"
                }, user, db);
            }, progress, ct);

            #endregion

            // Reaching this point after a cancellation during the last two phases still reports
            // the run as cancelled.
            return await FinishAsync(ct.IsCancellationRequested);
        }
        finally
        {
            SlowOperationLog.Enabled = logWasEnabled;
            // An IOException while deleting the temporary folder is ignored so that cleanup cannot
            // mask the result or the original exception.
            try { Directory.Delete(directory, true); } catch (IOException) { }
        }

        // Shared by every exit: it uses CancellationToken.None, so statistics, counts and the
        // audit entry are still produced after a cancellation.
        async Task<LoadDataResult> FinishAsync(bool cancelled)
        {
            db.ChangeTracker.Clear();
            // Runs the database's ANALYZE statement to refresh its query-planner statistics after
            // the bulk inserts.
            await db.Database.ExecuteSqlRawAsync("ANALYZE;", CancellationToken.None);
            var result = new LoadDataResult
            {
                Plan = plan, Duration = watch.Elapsed, Cancelled = cancelled,
                Sales = await db.Sales.CountAsync(CancellationToken.None),
                JournalEntries = await db.JournalEntries.CountAsync(CancellationToken.None)
            };
            LoggerService.Log("FORMATION", $"Jeu de données « {plan.Name} » : {result.Summary}");
            AuditService.Log("Donnees", "LOAD_DATA_GENERATE", $"Jeu de données de charge « {plan.Name} » dans la base de formation. {result.Summary}", user: user, context: db);
            return result;
        }
    }

    #endregion

    #region Support data

    /// <summary>
    /// Fixed name pools indexed by modulo, so the same index always yields the same category, brand
    /// or person name.
    /// </summary>
    private static readonly string[] Categories = { "Ordinateurs", "Écrans", "Périphériques", "Réseau", "Stockage", "Composants", "Consommables", "Téléphonie", "Accessoires", "Logiciels", "Impression", "Audio", "Câbles", "Mobilier", "Sécurité" };
    private static readonly string[] Brands = { "Altis", "Borea", "Cinto", "Delka", "Evora", "Fenix", "Galea", "Hexa", "Ilios", "Juno" };
    private static readonly string[] FirstNames = { "Awa", "Koffi", "Aya", "Ibrahim", "Mariam", "Yao", "Fatou", "Serge", "Adjoua", "Moussa", "Chantal", "Issa" };
    private static readonly string[] LastNames = { "Kouassi", "Traoré", "Koné", "Bamba", "Diabaté", "N'Guessan", "Ouattara", "Yao", "Coulibaly", "Touré", "Kouamé", "Soro" };

    /// <summary>
    /// Lightweight projection of the product fields that receptions and sale lines need, read
    /// untracked once before the batches start.
    /// </summary>
    private sealed record ProductRef(int Id, string Name, string Reference, decimal Price, decimal Cost, decimal Vat);

    #endregion
}
