/*
 * Brings a SQLite schema through steps 21B, 23, 24 and 24C, each of which can run again on an
 * already migrated database without changing anything. Tables and indexes use IF NOT EXISTS, and
 * columns go through AddColumnIfMissing. Each step ends by recording its number in SchemaVersions
 * with INSERT OR IGNORE. MigrateStep24 adds the Products columns first, then creates the catalog
 * tables, and only then calls SeedStep24Catalog. That method reads the free-text Categorie and
 * UniteMesure values of Products to build categories and units, and links each uncategorised
 * product to a category.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Data
{
    public partial class AppDbContext : DbContext
    {
        /// <summary>
        /// Migration idempotente étape 21B : ajoute les index de performance manquants
        /// sur les bases existantes.
        /// </summary>
        private static void MigrateStep21B(AppDbContext context)
        {
            // Each entry of Step21BIndexes runs as a separate statement, in sequence order.
            foreach (string sql in Step21BIndexes)
            {
                context.Database.ExecuteSqlRaw(sql);
            }
            // Step 21B is recorded as version 22. If the row breaks a uniqueness constraint of
            // SchemaVersions, INSERT OR IGNORE makes SQLite skip it instead of failing, so a rerun
            // still completes.
            context.Database.ExecuteSqlRaw(@"
            INSERT OR IGNORE INTO SchemaVersions (Version, Date, Description, Checksum)
            VALUES (22, datetime('now'), 'Étape 21B : index de performance pour les gros volumes', 'v22');
        ");
        }

        /// <summary>
        /// Migration idempotente étape 23 : crée le suivi des blocages de connexion par
        /// adresse saisie.
        /// </summary>
        private static void MigrateStep23(AppDbContext context)
        {
            // Stores a failure count per EmailHash. LockedUntilUtc is nullable while
            // LastFailureUtc is required, and both times are kept as TEXT.
            context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS LoginLockouts (
                Id INTEGER NOT NULL CONSTRAINT PK_LoginLockouts PRIMARY KEY AUTOINCREMENT,
                EmailHash TEXT NOT NULL,
                FailedCount INTEGER NOT NULL,
                LockedUntilUtc TEXT NULL,
                LastFailureUtc TEXT NOT NULL
            );");
            // The unique index allows at most one lockout row per EmailHash, so a repeated failure
            // has to update the existing row rather than add one.
            context.Database.ExecuteSqlRaw(
                "CREATE UNIQUE INDEX IF NOT EXISTS IX_LoginLockouts_EmailHash ON LoginLockouts (EmailHash);");
            context.Database.ExecuteSqlRaw(@"
            INSERT OR IGNORE INTO SchemaVersions (Version, Date, Description, Checksum)
            VALUES (23, datetime('now'), 'Étape 23 : blocages de connexion par adresse saisie', 'v23');
        ");
        }

        /// <summary>
        /// Ajoute les colonnes catalogue de la table Products si elles manquent.
        /// </summary>
        private static void AddStep24ProductColumns(AppDbContext context)
        {
            // Every NOT NULL column has a DEFAULT, which SQLite needs to add such a column to a
            // table that already has rows. Existing products therefore become type 'Stocke',
            // sellable and purchasable, with a conversion factor of '1' stored as text.
            AddColumnIfMissing(context, "Products", "CategoryId", "INTEGER NULL");
            AddColumnIfMissing(context, "Products", "ItemType", "TEXT NOT NULL DEFAULT 'Stocke'");
            AddColumnIfMissing(context, "Products", "CanBeSold", "INTEGER NOT NULL DEFAULT 1");
            AddColumnIfMissing(context, "Products", "CanBePurchased", "INTEGER NOT NULL DEFAULT 1");
            AddColumnIfMissing(context, "Products", "UniteAchat", "TEXT NULL");
            AddColumnIfMissing(context, "Products", "FacteurConversion", "TEXT NOT NULL DEFAULT '1'");
        }

        /// <summary>
        /// Migration idempotente étape 24 : catalogue personnalisable (catégories hiérarchiques, unités de
        /// mesure, type d'article) et références produit auto/manuel.
        /// </summary>
        private static void MigrateStep24(AppDbContext context)
        {
            // The columns must exist first, because the CategoryId index and the seeding further
            // down read and write Products.CategoryId.
            AddStep24ProductColumns(context);

            // NameKey is unique over the whole table, not per parent, so two categories can't
            // share a key even under different parents. The self-referencing ParentId uses
            // RESTRICT, so a category that still has children can't be deleted while foreign keys
            // are enforced.
            context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS ProductCategories (
                Id INTEGER NOT NULL CONSTRAINT PK_ProductCategories PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL,
                NameKey TEXT NOT NULL,
                ParentId INTEGER NULL,
                DefaultTvaRate TEXT NULL,
                ReferencePrefix TEXT NULL,
                IsArchived INTEGER NOT NULL DEFAULT 0,
                SortOrder INTEGER NOT NULL DEFAULT 0,
                IsSystem INTEGER NOT NULL DEFAULT 0,
                DateCreation TEXT NOT NULL,
                DateModification TEXT NOT NULL,
                CONSTRAINT FK_ProductCategories_ProductCategories_ParentId FOREIGN KEY (ParentId) REFERENCES ProductCategories (Id) ON DELETE RESTRICT
            );");
            context.Database.ExecuteSqlRaw(
                "CREATE UNIQUE INDEX IF NOT EXISTS IX_ProductCategories_NameKey ON ProductCategories (NameKey);");
            context.Database.ExecuteSqlRaw(
                "CREATE INDEX IF NOT EXISTS IX_ProductCategories_ParentId ON ProductCategories (ParentId);");

            // Decimals sits beside the AllowsDecimals flag, and the seeding below sets the flag
            // from it.
            context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS ProductUnits (
                Id INTEGER NOT NULL CONSTRAINT PK_ProductUnits PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL,
                NameKey TEXT NOT NULL,
                AllowsDecimals INTEGER NOT NULL DEFAULT 0,
                Decimals INTEGER NOT NULL DEFAULT 0,
                IsPredefined INTEGER NOT NULL DEFAULT 0,
                IsArchived INTEGER NOT NULL DEFAULT 0,
                SortOrder INTEGER NOT NULL DEFAULT 0
            );");
            context.Database.ExecuteSqlRaw(
                "CREATE UNIQUE INDEX IF NOT EXISTS IX_ProductUnits_NameKey ON ProductUnits (NameKey);");

            // Holds one counter per Prefix, the primary key, and LastNumber starts at 0.
            context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS ReferenceSequences (
                Prefix TEXT NOT NULL CONSTRAINT PK_ReferenceSequences PRIMARY KEY,
                LastNumber INTEGER NOT NULL DEFAULT 0
            );");

            // Image bytes are kept inline as a BLOB, and FileName is unique.
            context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS ProductImages (
                Id INTEGER NOT NULL CONSTRAINT PK_ProductImages PRIMARY KEY AUTOINCREMENT,
                FileName TEXT NOT NULL,
                Data BLOB NOT NULL,
                DateCreation TEXT NOT NULL
            );");
            context.Database.ExecuteSqlRaw(
                "CREATE UNIQUE INDEX IF NOT EXISTS IX_ProductImages_FileName ON ProductImages (FileName);");

            // This index can only be created now that AddStep24ProductColumns has added
            // CategoryId.
            context.Database.ExecuteSqlRaw(
                "CREATE INDEX IF NOT EXISTS IX_Products_CategoryId ON Products (CategoryId);");

            // Seeding comes after all the tables exist. It only fills empty tables, so a rerun
            // leaves existing catalog data alone.
            EnsureCatalogAccounts(context);
            SeedStep24Catalog(context);

            // The doubled quote in d''article is SQL escaping for a single apostrophe in the
            // literal.
            context.Database.ExecuteSqlRaw(@"
            INSERT OR IGNORE INTO SchemaVersions (Version, Date, Description, Checksum)
            VALUES (24, datetime('now'), 'Étape 24A : catalogue personnalisable (catégories, unités, type d''article)', 'v24');
        ");
        }

        /// <summary>
        /// Crée la catégorie système « Général », les catégories de récupération anciennement texte libre et
        /// rattache chaque produit sans catégorie ; crée ensuite les unités prédéfinies et celles déjà saisies.
        /// Chaque partie ne s'exécute que si sa table est vide.
        /// </summary>
        private static void SeedStep24Catalog(AppDbContext context)
        {
            // A single local timestamp is used for both DateCreation and DateModification of every
            // category inserted here.
            DateTime now = DateTime.Now;

            // Category seeding runs only when ProductCategories has no rows, so it never
            // duplicates categories and never overwrites categories that already exist.
            if (ScalarLong(context, "SELECT COUNT(*) FROM ProductCategories") == 0)
            {
                // Any existing user or product marks the database as pre-existing. A fresh
                // database gets only the « Général » category.
                bool isLegacyDb = ScalarLong(context, "SELECT COUNT(*) FROM Users") > 0
                                  || ScalarLong(context, "SELECT COUNT(*) FROM Products") > 0;

                // « Général » is processed first, so it gets SortOrder 0 and claims its key before
                // any legacy name could.
                List<string> names = new List<string> { "Général" };
                if (isLegacyDb)
                {
                    names.AddRange(LegacyCategories);
                    // The free-text values are read distinct and non-blank, then added after
                    // LegacyCategories in case-insensitive current-culture order.
                    List<string> distinct = context.Database.SqlQueryRaw<string>(
                        "SELECT DISTINCT Categorie AS Value FROM Products WHERE Categorie IS NOT NULL AND TRIM(Categorie) <> ''")
                        .ToList();
                    names.AddRange(distinct.OrderBy(c => c, StringComparer.CurrentCultureIgnoreCase));
                }

                // Maps each normalized key to the id of the category row created for it. Ordinal
                // comparison is enough because the keys are already normalized.
                Dictionary<string, int> idByKey = new Dictionary<string, int>(StringComparer.Ordinal);
                int order = 0;
                foreach (string raw in names)
                {
                    string name = ProductCategory.CleanName(raw);
                    string key = ProductCategory.Normalize(name);
                    // Names whose key is empty or already seen are skipped, so the first spelling
                    // wins. The counter only advances on an insert, so the SortOrder values stay
                    // 0, 1, 2… with no gaps.
                    if (key.Length == 0 || idByKey.ContainsKey(key)) continue;
                    // Only the category whose key matches « Général » is flagged IsSystem.
                    bool isSystem = key == ProductCategory.Normalize("Général");
                    // The {n} placeholders become parameters, and {4} is reused so that both date
                    // columns get the same value.
                    context.Database.ExecuteSqlRaw(
                        "INSERT INTO ProductCategories (Name, NameKey, ParentId, IsArchived, SortOrder, IsSystem, DateCreation, DateModification) "
                        + "VALUES ({0}, {1}, NULL, 0, {2}, {3}, {4}, {4})",
                        name, key, order++, isSystem ? 1 : 0, now);
                    // Reads the rowid SQLite assigned to the row just inserted and stores it as
                    // that key's category id.
                    idByKey[key] = (int)ScalarLong(context, "SELECT last_insert_rowid()");
                }

                // Only products with no CategoryId are loaded, so products that are already linked
                // keep their category.
                List<ProductCategoryRow> products = context.Database.SqlQueryRaw<ProductCategoryRow>(
                    "SELECT Id, Categorie FROM Products WHERE CategoryId IS NULL")
                    .ToList();
                // The « Général » id serves as the fallback for legacy text that matches no
                // created category.
                int generalId = idByKey[ProductCategory.Normalize("Général")];

                // Products are grouped by the normalized legacy text, so spellings that share a
                // key end up in the same category.
                foreach (IGrouping<string, ProductCategoryRow> group in products.GroupBy(p => ProductCategory.Normalize(p.Categorie)))
                {
                    int categoryId = idByKey.TryGetValue(group.Key, out int matched) ? matched : generalId;
                    // Ids are updated in batches of at most 500 to keep each IN list bounded. For
                    // example, 1,234 products in one group give chunks of 500, 500 and 234, which
                    // means three UPDATE statements.
                    foreach (int[] chunk in group.Select(p => p.Id).Chunk(500))
                    {
                        // The category id and product ids are integers read from the database, and
                        // they are placed directly into the SQL text.
                        context.Database.ExecuteSqlRaw(
                            $"UPDATE Products SET CategoryId = {categoryId} WHERE Id IN ({string.Join(",", chunk)})");
                    }
                }
            }

            // Unit seeding is guarded separately, so it runs whenever ProductUnits is empty,
            // whether or not categories were seeded.
            if (ScalarLong(context, "SELECT COUNT(*) FROM ProductUnits") == 0)
            {
                // The same key set is shared by the predefined and legacy loops, so a legacy unit
                // whose key matches a predefined unit is not inserted twice.
                HashSet<string> seenKeys = new HashSet<string>(StringComparer.Ordinal);
                int order = 0;
                // Duplicate keys inside Predefined are skipped, and the first entry is kept.
                foreach ((string name, int decimals) in ProductUnit.Predefined)
                {
                    string key = ProductCategory.Normalize(name);
                    if (!seenKeys.Add(key)) continue;
                    // AllowsDecimals comes from the decimal count. An entry with 2 decimals is
                    // stored with AllowsDecimals 1 and Decimals 2, while an entry with 0 is stored
                    // with 0 and 0.
                    context.Database.ExecuteSqlRaw(
                        "INSERT INTO ProductUnits (Name, NameKey, AllowsDecimals, Decimals, IsPredefined, IsArchived, SortOrder) "
                        + "VALUES ({0}, {1}, {2}, {3}, 1, 0, {4})",
                        name, key, decimals > 0 ? 1 : 0, decimals, order++);
                }

                // Existing UniteMesure values are read distinct and non-blank. Unlike categories,
                // they are not sorted before insertion.
                List<string> distinctUnits = context.Database.SqlQueryRaw<string>(
                    "SELECT DISTINCT UniteMesure AS Value FROM Products WHERE UniteMesure IS NOT NULL AND TRIM(UniteMesure) <> ''")
                    .ToList();
                foreach (string raw in distinctUnits)
                {
                    string name = ProductCategory.CleanName(raw);
                    string key = ProductCategory.Normalize(name);
                    if (key.Length == 0 || !seenKeys.Add(key)) continue;
                    // Units taken from product text are stored as whole-number units with
                    // IsPredefined 0. Their SortOrder continues from where the predefined units
                    // stopped.
                    context.Database.ExecuteSqlRaw(
                        "INSERT INTO ProductUnits (Name, NameKey, AllowsDecimals, Decimals, IsPredefined, IsArchived, SortOrder) "
                        + "VALUES ({0}, {1}, 0, 0, 0, 0, {2})",
                        name, key, order++);
                }
            }
        }

        /// <summary>
        /// Migration idempotente étape 24C : options/accompagnements, compositions de menu et consommations de
        /// stock souple.
        /// </summary>
        private static void MigrateStep24C(AppDbContext context)
        {
            // ConsumptionRemainder is stored as TEXT with a default of '0', so existing variants
            // start with a zero remainder.
            AddColumnIfMissing(context, "ProductVariants", "ConsumptionRemainder", "TEXT NOT NULL DEFAULT '0'");

            // By default a group requires no choice and allows at most one, and NameKey is unique
            // over all groups.
            context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS OptionGroups (
                Id INTEGER NOT NULL CONSTRAINT PK_OptionGroups PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL,
                NameKey TEXT NOT NULL,
                MinChoices INTEGER NOT NULL DEFAULT 0,
                MaxChoices INTEGER NOT NULL DEFAULT 1,
                SortOrder INTEGER NOT NULL DEFAULT 0,
                IsArchived INTEGER NOT NULL DEFAULT 0,
                DateCreation TEXT NOT NULL
            );");
            context.Database.ExecuteSqlRaw(
                "CREATE UNIQUE INDEX IF NOT EXISTS IX_OptionGroups_NameKey ON OptionGroups (NameKey);");

            // A choice may point to a product or variant through LinkedProductId and
            // LinkedVariantId, with LinkedQuantity kept as text. RESTRICT blocks deleting a group,
            // product or variant that a choice still references.
            context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS OptionChoices (
                Id INTEGER NOT NULL CONSTRAINT PK_OptionChoices PRIMARY KEY AUTOINCREMENT,
                GroupId INTEGER NOT NULL,
                Name TEXT NOT NULL,
                NameKey TEXT NOT NULL,
                Supplement TEXT NOT NULL DEFAULT '0',
                IsDefault INTEGER NOT NULL DEFAULT 0,
                IsAvailable INTEGER NOT NULL DEFAULT 1,
                SortOrder INTEGER NOT NULL DEFAULT 0,
                IsArchived INTEGER NOT NULL DEFAULT 0,
                LinkedProductId INTEGER NULL,
                LinkedVariantId INTEGER NULL,
                LinkedQuantity TEXT NOT NULL DEFAULT '0',
                CONSTRAINT FK_OptionChoices_OptionGroups_GroupId FOREIGN KEY (GroupId) REFERENCES OptionGroups (Id) ON DELETE RESTRICT,
                CONSTRAINT FK_OptionChoices_Products_LinkedProductId FOREIGN KEY (LinkedProductId) REFERENCES Products (Id) ON DELETE RESTRICT,
                CONSTRAINT FK_OptionChoices_ProductVariants_LinkedVariantId FOREIGN KEY (LinkedVariantId) REFERENCES ProductVariants (Id) ON DELETE RESTRICT
            );");
            // A choice's NameKey only needs to be unique within its group, so different groups can
            // hold choices with the same name.
            context.Database.ExecuteSqlRaw(
                "CREATE UNIQUE INDEX IF NOT EXISTS IX_OptionChoices_GroupId_NameKey ON OptionChoices (GroupId, NameKey);");
            context.Database.ExecuteSqlRaw(
                "CREATE INDEX IF NOT EXISTS IX_OptionChoices_LinkedProductId ON OptionChoices (LinkedProductId);");
            context.Database.ExecuteSqlRaw(
                "CREATE INDEX IF NOT EXISTS IX_OptionChoices_LinkedVariantId ON OptionChoices (LinkedVariantId);");

            // Deleting a product removes its links through CASCADE. An option group that is still
            // linked to a product can't be deleted, because of RESTRICT.
            context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS ProductOptionGroupLinks (
                Id INTEGER NOT NULL CONSTRAINT PK_ProductOptionGroupLinks PRIMARY KEY AUTOINCREMENT,
                ProductId INTEGER NOT NULL,
                GroupId INTEGER NOT NULL,
                Position INTEGER NOT NULL DEFAULT 0,
                CONSTRAINT FK_ProductOptionGroupLinks_Products_ProductId FOREIGN KEY (ProductId) REFERENCES Products (Id) ON DELETE CASCADE,
                CONSTRAINT FK_ProductOptionGroupLinks_OptionGroups_GroupId FOREIGN KEY (GroupId) REFERENCES OptionGroups (Id) ON DELETE RESTRICT
            );");
            // The unique pair stops the same group from being linked twice to one product.
            context.Database.ExecuteSqlRaw(
                "CREATE UNIQUE INDEX IF NOT EXISTS IX_ProductOptionGroupLinks_ProductId_GroupId ON ProductOptionGroupLinks (ProductId, GroupId);");
            context.Database.ExecuteSqlRaw(
                "CREATE INDEX IF NOT EXISTS IX_ProductOptionGroupLinks_GroupId ON ProductOptionGroupLinks (GroupId);");

            // Deleting the parent product cascades to its component rows. A product or variant
            // that is used as a component can't be deleted, because of RESTRICT.
            context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS ProductComponents (
                Id INTEGER NOT NULL CONSTRAINT PK_ProductComponents PRIMARY KEY AUTOINCREMENT,
                ProductId INTEGER NOT NULL,
                ComponentProductId INTEGER NOT NULL,
                ComponentVariantId INTEGER NULL,
                Quantity TEXT NOT NULL DEFAULT '0',
                SortOrder INTEGER NOT NULL DEFAULT 0,
                CONSTRAINT FK_ProductComponents_Products_ProductId FOREIGN KEY (ProductId) REFERENCES Products (Id) ON DELETE CASCADE,
                CONSTRAINT FK_ProductComponents_Products_ComponentProductId FOREIGN KEY (ComponentProductId) REFERENCES Products (Id) ON DELETE RESTRICT,
                CONSTRAINT FK_ProductComponents_ProductVariants_ComponentVariantId FOREIGN KEY (ComponentVariantId) REFERENCES ProductVariants (Id) ON DELETE RESTRICT
            );");
            context.Database.ExecuteSqlRaw(
                "CREATE INDEX IF NOT EXISTS IX_ProductComponents_ProductId ON ProductComponents (ProductId);");
            context.Database.ExecuteSqlRaw(
                "CREATE INDEX IF NOT EXISTS IX_ProductComponents_ComponentProductId ON ProductComponents (ComponentProductId);");
            context.Database.ExecuteSqlRaw(
                "CREATE INDEX IF NOT EXISTS IX_ProductComponents_ComponentVariantId ON ProductComponents (ComponentVariantId);");

            // The group name, choice name and supplement are stored as text on each sale line.
            // OptionChoiceId is nullable and has no foreign key, only an index. Deleting the sale
            // line cascades to these rows.
            context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS SaleLineOptions (
                Id INTEGER NOT NULL CONSTRAINT PK_SaleLineOptions PRIMARY KEY AUTOINCREMENT,
                SaleLineId INTEGER NOT NULL,
                OptionChoiceId INTEGER NULL,
                GroupName TEXT NOT NULL,
                ChoiceName TEXT NOT NULL,
                Supplement TEXT NOT NULL DEFAULT '0',
                SortOrder INTEGER NOT NULL DEFAULT 0,
                CONSTRAINT FK_SaleLineOptions_SaleLines_SaleLineId FOREIGN KEY (SaleLineId) REFERENCES SaleLines (Id) ON DELETE CASCADE
            );");
            context.Database.ExecuteSqlRaw(
                "CREATE INDEX IF NOT EXISTS IX_SaleLineOptions_SaleLineId ON SaleLineOptions (SaleLineId);");
            context.Database.ExecuteSqlRaw(
                "CREATE INDEX IF NOT EXISTS IX_SaleLineOptions_OptionChoiceId ON SaleLineOptions (OptionChoiceId);");

            // Quantities and costs are stored as TEXT with a default of '0', and UnitsMoved is an
            // integer count. SaleId is indexed but has no foreign key, whereas SaleLineId cascades
            // on delete.
            context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS StockConsumptions (
                Id INTEGER NOT NULL CONSTRAINT PK_StockConsumptions PRIMARY KEY AUTOINCREMENT,
                SaleId INTEGER NOT NULL,
                SaleLineId INTEGER NOT NULL,
                ProductId INTEGER NOT NULL,
                VariantId INTEGER NULL,
                Source TEXT NOT NULL,
                Label TEXT NOT NULL,
                QuantityExact TEXT NOT NULL DEFAULT '0',
                UnitsMoved INTEGER NOT NULL DEFAULT 0,
                UnitCost TEXT NOT NULL DEFAULT '0',
                QuantityReturned TEXT NOT NULL DEFAULT '0',
                Date TEXT NOT NULL,
                CONSTRAINT FK_StockConsumptions_SaleLines_SaleLineId FOREIGN KEY (SaleLineId) REFERENCES SaleLines (Id) ON DELETE CASCADE,
                CONSTRAINT FK_StockConsumptions_Products_ProductId FOREIGN KEY (ProductId) REFERENCES Products (Id) ON DELETE RESTRICT,
                CONSTRAINT FK_StockConsumptions_ProductVariants_VariantId FOREIGN KEY (VariantId) REFERENCES ProductVariants (Id) ON DELETE RESTRICT
            );");
            context.Database.ExecuteSqlRaw(
                "CREATE INDEX IF NOT EXISTS IX_StockConsumptions_SaleLineId ON StockConsumptions (SaleLineId);");
            context.Database.ExecuteSqlRaw(
                "CREATE INDEX IF NOT EXISTS IX_StockConsumptions_SaleId ON StockConsumptions (SaleId);");
            // The composite index starts with ProductId, so it serves lookups by product and then
            // by date range.
            context.Database.ExecuteSqlRaw(
                "CREATE INDEX IF NOT EXISTS IX_StockConsumptions_ProductId_Date ON StockConsumptions (ProductId, Date);");
            context.Database.ExecuteSqlRaw(
                "CREATE INDEX IF NOT EXISTS IX_StockConsumptions_VariantId ON StockConsumptions (VariantId);");

            // Step 24C is recorded as version 26, using the same INSERT OR IGNORE pattern as the
            // other steps.
            context.Database.ExecuteSqlRaw(@"
            INSERT OR IGNORE INTO SchemaVersions (Version, Date, Description, Checksum)
            VALUES (26, datetime('now'), 'Étape 24C : options et accompagnements, compositions et consommations de stock', 'v26');
        ");
        }
    }
}
