/*
 * Schema migration steps 39 to 50 for the application's SQLite database, plus a routine that
 * aligns product quantity decimals with the unit catalogue and a helper that adds a system
 * accounting account. Each step changes the schema with CREATE ... IF NOT EXISTS or
 * AddColumnIfMissing, so running it again on a database that already has the change is harmless.
 * Each step then records its version in SchemaVersions with INSERT OR IGNORE. The methods appear
 * here out of numeric order. Step 49 alters StockTransfers, which step 48 creates, so 48 must run
 * first.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Data;

/// <summary>
/// Contexte EF Core principal de l'application.
/// </summary>
public partial class AppDbContext : DbContext
{
    /// <summary>
    /// Adds the per-seller monthly objectives table. ObjectifCA and TauxCommission are stored as
    /// TEXT with a default of '0', like the other decimal amounts in these steps.
    /// </summary>
    private static void MigrateStep44(AppDbContext context)
    {
        context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS SalesObjectives (
                Id INTEGER NOT NULL CONSTRAINT PK_SalesObjectives PRIMARY KEY AUTOINCREMENT,
                ObjectiveUid TEXT NOT NULL,
                SellerKey TEXT NOT NULL,
                SellerName TEXT NOT NULL DEFAULT '',
                Annee INTEGER NOT NULL,
                Mois INTEGER NOT NULL,
                ObjectifCA TEXT NOT NULL DEFAULT '0',
                TauxCommission TEXT NOT NULL DEFAULT '0',
                DerniereModification TEXT NOT NULL,
                ModifiePar TEXT NULL
            );");
        // Because the index is unique, inserting a second row with an existing ObjectiveUid fails
        // with a constraint error.
        context.Database.ExecuteSqlRaw(
            "CREATE UNIQUE INDEX IF NOT EXISTS IX_SalesObjectives_ObjectiveUid ON SalesObjectives (ObjectiveUid);");
        // OR IGNORE means that if inserting the version row hits a constraint conflict on a rerun,
        // the row is skipped and no error is raised.
        context.Database.ExecuteSqlRaw(@"
            INSERT OR IGNORE INTO SchemaVersions (Version, Date, Description, Checksum)
            VALUES (44, datetime('now'), 'Lot 7 P1 : objectifs et commissions des commerciaux', 'v44');
        ");
    }

    /// <summary>
    /// Adds the payment schedule for sales, with one row per installment numbered by Rang.
    /// </summary>
    private static void MigrateStep45(AppDbContext context)
    {
        // ON DELETE CASCADE removes a sale's installments along with the sale, but only when
        // SQLite foreign key enforcement is on for the connection.
        context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS SaleInstallments (
                Id INTEGER NOT NULL CONSTRAINT PK_SaleInstallments PRIMARY KEY AUTOINCREMENT,
                SaleId INTEGER NOT NULL,
                Rang INTEGER NOT NULL,
                DateEcheance TEXT NOT NULL,
                Montant TEXT NOT NULL DEFAULT '0',
                DerniereModification TEXT NOT NULL,
                ModifiePar TEXT NULL,
                CONSTRAINT FK_SaleInstallments_Sales_SaleId FOREIGN KEY (SaleId) REFERENCES Sales (Id) ON DELETE CASCADE
            );");
        // This composite index serves lookups by sale in Rang order. It is not unique, so two
        // installments of one sale can share a Rang.
        context.Database.ExecuteSqlRaw(
            "CREATE INDEX IF NOT EXISTS IX_SaleInstallments_SaleId ON SaleInstallments (SaleId, Rang);");
        context.Database.ExecuteSqlRaw(@"
            INSERT OR IGNORE INTO SchemaVersions (Version, Date, Description, Checksum)
            VALUES (45, datetime('now'), 'Lot 8 P1 : échéancier client', 'v45');
        ");
    }

    private static void MigrateStep46(AppDbContext context)
    {
        // The column is nullable, so existing receptions get NULL rather than an amount.
        AddColumnIfMissing(context, "PurchaseReceptions", "MontantFactureFournisseur", "TEXT NULL");
        context.Database.ExecuteSqlRaw(@"
            INSERT OR IGNORE INTO SchemaVersions (Version, Date, Description, Checksum)
            VALUES (46, datetime('now'), 'Lot 8 P1 : montant de la facture fournisseur', 'v46');
        ");
    }

    // Étape 47 : certification fiscale par pays. Colonnes fiscales sur les ventes, les
    // factures d'avoir et les clients.
    private static void MigrateStep47(AppDbContext context)
    {
        // These fiscal columns are nullable, so existing sales start with no fiscal status, number
        // or QR data.
        AddColumnIfMissing(context, "Sales", "FiscalStatut", "TEXT NULL");
        AddColumnIfMissing(context, "Sales", "FiscalSysteme", "TEXT NULL");
        AddColumnIfMissing(context, "Sales", "FiscalEnvironnement", "TEXT NULL");
        AddColumnIfMissing(context, "Sales", "FiscalNumero", "TEXT NULL");
        AddColumnIfMissing(context, "Sales", "FiscalQr", "TEXT NULL");
        AddColumnIfMissing(context, "Sales", "FiscalSceau", "TEXT NULL");
        AddColumnIfMissing(context, "Sales", "FiscalDate", "TEXT NULL");
        AddColumnIfMissing(context, "Sales", "FiscalErreur", "TEXT NULL");
        // SQLite refuses to add a NOT NULL column to an existing table without a default. DEFAULT
        // 0 starts every existing sale at zero attempts.
        AddColumnIfMissing(context, "Sales", "FiscalTentatives", "INTEGER NOT NULL DEFAULT 0");
        AddColumnIfMissing(context, "Sales", "FiscalInvoiceId", "TEXT NULL");
        AddColumnIfMissing(context, "Sales", "FiscalItemsJson", "TEXT NULL");
        // Credit notes get a smaller set than sales, with no FiscalSceau, FiscalInvoiceId or
        // FiscalItemsJson columns.
        AddColumnIfMissing(context, "CreditNotes", "FiscalStatut", "TEXT NULL");
        AddColumnIfMissing(context, "CreditNotes", "FiscalSysteme", "TEXT NULL");
        AddColumnIfMissing(context, "CreditNotes", "FiscalEnvironnement", "TEXT NULL");
        AddColumnIfMissing(context, "CreditNotes", "FiscalNumero", "TEXT NULL");
        AddColumnIfMissing(context, "CreditNotes", "FiscalQr", "TEXT NULL");
        AddColumnIfMissing(context, "CreditNotes", "FiscalDate", "TEXT NULL");
        AddColumnIfMissing(context, "CreditNotes", "FiscalErreur", "TEXT NULL");
        AddColumnIfMissing(context, "CreditNotes", "FiscalTentatives", "INTEGER NOT NULL DEFAULT 0");
        AddColumnIfMissing(context, "Customers", "CategorieFiscale", "TEXT NULL");
        // The index on FiscalStatut supports looking up sales by their fiscal state.
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_Sales_FiscalStatut ON Sales (FiscalStatut);");
        context.Database.ExecuteSqlRaw(@"
            INSERT OR IGNORE INTO SchemaVersions (Version, Date, Description, Checksum)
            VALUES (47, datetime('now'), 'Certification fiscale par pays', 'v47');
        ");
    }

    // Étape 48 : multi-dépôts. Table Warehouses (un dépôt principal est créé s'il n'en
    // existe aucun), table StockTransfers (transferts entre dépôts, avec NbArticles/QuantiteTotale
    // persistés), colonne WarehouseId sur StockMovements.
    private static void MigrateStep48(AppDbContext context)
    {
        // Warehouse flags are stored as INTEGER 0/1. New rows are active and not principal unless
        // these columns are set.
        context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS Warehouses (
                Id INTEGER NOT NULL CONSTRAINT PK_Warehouses PRIMARY KEY AUTOINCREMENT,
                WarehouseUid TEXT NOT NULL,
                Code TEXT NOT NULL DEFAULT '',
                Nom TEXT NOT NULL,
                Adresse TEXT NULL,
                EstPrincipal INTEGER NOT NULL DEFAULT 0,
                Actif INTEGER NOT NULL DEFAULT 1,
                DateCreation TEXT NOT NULL,
                DerniereModification TEXT NOT NULL
            );");
        context.Database.ExecuteSqlRaw(
            "CREATE UNIQUE INDEX IF NOT EXISTS IX_Warehouses_WarehouseUid ON Warehouses (WarehouseUid);");
        // The principal warehouse is inserted only when no row has EstPrincipal = 1, so a rerun,
        // or a database that already has a principal, adds nothing.
        context.Database.ExecuteSqlRaw(@"
            INSERT INTO Warehouses (WarehouseUid, Code, Nom, EstPrincipal, Actif, DateCreation, DerniereModification)
            SELECT 'principal', 'PRINC', 'Dépôt principal', 1, 1, datetime('now'), datetime('now')
            WHERE NOT EXISTS (SELECT 1 FROM Warehouses WHERE EstPrincipal = 1);");
        // The foreign keys to Warehouses have no ON DELETE action. When enforcement is on, a
        // warehouse referenced by a transfer cannot be deleted.
        context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS StockTransfers (
                Id INTEGER NOT NULL CONSTRAINT PK_StockTransfers PRIMARY KEY AUTOINCREMENT,
                TransferUid TEXT NOT NULL,
                Numero TEXT NOT NULL,
                Date TEXT NOT NULL,
                FromWarehouseId INTEGER NOT NULL,
                ToWarehouseId INTEGER NOT NULL,
                UserId INTEGER NULL,
                UserName TEXT NULL,
                Notes TEXT NULL,
                NbArticles INTEGER NOT NULL DEFAULT 0,
                QuantiteTotale NUMERIC NOT NULL DEFAULT 0,
                CONSTRAINT FK_StockTransfers_From FOREIGN KEY (FromWarehouseId) REFERENCES Warehouses (Id),
                CONSTRAINT FK_StockTransfers_To FOREIGN KEY (ToWarehouseId) REFERENCES Warehouses (Id)
            );");
        context.Database.ExecuteSqlRaw(
            "CREATE UNIQUE INDEX IF NOT EXISTS IX_StockTransfers_TransferUid ON StockTransfers (TransferUid);");
        // Nullable, so movements recorded before this step keep WarehouseId NULL. This step does
        // not assign them to the principal warehouse.
        AddColumnIfMissing(context, "StockMovements", "WarehouseId", "INTEGER NULL");
        // The index leads with WarehouseId and then ProductId, for per-warehouse stock queries by
        // product.
        context.Database.ExecuteSqlRaw(
            "CREATE INDEX IF NOT EXISTS IX_StockMovements_WarehouseId ON StockMovements (WarehouseId, ProductId);");
        context.Database.ExecuteSqlRaw(@"
            INSERT OR IGNORE INTO SchemaVersions (Version, Date, Description, Checksum)
            VALUES (48, datetime('now'), 'Multi-dépôts de stock', 'v48');
        ");
    }

    // Étape 50 : empreinte SHA-256 des pièces jointes partagées entre postes.
    private static void MigrateStep50(AppDbContext context)
    {
        // A nullable column, so attachments stored before this step have no hash until one is
        // written.
        AddColumnIfMissing(context, "MiscOperationAttachments", "Sha256", "TEXT NULL");
        context.Database.ExecuteSqlRaw(@"
            INSERT OR IGNORE INTO SchemaVersions (Version, Date, Description, Checksum)
            VALUES (50, datetime('now'), 'Pièces jointes partagées entre postes : empreinte SHA-256', 'v50');
        ");
    }

    // Étape 49 : multi-dépôts (suite) — dépôt des numéros de série (SerialNumbers.WarehouseId)
    // et numéros de série transférés (StockTransfers.NumerosSerie).
    private static void MigrateStep49(AppDbContext context)
    {
        // Both columns are nullable. Existing serial numbers are not assigned to a warehouse, and
        // existing transfers have no serial list.
        AddColumnIfMissing(context, "SerialNumbers", "WarehouseId", "INTEGER NULL");
        AddColumnIfMissing(context, "StockTransfers", "NumerosSerie", "TEXT NULL");
        context.Database.ExecuteSqlRaw(@"
            INSERT OR IGNORE INTO SchemaVersions (Version, Date, Description, Checksum)
            VALUES (49, datetime('now'), 'Multi-dépôts : dépôt des numéros de série', 'v49');
        ");
    }

    /// <summary>
    /// Adds a due date to sales and a per-customer payment delay, then fills in due dates for
    /// existing sales.
    /// </summary>
    private static void MigrateStep42(AppDbContext context)
    {
        AddColumnIfMissing(context, "Sales", "DateEcheance", "TEXT NULL");
        // In the backfill below, a missing or NULL DateEcheance key in the snapshot makes
        // json_extract and datetime return NULL, so the paid test decides. The 0.005 margin
        // absorbs rounding. For example, with Total 10000, ArrondiCommercial NULL (counted as 0)
        // and MontantPaye 9999.996, the value is at least 9999.995, so the due date is DateVente.
        // With MontantPaye 5000, the due date is DateVente plus 30 days. Only rows still NULL are
        // touched, so a rerun keeps earlier values.
        AddColumnIfMissing(context, "Customers", "DelaiPaiementJours", "INTEGER NULL");
        // Échéance reprise du document figé si elle y figure ; sinon une vente déjà soldée
        // l'est à sa date (échéance = date de la vente) et une vente encore impayée reçoit 30 jours.
        context.Database.ExecuteSqlRaw(@"
            UPDATE Sales SET DateEcheance = COALESCE(
                CASE WHEN DocumentSnapshotJson IS NOT NULL AND json_valid(DocumentSnapshotJson)
                     THEN datetime(json_extract(DocumentSnapshotJson, '$.DateEcheance')) END,
                CASE WHEN CAST(MontantPaye AS REAL) >= CAST(Total AS REAL) + COALESCE(CAST(ArrondiCommercial AS REAL), 0) - 0.005
                     THEN datetime(DateVente) ELSE datetime(DateVente, '+30 days') END)
            WHERE DateEcheance IS NULL;");
        // This plain index on the due date speeds up scans for sales that are due or overdue.
        context.Database.ExecuteSqlRaw(
            "CREATE INDEX IF NOT EXISTS IX_Sales_DateEcheance ON Sales (DateEcheance);");
        context.Database.ExecuteSqlRaw(@"
            INSERT OR IGNORE INTO SchemaVersions (Version, Date, Description, Checksum)
            VALUES (42, datetime('now'), 'Lot 5 P1 : échéance des ventes et délai de paiement par client', 'v42');
        ");
    }

    private static void MigrateStep41(AppDbContext context)
    {
        // Stock synchronisé entre postes par mouvements (colonnes CloudStockBase
        // et CloudStockPending).
        AddColumnIfMissing(context, "Products", "CloudStockBase", "NUMERIC NULL");
        // CloudStockBase stays NULL on existing products. CloudStockPending needs DEFAULT 0
        // because SQLite requires a default when adding a NOT NULL column.
        AddColumnIfMissing(context, "Products", "CloudStockPending", "NUMERIC NOT NULL DEFAULT 0");
        context.Database.ExecuteSqlRaw(@"
            INSERT OR IGNORE INTO SchemaVersions (Version, Date, Description, Checksum)
            VALUES (41, datetime('now'), 'Lot 4 P0 : stock synchronisé par mouvements entre postes', 'v41');
        ");
    }

    /// <summary>
    /// Adds a stable identifier to customers and suppliers and fills it in on existing rows.
    /// </summary>
    private static void MigrateStep40(AppDbContext context)
    {
        // Identifiant stable pour synchroniser clients et fournisseurs
        // entre plusieurs postes.
        AddColumnIfMissing(context, "Customers", "CustomerUid", "TEXT NULL");
        // The new columns are nullable, so the backfill that follows is what gives existing rows
        // an identifier.
        AddColumnIfMissing(context, "Suppliers", "SupplierUid", "TEXT NULL");
        // randomblob(16) gives 16 random bytes, and lower(hex(...)) turns them into 32 lowercase
        // hex characters. Rows that already have a non-empty identifier keep it.
        context.Database.ExecuteSqlRaw(
            "UPDATE Customers SET CustomerUid = lower(hex(randomblob(16))) WHERE CustomerUid IS NULL OR CustomerUid = '';");
        context.Database.ExecuteSqlRaw(
            "UPDATE Suppliers SET SupplierUid = lower(hex(randomblob(16))) WHERE SupplierUid IS NULL OR SupplierUid = '';");
        // These indexes are not unique, so the database itself does not reject duplicate
        // identifiers.
        context.Database.ExecuteSqlRaw(
            "CREATE INDEX IF NOT EXISTS IX_Customers_CustomerUid ON Customers (CustomerUid);");
        context.Database.ExecuteSqlRaw(
            "CREATE INDEX IF NOT EXISTS IX_Suppliers_SupplierUid ON Suppliers (SupplierUid);");
        context.Database.ExecuteSqlRaw(@"
            INSERT OR IGNORE INTO SchemaVersions (Version, Date, Description, Checksum)
            VALUES (40, datetime('now'), 'Lot 2 P0 : identifiant stable des clients et fournisseurs pour la synchronisation multi-postes', 'v40');
        ");
    }

    /// <summary>
    /// Adds price grids, loyalty balances, automatic promotions, loyalty transactions and packaging
    /// deposits.
    /// </summary>
    private static void MigrateStep39(AppDbContext context)
    {
        AddColumnIfMissing(context, "Products", "PrixDemiGros", "TEXT NULL");
        AddColumnIfMissing(context, "Products", "PrixGros", "TEXT NULL");
        // The thresholds are TEXT with a default of '0', so existing products start with a zero
        // quantity threshold for both grids.
        AddColumnIfMissing(context, "Products", "SeuilDemiGros", "TEXT NOT NULL DEFAULT '0'");
        AddColumnIfMissing(context, "Products", "SeuilGros", "TEXT NOT NULL DEFAULT '0'");
        // Existing customers get the 'Détail' grid through the column default.
        AddColumnIfMissing(context, "Customers", "TarifGrille", "TEXT NOT NULL DEFAULT 'Détail'");
        AddColumnIfMissing(context, "Customers", "LoyaltyPoints", "TEXT NOT NULL DEFAULT '0'");
        AddColumnIfMissing(context, "Customers", "LoyaltyTotalEarned", "TEXT NOT NULL DEFAULT '0'");
        // When a row gives no quantities, BuyQuantity 3 and FreeQuantity 1 are the defaults. Flags
        // and priority are INTEGER, while amounts and MinQuantity are TEXT.
        context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS PosPromotions (
                Id INTEGER NOT NULL CONSTRAINT PK_PosPromotions PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL,
                Type TEXT NOT NULL,
                Actif INTEGER NOT NULL DEFAULT 1,
                DateDebut TEXT NULL,
                DateFin TEXT NULL,
                ProductId INTEGER NULL,
                Categorie TEXT NULL,
                DiscountPercent TEXT NOT NULL DEFAULT '0',
                DiscountAmount TEXT NOT NULL DEFAULT '0',
                BuyQuantity INTEGER NOT NULL DEFAULT 3,
                FreeQuantity INTEGER NOT NULL DEFAULT 1,
                MinQuantity TEXT NOT NULL DEFAULT '1',
                PromoUnitPrice TEXT NOT NULL DEFAULT '0',
                Priorite INTEGER NOT NULL DEFAULT 0,
                CreatedAt TEXT NOT NULL
            );
        ");
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_PosPromotions_Actif ON PosPromotions (Actif);");
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_PosPromotions_ProductId ON PosPromotions (ProductId);");
        // ON DELETE CASCADE removes a customer's loyalty history with the customer, when foreign
        // keys are enforced.
        context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS LoyaltyTransactions (
                Id INTEGER NOT NULL CONSTRAINT PK_LoyaltyTransactions PRIMARY KEY AUTOINCREMENT,
                CustomerId INTEGER NOT NULL,
                SaleId INTEGER NULL,
                Type TEXT NOT NULL,
                PointsDelta TEXT NOT NULL DEFAULT '0',
                FcfaValue TEXT NOT NULL DEFAULT '0',
                Note TEXT NULL,
                CreatedAt TEXT NOT NULL,
                CONSTRAINT FK_LoyaltyTransactions_Customers_CustomerId FOREIGN KEY (CustomerId) REFERENCES Customers (Id) ON DELETE CASCADE
            );
        ");
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_LoyaltyTransactions_CustomerId ON LoyaltyTransactions (CustomerId);");
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_LoyaltyTransactions_CreatedAt ON LoyaltyTransactions (CreatedAt);");
        // ON DELETE SET NULL keeps deposits after their customer is deleted. CustomerName still
        // holds a label, with 'Client comptant' as the default.
        context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS PackagingDeposits (
                Id INTEGER NOT NULL CONSTRAINT PK_PackagingDeposits PRIMARY KEY AUTOINCREMENT,
                CustomerId INTEGER NULL,
                CustomerName TEXT NOT NULL DEFAULT 'Client comptant',
                SaleId INTEGER NULL,
                CashSessionId INTEGER NULL,
                ItemLabel TEXT NOT NULL DEFAULT '',
                Quantity INTEGER NOT NULL DEFAULT 0,
                UnitDeposit TEXT NOT NULL DEFAULT '0',
                TotalAmount TEXT NOT NULL DEFAULT '0',
                Type TEXT NOT NULL DEFAULT 'Consignation',
                CreatedAt TEXT NOT NULL,
                CONSTRAINT FK_PackagingDeposits_Customers_CustomerId FOREIGN KEY (CustomerId) REFERENCES Customers (Id) ON DELETE SET NULL
            );
        ");
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_PackagingDeposits_CustomerId ON PackagingDeposits (CustomerId);");
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_PackagingDeposits_CashSessionId ON PackagingDeposits (CashSessionId);");
        context.Database.ExecuteSqlRaw(@"
            INSERT OR IGNORE INTO SchemaVersions (Version, Date, Description, Checksum)
            VALUES (39, datetime('now'), 'Étape 39 : grilles tarifaires, promotions automatiques, fidélité téléphone, consignes emballages 4194, ticket cadeau et multi-devises', 'v39');
        ");
    }

    /// <summary>
    /// Aligne la colonne <c>DecimalesQuantite</c> des articles sur le référentiel des unités
    /// de mesure (<c>ProductUnits</c>). Chaque article reçoit le nombre de décimales de son
    /// unité de mesure (aucune si l'unité est inconnue ou n'autorise pas les décimales), ou
    /// aucune décimale s'il est suivi par numéro de série (<c>TracksSerialNumbers</c>).
    /// </summary>
    public static void ApplyUnitDecimals(AppDbContext context)
    {
        // When the count of ProductUnits tables is zero, the method returns without changing
        // anything. This keeps it usable on databases that do not have the unit catalogue yet.
        if (ScalarLong(context, "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'ProductUnits'") == 0)
        {
            return;
        }

        // The method reuses the context's own connection and opens it only if it is not already
        // open. It does not close it afterwards.
        var connection = context.Database.GetDbConnection();
        if (connection.State != System.Data.ConnectionState.Open)
        {
            connection.Open();
        }

        // Maps each unit NameKey to the number of decimals it allows, from 0 to 3. If a NameKey
        // appears more than once, the last row read wins.
        var decimalesParUnite = new Dictionary<string, int>();
        using (var command = connection.CreateCommand())
        {
            // Attaches the context's current transaction, if there is one, so the read runs inside
            // it. When no transaction is open, this is null.
            command.Transaction = context.Database.CurrentTransaction?.GetDbTransaction();
            command.CommandText = "SELECT NameKey, AllowsDecimals, Decimals FROM ProductUnits";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Units with a NULL NameKey cannot be looked up, so they are skipped.
                if (reader.IsDBNull(0))
                {
                    continue;
                }

                // A NULL or 0 AllowsDecimals counts as not allowing decimals.
                var autoriseDecimales = !reader.IsDBNull(1) && reader.GetInt64(1) != 0;
                var decimales = reader.IsDBNull(2) ? 0 : (int)reader.GetInt64(2);
                // A unit that allows decimals gets Decimals clamped to 0 to 3, so 5 becomes 3 and
                // -1 becomes 0. A unit that does not allow decimals gets 0, whatever its Decimals
                // value.
                decimalesParUnite[reader.GetString(0)] = autoriseDecimales
                    ? Math.Clamp(decimales, 0, 3)
                    : 0;
            }
        }

        // The distinct units are read into a list, and that reader is closed before any update
        // runs on the same connection.
        var unitesEnUsage = new List<string>();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = context.Database.CurrentTransaction?.GetDbTransaction();
            command.CommandText = "SELECT DISTINCT UniteMesure FROM Products WHERE UniteMesure IS NOT NULL";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                unitesEnUsage.Add(reader.GetString(0));
            }
        }

        foreach (var unite in unitesEnUsage)
        {
            // Only the product's unit is normalized before the lookup, while NameKey is used as
            // stored. A match therefore needs NameKey to already be in normalized form, and an
            // unmatched unit gets 0.
            var decimales = decimalesParUnite.TryGetValue(ProductCategory.Normalize(unite), out var valeur)
                ? valeur
                : 0;
            // The values are passed as parameters. The WHERE clause compares against the raw
            // UniteMesure text, so every product with that exact value is updated, and products
            // with a NULL unit are left alone. Serial-tracked products are forced to 0 decimals.
            context.Database.ExecuteSqlRaw(
                "UPDATE Products SET DecimalesQuantite = CASE WHEN TracksSerialNumbers = 1 THEN 0 ELSE {0} END WHERE UniteMesure = {1}",
                decimales,
                unite);
        }
    }

    /// <summary>
    /// Adds an active system account with the given number, unless an account with that Numero
    /// already exists. If one exists, nothing is changed, including its label, class or type.
    /// </summary>
    private static void EnsureAccountExists(AppDbContext context, string numero, string libelle, int classe, string sensNormal, string type)
    {
        if (context.Accounts.Any(a => a.Numero == numero))
            return;
        context.Accounts.Add(new Account
        {
            Numero = numero,
            Libelle = libelle,
            Classe = classe,
            SensNormal = sensNormal,
            Type = type,
            Actif = true,
            EstSysteme = true
        });
        // SaveChanges runs right away, so the account is written before the method returns. Any
        // other pending changes tracked by the context are saved along with it.
        context.SaveChanges();
    }
}
