/*
 * Extends the SQLite schema in three additive steps: lot and expiry tracking for products,
 * miscellaneous accounting operations with their natures, lines, attachments and recurrences, and
 * a cloud-sync outbox with its state table. Each step sends raw DDL through context.Database and
 * uses IF NOT EXISTS, so running it again leaves existing tables and indexes as they are. Columns
 * on tables that already exist are added through AddColumnIfMissing. Each step then records its
 * SchemaVersions row with INSERT OR IGNORE, as versions 27, 28 and 29 for steps 24D, 27 and 29B.
 * MigrateStep27 is the only step that reads the database before writing to it.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Data;

public partial class AppDbContext : DbContext
{
    /// <summary>
    /// Étape 24D — migration additive : colonnes de suivi en table Products + 3 nouvelles tables de lots.
    /// </summary>
    private static void MigrateStep24D(AppDbContext context)
    {
        // 1) Colonnes additives sur Products.
        AddColumnIfMissing(context, "Products", "TracksLots", "INTEGER NOT NULL DEFAULT 0");
        // Existing Products rows receive the defaults: TracksLots becomes 0 and ExpiryAlertDays
        // becomes NULL. SQLite only accepts ADD COLUMN ... NOT NULL when a non-null default is
        // given, which is why TracksLots declares DEFAULT 0.
        AddColumnIfMissing(context, "Products", "ExpiryAlertDays", "INTEGER NULL");

        // 2) Tables de lots.
        context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS ProductLots (
                Id INTEGER NOT NULL CONSTRAINT PK_ProductLots PRIMARY KEY AUTOINCREMENT,
                ProductId INTEGER NOT NULL,
                VariantId INTEGER NOT NULL,
                Numero TEXT NOT NULL,
                NumeroKey TEXT NOT NULL,
                DateExpiration TEXT NULL,
                DateFabrication TEXT NULL,
                IsDateUnknown INTEGER NOT NULL DEFAULT 0,
                DateReception TEXT NOT NULL,
                Quantity INTEGER NOT NULL DEFAULT 0,
                DateCreation TEXT NOT NULL,
                CONSTRAINT FK_ProductLots_Products_ProductId FOREIGN KEY (ProductId) REFERENCES Products (Id) ON DELETE CASCADE,
                CONSTRAINT FK_ProductLots_ProductVariants_VariantId FOREIGN KEY (VariantId) REFERENCES ProductVariants (Id) ON DELETE CASCADE
            );");
        // Uniqueness is on NumeroKey, not on Numero. The same key may appear on different variants
        // but only once per variant, so two lots with different Numero text but the same NumeroKey
        // on one variant cannot both be stored.
        context.Database.ExecuteSqlRaw("CREATE UNIQUE INDEX IF NOT EXISTS IX_ProductLots_VariantId_NumeroKey ON ProductLots (VariantId, NumeroKey);");
        // A plain index on ProductId for lookups of all lots of a product across its variants. The
        // unique index above starts with VariantId, so it cannot serve these queries.
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_ProductLots_ProductId ON ProductLots (ProductId);");
        // A separate NumeroKey index serves searches by lot key across all variants. The composite
        // index cannot, because its leading column is VariantId.
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_ProductLots_NumeroKey ON ProductLots (NumeroKey);");
        // DateExpiration is stored as TEXT. This index therefore orders by string comparison,
        // which only matches date order if every row is written in the same sortable format.
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_ProductLots_DateExpiration ON ProductLots (DateExpiration);");

        // Allocates quantities of a stock movement to individual lots. Deleting a movement or a
        // lot removes its allocation rows. Deleting a sale line keeps the allocation and only sets
        // SaleLineId to NULL. These ON DELETE actions apply only while SQLite foreign-key
        // enforcement is on.
        context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS StockMovementLots (
                Id INTEGER NOT NULL CONSTRAINT PK_StockMovementLots PRIMARY KEY AUTOINCREMENT,
                StockMovementId INTEGER NOT NULL,
                LotId INTEGER NOT NULL,
                Quantity INTEGER NOT NULL,
                SaleLineId INTEGER NULL,
                CONSTRAINT FK_StockMovementLots_StockMovements_StockMovementId FOREIGN KEY (StockMovementId) REFERENCES StockMovements (Id) ON DELETE CASCADE,
                CONSTRAINT FK_StockMovementLots_ProductLots_LotId FOREIGN KEY (LotId) REFERENCES ProductLots (Id) ON DELETE CASCADE,
                CONSTRAINT FK_StockMovementLots_SaleLines_SaleLineId FOREIGN KEY (SaleLineId) REFERENCES SaleLines (Id) ON DELETE SET NULL
            );");
        // Indexes each foreign-key column of StockMovementLots. This is so that the cascades and
        // lookups from movements, lots and sale lines do not scan the whole table.
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_StockMovementLots_StockMovementId ON StockMovementLots (StockMovementId);");
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_StockMovementLots_LotId ON StockMovementLots (LotId);");
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_StockMovementLots_SaleLineId ON StockMovementLots (SaleLineId);");

        // LotId is nullable here, so a count row can exist without a linked ProductLots row. That
        // is why Numero and DateExpiration are kept on the row itself. When a linked lot is
        // deleted, its count rows are deleted with it.
        context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS InventoryCountLots (
                Id INTEGER NOT NULL CONSTRAINT PK_InventoryCountLots PRIMARY KEY AUTOINCREMENT,
                CountLineId INTEGER NOT NULL,
                LotId INTEGER NULL,
                Numero TEXT NOT NULL,
                DateExpiration TEXT NULL,
                StockTheorique INTEGER NOT NULL DEFAULT 0,
                QuantiteComptee INTEGER NULL,
                CONSTRAINT FK_InventoryCountLots_InventoryCountLines_CountLineId FOREIGN KEY (CountLineId) REFERENCES InventoryCountLines (Id) ON DELETE CASCADE,
                CONSTRAINT FK_InventoryCountLots_ProductLots_LotId FOREIGN KEY (LotId) REFERENCES ProductLots (Id) ON DELETE CASCADE
            );");
        // Index on CountLineId, used by the cascade from InventoryCountLines and by reads of one
        // count line's lots.
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_InventoryCountLots_CountLineId ON InventoryCountLots (CountLineId);");
        // Index on LotId, used by the cascade from ProductLots.
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_InventoryCountLots_LotId ON InventoryCountLots (LotId);");

        // 3) Version schéma.
        context.Database.ExecuteSqlRaw(@"
            INSERT OR IGNORE INTO SchemaVersions (Version, Date, Description, Checksum)
            VALUES (27, datetime('now'), 'Étape 24D : lots et dates de péremption (suivi désactivé sur tous les articles existants)', 'v27');
        ");
    }

    /// <summary>
    /// Étape 27 — migration additive : integration des operations diverses a
    /// la comptabilite (depenses, recettes, virements internes, écritures
    /// manuelles) + natures personnalisables + pieces jointes + recurrences.
    /// </summary>
    private static void MigrateStep27(AppDbContext context)
    {
        // 1 - Detecter si la migration est deja appliquee (version 28 absente :
        // premiere installation de l'etape 27).
        bool freshSchema = true;
        // freshSchema starts as true. If the query below throws, the exception is only logged and
        // the step carries on as a first installation, so the Users update further down still
        // runs.
        try
        {
            // This check must run before the version 28 row is inserted at the end of this method.
            // Moved after that insert, it would always find the row and the one-time update would
            // never run.
            freshSchema = !context.SchemaVersions.AsNoTracking().Any(v => v.Version == 28);
        }
        catch (Exception ex)
        {
            // The failure is logged and not rethrown, so a failed version check never stops the
            // rest of the migration.
            Services.LoggerService.LogException(ex, "AppDbContext.MigrateStep27 - version");
        }

        // 2 - OperationNatures : natures de depenses/recettes/virements/ecritures.
        context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS OperationNatures (
                Id INTEGER NOT NULL CONSTRAINT PK_OperationNatures PRIMARY KEY AUTOINCREMENT,
                Libelle TEXT NOT NULL COLLATE NOCASE,
                Kind TEXT NOT NULL,
                AccountId INTEGER NOT NULL,
                TvaParDefaut INTEGER NOT NULL DEFAULT 1,
                Actif INTEGER NOT NULL DEFAULT 1,
                Ordre INTEGER NOT NULL DEFAULT 0,
                LegacyCategoryId INTEGER NULL,
                CompteAVerifier INTEGER NOT NULL DEFAULT 0,
                CONSTRAINT FK_OperationNatures_Accounts_AccountId FOREIGN KEY (AccountId) REFERENCES Accounts (Id) ON DELETE RESTRICT
            );");
        // Libelle is declared COLLATE NOCASE, and the index uses that collation. Within one Kind,
        // "Loyer" and "LOYER" therefore clash. SQLite's NOCASE folds only ASCII letters, so labels
        // that differ only in the case of accented letters can coexist.
        context.Database.ExecuteSqlRaw("CREATE UNIQUE INDEX IF NOT EXISTS IX_OperationNatures_Kind_Libelle ON OperationNatures (Kind, Libelle);");
        // AccountId is ON DELETE RESTRICT, so an account cannot be deleted while a nature still
        // points to it. This index keeps that check from scanning the table.
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_OperationNatures_AccountId ON OperationNatures (AccountId);");

        // 3 - MiscOperations : entete des operations diverses.
        context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS MiscOperations (
                Id INTEGER NOT NULL CONSTRAINT PK_MiscOperations PRIMARY KEY AUTOINCREMENT,
                Numero TEXT NULL,
                Type TEXT NOT NULL,
                Statut TEXT NOT NULL,
                Date TEXT NOT NULL,
                Libelle TEXT NOT NULL,
                Description TEXT NULL,
                ReferencePiece TEXT NULL,
                NatureId INTEGER NULL,
                AccountId INTEGER NULL,
                MontantTTC TEXT NOT NULL DEFAULT '0',
                TauxTVA TEXT NOT NULL DEFAULT '0',
                Exonere INTEGER NOT NULL DEFAULT 0,
                TvaApplicable INTEGER NOT NULL DEFAULT 0,
                MontantHT TEXT NOT NULL DEFAULT '0',
                MontantTVA TEXT NOT NULL DEFAULT '0',
                ModePaiement TEXT NULL,
                TreasuryAccountId INTEGER NULL,
                DestinationAccountId INTEGER NULL,
                ReferencePaiement TEXT NULL,
                DateEcheance TEXT NULL,
                TiersType TEXT NULL,
                TiersId INTEGER NULL,
                TiersNom TEXT NULL,
                JournalEntryId INTEGER NULL,
                SecondJournalEntryId INTEGER NULL,
                ReversalEntryId INTEGER NULL,
                SecondReversalEntryId INTEGER NULL,
                MotifAnnulation TEXT NULL,
                DateAnnulation TEXT NULL,
                AnnuleParUserId INTEGER NULL,
                CashSessionId INTEGER NULL,
                RecurrenceId INTEGER NULL,
                GenereeParRecurrence INTEGER NOT NULL DEFAULT 0,
                CreeParUserId INTEGER NULL,
                DateCreation TEXT NOT NULL,
                DateModification TEXT NULL,
                ValideParUserId INTEGER NULL,
                DateValidation TEXT NULL,
                CONSTRAINT FK_MiscOperations_OperationNatures_NatureId FOREIGN KEY (NatureId) REFERENCES OperationNatures (Id) ON DELETE RESTRICT,
                CONSTRAINT FK_MiscOperations_Accounts_AccountId FOREIGN KEY (AccountId) REFERENCES Accounts (Id) ON DELETE RESTRICT,
                CONSTRAINT FK_MiscOperations_Accounts_TreasuryAccountId FOREIGN KEY (TreasuryAccountId) REFERENCES Accounts (Id) ON DELETE RESTRICT,
                CONSTRAINT FK_MiscOperations_Accounts_DestinationAccountId FOREIGN KEY (DestinationAccountId) REFERENCES Accounts (Id) ON DELETE RESTRICT
            );");
        // SQLite treats NULLs as distinct in a unique index. Any number of operations can have a
        // NULL Numero, but every non-null Numero must be unique.
        context.Database.ExecuteSqlRaw("CREATE UNIQUE INDEX IF NOT EXISTS IX_MiscOperations_Numero ON MiscOperations (Numero);");
        // Migration additive : bases existantes sans cette colonne
        AddColumnIfMissing(context, "MiscOperations", "DateEcheance", "TEXT NULL");
        // Index on the operation date, for queries that filter or order by date.
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_MiscOperations_Date ON MiscOperations (Date);");
        // Composite index in Type, Statut order. It serves filters on Type alone or on Type with
        // Statut, but not on Statut alone.
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_MiscOperations_Type_Statut ON MiscOperations (Type, Statut);");
        // The following three indexes back the RESTRICT foreign keys on NatureId, AccountId and
        // TreasuryAccountId. Deleting a referenced nature or account then checks for blocking rows
        // without a full scan.
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_MiscOperations_NatureId ON MiscOperations (NatureId);");
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_MiscOperations_AccountId ON MiscOperations (AccountId);");
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_MiscOperations_TreasuryAccountId ON MiscOperations (TreasuryAccountId);");
        // DestinationAccountId also carries a RESTRICT foreign key. Without this index, each
        // delete of an account would scan MiscOperations for it.
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_MiscOperations_DestinationAccountId ON MiscOperations (DestinationAccountId);");

        // 4 - MiscOperationLines : lignes d'ecriture de l'operation.
        context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS MiscOperationLines (
                Id INTEGER NOT NULL CONSTRAINT PK_MiscOperationLines PRIMARY KEY AUTOINCREMENT,
                OperationId INTEGER NOT NULL,
                AccountId INTEGER NOT NULL,
                Libelle TEXT NULL,
                Debit TEXT NOT NULL DEFAULT '0',
                Credit TEXT NOT NULL DEFAULT '0',
                TiersNom TEXT NULL,
                Ordre INTEGER NOT NULL DEFAULT 0,
                CONSTRAINT FK_MiscOperationLines_MiscOperations_OperationId FOREIGN KEY (OperationId) REFERENCES MiscOperations (Id) ON DELETE CASCADE,
                CONSTRAINT FK_MiscOperationLines_Accounts_AccountId FOREIGN KEY (AccountId) REFERENCES Accounts (Id) ON DELETE RESTRICT
            );");
        // Lines are deleted with their operation through ON DELETE CASCADE, and this index serves
        // that cascade and the reading of one operation's lines.
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_MiscOperationLines_OperationId ON MiscOperationLines (OperationId);");
        // Lines reference Accounts with RESTRICT, so an account used on any line cannot be
        // deleted. This index supports that check.
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_MiscOperationLines_AccountId ON MiscOperationLines (AccountId);");

        // 5 - MiscOperationAttachments : pieces jointes liees a l'operation.
        context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS MiscOperationAttachments (
                Id INTEGER NOT NULL CONSTRAINT PK_MiscOperationAttachments PRIMARY KEY AUTOINCREMENT,
                OperationId INTEGER NOT NULL,
                FileName TEXT NOT NULL,
                ContentType TEXT NOT NULL,
                Taille INTEGER NOT NULL DEFAULT 0,
                Data BLOB NOT NULL,
                DateAjout TEXT NOT NULL,
                UserId INTEGER NULL,
                CONSTRAINT FK_MiscOperationAttachments_MiscOperations_OperationId FOREIGN KEY (OperationId) REFERENCES MiscOperations (Id) ON DELETE CASCADE
            );");
        // File contents are stored inline as a BLOB in the database and are removed with their
        // operation by the cascade on OperationId.
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_MiscOperationAttachments_OperationId ON MiscOperationAttachments (OperationId);");

        // 6 - RecurringOperations : modeles d'operations periodiques.
        context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS RecurringOperations (
                Id INTEGER NOT NULL CONSTRAINT PK_RecurringOperations PRIMARY KEY AUTOINCREMENT,
                Type TEXT NOT NULL,
                Libelle TEXT NOT NULL,
                Description TEXT NULL,
                NatureId INTEGER NULL,
                AccountId INTEGER NULL,
                MontantTTC TEXT NOT NULL DEFAULT '0',
                TauxTVA TEXT NOT NULL DEFAULT '0',
                Exonere INTEGER NOT NULL DEFAULT 0,
                TvaApplicable INTEGER NOT NULL DEFAULT 0,
                ModePaiement TEXT NULL,
                TreasuryAccountId INTEGER NULL,
                DestinationAccountId INTEGER NULL,
                TiersType TEXT NULL,
                TiersId INTEGER NULL,
                TiersNom TEXT NULL,
                Frequence TEXT NOT NULL,
                JourDuMois INTEGER NOT NULL DEFAULT 1,
                DateDebut TEXT NOT NULL,
                DateFin TEXT NULL,
                ProchaineEcheance TEXT NOT NULL,
                Actif INTEGER NOT NULL DEFAULT 1,
                DerniereGeneration TEXT NULL,
                CreeParUserId INTEGER NULL,
                DateCreation TEXT NOT NULL,
                CONSTRAINT FK_RecurringOperations_OperationNatures_NatureId FOREIGN KEY (NatureId) REFERENCES OperationNatures (Id) ON DELETE SET NULL,
                CONSTRAINT FK_RecurringOperations_Accounts_TreasuryAccountId FOREIGN KEY (TreasuryAccountId) REFERENCES Accounts (Id) ON DELETE RESTRICT
            );");
        // Unlike MiscOperations, a recurring template's NatureId is ON DELETE SET NULL. Deleting a
        // nature that only templates use clears their nature instead of blocking the delete. Among
        // the account columns, only TreasuryAccountId has a foreign key on this table.
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_RecurringOperations_NatureId ON RecurringOperations (NatureId);");
        // Backs the RESTRICT foreign key on TreasuryAccountId.
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_RecurringOperations_TreasuryAccountId ON RecurringOperations (TreasuryAccountId);");
        // Index on the next due date of each template.
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_RecurringOperations_ProchaineEcheance ON RecurringOperations (ProchaineEcheance);");

        // 7 - Natures par defaut.
        Services.MiscOperations.MiscOperationNatureService.SeedDefaultNatures(context);

        // Premiere installation de l'etape 27 : les administrateurs et
        // comptables recoivent le rappel d'echeances.
        if (freshSchema)
        {
            // This runs only when version 28 was absent before this step. A later run of the
            // migration therefore does not overwrite reminder choices users have changed since. It
            // requires the Users table to already have a NotifyRappelsEcheances column.
            context.Database.ExecuteSqlRaw("UPDATE Users SET NotifyRappelsEcheances = 1 WHERE Role IN ('Administrateur', 'Comptable');");
        }

        // 8 - Mise a jour SchemaVersions
        context.Database.ExecuteSqlRaw(@"
            INSERT OR IGNORE INTO SchemaVersions (Version, Date, Description, Checksum)
            VALUES (28, datetime('now'), 'Étape 27 : opérations diverses (dépenses, recettes, virements internes, écritures manuelles), natures, pièces jointes et récurrences', 'v28');
        ");
    }

    /// <summary>
    /// Étape 29B (boîte d'envoi de la synchronisation cloud + état sync). Strictement additif : 2 nouvelles
    /// tables. Aucune ligne insérée dans cloud_state par cette migration.
    /// </summary>
    private static void MigrateStep29B(AppDbContext context)
    {
        // The id is a TEXT primary key without AUTOINCREMENT, so every row must be inserted with
        // its id already set. attempts starts at 0, and the nullable timestamps stay NULL until
        // the matching stage is reached.
        context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS outbox_events (
                id TEXT NOT NULL CONSTRAINT PK_outbox_events PRIMARY KEY,
                device_id TEXT NULL,
                device_seq INTEGER NOT NULL,
                type TEXT NOT NULL,
                schema_version INTEGER NOT NULL,
                occurred_at TEXT NOT NULL,
                payload TEXT NOT NULL,
                payload_hash TEXT NOT NULL,
                payload_bytes INTEGER NOT NULL,
                status TEXT NOT NULL,
                attempts INTEGER NOT NULL DEFAULT 0,
                last_error TEXT NULL,
                created_at TEXT NOT NULL,
                next_attempt_at TEXT NULL,
                sent_at TEXT NULL,
                acked_at TEXT NULL
            );");
        // Each device may use a given device_seq only once. Because SQLite treats NULLs as
        // distinct here, rows with a NULL device_id never clash on device_seq.
        context.Database.ExecuteSqlRaw("CREATE UNIQUE INDEX IF NOT EXISTS IX_outbox_events_device_seq ON outbox_events (device_id, device_seq);");
        // Leading with status and then device_seq lets a query select the events in one status in
        // device_seq order straight from the index.
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_outbox_events_status ON outbox_events (status, device_seq);");

        // id is an INTEGER PRIMARY KEY without AUTOINCREMENT, so it aliases SQLite's rowid.
        // next_device_seq defaults to 1, and enabled defaults to 0 for a row inserted without
        // those values.
        context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS cloud_state (
                id INTEGER NOT NULL CONSTRAINT PK_cloud_state PRIMARY KEY,
                enabled INTEGER NOT NULL DEFAULT 0,
                device_id TEXT NULL,
                next_device_seq INTEGER NOT NULL DEFAULT 1,
                activated_at TEXT NULL,
                baseline_pending INTEGER NOT NULL DEFAULT 0,
                company_fingerprint TEXT NULL,
                updated_at TEXT NULL
            );");

        // The doubled quote in d''envoi escapes a single quote inside the SQL string literal. A
        // single quote there would end the literal early and make the statement fail.
        context.Database.ExecuteSqlRaw(@"
            INSERT OR IGNORE INTO SchemaVersions (Version, Date, Description, Checksum)
            VALUES (29, datetime('now'), 'Étape 29B : boîte d''envoi du cloud (outbox_events) et état de la synchronisation (cloud_state)', 'v29');
        ");
    }
}
