/*
 * Exercises articles, catalogue and stock end to end through the same view models and static
 * services the windows use, with most tests signing in an administrator first and creating their
 * own uniquely named rows. Helpers create a stocked article in a short-lived context and reload
 * products with no tracking, so assertions read what was saved rather than a cached entity. Window
 * dialogs are replaced by delegates and events (category creation, image picking, reason prompts,
 * the add-product dialog), so commands run with no UI. Page loads that finish in the background
 * are awaited by polling with a bounded number of short delays.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Catalog;
using Mon_Gestionnaire_Pro.Services.Distribution;
using Mon_Gestionnaire_Pro.Services.Stock;
using Mon_Gestionnaire_Pro.ViewModels;
using SkiaSharp;
using Xunit;

namespace Mon_Gestionnaire_Pro.Tests;

/// <summary>
/// Articles, catalogue and stock (issue 9, jobs J37–J48), through the view models and services the
/// windows call. The class signs in and so runs in the "Global" collection.
/// </summary>
[Collection("Global")]
public class CatalogAndStockTests
{
    /// <summary>
    /// Appends the first eight hex digits of a new GUID ("N" format has no hyphens), so
    /// Unique("Rayon") gives "Rayon " plus eight hex digits. Searches, Single lookups and name
    /// filters then match only the rows the calling test created.
    /// </summary>
    private static string Unique(string prefix) => prefix + " " + Guid.NewGuid().ToString("N")[..8];

    /// <summary>Signs in the administrator, created by the first-run path when the database has none.</summary>
    private static User SignIn()
    {
        using var db = TestEnvironment.Db();
        // On an empty database the first-run path creates the administrator, and the password is
        // passed twice as its confirmation. Otherwise the first active user with the
        // "Administrateur" role is reused, so repeated calls and tests share one account.
        var admin = FirstRunService.IsFirstRun(db)
            ? FirstRunService.CreateAdministrator(db, "Admin Tests", "admin@tests.local", "Essai2024!", "Essai2024!").admin
            : db.Users.AsNoTracking().First(u => u.Role == "Administrateur" && u.Actif);
        // View models built without an explicit user read the session, so this must run before any
        // of them is created.
        CurrentSession.CurrentUser = admin;
        return admin;
    }

    /// <summary>A stocked article with opening stock, saved as the product window saves it.</summary>
    private static async Task<Product> NewArticleAsync(User user, decimal stock, decimal cost,
        int? categoryId = null, LotPick? lot = null)
    {
        // Each helper opens and disposes its own context, so the saved product is committed before
        // the caller reloads it elsewhere.
        await using var db = TestEnvironment.Db();
        // The sale price is always twice the cost. Lot tracking is switched on only when an
        // opening lot is passed, and that lot then carries the opening stock.
        return await ProductService.CreateAsync(db, user, new ProductInput
        {
            Name = Unique("Article"), Price = cost * 2, PrixAchat = cost, InitialStock = stock,
            CategoryId = categoryId, TracksLots = lot != null, InitialLot = lot
        });
    }

    /// <summary>
    /// Uses a fresh context with AsNoTracking, so the returned product reflects the database after
    /// services have written to it, not an entity cached by an earlier context.
    /// </summary>
    private static async Task<Product> ReloadAsync(int productId)
    {
        await using var db = TestEnvironment.Db();
        return await db.Products.AsNoTracking().FirstAsync(p => p.Id == productId);
    }

    [Fact] // J37, J39, J38, J40
    public async Task ProductWithVariantsCategoryAndImage_IsCreatedEditedArchivedAndLabelled()
    {
        var user = SignIn();
        // The attribute is created with the values S and M. Later the test checks both values so
        // that variants are generated for each.
        var size = Unique("Taille");
        await using (var db = TestEnvironment.Db())
            await AttributeService.CreateAttributeAsync(db, user, size, ["S", "M"]);
        // Writes a real 20×10 PNG into the data directory, because the image picker path must
        // point to an existing file for the product window to import it.
        var image = Path.Combine(TestEnvironment.DataDirectory, Guid.NewGuid().ToString("N") + ".png");
        using (var bitmap = new SKBitmap(20, 10))
        using (var png = bitmap.Encode(SKEncodedImageFormat.Png, 100))
            File.WriteAllBytes(image, png.ToArray());

        var form = new AddProductViewModel(currentUser: user);
        await form.LoadAsync();
        var categoryName = Unique("Rayon");
        // Replaces the new-category dialog. The category editor is saved directly, and the id it
        // reports through RequestClose becomes the result, or null if it never closes.
        form.CreateCategoryAsync = async () =>
        {
            var editor = new CategoryEditViewModel(null, currentUser: user) { Name = categoryName };
            int? id = null;
            editor.RequestClose += created => id = created;
            await editor.SaveCommand.ExecuteAsync(null);
            return id;
        };
        // Runs the hook above. The category name checked after saving shows the new category ended
        // up selected on the product.
        await form.NewCategoryCommand.ExecuteAsync(null);
        // The image prompt is answered with the PNG path instead of a file dialog.
        form.RequestPickImage += () => Task.FromResult<string?>(image);
        await form.PickImageCommand.ExecuteAsync(null);
        form.Name = Unique("T-shirt");
        form.Price = 5000;
        form.PrixAchat = 3000;
        form.HasVariants = true;
        var attribute = form.AvailableAttributes.Single(a => a.Name == size);
        // Selecting the attribute and then checking every one of its values is what
        // GenerateVariantsCommand reads to build one row per value.
        form.ToggleAttributeCommand.Execute(attribute);
        foreach (var value in attribute.Values) value.IsChecked = true;
        await form.GenerateVariantsCommand.ExecuteAsync(null);
        foreach (var row in form.VariantRows) row.InitialStock = 4;
        // Returns null when saving fails, and ErrorMessage then holds the reason shown by the
        // assertion.
        var created = await form.SaveCoreAsync(false);
        Assert.True(created != null, form.ErrorMessage);

        await using (var db = TestEnvironment.Db())
        {
            var product = await db.Products.AsNoTracking().Include(p => p.Category).FirstAsync(p => p.Id == created!.Id);
            Assert.Equal(categoryName, product.Category!.Name);
            Assert.True(product.HasVariants);
            // The product quantity is the sum of the variant opening stocks: 4 for S plus 4 for M
            // gives 8.
            Assert.Equal(8, product.Quantity);
            Assert.True(ProductImageService.Exists(product.ImagePath));
            // The picked file is expected both on disk, as reported by ProductImageService.Exists,
            // and as a ProductImages row keyed by its file name.
            Assert.True(await db.ProductImages.AnyAsync(i => i.FileName == Path.GetFileName(product.ImagePath)));
            var variants = await VariantService.GetVariantsAsync(db, product.Id, false);
            // The default variant is excluded; only the two generated variants carry the opening
            // stock of 4 each.
            Assert.Equal([4m, 4m], variants.Where(v => !v.IsDefault).Select(v => v.Quantity));
        }

        // Opening the form with the created product puts it in edit mode. LoadAsync must run
        // before fields are changed, as for a new product.
        var edit = new AddProductViewModel(created, currentUser: user);
        await edit.LoadAsync();
        edit.Price = 6000;
        Assert.NotNull(await edit.SaveCoreAsync(false));
        Assert.Equal(6000, (await ReloadAsync(created!.Id)).Price);

        await using (var db = TestEnvironment.Db())
        {
            // Used (opening stock): deletion is refused, archiving is offered instead.
            await Assert.ThrowsAsync<InvalidOperationException>(() => ProductService.DeleteAsync(db, user, created.Id));
            // Archiving is expected to return 1 for the single product.
            Assert.Equal(1, await ProductService.SetArchivedAsync(db, user, created.Id, true));
        }
        var archived = await ReloadAsync(created.Id);
        Assert.True(archived.IsArchived);

        await using (var db = TestEnvironment.Db())
        {
            // Labels are built from the archived product and its variants. Two labels are
            // expected, matching the two generated variants, and each must carry the edited price
            // of 6000, not the original 5000.
            var labels = BarcodeService.LabelsFor([archived], await VariantService.GetVariantsByProductAsync(db, [archived.Id]));
            Assert.Equal(2, labels.Count);
            Assert.All(labels, l => Assert.Equal(6000, l.Price));
            var pdf = Path.Combine(TestEnvironment.DataDirectory, Guid.NewGuid().ToString("N") + ".pdf");
            BarcodeService.GenerateBarcodeLabelsPdf(labels, pdf);
            // A PDF file starts with the "%PDF" header, so the first four characters show a PDF
            // was written.
            Assert.StartsWith("%PDF", File.ReadAllText(pdf)[..4]);
        }
    }

    [Fact] // J38: renaming a subcategory whose parent is archived keeps it under that parent
    public async Task SubcategoryOfArchivedParent_KeepsItsParentWhenEdited()
    {
        var user = SignIn();
        ProductCategory parent, child;
        await using (var db = TestEnvironment.Db())
        {
            // The parent is archived only after the child is created under it, since an archived
            // category would presumably not be offered as a parent.
            parent = await CatalogService.CreateCategoryAsync(db, user, new CategoryInput { Name = Unique("Rayon") });
            child = await CatalogService.CreateCategoryAsync(db, user, new CategoryInput { Name = Unique("Sous-rayon"), ParentId = parent.Id });
            await CatalogService.SetCategoryArchivedAsync(db, user, parent.Id, true);
        }

        var editor = new CategoryEditViewModel(child.Id, currentUser: user);
        await editor.LoadAsync();
        editor.Name = Unique("Sous-rayon");
        await editor.SaveCommand.ExecuteAsync(null);
        // An empty ErrorMessage after the save command means the editor accepted the save.
        Assert.Equal(string.Empty, editor.ErrorMessage);
        await using (var db = TestEnvironment.Db())
            Assert.Equal(parent.Id, (await db.ProductCategories.AsNoTracking().FirstAsync(c => c.Id == child.Id)).ParentId);
    }

    [Fact] // J36: a product added from Articles is on the Stock page as soon as that page is shown
    public async Task ProductAddedFromArticles_ShowsOnTheStockPage()
    {
        var user = SignIn();
        var name = Unique("Article");
        // The add-product dialog is replaced by a delegate that saves the product directly and
        // returns true, as a dialog closing after a save would.
        var main = new MainViewModel { ShowAddProductDialogAsync = async () =>
        {
            await using var db = TestEnvironment.Db();
            await ProductService.CreateAsync(db, user, new ProductInput { Name = name, Price = 200, PrixAchat = 100, InitialStock = 3 });
            return true;
        } };
        main.Stock.SearchQuery = name;
        await main.Stock.ReloadAllAsync();
        // Before the add, a search on the unique name finds nothing, so the later row can only
        // come from the product added through the command.
        Assert.Empty(main.Stock.PagedItems);

        await main.AddProductCommand.ExecuteAsync(null);
        // The test treats navigation key "0" as the Stock page; showing it is what should make the
        // new product appear.
        await main.SelectNavCommand.ExecuteAsync("0");
        // Polls at most 50 times with 100 ms delays, about five seconds, because the page reloads
        // in the background.
        for (var i = 0; i < 50 && main.Stock.PagedItems.Count == 0; i++) await Task.Delay(100);
        Assert.Equal(name, Assert.Single(main.Stock.PagedItems).Name);
    }

    [Fact] // J16 → J36: the dashboard's « Articles en alerte » lists, on the Stock page, only the products under their minimum
    public async Task DashboardStockAlerts_ListOnlyTheProductsInAlert()
    {
        var user = SignIn();
        var name = Unique("Article");
        await using (var db = TestEnvironment.Db())
        {
            // "bas" has 3 in stock against a minimum of 10 and so is in alert; "haut" has 50
            // against 5 and is not.
            await ProductService.CreateAsync(db, user, new ProductInput { Name = name + " bas", Price = 200, PrixAchat = 100, InitialStock = 3, StockMinimum = 10 });
            await ProductService.CreateAsync(db, user, new ProductInput { Name = name + " haut", Price = 200, PrixAchat = 100, InitialStock = 50, StockMinimum = 5 });
        }
        var main = new MainViewModel();
        for (var i = 0; i < 50 && main.Stock.IsLoading; i++) await Task.Delay(100); // a load under way skips a new one
        // Restricts the stock page to the two rows this test created, so other tests' alerts
        // cannot enter the count.
        main.Stock.SearchQuery = name;
        for (var i = 0; i < 50 && main.Stock.IsLoading; i++) await Task.Delay(100);

        main.Dashboard.OpenStockAlertsCommand.Execute(null);
        // Waits until no load is running and exactly one row is listed, for at most about five
        // seconds.
        for (var i = 0; i < 50 && (main.Stock.IsLoading || main.Stock.PagedItems.Count != 1); i++) await Task.Delay(100);
        Assert.Contains(main.Stock.FilterStatut, main.Stock.StatusOptions); // else the page's status box clears the filter
        Assert.Equal(name + " bas", Assert.Single(main.Stock.PagedItems).Name);
    }

    [Fact] // J42: the stock PDF's potential gross margin is taken before VAT (price 1000 with 18 % VAT)
    public async Task StockPdf_MarginIsBeforeVat()
    {
        var user = SignIn();
        // With cost 500 the helper sets the price to 1000 and stocks 2 units, and the product is
        // reloaded so the PDF reads saved values.
        var product = await ReloadAsync((await NewArticleAsync(user, 2, 500)).Id);
        var pdf = PdfFile.TempFile("stock.pdf");
        PdfExportService.GenerateStockPdf([product], pdf);
        // At 18 % VAT a 1000 price is 1000 / 1.18 ≈ 847.46 before tax, so the potential margin is
        // 2 × (847.46 − 500) = 694.92, formatted and normalized the way the PDF text is read.
        var margin = PdfFile.Norm(AppConfig.FormatAmount(2 * (847.46m - 500)));
        Assert.Contains("Marge Brute Potentielle : " + margin, PdfFile.Read(pdf).Text);
    }

    [Fact] // J43, J44
    public async Task StockEntry_RaisesStockAndAverageCost_AdjustmentLowersIt()
    {
        var user = SignIn();
        var product = await NewArticleAsync(user, 10, 100);

        // Records 5 units bought at 130 on top of 10 held at 100.
        var entry = new StockEntryViewModel(product) { Quantity = 5, PurchasePrice = 130 };
        await entry.SaveCommand.ExecuteAsync(null);
        Assert.Equal(string.Empty, entry.ErrorMessage);
        var afterEntry = await ReloadAsync(product.Id);
        Assert.Equal(15, afterEntry.Quantity);
        Assert.Equal(110, afterEntry.PrixAchat); // (10 × 100 + 5 × 130) / 15

        var adjustments = await StockAdjustmentService.AdjustAsync(new StockAdjustmentRequest
            { ProductId = product.Id, Ajouter = false, Quantite = 3, Motif = "Casse" }, user);
        // Removing 3 units at the new average cost of 110 is valued at 3 × 110 = 330, recorded as
        // a negative delta.
        Assert.Equal(-330, Assert.Single(adjustments).ValeurDelta);
        Assert.Equal(12, (await ReloadAsync(product.Id)).Quantity);

        // The stock never goes below zero.
        await Assert.ThrowsAsync<InvalidOperationException>(() => StockAdjustmentService.AdjustAsync(
            new StockAdjustmentRequest { ProductId = product.Id, Ajouter = false, Quantite = 13, Motif = "Perte" }, user));
        Assert.Equal(12, (await ReloadAsync(product.Id)).Quantity);
    }

    [Fact] // J44: above the ceiling, a Stock profile needs an administrator's authorization
    public async Task Adjustment_AboveCeiling_ByStockProfile_NeedsAdministrator()
    {
        var admin = SignIn();
        // The unit cost equals AppConfig.MaxAdjustmentWithoutAuth, so the 2-unit loss below is
        // valued at twice that amount, which the test expects to exceed the ceiling.
        var product = await NewArticleAsync(admin, 10, AppConfig.MaxAdjustmentWithoutAuth);
        var email = Guid.NewGuid().ToString("N")[..8] + "@tests.local";
        // Creates the storekeeper through the user form, as the users window does, with the
        // "Stock" role and no cloud access.
        var form = new AddUserViewModel { Nom = "Magasinier", Email = email, Role = "Stock", Password = "Stock2024!", GiveCloudAccess = false };
        await form.SaveCommand.ExecuteAsync(null);
        Assert.Equal(string.Empty, form.ErrorMessage);
        User storekeeper;
        await using (var db = TestEnvironment.Db())
            storekeeper = await db.Users.AsNoTracking().FirstAsync(u => u.Email == email);

        var request = new StockAdjustmentRequest { ProductId = product.Id, Ajouter = false, Quantite = 2, Motif = "Perte" };
        // The storekeeper's adjustment is refused with the dedicated exception, and the stock
        // stays at 10.
        await Assert.ThrowsAsync<StockAdjustmentAuthorizationRequiredException>(() => StockAdjustmentService.AdjustAsync(request, storekeeper));
        Assert.Equal(10, (await ReloadAsync(product.Id)).Quantity);
        // Naming the administrator as the authorizer lets the same request pass, bringing the
        // stock from 10 to 8.
        request.AutoriseParUserId = admin.Id;
        await StockAdjustmentService.AdjustAsync(request, storekeeper);
        Assert.Equal(8, (await ReloadAsync(product.Id)).Quantity);
    }

    [Fact] // J44: a variant's discrepancy fixed by the stock control is valued at that variant's cost
    public async Task Discrepancy_OnVariant_IsValuedAtTheVariantCost()
    {
        var user = SignIn();
        var size = Unique("Taille");
        await using (var db = TestEnvironment.Db())
            await AttributeService.CreateAttributeAsync(db, user, size, ["S", "M"]);
        var form = new AddProductViewModel(currentUser: user);
        await form.LoadAsync();
        form.Name = Unique("Veste");
        form.Price = 9000;
        form.PrixAchat = 3000;
        form.HasVariants = true;
        var attribute = form.AvailableAttributes.Single(a => a.Name == size);
        form.ToggleAttributeCommand.Execute(attribute);
        foreach (var value in attribute.Values) value.IsChecked = true;
        await form.GenerateVariantsCommand.ExecuteAsync(null);
        // The two variants get costs of 1000 and 5000, both different from the product cost of
        // 3000, so the valuation below shows which cost was used.
        form.VariantRows[0].PrixAchat = 1000;
        form.VariantRows[1].PrixAchat = 5000;
        foreach (var row in form.VariantRows) row.InitialStock = 4;
        var created = await form.SaveCoreAsync(false);
        Assert.True(created != null, form.ErrorMessage);

        await using (var db = TestEnvironment.Db())
        {
            // Selects the variant whose cost is 1000, whichever of S or M that is.
            var variant = (await VariantService.GetVariantsAsync(db, created!.Id, false)).Single(v => v.PrixAchat == 1000);
            // Two units counted on the shelf with no movement recorded.
            await db.ProductVariants.Where(v => v.Id == variant.Id).ExecuteUpdateAsync(s => s.SetProperty(v => v.Quantity, v => v.Quantity + 2));
            // Passing the variant id limits the correction to that variant. The returned
            // adjustment may be null, which the next assertion does not expect here.
            var adjustment = await StockMovementService.FixDiscrepancyAsync(created.Id, user, db, variant.Id);
            // Two extra units at the variant's 1000 cost give a value of 2 × 1000 = 2000, rather
            // than the product cost of 3000.
            Assert.Equal((2m, 1000m, 2000m), (adjustment!.QuantiteDelta, adjustment.CoutUnitaire, adjustment.ValeurDelta));
        }
    }

    [Fact] // J44: scrap (ScrapWindow)
    public async Task Scrap_LowersDefectiveStock_NeverBeyondIt()
    {
        var user = SignIn();
        var product = await NewArticleAsync(user, 10, 100);
        await using (var db = TestEnvironment.Db())
        {
            // Defective units, as a customer return leaves them.
            var tracked = await db.Products.FirstAsync(p => p.Id == product.Id);
            // Marks 3 units as defective on the tracked product and its resolved variant.
            // SaveChanges is needed because AddDefective only changes the entities.
            VariantService.AddDefective(tracked, await VariantService.ResolveAsync(db, tracked), 3);
            await db.SaveChangesAsync();
        }

        // Scraps 2 of the 3 defective units, using the first reason in ScrapMotif.All.
        await SupplierReturnService.ScrapAsync(new ScrapRequest { ProductId = product.Id, Quantite = 2, Motif = ScrapMotif.All[0] }, user);
        // 3 defective minus 2 scrapped leaves 1, and the scrap records for the product sum to the
        // 2 removed.
        Assert.Equal(1, (await ReloadAsync(product.Id)).StockDefectueux);
        await using (var db = TestEnvironment.Db())
            Assert.Equal(2, await db.ScrapRecords.Where(r => r.ProductId == product.Id).SumAsync(r => r.Quantite));

        // A second scrap of 2 exceeds the single defective unit left, so it is refused and the
        // defective stock stays at 1.
        await Assert.ThrowsAsync<InvalidOperationException>(() => SupplierReturnService.ScrapAsync(
            new ScrapRequest { ProductId = product.Id, Quantite = 2, Motif = ScrapMotif.All[0] }, user));
        Assert.Equal(1, (await ReloadAsync(product.Id)).StockDefectueux);
    }

    [Fact] // J46
    public async Task InventoryCount_ValidatesIntoAdjustments()
    {
        var user = SignIn();
        ProductCategory category;
        await using (var db = TestEnvironment.Db())
            category = await CatalogService.CreateCategoryAsync(db, user, new CategoryInput { Name = Unique("Inventaire") });
        var product = await NewArticleAsync(user, 10, 100, category.Id);

        // Opens a count limited to one category, identified by its full name, so only this test's
        // article is in scope.
        var count = await InventoryService.OpenAsync(new InventoryOpenRequest { Type = "Par catégorie", Perimetre = category.FullName }, user);
        await InventoryService.SetQuantityAsync(count.Id, product.Id, 7, user);
        // Validation requires InventoryService.ValidationWord exactly; the test expects "valider"
        // to be refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => InventoryService.ValidateAsync(count.Id, user, "valider"));
        await InventoryService.ValidateAsync(count.Id, user, InventoryService.ValidationWord);

        // Validating applies the counted 7 as the new stock.
        Assert.Equal(7, (await ReloadAsync(product.Id)).Quantity);
        await using (var db = TestEnvironment.Db())
        {
            var adjustment = await db.StockAdjustments.AsNoTracking().SingleAsync(a => a.InventoryCountId == count.Id);
            // The count produces one adjustment linked to it: 7 counted minus 10 held gives −3.
            Assert.Equal((product.Id, -3m), (adjustment.ProductId, adjustment.QuantiteDelta));
            Assert.Equal("Valide", (await db.InventoryCounts.AsNoTracking().FirstAsync(c => c.Id == count.Id)).Statut);
        }
    }

    [Fact] // J47
    public async Task ExpiredLot_IsRemovedFromStock()
    {
        var user = SignIn();
        var lotNumber = "L" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        // The opening lot expired three days ago and holds all 6 units.
        var product = await NewArticleAsync(user, 6, 100, lot: new LotPick(null, lotNumber, DateTime.Today.AddDays(-3), 6));

        // Supplies the removal reason that the window would otherwise ask for.
        var expiries = new ExpiriesViewModel { AskReasonAsync = _ => Task.FromResult<string?>("Date dépassée") };
        await expiries.LoadAsync();
        expiries.Search = lotNumber;
        // Searching by the unique lot number leaves exactly one row, which must already show as
        // expired.
        var row = Assert.Single(expiries.Rows);
        Assert.Equal("Périmé", row.Status);
        expiries.SelectExpiredCommand.Execute(null);
        await expiries.RemoveExpiredCommand.ExecuteAsync(null);

        Assert.False(expiries.IsError, expiries.Message);
        // Removing the expired lot takes its 6 units out of the product stock and out of the lot
        // itself.
        Assert.Equal(0, (await ReloadAsync(product.Id)).Quantity);
        await using var db = TestEnvironment.Db();
        Assert.Equal(0, (await db.ProductLots.AsNoTracking().SingleAsync(l => l.ProductId == product.Id)).Quantity);
    }

    [Fact] // J48
    public async Task Transfer_MovesStockBetweenWarehouses()
    {
        var user = SignIn();
        var product = await NewArticleAsync(user, 10, 100);
        await using var db = TestEnvironment.Db();
        var principal = await WarehouseService.PrincipalAsync(db);
        var depot = await WarehouseService.CreateAsync(db, Unique("Dépôt"), null, user);

        // Moves 4 of the 10 units from the principal warehouse to the new depot. The null
        // arguments are passed for the variant and the transfer's remaining option.
        await WarehouseService.TransferAsync(db, principal.Id, depot.Id, [new TransferLine(product.Id, null, 4)], null, user);
        Assert.Equal(4, await WarehouseService.AvailableAsync(db, product.Id, null, depot.Id));
        Assert.Equal(6, await WarehouseService.AvailableAsync(db, product.Id, null, principal.Id));
        // A transfer only moves stock between places, so the product's total stays at 10.
        Assert.Equal(10, (await ReloadAsync(product.Id)).Quantity);

        // The origin depot must cover the line, not the article's total stock.
        await Assert.ThrowsAsync<InvalidOperationException>(() => WarehouseService.TransferAsync(
            db, depot.Id, principal.Id, [new TransferLine(product.Id, null, 5)], null, user));
    }

    [Fact] // issue 9 gap: no licence on the computer means a trial with no paid module
    public void License_WithoutKey_IsTrial()
    {
        // A new service with no licence key on this computer is expected to report a trial, with
        // the "Comptabilite" module inactive.
        var license = new LicenseService();
        Assert.True(license.IsTrial);
        Assert.False(license.IsModuleActif("Comptabilite"));
    }
}
