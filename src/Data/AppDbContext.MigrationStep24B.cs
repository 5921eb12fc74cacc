/*
 * Adds product attributes and variants to the SQLite schema of AppDbContext and records that
 * change as schema version 25. MigrateStep24B first calls AddVariantColumns, then creates the five
 * new tables and their indexes with IF NOT EXISTS. The first time it runs, meaning no version-25
 * row exists yet, it creates a default variant for each product, links every history line to it,
 * and stops with an exception if a line or a default variant does not check out. Only then is the
 * version row written, so a run that throws is treated as a first run again next time. The file
 * also holds fixed lists read elsewhere in the partial class: legacy category names, trigger
 * names, the step-21B index statements, a thread-safe set of declared (table, column) pairs, and a
 * small row type.
 */
using System;
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;

namespace Mon_Gestionnaire_Pro.Data;

public partial class AppDbContext : DbContext
{
    // Tables d'historique portant un VariantId
    public static readonly string[] VariantLineTables =
    {
        "StockMovements", "SerialNumbers", "SaleLines", "PurchaseLines", "CreditNoteLines",
        "SupplierReturnLines", "ScrapRecords", "StockAdjustments", "InventoryCountLines",
        "InventoryCountSerials"
    };

    /// <summary>
    /// Migration additive 24B vers le schéma v25 (attributs, variantes, historique de stock et de
    /// ventes rattaché à la variante par défaut de chaque article). Elle est idempotente quand la
    /// version v25 est déjà enregistrée et refuse de continuer si une ligne d'historique reste sans
    /// variante ou si une variante par défaut ne reflète pas son article.
    /// </summary>
    private static void MigrateStep24B(AppDbContext context)
    {
        // Runs before everything else so its columns exist first. The back-fill below writes
        // VariantId on every table in VariantLineTables and the drift check reads
        // Products.HasVariants, and this method creates neither column.
        AddVariantColumns(context);

        // Every CREATE uses IF NOT EXISTS, so running the step again after a partial or completed
        // run only skips the objects that already exist.
        context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS ProductAttributes (
                Id INTEGER NOT NULL CONSTRAINT PK_ProductAttributes PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL,
                NameKey TEXT NOT NULL,
                SortOrder INTEGER NOT NULL DEFAULT 0,
                IsArchived INTEGER NOT NULL DEFAULT 0,
                DateCreation TEXT NOT NULL
            );");
        // NameKey is unique across all attributes, so two attributes cannot share a key even if
        // their display Name differs.
        context.Database.ExecuteSqlRaw("CREATE UNIQUE INDEX IF NOT EXISTS IX_ProductAttributes_NameKey ON ProductAttributes (NameKey);");
        // With SQLite foreign-key enforcement on, ON DELETE RESTRICT stops an attribute from being
        // deleted while any value still references it.
        context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS ProductAttributeValues (
                Id INTEGER NOT NULL CONSTRAINT PK_ProductAttributeValues PRIMARY KEY AUTOINCREMENT,
                AttributeId INTEGER NOT NULL,
                Name TEXT NOT NULL,
                NameKey TEXT NOT NULL,
                ColorHex TEXT NULL,
                SortOrder INTEGER NOT NULL DEFAULT 0,
                IsArchived INTEGER NOT NULL DEFAULT 0,
                CONSTRAINT FK_ProductAttributeValues_ProductAttributes_AttributeId FOREIGN KEY (AttributeId) REFERENCES ProductAttributes (Id) ON DELETE RESTRICT
            );");
        // Uniqueness is per attribute: the same NameKey may appear under two different attributes
        // but only once within one.
        context.Database.ExecuteSqlRaw("CREATE UNIQUE INDEX IF NOT EXISTS IX_ProductAttributeValues_AttributeId_NameKey ON ProductAttributeValues (AttributeId, NameKey);");
        // Deleting a product cascades to its attribute links, while an attribute still linked to a
        // product cannot be deleted.
        context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS ProductAttributeLinks (
                Id INTEGER NOT NULL CONSTRAINT PK_ProductAttributeLinks PRIMARY KEY AUTOINCREMENT,
                ProductId INTEGER NOT NULL,
                AttributeId INTEGER NOT NULL,
                Position INTEGER NOT NULL DEFAULT 0,
                CONSTRAINT FK_ProductAttributeLinks_Products_ProductId FOREIGN KEY (ProductId) REFERENCES Products (Id) ON DELETE CASCADE,
                CONSTRAINT FK_ProductAttributeLinks_ProductAttributes_AttributeId FOREIGN KEY (AttributeId) REFERENCES ProductAttributes (Id) ON DELETE RESTRICT
            );");
        // Allows at most one link for each product and attribute pair.
        context.Database.ExecuteSqlRaw("CREATE UNIQUE INDEX IF NOT EXISTS IX_ProductAttributeLinks_ProductId_AttributeId ON ProductAttributeLinks (ProductId, AttributeId);");
        // Price and StockMinimum are nullable here. The default-variant insert below sets both to
        // NULL, while PrixAchat, Quantity and StockDefectueux are copied from the product.
        context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS ProductVariants (
                Id INTEGER NOT NULL CONSTRAINT PK_ProductVariants PRIMARY KEY AUTOINCREMENT,
                ProductId INTEGER NOT NULL,
                Reference TEXT NOT NULL,
                CodeBarre TEXT NULL,
                Libelle TEXT NOT NULL DEFAULT '',
                PrixAchat TEXT NOT NULL DEFAULT '0',
                Price TEXT NULL,
                StockMinimum INTEGER NULL,
                Quantity INTEGER NOT NULL DEFAULT 0,
                StockDefectueux INTEGER NOT NULL DEFAULT 0,
                ImagePath TEXT NULL,
                IsArchived INTEGER NOT NULL DEFAULT 0,
                IsDefault INTEGER NOT NULL DEFAULT 0,
                SortOrder INTEGER NOT NULL DEFAULT 0,
                DateCreation TEXT NOT NULL,
                DateModification TEXT NOT NULL,
                CONSTRAINT FK_ProductVariants_Products_ProductId FOREIGN KEY (ProductId) REFERENCES Products (Id) ON DELETE CASCADE
            );");
        // These indexes are not unique, so a variant can reuse its product's Reference or
        // CodeBarre; the default variants created below do exactly that.
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_ProductVariants_ProductId ON ProductVariants (ProductId);");
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_ProductVariants_Reference ON ProductVariants (Reference);");
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_ProductVariants_CodeBarre ON ProductVariants (CodeBarre);");
        // The composite primary key lets a variant hold a given attribute value only once.
        context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS ProductVariantValues (
                VariantId INTEGER NOT NULL,
                AttributeValueId INTEGER NOT NULL,
                CONSTRAINT PK_ProductVariantValues PRIMARY KEY (VariantId, AttributeValueId),
                CONSTRAINT FK_ProductVariantValues_ProductVariants_VariantId FOREIGN KEY (VariantId) REFERENCES ProductVariants (Id) ON DELETE CASCADE,
                CONSTRAINT FK_ProductVariantValues_ProductAttributeValues_AttributeValueId FOREIGN KEY (AttributeValueId) REFERENCES ProductAttributeValues (Id) ON DELETE RESTRICT
            );");
        // The primary key starts with VariantId and cannot serve lookups by AttributeValueId
        // alone, so this separate index covers them.
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_ProductVariantValues_AttributeValueId ON ProductVariantValues (AttributeValueId);");

        // Reads whether version 25 is already recorded; that row is written only at the end of
        // this method.
        bool firstApplication = ScalarLong(context, "SELECT COUNT(*) FROM SchemaVersions WHERE Version = 25") == 0;
        // NOT EXISTS skips products that already have any variant, so a rerun creates no
        // duplicates. For example, a product with Quantity 12 and StockDefectueux 1 gets one
        // variant with IsDefault 1, an empty Libelle and those same two numbers.
        if (firstApplication)
        {
            // Base existante : une variante par défaut par article-racine, stock et stock
            // défectueux reportés, historique rattaché à la variante.
            context.Database.ExecuteSqlRaw(@"
            INSERT INTO ProductVariants (ProductId, Reference, CodeBarre, Libelle, PrixAchat, Price, StockMinimum, Quantity, StockDefectueux,
                                         ImagePath, IsArchived, IsDefault, SortOrder, DateCreation, DateModification)
            SELECT p.Id, p.Reference, p.CodeBarre, '', p.PrixAchat, NULL, NULL, p.Quantity, p.StockDefectueux,
                   NULL, 0, 1, 0, p.DateCreation, p.DateModification
            FROM Products p
            WHERE NOT EXISTS (SELECT 1 FROM ProductVariants v WHERE v.ProductId = p.Id)");
            // Only lines whose VariantId is still NULL are touched, so lines already assigned keep
            // their variant.
            foreach (string table in VariantLineTables)
            {
                // The correlated subquery picks the product's variant with IsDefault = 1. If there
                // is none, for example because the product already had variants before this step,
                // VariantId stays NULL.
                context.Database.ExecuteSqlRaw($@"
                UPDATE {table} SET VariantId = (SELECT v.Id FROM ProductVariants v WHERE v.ProductId = {table}.ProductId AND v.IsDefault = 1)
                WHERE VariantId IS NULL");
                // Counts only NULL lines whose ProductId still exists in Products, so lines of
                // deleted products do not block the step. For example, three NULL lines with one
                // pointing at a missing product give 2.
                long unassigned = ScalarLong(context,
                    $"SELECT COUNT(*) FROM {table} t WHERE t.VariantId IS NULL AND EXISTS (SELECT 1 FROM Products p WHERE p.Id = t.ProductId)");
                if (unassigned > 0)
                {
                    // Aborts the whole step on the first table with unassigned lines, before the
                    // version row is written.
                    throw new InvalidOperationException(
                        $"Migration des variantes interrompue : {unassigned} ligne(s) de {table} sans variante. Rien n'a été modifié.");
                }
            }
        }

        // Runs on every call, not only on the first, and creates names such as
        // IX_SaleLines_VariantId.
        foreach (string table in VariantLineTables)
        {
            context.Database.ExecuteSqlRaw($"CREATE INDEX IF NOT EXISTS IX_{table}_VariantId ON {table} (VariantId);");
        }

        if (firstApplication)
        {
            // Checks only products with HasVariants = 0, whose default variant must match them
            // exactly. If either side is NULL, <> yields NULL and that row is not counted.
            long drift = ScalarLong(context, @"
            SELECT COUNT(*) FROM Products p JOIN ProductVariants v ON v.ProductId = p.Id AND v.IsDefault = 1
            WHERE p.HasVariants = 0 AND (v.Quantity <> p.Quantity OR v.PrixAchat <> p.PrixAchat OR v.StockDefectueux <> p.StockDefectueux)");
            if (drift > 0)
            {
                // Throwing here also leaves version 25 unrecorded, so the next run repeats the
                // first-run checks.
                throw new InvalidOperationException(
                    $"Migration des variantes interrompue : {drift} variante(s) par défaut ne reflètent pas leur article. Rien n'a été modifié.");
            }
        }

        // Marquer v25 (idempotent : ignoré si déjà présent)
        context.Database.ExecuteSqlRaw(@"
            INSERT OR IGNORE INTO SchemaVersions (Version, Date, Description, Checksum)
            VALUES (25, datetime('now'), 'Étape 24B : variantes d''articles (attributs, variantes, historique rattaché à la variante par défaut)', 'v25');
        ");
    }

    // Catégories historiques par défaut.
    public static readonly string[] LegacyCategories =
    {
        "Ordinateurs",
        "Imprimantes & Scanners",
        "Accessoires & Périphériques",
        "Réseaux & Télécoms",
        "Sécurité & Onduleurs",
        "Consommables & Cartouches",
        "Logiciels & Licences",
        "Composants & Pièces",
        "Mobilier & Fournitures"
    };

    /// <summary>
    /// Fixed list of eleven trigger names. readonly fixes only the array reference, so its elements
    /// could still be reassigned.
    /// </summary>
    private static readonly string[] FiscalTriggerNames =
    {
        "TR_Prevent_Delete_Validated_Sale",
        "TR_Prevent_Delete_Validated_InvoiceDocument",
        "TR_Prevent_Delete_CreditNote",
        "TR_Prevent_Update_Validated_Sale_Amounts",
        "TR_Prevent_Update_Validated_SaleLine_Amounts",
        "TR_Closed_JournalEntry_Insert",
        "TR_Closed_JournalEntry_Update",
        "TR_Closed_JournalEntry_Delete",
        "TR_Closed_JournalLine_Insert",
        "TR_Closed_JournalLine_Update",
        "TR_Closed_JournalLine_Delete"
    };

    /// <summary>
    /// Triggers protégeant la table StockMovements contre la suppression et la modification.
    /// </summary>
    private static readonly string[] StockMovementTriggerNames =
    {
        "TR_Protect_StockMovement_Delete",
        "TR_Protect_StockMovement_Update"
    };

    /// <summary>
    /// Index de l'étape 21B : tri et recherche sur articles, clients, ventes, achats, journal,
    /// mouvements de stock et paiements, avec retrait de l'index redondant des ventes (Statut,
    /// DateVente). Idempotents.
    /// </summary>
    public static readonly string[] Step21BIndexes =
    {
        "CREATE INDEX IF NOT EXISTS IX_Products_Reference ON Products (Reference);",
        "CREATE INDEX IF NOT EXISTS IX_Products_CodeBarre ON Products (CodeBarre);",
        "CREATE INDEX IF NOT EXISTS IX_Products_Categorie ON Products (Categorie);",
        "CREATE INDEX IF NOT EXISTS IX_Products_IsArchived_Name ON Products (IsArchived, Name COLLATE NOCASE);",
        "CREATE INDEX IF NOT EXISTS IX_Customers_Nom ON Customers (Nom COLLATE NOCASE);",
        "CREATE INDEX IF NOT EXISTS IX_Customers_Telephone ON Customers (Telephone);",
        "CREATE INDEX IF NOT EXISTS IX_Sales_Numero ON Sales (Numero);",
        "DROP INDEX IF EXISTS IX_Sales_Statut_DateVente;",
        "CREATE INDEX IF NOT EXISTS IX_JournalEntries_JournalCode_Date ON JournalEntries (JournalCode, Date);",
        "CREATE INDEX IF NOT EXISTS IX_PurchaseOrders_Numero ON PurchaseOrders (Numero);",
        "CREATE INDEX IF NOT EXISTS IX_PurchaseOrders_Statut ON PurchaseOrders (Statut);",
        "CREATE INDEX IF NOT EXISTS IX_StockMovements_Flux ON StockMovements (ProductId, DateMouvement, MotifCode, Variation);",
        "CREATE INDEX IF NOT EXISTS IX_Payments_UserId_Date ON Payments (UserId, Date);",
        "CREATE INDEX IF NOT EXISTS IX_JournalLines_Account_Amounts ON JournalLines (AccountId, EntryId, Debit, Credit);",
        "CREATE INDEX IF NOT EXISTS IX_Sales_Receivables ON Sales (Statut, DateVente, Total, MontantPaye);",
        "CREATE INDEX IF NOT EXISTS IX_Sales_CustomerTotals ON Sales (CustomerId, Statut, DateVente, Total, MontantPaye);"
    };

    /// <summary>
    /// Colonnes (table, colonne) déclarées par les migrations additives.
    /// </summary>
    public static readonly ConcurrentDictionary<(string Table, string Column), byte> DeclaredColumns = new();

    /// <summary>
    /// Row shape with only an Id and a Categorie text, both settable.
    /// </summary>
    private sealed class ProductCategoryRow
    {
        public int Id { get; set; }

        public string Categorie { get; set; }
    }
}
