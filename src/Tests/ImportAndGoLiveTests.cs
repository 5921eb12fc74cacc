/*
 * Runs the import, go-live, parallel-check, training-mode and data-reset services end to end on
 * SQLite databases. Some tests use the shared test database and others use private purged copies.
 * SignIn makes sure an active administrator exists and puts it in the session before each test.
 * PurgedCopyAsync gives a test its own database, copied the way training mode copies production,
 * so go-live validation and resets never touch the shared file. ImportTemplateAsync fills the
 * program's template, runs the wizard's read, map, analyse and import steps, and returns the
 * analysis plus a result only when the analysis allows importing.
 */
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Catalog;
using Mon_Gestionnaire_Pro.Services.Commissioning;
using Mon_Gestionnaire_Pro.Services.Distribution;
using Mon_Gestionnaire_Pro.Services.Import;
using Mon_Gestionnaire_Pro.Services.Stock;
using Xunit;

namespace Mon_Gestionnaire_Pro.Tests;

/// <summary>
/// Import, go-live, parallel check, training mode and data reset (issue 13, jobs J63–J67), through the
/// services the import wizard, the go-live wizard and the commissioning page call. Training mode writes
/// the saved environment, so the class runs in the "Global" collection.
/// </summary>
[Collection("Global")]
public class ImportAndGoLiveTests
{
    /// <summary>
    /// Appends the first 8 hex characters of a new GUID, giving values like "IMP-3f9a1c2b", so
    /// names and references from separate tests and runs stay apart on the shared database.
    /// </summary>
    private static string Unique(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N")[..8];

    private static User SignIn()
    {
        using var db = TestEnvironment.Db();
        // On a fresh database the administrator is created through the first-run path; otherwise
        // the first active administrator found is reused, so successive tests sign in as the same
        // account.
        var admin = FirstRunService.IsFirstRun(db)
            ? FirstRunService.CreateAdministrator(db, "Admin Tests", "admin@tests.local", "Essai2024!", "Essai2024!").admin
            : db.Users.AsNoTracking().First(u => u.Role == "Administrateur" && u.Actif);
        // Stored as the session's current user for the service and view-model calls that follow.
        CurrentSession.CurrentUser = admin;
        return admin;
    }

    /// <summary>A database of its own, made as the training database is made: the live one, purged.</summary>
    private static async Task<Func<AppDbContext>> PurgedCopyAsync()
    {
        // Opens and disposes one context before the copy is made, so whatever TestEnvironment.Db
        // does on opening has happened before the production file is read.
        using (TestEnvironment.Db()) { }
        // The copy goes in the test data directory under a unique name, so each caller gets a
        // separate file.
        var path = Path.Combine(TestEnvironment.DataDirectory, Unique("copie") + ".db");
        // Copies the production database through the same routine training mode uses to build its
        // own database.
        await TrainingModeService.CreateTrainingDatabaseAsync(AppEnvironment.ProductionDatabasePath, path);
        var options = new DbContextOptionsBuilder<AppDbContext>().UseSqlite($"Data Source={path}").Options;
        // Returns a factory rather than a context: each call opens a new context on the copy that
        // the caller must dispose. This has the same shape as TestEnvironment.Db, so
        // ImportTemplateAsync accepts either.
        return () => new AppDbContext(options);
    }

    /// <summary>
    /// Fills the program's own template for <paramref name="type"/> below its example line, then runs the
    /// wizard's steps: read the file, map the columns (saved mapping, then automatic), analyse, import.
    /// </summary>
    private static async Task<(ImportAnalysis Analysis, ImportResult? Result)> ImportTemplateAsync(
        Func<AppDbContext> open, User admin, string type, ImportOptions options, params (string Key, string Value)[][] rows)
    {
        // The definition supplies the sheet name and the ordered field list that fixes each
        // field's column.
        var definition = ImportDefinitions.Get(type);
        var path = Path.Combine(TestEnvironment.DataDirectory, Unique(type) + ".xlsx");
        // Writes the program's own template, so the header row is exactly what AutoMap matches
        // against.
        ImportService.CreateTemplate(admin, type, path);
        using (var workbook = new XLWorkbook(path))
        {
            var sheet = workbook.Worksheet(definition.SheetName);
            // Input row r goes to sheet row 3 + r, below the header on row 1 and the example on
            // row 2. Each value's column is its field's index in the definition plus one, because
            // worksheet columns start at 1. For example, a key at index 2 in the first input row
            // lands in row 3, column 3.
            for (var r = 0; r < rows.Length; r++)
                foreach (var (key, value) in rows[r])
                    sheet.Cell(3 + r, definition.Fields.ToList().FindIndex(f => f.Key == key) + 1).Value = value;
            // Saved before reading, since ImportFileReader reads the workbook back from disk.
            workbook.Save();
        }

        var table = ImportFileReader.Read(path);
        await using var db = open();
        // A mapping saved by an earlier run of the same type is offered to AutoMap, and the
        // headers settle the rest.
        var mapping = ImportService.AutoMap(definition, table.Headers, await ImportService.LoadSavedMappingAsync(db, type));
        // The template's own headers map each field to its own column.
        Assert.All(definition.Fields.Select((f, i) => (f, i)), x => Assert.Equal(x.i, mapping[x.f.Key]));
        // The mapping is saved so the next import of this type starts from it, which later calls
        // of this helper go through.
        await ImportService.SaveMappingAsync(db, admin, type, mapping, table.Headers);
        var request = new ImportRequest { Type = type, Table = table, Mapping = mapping, Options = options };
        var analysis = await ImportService.AnalyzeAsync(db, admin, request);
        // ExecuteAsync runs only when the analysis allows importing. Otherwise Result is null and
        // the caller inspects the analysis issues instead.
        return (analysis, analysis.CanImport ? await ImportService.ExecuteAsync(db, admin, request) : null);
    }

    [Fact] // J63: products, customers and suppliers from the program's own templates
    public async Task TemplateFiles_OfProductsCustomersAndSuppliers_ImportWithTheirMapping()
    {
        var admin = SignIn();
        string reference = Unique("IMP"), category = Unique("Catégorie"), customer = Unique("Client import"), supplier = Unique("Fournisseur import");

        // Two rows, each with a category the import creates.
        var products = await ImportTemplateAsync(TestEnvironment.Db, admin, "Produits", new(),
            [("reference", reference), ("designation", "Article importé"), ("categorie", category), ("cout", "1000"), ("prix", "1500"), ("quantite", "5")],
            [("reference", reference + "-B"), ("designation", "Article importé B"), ("categorie", category + "-B"), ("prix", "700")]);
        // One customer row with a credit ceiling, read back below as PlafondCredit.
        var customers = await ImportTemplateAsync(TestEnvironment.Db, admin, "Clients", new(),
            [("nom", customer), ("telephone", "0707000001"), ("plafond", "50000")]);
        var suppliers = await ImportTemplateAsync(TestEnvironment.Db, admin, "Fournisseurs", new(),
            [("nom", supplier), ("telephone", "0707000002"), ("ville", "Abidjan")]);

        // The template's example line is left out, the filled lines are created.
        foreach (var (analysis, result) in new[] { products, customers, suppliers })
            Assert.Equal((1, analysis.Rows.Count - 1), (analysis.Ignored, result!.Batch.NbCreees));
        await using var db = TestEnvironment.Db();
        var product = await db.Products.AsNoTracking().Include(p => p.Category).SingleAsync(p => p.Reference == reference);
        // The first product row's prix, cout and quantite land in Price, PrixAchat and Quantity,
        // and its new category is linked by name.
        Assert.Equal((1500m, 1000m, 5m, category), (product.Price, product.PrixAchat, product.Quantity, product.Category!.Name));
        Assert.Equal(50000m, (await db.Customers.AsNoTracking().SingleAsync(c => c.Nom == customer)).PlafondCredit);
        Assert.True(await db.Suppliers.AnyAsync(s => s.Name == supplier));

        // A variant row left without a reference is not given the one a later row of the file takes.
        string model = Unique("VAR");
        // Both rows carry the model reference, so they become variants of one product. The first
        // row (value M) gives no variant reference, while the second gives model + "-M".
        var (_, variants) = await ImportTemplateAsync(TestEnvironment.Db, admin, "Produits", new(),
            [("reference", model), ("designation", "Article à variantes"), ("prix", "1500"), ("attribut1", "Taille"), ("valeur1", "M")],
            [("reference", model), ("attribut1", "Taille"), ("valeur1", "L"), ("refvariante", model + "-M")]);
        Assert.NotNull(variants);
        var references = await db.ProductVariants.AsNoTracking().Where(v => v.Product.Reference == model).Select(v => v.Reference).ToListAsync();
        // Two distinct references show the reference-less variant was not given the "-M" reference
        // that the second row takes.
        Assert.Equal(2, references.Distinct().Count());
    }

    [Fact] // J63: a bad row is reported with its line; the rest imports once errors are skipped
    public async Task FileWithABadRow_ReportsThatRow_AndImportsTheRest()
    {
        var admin = SignIn();
        string good1 = Unique("BON"), bad = Unique("MAUVAIS"), good2 = Unique("BON");
        (string, string)[] Row(string reference, string price) =>
            [("reference", reference), ("designation", "Article " + reference), ("prix", price)];

        // With default options, one unparsable price blocks the whole file: the analysis forbids
        // importing and no result is returned.
        var (allOrNothing, refused) = await ImportTemplateAsync(TestEnvironment.Db, admin, "Produits", new(),
            Row(good1, "1000"), Row(bad, "abc"), Row(good2, "2000"));
        Assert.Null(refused);
        Assert.False(allOrNothing.CanImport);
        // Header on line 1, example on line 2: the bad row is line 4.
        Assert.Contains(allOrNothing.Issues, i => i.IsError && i.Line == 4);

        // SkipErrors lets the two good rows through, while the bad one is counted as an error and
        // written to a report workbook.
        var (analysis, result) = await ImportTemplateAsync(TestEnvironment.Db, admin, "Produits", new() { SkipErrors = true },
            Row(good1, "1000"), Row(bad, "abc"), Row(good2, "2000"));
        Assert.Equal((2, 1), (result!.Batch.NbCreees, result.Batch.NbErreurs));
        Assert.True(File.Exists(result.Batch.CheminRapport));
        using (var report = new XLWorkbook(result.Batch.CheminRapport))
            Assert.Contains(report.Worksheet("Lignes à corriger").RowsUsed(), r => r.Cell(1).GetString() == bad);
        await using var db = TestEnvironment.Db();
        // Only the two good references exist afterwards; the bad one was never created.
        Assert.Equal(2, await db.Products.CountAsync(p => p.Reference == good1 || p.Reference == good2));
        Assert.False(await db.Products.AnyAsync(p => p.Reference == bad));
    }

    [Fact] // J63: an import batch is cancelled (ImportBatchDetailWindow); not once its stock has moved
    public async Task ImportBatch_IsCancelled_UnlessItsDataWasUsed()
    {
        var admin = SignIn();
        string customer = Unique("Client annulé"), reference = Unique("ANN");
        var (_, customers) = await ImportTemplateAsync(TestEnvironment.Db, admin, "Clients", new(), [("nom", customer)]);

        await using (var db = TestEnvironment.Db())
        {
            // Cancelling a batch whose data is unused removes the customers it created and marks
            // the batch cancelled.
            Assert.True((await ImportService.CancelAsync(db, customers!.Batch.Id, admin)).Success);
            Assert.False(await db.Customers.AnyAsync(c => c.Nom == customer));
            Assert.True((await db.ImportBatches.AsNoTracking().SingleAsync(b => b.Id == customers.Batch.Id)).IsCancelled);
            // A second cancel of the same batch throws rather than returning a failed result.
            await Assert.ThrowsAsync<ImportException>(() => ImportService.CancelAsync(db, customers.Batch.Id, admin));
        }

        var (_, products) = await ImportTemplateAsync(TestEnvironment.Db, admin, "Produits", new(),
            [("reference", reference), ("designation", "Article " + reference), ("prix", "900"), ("cout", "500"), ("quantite", "4")]);
        await using (var db = TestEnvironment.Db())
        {
            var product = await db.Products.AsNoTracking().SingleAsync(p => p.Reference == reference);
            // Taking one unit out through a stock adjustment means the imported product has been
            // used, which is what blocks the cancel below.
            await StockAdjustmentService.AdjustAsync(new StockAdjustmentRequest
                { ProductId = product.Id, Ajouter = false, Quantite = 1, Motif = "Casse" }, admin);
            // This refusal comes back as Success false, with blockers naming the product, and the
            // product is kept.
            var refused = await ImportService.CancelAsync(db, products!.Batch.Id, admin);
            Assert.False(refused.Success);
            Assert.Contains(refused.Blockers, b => b.Contains(product.Name));
            Assert.True(await db.Products.AnyAsync(p => p.Id == product.Id));
        }
    }

    [Fact] // J64, J65: the go-live wizard records opening balances and posts the opening entry; the parallel check compares
    public async Task GoLive_RecordsOpeningBalances_PostsTheOpeningEntry_AndTheParallelCheckComparesIt()
    {
        var admin = SignIn();
        // Validation closes the data reset on the database it runs on, so this test works on its
        // own purged copy.
        var open = await PurgedCopyAsync();
        string customer = Unique("Client ouverture"), supplier = Unique("Fournisseur ouverture");
        // The customer and supplier are imported into the copy so the opening items can point at
        // them.
        await ImportTemplateAsync(open, admin, "Clients", new(), [("nom", customer)]);
        await ImportTemplateAsync(open, admin, "Fournisseurs", new(), [("nom", supplier)]);

        await using var db = open();
        // Steps 1, 3, 4, 5 and 6 as the wizard saves them.
        await GoLiveService.SavePreparationAsync(db, admin, DateTime.Today);
        // Takes the treasury row of type Caisse to give it 300 000 of opening cash.
        var cash = (await GoLiveService.GetTreasuryAsync(db)).First(t => t.Type == "Caisse");
        await GoLiveService.SaveTreasuryAsync(db, admin, [(cash.AccountId, 300_000m)]);
        await GoLiveService.SaveItemAsync(db, admin, new OpeningBalanceItem
        {
            Type = "Client", TiersId = (await db.Customers.SingleAsync(c => c.Nom == customer)).Id,
            Reference = "FA-ANCIEN-1", DatePiece = DateTime.Today.AddDays(-10), MontantTTC = 120_000m
        });
        await GoLiveService.SaveItemAsync(db, admin, new OpeningBalanceItem
        {
            Type = "Fournisseur", TiersId = (await db.Suppliers.SingleAsync(s => s.Name == supplier)).Id,
            Reference = "FF-ANCIEN-1", DatePiece = DateTime.Today.AddDays(-5), MontantTTC = 80_000m
        });
        await GoLiveService.SaveCapitalAsync(db, admin, 100_000m);

        // Step 8: the typed word is required.
        await Assert.ThrowsAsync<GoLiveException>(() => GoLiveService.ValidateAsync(db, admin, "DEMARRE"));
        // The typed word must match with its accent: "DEMARRE" was refused, and "DÉMARRER"
        // validates.
        var result = await GoLiveService.ValidateAsync(db, admin, "DÉMARRER");

        var entry = await db.JournalEntries.AsNoTracking().Include(e => e.Lines).SingleAsync(e => e.Id == result.Entry!.Id);
        Assert.Equal((GoLiveService.OpeningPiece, "AN"), (entry.Piece, entry.JournalCode));
        // Debits total 300 000 of cash plus the 120 000 customer invoice. The credits match them:
        // the 80 000 supplier invoice, the 100 000 capital and the 240 000 carried forward.
        Assert.Equal(420_000m, entry.Lines.Sum(l => l.Debit));
        Assert.Equal(entry.Lines.Sum(l => l.Debit), entry.Lines.Sum(l => l.Credit));
        Assert.Equal(240_000m, result.Summary.ReportANouveau); // 300 000 + 120 000 − 80 000 − 100 000
        // Every opening item saved through the wizard is switched to Valide.
        Assert.All(await db.OpeningBalanceItems.AsNoTracking().ToListAsync(), i => Assert.Equal("Valide", i.Statut));
        Assert.True(File.Exists(result.ReportPath));
        Assert.True(await GoLiveService.IsValidatedAsync(db));
        // Once validated on the real base, the data reset is closed.
        Assert.False(await DataResetService.IsAvailableAsync(db, formationMode: false));

        // J65: the cash figure the parallel check compares is the opening cash; a gap is kept.
        var checks = await ParallelCheckService.SaveAsync(db, admin, DateTime.Today,
            [new ParallelInput("Espèces en caisse", 295_000m)], "Caisse comptée le soir");
        var check = Assert.Single(checks);
        // The software value is the 300 000 opening cash, so a count of 295 000 gives a gap of 295
        // 000 − 300 000 = −5 000.
        Assert.Equal((300_000m, -5_000m), (check.ValeurLogiciel, check.Ecart));
        // The saved checks export to a PDF whose path is returned.
        Assert.True(File.Exists(await ParallelCheckService.ExportPdfAsync(db, admin)));
    }

    [Fact] // J66: training mode switches to formation.db, loads sample data there, and back
    public async Task TrainingMode_SwitchesToItsOwnDatabase_WithSampleData_AndBack()
    {
        var admin = SignIn();
        // Whether a saved configuration existed decides how the finally block restores it.
        var hadConfig = File.Exists(AppEnvironment.ConfigPath);
        var production = AppEnvironment.ProductionDatabasePath;
        try
        {
            // Entering records Formation as the mode for the next start and prepares the formation
            // database, while this process stays on production.
            await TrainingModeService.EnterAsync(admin);
            // The next start opens formation.db; this process keeps its database.
            Assert.Equal("Formation", AppEnvironment.ReadMode());
            Assert.Equal(production, AppDbContext.DatabasePath);

            var options = new DbContextOptionsBuilder<AppDbContext>()
                .UseSqlite($"Data Source={AppEnvironment.FormationDatabasePath}").Options;
            await using (var training = new AppDbContext(options))
            {
                // The formation database carries the administrator's user row, but no products
                // until sample data is loaded.
                Assert.True(await training.Users.AnyAsync(u => u.Id == admin.Id));
                Assert.False(await training.Products.AnyAsync());
                await TrainingModeService.LoadSampleDataAsync(training, admin, formationMode: true);
                // Sample data gives at least 30 products, 4 suppliers, 5 customers besides the
                // walk-in "Client comptant", and some sales.
                Assert.True(await training.Products.CountAsync() >= 30);
                Assert.Equal(4, await training.Suppliers.CountAsync());
                Assert.Equal(5, await training.Customers.CountAsync(c => c.Nom != "Client comptant"));
                Assert.True(await training.Sales.AnyAsync());
            }
            await using (var db = TestEnvironment.Db())
            {
                // The sample data went only to the training database: one of its suppliers is
                // absent from the shared one.
                Assert.False(await db.Suppliers.AnyAsync(s => s.Name == "Techno Distribution CI"));
                // Loading sample data with formationMode false throws.
                await Assert.ThrowsAsync<GoLiveException>(() => TrainingModeService.LoadSampleDataAsync(db, admin, formationMode: false));
            }

            TrainingModeService.Leave(admin);
            Assert.Equal("Production", AppEnvironment.ReadMode());
        }
        finally
        {
            // The configuration is removed or reset to production so later tests start in
            // production mode.
            if (!hadConfig) File.Delete(AppEnvironment.ConfigPath);
            else AppEnvironment.SaveMode("Production");
            // Pooled SQLite connections keep the file open, so the pools are cleared before the
            // formation file is deleted.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            File.Delete(AppEnvironment.FormationDatabasePath);
        }
    }

    [Fact] // J67: the data reset needs its typed word
    public async Task DataReset_RefusesAWrongWord_AndClearsWithTheRightOne()
    {
        var admin = SignIn();
        // The reset empties business data, so it runs on a purged copy rather than the shared
        // database.
        var open = await PurgedCopyAsync();
        await using var db = open();
        var product = await ProductService.CreateAsync(db, admin, new ProductInput
            { Name = Unique("Article essai"), Price = 1000, PrixAchat = 600, InitialStock = 3 });

        // A wrong word throws and leaves the product in place.
        await Assert.ThrowsAsync<GoLiveException>(() => DataResetService.ResetAsync(db, admin, "SUPPRIMER", formationMode: true));
        Assert.True(await db.Products.AnyAsync(p => p.Id == product.Id));

        // The right word is accepted padded with spaces and in lower case.
        var result = await DataResetService.ResetAsync(db, admin, " réinitialiser ", formationMode: true);
        // The reset writes a backup file and empties products and stock movements, but keeps the
        // users.
        Assert.True(File.Exists(result.BackupPath));
        Assert.False(await db.Products.AnyAsync());
        Assert.False(await db.StockMovements.AnyAsync());
        Assert.True(await db.Users.AnyAsync(u => u.Id == admin.Id));
    }

    [Fact] // J64: the go-live wizard's surfaces and the other light-only brushes the screens use have their own dark values
    public void GoLiveWizardBrushes_HaveDarkThemeValues()
    {
        // System.Uri only parses the avares scheme once a parser is registered. Registering twice
        // throws, so the check keeps this to once per process and lets the theme be built in a
        // plain test.
        if (!UriParser.IsKnownScheme("avares")) UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "avares", -1);
        var theme = new Mon_Gestionnaire_Pro.Themes.AppTheme();
        // Each key must resolve in both variants to brushes of different colours. The cast fails
        // the test if either resource is not a solid colour brush.
        foreach (var key in new[] { "AppBackground", "AppSurface", "AppSurface2", "AppBorder", "CardBorder", "SurfaceDefault", "AccentBg", "AccentSolid" })
        {
            Assert.True(theme.TryGetResource(key, Avalonia.Styling.ThemeVariant.Light, out var light), key);
            Assert.True(theme.TryGetResource(key, Avalonia.Styling.ThemeVariant.Dark, out var dark), key);
            Assert.NotEqual(((Avalonia.Media.ISolidColorBrush)light!).Color, ((Avalonia.Media.ISolidColorBrush)dark!).Color);
        }
    }
}
