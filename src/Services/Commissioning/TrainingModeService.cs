/*
 * Turns the production SQLite database into an emptied training copy, switches the saved
 * environment mode between training and production, and fills an empty training database with
 * demonstration data. The copy is built in a temporary file and only moved into place once purging
 * and compaction succeed. Sample loading writes CSV files to a private temporary folder and runs
 * them through the regular import. It then replays receptions, sales, a credit note, expenses, an
 * option dish, lot-tracked items and miscellaneous operations through the application's own
 * services. Between steps, the change tracker is cleared so each step reads freshly saved rows.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Catalog;
using Mon_Gestionnaire_Pro.Services.Import;
using Mon_Gestionnaire_Pro.Services.MiscOperations;

namespace Mon_Gestionnaire_Pro.Services.Commissioning;

/// <summary>
/// Gestion du mode formation : copie de la base réelle, chargement d'un jeu de démonstration et bascule d'environnement.
/// </summary>
public static class TrainingModeService
{
    /// <summary>
    /// Thrown by EnterAsync when CanSwitch fails; LoadSampleDataAsync uses its own wording for the
    /// same check.
    /// </summary>
    public const string AdminOnlyMessage = "Accès refusé : seul un administrateur peut passer en mode formation.";

    /// <summary>Le passage en mode formation est réservé aux comptes administrateur (§14.3).</summary>
    public static bool CanSwitch(User user) => user != null && user.Actif && user.CanManageGoLive;

    /// <summary>
    /// Crée une base de formation à partir de la base réelle, vidée de ses données. Purge et
    /// compaction se font sur une copie temporaire de la base réelle : une coupure en cours de
    /// route ne peut corrompre que cette copie, jamais la base source ; elle est installée en
    /// fin de parcours.
    /// </summary>
    public static async Task CreateTrainingDatabaseAsync(string sourcePath, string targetPath)
    {
        // Checked first so that a missing source fails before any temporary file is written.
        if (!File.Exists(sourcePath))
            throw new GoLiveException("La base réelle est introuvable : la base de formation ne peut pas être créée.");

        // Both paths are resolved to absolute form and compared case-insensitively, so a relative
        // path or different casing that points at the production file is still rejected. Without
        // this, the purge below would end by overwriting the real base.
        if (string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(targetPath), StringComparison.OrdinalIgnoreCase))
            throw new GoLiveException("La base de formation ne peut pas être la base réelle.");

        // Le journal de la base réelle est versé dans son fichier principal avant copie.
        {
            // This context is scoped to the inner block so that it is disposed before the pools
            // are cleared and the file is copied.
            var options = new DbContextOptionsBuilder<AppDbContext>()
                .UseSqlite($"Data Source={sourcePath}")
                .Options;
            await using var source = new AppDbContext(options);
            // TRUNCATE checkpointing moves committed write-ahead-log pages into the main file and
            // empties the log, so copying only the main file captures every committed change.
            await source.Database.ExecuteSqlRawAsync("PRAGMA wal_checkpoint(TRUNCATE);");
        }
        // Pooled connections keep the file open; clearing them releases the handles before
        // File.Copy reads the file.
        SqliteConnection.ClearAllPools();

        // The temporary file sits next to the target, so the final File.Move stays on the same
        // volume. A leftover from an earlier failed attempt is overwritten.
        var temporary = targetPath + ".creation";
        File.Copy(sourcePath, temporary, overwrite: true);
        try
        {
            // From here on, every write targets the copy; the source file is no longer touched.
            var options = new DbContextOptionsBuilder<AppDbContext>()
                .UseSqlite($"Data Source={temporary}")
                .Options;
            await using (var source = new AppDbContext(options))
            {
                // The data purge runs against the copy's context, then VACUUM rebuilds the file so
                // the space of deleted rows is given back.
                await DataResetService.ClearAsync(source);
                await source.Database.ExecuteSqlRawAsync("VACUUM;");
            }
            // The copy must be closed by every pooled connection before it can be moved; otherwise
            // the move can fail on a file still in use.
            SqliteConnection.ClearAllPools();
            // An existing training database at the target is replaced in one move, and only after
            // the purge and compaction have completed.
            File.Move(temporary, targetPath, overwrite: true);
        }
        catch
        {
            // Pools are released again so the half-built copy can be deleted. A failed delete is
            // ignored, so the original exception is the one rethrown.
            SqliteConnection.ClearAllPools();
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (IOException) { }
            throw;
        }
    }

    /// <summary>Passe l'application en mode formation, en créant la base de formation au besoin.</summary>
    public static async Task EnterAsync(User user)
    {
        // Authorization comes first, then the current mode, so an unauthorized user is refused
        // even when already in training mode.
        if (!CanSwitch(user))
            throw new UnauthorizedAccessException(AdminOnlyMessage);
        if (AppEnvironment.IsFormation)
            throw new GoLiveException("L'application est déjà en mode formation.");

        // Tracks whether the training base was built here, only to enrich the log message.
        var created = false;
        // An existing training database is reused as it stands, with whatever it already holds; it
        // is only built from production when the file is absent.
        if (!File.Exists(AppEnvironment.FormationDatabasePath))
        {
            // If creation throws, the saved mode is not changed, because SaveMode runs after it.
            await CreateTrainingDatabaseAsync(AppEnvironment.ProductionDatabasePath, AppEnvironment.FormationDatabasePath);
            created = true;
        }
        // Only the persisted mode is changed here; the log text records that a restart follows.
        AppEnvironment.SaveMode("Formation");
        // Logs the user's name and id, with a suffix only when the base was just created.
        LoggerService.Log("FORMATION", $"Passage en mode formation demandé par {user.Nom} (#{user.Id}){(created ? " — base de formation créée" : string.Empty)}. Redémarrage de l'application.");
    }

    /// <summary>Revient sur la base réelle.</summary>
    public static void Leave(User user)
    {
        // No role check is made here, unlike EnterAsync. A null user is tolerated and is logged
        // with a generic label.
        AppEnvironment.SaveMode("Production");
        LoggerService.Log("FORMATION", "Retour à la base réelle demandé par " + (user?.Nom ?? "un utilisateur") + ". Redémarrage de l'application.");
    }

    /// <summary>
    /// Charge un jeu de données de démonstration réaliste (catalogue, clients, fournisseurs,
    /// livraisons, ventes, un avoir et des dépenses) en passant par les services normaux de
    /// l'application — donc avec leurs contrôles, mouvements de stock, numérotations et
    /// écritures comptables. Refusé hors base de formation et si la base contient déjà des données.
    /// </summary>
    public static async Task<string> LoadSampleDataAsync(AppDbContext db, User user, bool? formationMode = null)
    {
        // Same admin rule as CanSwitch, with a message specific to sample loading.
        if (!CanSwitch(user))
            throw new UnauthorizedAccessException("Accès refusé : seul un administrateur peut charger les données d'exemple.");
        // A non-null formationMode overrides AppEnvironment.IsFormation. For example, passing true
        // allows loading into the given context whatever the saved mode says, while null defers to
        // the environment.
        if (!(formationMode ?? AppEnvironment.IsFormation))
            throw new GoLiveException("Les données d'exemple ne se chargent que dans la base de formation, jamais dans la base réelle.");

        // L'activité courante prime : on ne recharge pas par-dessus un catalogue ou des mouvements existants.
        var hasData = await db.Products.AnyAsync();
        // The sales check runs only when there are no products, so one query suffices in the
        // common case.
        if (!hasData)
            hasData = await db.Sales.AnyAsync();
        if (hasData)
            throw new GoLiveException("La base de formation contient déjà des données. Réinitialisez-la avant de charger les données d'exemple.");
        // A validated go-live on the training base blocks loading even when no products or sales
        // exist.
        if (await GoLiveService.IsValidatedAsync(db))
            throw new GoLiveException("La mise en service de la base de formation est validée : réinitialisez-la avant de charger les données d'exemple.");

        // A GUID in the folder name keeps concurrent or repeated loads from sharing CSV files. The
        // finally block removes the folder whatever the outcome.
        var folder = Path.Combine(Path.GetTempPath(), "mgp-exemple-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            // 1. Fournisseurs et clients.
            await ImportAsync(db, user, "Fournisseurs", Path.Combine(folder, "Exemple - Fournisseurs.csv"),
                "Nom;Domaine d'activité;Contact (nom);Téléphone;Ville;Pays;Conditions de paiement",
                SampleSuppliers.Select(s => $"{s.Name};{s.Activity};{s.Contact};{s.Phone};{s.City};Côte d'Ivoire;{s.Terms}").ToList());
            // Suppliers are imported before products because the product rows name their main
            // supplier in the last column.
            await ImportAsync(db, user, "Clients", Path.Combine(folder, "Exemple - Clients.csv"),
                "Nom;Type;Téléphone;Plafond de crédit",
                SampleCustomers.Select(c => $"{c.Name};{c.Type};{c.Phone};{c.Credit}").ToList());

            // 2. Catalogue (avec suivi des numéros de série sur certains articles).
            await ImportAsync(db, user, "Produits", Path.Combine(folder, "Exemple - Produits.csv"),
                "Référence;Désignation;Catégorie;Marque;Coût d'achat HT;Prix de vente TTC;Taux de TVA (%);Quantité initiale;Suivi par numéros de série;Garantie (mois);Fournisseur principal",
                SampleProducts.Select(p => $"{p.Reference};{p.Name.Replace("\"", " pouces")};{p.Category};{p.Brand};{p.Cost};{p.Price};18;{(p.TracksSerial ? string.Empty : p.Stock.ToString())};{(p.TracksSerial ? "Oui" : "Non")};{p.Warranty};{p.Supplier}").ToList());

            // 2 bis. Un article à deux variantes de couleur, chacune avec son coût, son prix et son stock.
            await ImportAsync(db, user, "Produits", Path.Combine(folder, "Exemple - Article à variantes.csv"),
                "Référence;Désignation;Catégorie;Marque;Coût d'achat HT;Prix de vente TTC;Taux de TVA (%);Quantité initiale;Attribut 1;Valeur 1;Référence variante;Fournisseur principal",
                new[] { "CAR-305;Cartouche HP 305;Consommables & Cartouches;HP;8000;10000;18;12;Couleur;Noir;CAR-305-NOI;Bureau Plus Abidjan",
                        "CAR-305;Cartouche HP 305;Consommables & Cartouches;HP;9500;12000;18;8;Couleur;Trois couleurs;CAR-305-TRI;Bureau Plus Abidjan" });

            // 3. Numéros de série des articles concernés (4 unités en stock chacun).
            await ImportAsync(db, user, "NumerosSerie", Path.Combine(folder, "Exemple - Numéros de série.csv"),
                "Référence produit;Numéro de série;Coût unitaire HT",
                SampleProducts.Where(p => p.TracksSerial)
                    .SelectMany(p => Enumerable.Range(1, 4).Select(i => $"{p.Reference};{p.Reference}-SN{i:D3};{p.Cost}")));

            // Discards the entities tracked during the imports so the dictionaries below are
            // loaded from what was actually saved.
            db.ChangeTracker.Clear();
            // Guarantees an open fiscal year for the current date before the receptions, sales and
            // expenses produce accounting entries.
            await AccountingService.EnsureOpenFiscalYearAsync(DateTime.Now, db);
            // ToDictionaryAsync throws on duplicate keys, so references, supplier names and
            // customer names must stay unique in the sample tables. These three keys are the same
            // strings used in the lookups below.
            var products = await db.Products.ToDictionaryAsync(p => p.Reference);
            var suppliers = await db.Suppliers.ToDictionaryAsync(s => s.Name);
            var customers = await db.Customers.ToDictionaryAsync(c => c.Nom);

            // 4. Deux livraisons fournisseurs.
            await ReceiveAsync(db, user, suppliers["Techno Distribution CI"], "FA-TD-2041",
                (products["CLA-001"], 20, 4500m), (products["SOU-001"], 30, 2200m));
            // Both receptions restock items that are also in the initial import. For example,
            // CLA-001 starts at 40 and gains 20 at a unit cost of 4500.
            await ReceiveAsync(db, user, suppliers["Bureau Plus Abidjan"], "FA-BP-0087",
                (products["ENC-001"], 15, 7800m), (products["CLE-001"], 20, 2800m));

            // 5. Ventes comptant ou à crédit, payées totalement, partiellement ou pas du tout.
            var saleInvoice = await SellAsync(db, user, null, 1.0m, (products["CLA-001"], 2), (products["SOU-001"], 2));
            // With a paid share of 0.5, half the total is paid in cash and the rest is left on the
            // customer's account. The share of 0.0 at 163 leaves the whole amount owed.
            await SellAsync(db, user, customers["Cabinet Diabaté & Associés"], 0.5m, (products["ECR-001"], 2), (products["CAB-001"], 4));
            await SellAsync(db, user, customers["Kouamé Aya"], 1.0m, (products["ORD-001"], 1));
            // The full amount is left unpaid and remains on this customer's account.
            await SellAsync(db, user, customers["École Les Lauréats"], 0.0m, (products["PAP-001"], 20), (products["ENC-001"], 4));
            // 5 bis. Une vente de la variante CAR-305-NOI, enregistrée au prix de cette déclinaison.
            var cartridgeNoir = await db.ProductVariants.AsNoTracking()
                .FirstAsync(v => v.Reference == "CAR-305-NOI");
            // Uses the three-element overload directly because one line carries a variant, while
            // the other two lines pass null.
            await SellAsync(db, user, null, 1.0m,
                new (Product, int, ProductVariant?)[]
                {
                    (products["CLE-001"], 3, null), (products["CAB-003"], 2, null),
                    (products["CAR-305"], 2, cartridgeNoir)
                });
            // The customer name used here must match an entry in SampleCustomers exactly, or the
            // dictionary lookup throws.
            await SellAsync(db, user, customers["Traoré Ibrahim"], 1.0m, (products["TEL-001"], 1), (products["CAS-001"], 1));

            // 6. Un avoir sur une ligne de la première vente.
            var saleLine = await db.SaleLines.FirstAsync(l => l.SaleId == saleInvoice.Id && l.ProductId == products["CLA-001"].Id);
            await CreditNoteService.CreateCreditNoteAsync(new CreditNoteCreateRequest
            {
                SaleId = saleInvoice.Id, Motif = "Client insatisfait",
                Lines = { new CreditNoteLineRequest { SaleLineId = saleLine.Id, Quantite = 1, EtatRetour = "Revendable" } },
                ModeRemboursement = "Espèces"
            }, user, null, db);

            // 7. Dépenses : dette fournisseur et dépense réglée en banque.
            var bank = await db.Accounts.FirstAsync(a => a.Numero == "5211");
            // Category matching falls back to the first or last category when no label fits, so
            // the expenses are still created on any seeded category list. First and Last throw
            // only if the list is empty.
            var categories = await db.ExpenseCategories.ToListAsync();
            var rent = categories.FirstOrDefault(c => c.Libelle == "Loyer") ?? categories.First();
            // Matching the fragment without its first letter accepts both capitalised and
            // lower-case labels.
            var supplies = categories.FirstOrDefault(c => c.Libelle.Contains("ourniture")) ?? categories.Last();
            // The rent is paid by transfer from the bank account, with a VAT rate of 0.
            await ExpenseService.CreateExpenseAsync(new ExpenseRequest
            {
                CategoryId = rent.Id, Libelle = "Loyer du magasin", MontantHT = 250000m, TauxTVA = 0m,
                ModeReglement = "Virement", TreasuryAccountId = bank.Id, Reference = "VIR-LOYER-01", NomBeneficiaire = "SCI Les Palmiers"
            }, user, db);
            // Marked as to be paid, with a supplier and a due date 20 days out, so it stands as a
            // supplier debt rather than a payment.
            await ExpenseService.CreateExpenseAsync(new ExpenseRequest
            {
                CategoryId = supplies.Id, Libelle = "Fournitures de bureau", MontantHT = 65000m, TauxTVA = 18, ModeReglement = "APayer",
                SupplierId = suppliers["Papeterie du Plateau"].Id, DateEcheance = DateTime.Today.AddDays(20)
            }, user, db);

            // 8. Plat composé avec options de vente (voir LoadOptionsSampleAsync).
            await LoadOptionsSampleAsync(db, user);

            // 9. Produits suivis par lots de péremption, avec une vente.
            await LoadLotsSampleAsync(db, user);

            // 10. Opérations diverses (OD) sur les natures déjà semées à l'initialisation.
            var miscCount = await LoadMiscOperationsSampleAsync(db, user);

            // Clears the tracker before counting, so the count reflects what was saved.
            db.ChangeTracker.Clear();
            LoggerService.Log("FORMATION", $"Données d'exemple chargées dans la base de formation par {user.Nom} (#{user.Id}).");
            // Only the product count, the serial-tracked count and the miscellaneous count are
            // computed. The other figures in the summary are fixed text and must be edited by hand
            // if the steps above change.
            var productCount = await db.Products.CountAsync();
            return $"{productCount} produits (dont {SampleProducts.Count(p => p.TracksSerial)} suivis par numéros de série, 1 à variantes, 1 plat à options et 3 suivis par lots), {SampleCustomers.Length} clients, {SampleSuppliers.Length} fournisseurs, 2 réceptions, 8 ventes, 1 retour client, 2 dépenses et {miscCount} opérations diverses.";
        }
        finally
        {
            // Only IOException is swallowed, so a cleanup failure of that kind neither hides the
            // summary nor replaces an earlier exception.
            try { Directory.Delete(folder, recursive: true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Quelques opérations diverses de démonstration : une dépense, une recette, un virement
    /// interne et un brouillon. Une opération refusée est journalisée puis ignorée ; renvoie
    /// le nombre d'opérations créées.
    /// </summary>
    private static async Task<int> LoadMiscOperationsSampleAsync(AppDbContext db, User user)
    {
        // Natures are looked up by exact label; a missing label makes the matching operation be
        // skipped instead of failing.
        var natures = await MiscOperationNatureService.GetNaturesAsync(db);
        OperationNature? ByLibelle(string libelle) => natures.FirstOrDefault(n => n.Libelle == libelle);
        var accounts = await MiscOperationService.GetTreasuryAccountsAsync(db);
        // The first Bank and the first MobileMoney accounts are used. Without a MobileMoney
        // account, only the internal transfer is skipped.
        var bank = accounts.FirstOrDefault(a => a.Type == "Banque");
        var mobile = accounts.FirstOrDefault(a => a.Type == "MobileMoney");
        if (bank == null) return 0; // sans compte de trésorerie, aucune OD de démonstration possible
        // Captured and incremented by TryValidateAsync, so it counts only operations whose call
        // completed. It ends between 0 and 4.
        var count = 0;

        // Only InvalidOperationException and UnauthorizedAccessException are logged and ignored;
        // any other exception propagates and aborts the whole sample load.
        async Task TryValidateAsync(Func<Task> action)
        {
            try { await action(); count++; }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
            {
                // Le jeu de formation reste léger : une OD inapplicable est simplement ignorée.
                LoggerService.Log("FORMATION", "Exemple d'opération diverse non créé : " + ex.Message);
            }
        }

        // Dépense virée depuis la banque.
        var energie = ByLibelle("Électricité et eau");
        // With 59000 including tax at 18 %, the amount before tax would be 59000 / 1.18 = 50000,
        // if the service splits the amount that way.
        if (energie != null) await TryValidateAsync(() => MiscOperationService.ValidateAsync(new MiscOperationRequest
        {
            Type = "Depense",
            Date = DateTime.Today,
            Libelle = "Facture d'électricité du magasin (exemple)",
            NatureId = energie.Id,
            MontantTTC = 59000m,
            TauxTVA = 18,
            TvaApplicable = true,
            ModePaiement = "Virement",
            TreasuryAccountId = bank.Id,
            ReferencePiece = "FACT-EX-001",
            TiersType = "Autre",
            TiersNom = "Fournisseur d'énergie (exemple)"
        }, user, db));

        // Recette encaissée en banque.
        var divers = ByLibelle("Produit divers");
        // This receipt has no VAT, so no rate is given.
        if (divers != null) await TryValidateAsync(() => MiscOperationService.ValidateAsync(new MiscOperationRequest
        {
            Type = "Recette",
            Date = DateTime.Today,
            Libelle = "Revente de cartons d'emballage (exemple)",
            NatureId = divers.Id,
            MontantTTC = 25000m,
            TvaApplicable = false,
            ModePaiement = "Virement",
            TreasuryAccountId = bank.Id
        }, user, db));

        // Virement interne banque → Mobile Money.
        if (mobile != null) await TryValidateAsync(() => MiscOperationService.ValidateAsync(new MiscOperationRequest
        {
            Type = "Virement",
            Date = DateTime.Today,
            Libelle = "Alimentation du compte Mobile Money (exemple)",
            MontantTTC = 100000m,
            TreasuryAccountId = bank.Id,
            DestinationAccountId = mobile.Id,
            ReferencePaiement = "VIR-EX-002"
        }, user, db));

        // Brouillon non transmis à la comptabilité.
        var frais = ByLibelle("Frais bancaires");
        // The draft goes through TryValidateAsync as well, so a saved draft counts toward the
        // returned total like a validated operation.
        if (frais != null) await TryValidateAsync(() => MiscOperationService.SaveDraftAsync(new MiscOperationRequest
        {
            Type = "Depense",
            Date = DateTime.Today,
            Libelle = "Frais de tenue de compte (exemple, brouillon)",
            NatureId = frais.Id,
            MontantTTC = 4500m,
            TvaApplicable = false,
            ModePaiement = "Virement",
            TreasuryAccountId = bank.Id
        }, user, db));

        // LoadSampleDataAsync puts this figure into its summary as the number of miscellaneous
        // operations.
        return count;
    }

    /// <summary>
    /// Plat composé (le riz est prélevé à chaque vente) proposé avec deux groupes d'options :
    /// une sauce obligatoire et des suppléments facultatifs. Le plat est ensuite vendu une fois.
    /// </summary>
    private static async Task LoadOptionsSampleAsync(AppDbContext db, User user)
    {
        // Each creation call below is followed by a tracker clear, so entities from one service
        // call are not carried, still tracked, into the next.
        db.ChangeTracker.Clear();
        // The ingredients, the dish and the lot products all go into this default category.
        var general = await CatalogService.EnsureDefaultCategoryAsync(db);
        // Ingrédients du plat : stock suivi, non vendus au comptoir.
        var rice = await ProductService.CreateAsync(db, user, new ProductInput
        {
            Name = "Riz cru (ingrédient)", CategoryId = general.Id, Price = 1000m, PrixAchat = 650m,
            UniteMesure = "Kg", InitialStock = 25, CanBeSold = false
        });
        // CanBeSold set to false keeps both ingredients off the counter while their stock is still
        // tracked: 25 kg of rice and 10 kg of paste.
        var sauceSeed = await ProductService.CreateAsync(db, user, new ProductInput
        {
            Name = "Pâte de graine (ingrédient)", CategoryId = general.Id, Price = 3000m, PrixAchat = 1800m,
            UniteMesure = "Kg", InitialStock = 10, CanBeSold = false
        });
        db.ChangeTracker.Clear();

        // Sauce : un choix obligatoire ; la sauce graine prélève de la pâte de graine.
        var sauce = await OptionService.CreateGroupAsync(db, user, "Sauce", 1, 1);
        await OptionService.AddChoiceAsync(db, user, sauce.Id, new OptionChoiceInput
        {
            Name = "Sauce graine", IsDefault = true, LinkedProductId = sauceSeed.Id, LinkedQuantity = 0.15m
        });
        await OptionService.AddChoiceAsync(db, user, sauce.Id, new OptionChoiceInput { Name = "Sauce tomate" });
        // Suppléments : jusqu'à trois, payants.
        var supplements = await OptionService.CreateGroupAsync(db, user, "Suppléments", 0, 3);
        // The egg choice object is kept because its Id and Supplement are reused when building the
        // sale line.
        var egg = await OptionService.AddChoiceAsync(db, user, supplements.Id, new OptionChoiceInput { Name = "Œuf", Supplement = 300m });
        db.ChangeTracker.Clear();

        // Plat composé : le riz est prélevé à chaque vente, le plat lui-même ne stocke rien.
        var dish = await ProductService.CreateAsync(db, user, new ProductInput
        {
            Name = "Riz", CategoryId = general.Id, Price = 2000m, PrixAchat = 0m,
            UniteMesure = "Plat", ItemType = "NonStocke", TauxTva = 18,
            OptionGroupIds = new() { sauce.Id, supplements.Id },
            Components = new() { new ComponentInput { ComponentProductId = rice.Id, Quantity = 0.25m } }
        });
        db.ChangeTracker.Clear();

        // Vente de deux plats, sauce graine et supplément œuf.
        var choices = await db.OptionChoices.AsNoTracking()
            .Where(c => c.GroupId == sauce.Id || c.GroupId == supplements.Id)
            .ToListAsync();
        // The choice is looked up again because AddChoiceAsync's result for the sauce choice was
        // not kept.
        var sauceChoice = choices.First(c => c.Name == "Sauce graine");
        var options = new List<SaleOptionInput>
        {
            new() { ChoiceId = sauceChoice.Id, GroupId = sauce.Id, GroupName = "Sauce", ChoiceName = sauceChoice.Name },
            new() { ChoiceId = egg.Id, GroupId = supplements.Id, GroupName = "Suppléments", ChoiceName = egg.Name, Supplement = egg.Supplement }
        };
        // The unit price adds the egg supplement to the dish price: 2000 + 300 = 2300, so two
        // plates come to 4600 before any adjustment by CalculateTotals. The seed sauce carries no
        // supplement.
        var lines = new List<SaleLineInput>
        {
            new() { ProductId = dish.Id, ProductName = dish.Name, Reference = dish.Reference, Quantite = 2m, PrixUnitaireTTC = dish.Price + egg.Supplement, TauxTva = dish.TauxTva, Options = options }
        };
        // No global discount is passed. The single cash payment equals TotalTTC, so the sale is
        // settled in full.
        var totals = SaleService.CalculateTotals(lines, 0m, "FCFA");
        await SaleService.ExecuteSaleTransactionAsync(lines,
            new List<SalePaymentInput> { new() { Mode = "Espèces", Montant = totals.TotalTTC } },
            null, DateTime.Now, totals.TotalTTC, totals.SousTotalHT, totals.TotalTVA, totals.TotalRemise,
            totals.TotalTTC, totals.TotalTTC, 0m, user.Id, null, true, db);
    }

    /// <summary>
    /// Trois produits suivis par lots de péremption, chacun avec un lot initial (dont un déjà
    /// périmé), puis une vente de yaourts.
    /// </summary>
    private static async Task LoadLotsSampleAsync(AppDbContext db, User user)
    {
        db.ChangeTracker.Clear();
        var general = await CatalogService.EnsureDefaultCategoryAsync(db);
        var today = DateTime.Today;
        // Each product starts with one lot whose quantity equals its initial stock, with an expiry
        // date relative to today, so the sample always shows one fresh, one soon-expiring and one
        // expired lot.
        Task<Product> AddLot(string name, decimal price, decimal cost, int stock, string lot, DateTime expiry) =>
            ProductService.CreateAsync(db, user, new ProductInput
            {
                Name = name, CategoryId = general.Id, Price = price, PrixAchat = cost,
                UniteMesure = "Pièce", InitialStock = stock, TauxTva = 18,
                TracksLots = true, InitialLot = new LotPick(null, lot, expiry, stock)
            });
        await AddLot("Lait concentré sucré 397 g", 900m, 600m, 24, "LC-2611", today.AddDays(180)); // périme dans six mois
        var yaourt = await AddLot("Yaourt nature 125 g", 350m, 220m, 30, "YN-1042", today.AddDays(10)); // périme bientôt
        await AddLot("Jus d'orange 1 L", 1500m, 1000m, 6, "JO-0877", today.AddDays(-5)); // déjà périmé
        // The yogurt product returned by AddLot is still used after the clear; only its Id, name,
        // reference, price and VAT rate are read.
        db.ChangeTracker.Clear();

        // Vente de 4 yaourts, payée en espèces.
        var lines = new List<SaleLineInput>
        {
            new() { ProductId = yaourt.Id, ProductName = yaourt.Name, Reference = yaourt.Reference, Quantite = 4m, PrixUnitaireTTC = yaourt.Price, TauxTva = yaourt.TauxTva }
        };
        // 4 yogurts at 350 give 1400 before any adjustment by CalculateTotals, paid in full in
        // cash.
        var totals = SaleService.CalculateTotals(lines, 0m, "FCFA");
        await SaleService.ExecuteSaleTransactionAsync(lines,
            new List<SalePaymentInput> { new() { Mode = "Espèces", Montant = totals.TotalTTC } },
            null, DateTime.Now, totals.TotalTTC, totals.SousTotalHT, totals.TotalTVA, totals.TotalRemise,
            totals.TotalTTC, totals.TotalTTC, 0m, user.Id, null, true, db);
    }

    /// <summary>Écrit un fichier CSV en UTF-8 puis l'importe, les colonnes étant associées automatiquement.</summary>
    private static async Task ImportAsync(AppDbContext db, User user, string type, string path,
        string headers, IEnumerable<string> lines)
    {
        // The file is written with a UTF-8 byte order mark and CRLF line endings, including one
        // after the last row. The header texts are what AutoMap receives to pair columns with the
        // import definition for the given type.
        File.WriteAllText(path, headers + "\r\n" + string.Join("\r\n", lines) + "\r\n", new System.Text.UTF8Encoding(true));
        // The file is read back from disk, so the CSV goes through the same reader as a
        // user-supplied import.
        var table = ImportFileReader.Read(path);
        var request = new ImportRequest
        {
            Type = type,
            Table = table,
            Mapping = ImportService.AutoMap(ImportDefinitions.Get(type), table.Headers),
            Options = new ImportOptions()
        };
        // Import options are left at their defaults.
        await ImportService.ExecuteAsync(db, user, request);
    }

    /// <summary>Commande fournisseur puis réception intégrale, avec facture (une dette fournisseur en résulte).</summary>
    private static async Task ReceiveAsync(AppDbContext db, User user, Supplier supplier, string invoice, params (Product product, int qty, decimal cost)[] lines)
    {
        // The order number is drawn from the context's purchase order numbering before the order
        // is saved.
        var order = new PurchaseOrder
        {
            Numero = AppDbContext.GetNextPurchaseOrderNumber(db),
            SupplierId = supplier.Id,
            SupplierName = supplier.Name
        };
        foreach (var (product, qty, cost) in lines)
        {
            // Every line uses an 18 % VAT rate and the cost given by the caller.
            order.Lines.Add(new PurchaseLine
            {
                ProductId = product.Id,
                QuantiteCommandee = qty,
                CoutUnitaireHT = cost,
                TauxTVA = 18m
            });
        }
        db.PurchaseOrders.Add(order);
        // The save assigns Ids to the order and its lines; the reception request below needs them.
        await db.SaveChangesAsync();

        var request = new ReceptionRequest { PurchaseOrderId = order.Id, NumeroFactureFournisseur = invoice };
        // Each line is received for its full ordered quantity, so the order ends fully received.
        foreach (var line in order.Lines)
            request.Lines.Add(new ReceptionLineInput { PurchaseLineId = line.Id, Quantite = line.QuantiteCommandee });
        await PurchaseReceptionService.ReceiveAsync(request, user, db);
    }

    /// <summary>
    /// Vend des articles, paie la part demandée en espèces (rien si 0 : le solde reste un
    /// crédit client) et renvoie la vente créée.
    /// </summary>
    private static Task<Sale> SellAsync(AppDbContext db, User user, Customer? customer, decimal paidShare, params (Product product, int qty)[] items)
        => SellAsync(db, user, customer, paidShare,
            items.Select(i => (i.product, i.qty, (ProductVariant?)null)).ToArray());

    /// <summary>
    /// Each product is reloaded without tracking, so price, cost, VAT and serial flag reflect the
    /// state after imports and receptions, not the copies held in the dictionaries.
    /// </summary>
    private static async Task<Sale> SellAsync(AppDbContext db, User user, Customer? customer, decimal paidShare,
        (Product product, int qty, ProductVariant? variant)[] items)
    {
        var lines = new List<SaleLineInput>();
        for (var i = 0; i < items.Length; i++)
        {
            var (product, quantity, variant) = items[i];
            var current = await db.Products.AsNoTracking().FirstAsync(p => p.Id == product.Id);
            var line = new SaleLineInput
            {
                ProductId = current.Id,
                VariantId = variant?.Id,
                ProductName = VariantService.LineName(current, variant),
                Reference = VariantService.LineReference(current, variant),
                Quantite = quantity,
                PrixUnitaireTTC = VariantService.Price(current, variant),
                // Coût de la déclinaison s'il est connu, sinon celui du produit.
                CoutAchatUnitaire = variant?.PrixAchat ?? current.PrixAchat,
                TauxTva = current.TauxTva,
                TracksSerialNumbers = current.TracksSerialNumbers
            };
            // Serial-tracked lines get the first in-stock serials in number order. For example,
            // selling one laptop takes ORD-001-SN001 out of the four imported.
            if (current.TracksSerialNumbers)
                line.SerialNumbers = await db.SerialNumbers.Where(s => s.ProductId == current.Id && s.Statut == "En stock")
                    .OrderBy(s => s.Numero).Take(quantity).ToListAsync();
            lines.Add(line);
        }
        var totals = SaleService.CalculateTotals(lines, 0m, "FCFA");
        // Math.Round on a decimal rounds to the nearest whole value, ties to even. For example, a
        // total of 192001 with a share of 0.5 gives 96000.5, which rounds to 96000.
        var paid = Math.Round(totals.TotalTTC * paidShare);
        // A share of zero yields no payment entry at all, leaving the whole total as customer
        // credit.
        var payments = paid > 0
            ? new List<SalePaymentInput> { new() { Mode = "Espèces", Montant = paid } }
            : new List<SalePaymentInput>();
        // No global discount is passed to CalculateTotals, and the computed paid amount is passed
        // twice.
        return await SaleService.ExecuteSaleTransactionAsync(lines, payments, customer, DateTime.Now, totals.TotalTTC,
            totals.SousTotalHT, totals.TotalTVA, totals.TotalRemise, paid, paid, 0m, user.Id, null, true, db);
    }

    // ── Jeu de données de démonstration ──────────────────────────────────────────
    private static readonly (string Reference, string Name, string Category, string Brand, int Cost, int Price, int Stock, bool TracksSerial, int Warranty, string Supplier)[] SampleProducts =
    {
        ("ORD-001", "Ordinateur portable 15\" Core i5", "Ordinateurs", "HP", 285000, 389000, 0, true, 12, "Techno Distribution CI"),
        ("ORD-002", "Ordinateur portable 14\" Ryzen 5", "Ordinateurs", "Lenovo", 265000, 359000, 0, true, 12, "Techno Distribution CI"),
        ("ORD-003", "Ordinateur de bureau tour i3", "Ordinateurs", "Dell", 210000, 289000, 0, true, 12, "Techno Distribution CI"),
        ("TEL-001", "Smartphone 128 Go", "Réseaux & Télécoms", "Samsung", 98000, 139000, 0, true, 12, "Mobile Import SARL"),
        ("IMP-001", "Imprimante laser monochrome", "Imprimantes & Scanners", "Canon", 72000, 99000, 0, true, 12, "Bureau Plus Abidjan"),
        ("ECR-001", "Écran 24 pouces Full HD", "Accessoires & Périphériques", "LG", 62000, 89000, 8, false, 12, "Techno Distribution CI"),
        ("ECR-002", "Écran 27 pouces QHD", "Accessoires & Périphériques", "Samsung", 105000, 149000, 4, false, 12, "Techno Distribution CI"),
        ("CLA-001", "Clavier USB filaire", "Accessoires & Périphériques", "Logitech", 4500, 7900, 40, false, 6, "Techno Distribution CI"),
        ("CLA-002", "Clavier sans fil", "Accessoires & Périphériques", "Logitech", 9500, 15900, 25, false, 6, "Techno Distribution CI"),
        ("SOU-001", "Souris optique USB", "Accessoires & Périphériques", "HP", 2200, 4500, 60, false, 6, "Techno Distribution CI"),
        ("SOU-002", "Souris sans fil", "Accessoires & Périphériques", "Logitech", 5200, 9900, 35, false, 6, "Techno Distribution CI"),
        ("CAS-001", "Casque audio avec micro", "Accessoires & Périphériques", "JBL", 11000, 18900, 20, false, 6, "Mobile Import SARL"),
        ("WEB-001", "Webcam HD 1080p", "Accessoires & Périphériques", "Logitech", 17500, 27900, 12, false, 6, "Techno Distribution CI"),
        ("CLE-001", "Clé USB 32 Go", "Composants & Pièces", "SanDisk", 2800, 5500, 80, false, 0, "Bureau Plus Abidjan"),
        ("CLE-002", "Clé USB 64 Go", "Composants & Pièces", "SanDisk", 4200, 7900, 50, false, 0, "Bureau Plus Abidjan"),
        ("DDE-001", "Disque dur externe 1 To", "Composants & Pièces", "Seagate", 31000, 45900, 15, false, 12, "Techno Distribution CI"),
        ("SSD-001", "SSD 480 Go", "Composants & Pièces", "Kingston", 24000, 36900, 18, false, 12, "Techno Distribution CI"),
        ("RAM-001", "Barrette mémoire 8 Go DDR4", "Composants & Pièces", "Kingston", 14500, 22900, 22, false, 12, "Techno Distribution CI"),
        ("ROU-001", "Routeur Wi-Fi double bande", "Réseaux & Télécoms", "TP-Link", 16500, 25900, 14, false, 12, "Mobile Import SARL"),
        ("SWI-001", "Switch 8 ports gigabit", "Réseaux & Télécoms", "TP-Link", 13500, 21900, 10, false, 12, "Mobile Import SARL"),
        ("CAB-001", "Câble HDMI 2 m", "Accessoires & Périphériques", "Belkin", 1500, 3500, 100, false, 0, "Bureau Plus Abidjan"),
        ("CAB-002", "Câble réseau RJ45 5 m", "Réseaux & Télécoms", "Générique", 900, 2500, 120, false, 0, "Bureau Plus Abidjan"),
        ("CAB-003", "Câble USB-C 1 m", "Accessoires & Périphériques", "Anker", 1800, 3900, 90, false, 0, "Mobile Import SARL"),
        ("OND-001", "Onduleur 650 VA", "Sécurité & Onduleurs", "APC", 28500, 42900, 9, false, 12, "Techno Distribution CI"),
        ("MUL-001", "Multiprise parafoudre 6 prises", "Sécurité & Onduleurs", "Legrand", 5500, 9900, 30, false, 6, "Bureau Plus Abidjan"),
        ("ENC-001", "Cartouche d'encre noire", "Consommables & Cartouches", "HP", 7800, 12900, 45, false, 0, "Bureau Plus Abidjan"),
        ("ENC-002", "Cartouche d'encre couleur", "Consommables & Cartouches", "HP", 9800, 15900, 30, false, 0, "Bureau Plus Abidjan"),
        ("TON-001", "Toner laser noir", "Consommables & Cartouches", "Canon", 21000, 32900, 16, false, 0, "Bureau Plus Abidjan"),
        ("PAP-001", "Ramette papier A4 80 g", "Mobilier & Fournitures", "Double A", 2100, 3500, 150, false, 0, "Papeterie du Plateau"),
        ("SAC-001", "Sacoche ordinateur 15 pouces", "Accessoires & Périphériques", "Targus", 6500, 11900, 28, false, 0, "Mobile Import SARL")
    };

    /// <summary>
    /// Supplier names are the keys of the supplier dictionary and must match the Supplier column of
    /// SampleProducts and the supplier named in the variant rows.
    /// </summary>
    private static readonly (string Name, string Activity, string Contact, string Phone, string City, string Terms)[] SampleSuppliers =
    {
        ("Techno Distribution CI", "Matériel informatique", "Awa Koné", "+225 0701020304", "Abidjan", "30 jours"),
        ("Mobile Import SARL", "Téléphonie et réseaux", "Yao Kouassi", "+225 0505060708", "Abidjan", "15 jours"),
        ("Bureau Plus Abidjan", "Consommables et bureautique", "Fatou Diallo", "+225 0102030405", "Abidjan", "Comptant"),
        ("Papeterie du Plateau", "Papeterie", "Serge N'Guessan", "+225 0708091011", "Abidjan", "Comptant")
    };

    /// <summary>
    /// The last column is the credit limit written to the import file. The two private customers
    /// have a limit of 0, yet both sales recorded for them are fully paid.
    /// </summary>
    private static readonly (string Name, string Type, string Phone, int Credit)[] SampleCustomers =
    {
        ("Cabinet Diabaté & Associés", "Entreprise", "0707111213", 1500000),
        ("École Les Lauréats", "Entreprise", "0505141516", 1000000),
        ("Pharmacie de la Riviera", "Entreprise", "0101171819", 800000),
        ("Kouamé Aya", "Particulier", "0708202122", 0),
        ("Traoré Ibrahim", "Particulier", "0505232425", 0)
    };
}
