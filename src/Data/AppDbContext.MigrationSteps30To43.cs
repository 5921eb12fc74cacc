/*
 * Upgrades an SQLite schema for steps 30 to 38 and step 43 with raw SQL; each MigrateStepNN method
 * creates tables, indexes or columns, may backfill data, then records its number in
 * SchemaVersions. Table and index statements use IF NOT EXISTS and version rows use INSERT OR
 * IGNORE, so a step can meet objects it already created. Steps 31 to 36 keep their column work in
 * AddStepNN helpers, which their own MigrateStepNN calls and AddRecentColumns calls as a group
 * without writing any version row. The backfills in steps 30 and 35 run only while their version
 * row is absent, and every step writes that row as its last statement.
 */
using System;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Data
{
    public partial class AppDbContext : DbContext
    {
        /// <summary>
        /// Adds multi-device numbering counters, period closures and origin/author tracing columns,
        /// backfills the new identifiers and creation times on existing rows, then adds unique
        /// indexes and fiscal triggers. The order matters: columns must exist before the backfill
        /// updates them, and the backfill runs before the unique indexes so old rows carry their
        /// own identifiers when the indexes are built.
        /// </summary>
        private static void MigrateStep30(AppDbContext context)
        {
            // One counter row per series, keyed by SeriesKey; LastValue starts at 0 and
            // DeviceCode/Year default to '' and 0, so rows inserted without them still fall into
            // one shared series.
            context.Database.ExecuteSqlRaw("""
            CREATE TABLE IF NOT EXISTS DocumentCounters (
                SeriesKey TEXT NOT NULL CONSTRAINT PK_DocumentCounters PRIMARY KEY,
                Prefix TEXT NOT NULL,
                DocType TEXT NOT NULL,
                DeviceCode TEXT NOT NULL DEFAULT '',
                Year INTEGER NOT NULL DEFAULT 0,
                LastValue INTEGER NOT NULL DEFAULT 0,
                UpdatedAtUtc TEXT NOT NULL
            );
            """);
            // Serves lookups that filter counters by document type, device and year together, in
            // that column order.
            context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_DocumentCounters_DocType_Device_Year ON DocumentCounters (DocType, DeviceCode, Year);");

            // Each closure row stores the date up to which the period is closed, who closed it and
            // from which device, plus counts and an IntegrityHash that default to 0 and '' when
            // not supplied.
            context.Database.ExecuteSqlRaw("""
            CREATE TABLE IF NOT EXISTS PeriodClosures (
                Id INTEGER NOT NULL CONSTRAINT PK_PeriodClosures PRIMARY KEY AUTOINCREMENT,
                ClosedUntilDate TEXT NOT NULL,
                ClosedByUserId INTEGER NOT NULL,
                ClosedByUserName TEXT NOT NULL,
                OriginDeviceCode TEXT NULL,
                OriginDeviceId TEXT NULL,
                OriginDeviceName TEXT NULL,
                ClosedAtUtc TEXT NOT NULL,
                Motif TEXT NULL,
                SalesCount INTEGER NOT NULL DEFAULT 0,
                EntriesCount INTEGER NOT NULL DEFAULT 0,
                IntegrityHash TEXT NOT NULL DEFAULT ''
            );
            """);
            // Indexed on ClosedUntilDate so the latest closure date can be found without scanning
            // the table.
            context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_PeriodClosures_ClosedUntilDate ON PeriodClosures (ClosedUntilDate);");

            // The NOT NULL identifier and timestamp columns take a '' default because SQLite
            // cannot add a NOT NULL column without a default; the guarded block below replaces
            // those '' values on existing rows.
            AddColumnIfMissing(context, "Sales", "SaleUid", "TEXT NOT NULL DEFAULT ''");
            AddColumnIfMissing(context, "Sales", "OriginDeviceCode", "TEXT NULL");
            AddColumnIfMissing(context, "Sales", "OriginDeviceId", "TEXT NULL");
            AddColumnIfMissing(context, "Sales", "OriginDeviceName", "TEXT NULL");
            AddColumnIfMissing(context, "Sales", "CreatedByUserId", "INTEGER NULL");
            AddColumnIfMissing(context, "Sales", "CreatedByUserName", "TEXT NULL");
            AddColumnIfMissing(context, "Sales", "CreatedAtUtc", "TEXT NOT NULL DEFAULT ''");
            AddColumnIfMissing(context, "SalesDocuments", "DocumentUid", "TEXT NOT NULL DEFAULT ''");
            AddColumnIfMissing(context, "SalesDocuments", "OriginDeviceCode", "TEXT NULL");
            AddColumnIfMissing(context, "SalesDocuments", "OriginDeviceId", "TEXT NULL");
            AddColumnIfMissing(context, "SalesDocuments", "OriginDeviceName", "TEXT NULL");
            AddColumnIfMissing(context, "SalesDocuments", "CreatedByUserName", "TEXT NULL");
            AddColumnIfMissing(context, "SalesDocuments", "CreatedAtUtc", "TEXT NOT NULL DEFAULT ''");
            AddColumnIfMissing(context, "CreditNotes", "CreditNoteUid", "TEXT NOT NULL DEFAULT ''");
            AddColumnIfMissing(context, "CreditNotes", "OriginDeviceCode", "TEXT NULL");
            AddColumnIfMissing(context, "CreditNotes", "OriginDeviceId", "TEXT NULL");
            AddColumnIfMissing(context, "CreditNotes", "OriginDeviceName", "TEXT NULL");
            AddColumnIfMissing(context, "CreditNotes", "CreatedByUserName", "TEXT NULL");
            AddColumnIfMissing(context, "CreditNotes", "CreatedAtUtc", "TEXT NOT NULL DEFAULT ''");
            AddColumnIfMissing(context, "JournalEntries", "OriginDeviceCode", "TEXT NULL");
            AddColumnIfMissing(context, "JournalEntries", "OriginDeviceId", "TEXT NULL");
            AddColumnIfMissing(context, "JournalEntries", "OriginDeviceName", "TEXT NULL");
            AddColumnIfMissing(context, "JournalEntries", "CreatedByUserName", "TEXT NULL");
            AddColumnIfMissing(context, "JournalEntries", "CreatedAtUtc", "TEXT NOT NULL DEFAULT ''");

            // Runs only while version 30 is not yet recorded; since the version row is inserted at
            // the end of this method, a finished step never repeats the backfill, and a rerun
            // after a failure only touches rows whose values are still NULL or ''.
            if (ScalarLong(context, "SELECT COUNT(*) FROM SchemaVersions WHERE Version = 30") == 0)
            {
                // Builds a random UUID-shaped string in SQL: 8, 4, 4, 4 and 12 hex digits joined
                // by hyphens, with the third group forced to start with '4' and the fourth with
                // one of 8, 9, a or b, all lower-cased; randomblob is evaluated per row, so each
                // sale gets its own value.
                context.Database.ExecuteSqlRaw("UPDATE Sales SET SaleUid = lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-4' || substr(hex(randomblob(2)),2) || '-' || substr('89ab', abs(random()) % 4 + 1, 1) || substr(hex(randomblob(2)),2) || '-' || hex(randomblob(6))) WHERE SaleUid IS NULL OR SaleUid = '';");
                // NULLIF turns an empty DateVente into NULL so COALESCE falls back to
                // datetime('now'); for example a sale with DateVente '' gets the current UTC time,
                // while one with a date keeps that date as CreatedAtUtc.
                context.Database.ExecuteSqlRaw("UPDATE Sales SET CreatedAtUtc = COALESCE(NULLIF(DateVente, ''), datetime('now')) WHERE CreatedAtUtc IS NULL OR CreatedAtUtc = '';");
                // Copies the seller as creator only where no creator is set yet, so existing
                // CreatedByUserId values are kept.
                context.Database.ExecuteSqlRaw("UPDATE Sales SET CreatedByUserId = VendeurId WHERE CreatedByUserId IS NULL AND VendeurId IS NOT NULL;");
                context.Database.ExecuteSqlRaw("UPDATE SalesDocuments SET DocumentUid = lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-4' || substr(hex(randomblob(2)),2) || '-' || substr('89ab', abs(random()) % 4 + 1, 1) || substr(hex(randomblob(2)),2) || '-' || hex(randomblob(6))) WHERE DocumentUid IS NULL OR DocumentUid = '';");
                context.Database.ExecuteSqlRaw("UPDATE SalesDocuments SET CreatedAtUtc = COALESCE(NULLIF(DateCreation, ''), datetime('now')) WHERE CreatedAtUtc IS NULL OR CreatedAtUtc = '';");
                context.Database.ExecuteSqlRaw("UPDATE CreditNotes SET CreditNoteUid = lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-4' || substr(hex(randomblob(2)),2) || '-' || substr('89ab', abs(random()) % 4 + 1, 1) || substr(hex(randomblob(2)),2) || '-' || hex(randomblob(6))) WHERE CreditNoteUid IS NULL OR CreditNoteUid = '';");
                context.Database.ExecuteSqlRaw("UPDATE CreditNotes SET CreatedAtUtc = COALESCE(NULLIF(Date, ''), datetime('now')) WHERE CreatedAtUtc IS NULL OR CreatedAtUtc = '';");
                context.Database.ExecuteSqlRaw("UPDATE JournalEntries SET CreatedAtUtc = COALESCE(NULLIF(DateCreation, ''), datetime('now')) WHERE CreatedAtUtc IS NULL OR CreatedAtUtc = '';");
            }

            // The partial WHERE clause leaves rows still holding '' out of the index, so several
            // such rows can coexist while any non-empty identifier must be unique.
            context.Database.ExecuteSqlRaw("CREATE UNIQUE INDEX IF NOT EXISTS UX_Sales_SaleUid ON Sales (SaleUid) WHERE SaleUid IS NOT NULL AND SaleUid <> '';");
            context.Database.ExecuteSqlRaw("CREATE UNIQUE INDEX IF NOT EXISTS UX_SalesDocuments_DocumentUid ON SalesDocuments (DocumentUid) WHERE DocumentUid IS NOT NULL AND DocumentUid <> '';");
            context.Database.ExecuteSqlRaw("CREATE UNIQUE INDEX IF NOT EXISTS UX_CreditNotes_CreditNoteUid ON CreditNotes (CreditNoteUid) WHERE CreditNoteUid IS NOT NULL AND CreditNoteUid <> '';");
            // CREATE UNIQUE INDEX fails if existing sales already share a Numero; the error is
            // logged and swallowed so the rest of step 30, including its version row, still
            // completes.
            try { context.Database.ExecuteSqlRaw("CREATE UNIQUE INDEX IF NOT EXISTS UX_Sales_Numero ON Sales (Numero) WHERE Numero IS NOT NULL AND Numero <> '';"); }
            catch (Exception ex) { LoggerService.LogException(ex, "AppDbContext.MigrateStep30 - UX_Sales_Numero"); }

            EnsureFiscalTriggers(context);

            // This row is what the guard at the backfill reads, so it must stay the last statement
            // of the step.
            context.Database.ExecuteSqlRaw("""
            INSERT OR IGNORE INTO SchemaVersions (Version, Date, Description, Checksum)
            VALUES (30, datetime('now'), 'Étape 30 : compteurs atomiques multi-poste, GUID vente, traçabilité d''origine, clôtures de période et interdiction de suppression des factures', 'v30');
        """);
        }

        /// <summary>
        /// Adds the billing columns from AddStep31Columns and ensures the ledger accounts 7071,
        /// 4194, 673, 4191 and 446, the same codes used as defaults for the new AccountingSettings
        /// columns.
        /// </summary>
        private static void MigrateStep31(AppDbContext context)
        {
            AddStep31Columns(context);
            EnsureAccountExists(context, "4191", "Clients, avances et acomptes reçus", 4, "Credit", "Autre");
            EnsureAccountExists(context, "4194", "Clients, dettes pour emballages et matériels consignés", 4, "Credit", "Autre");
            EnsureAccountExists(context, "446", "État, autres taxes sur le chiffre d'affaires", 4, "Credit", "Autre");
            EnsureAccountExists(context, "673", "Escomptes accordés", 6, "Debit", "Autre");
            EnsureAccountExists(context, "7071", "Ports, emballages perdus et autres frais facturés", 7, "Credit", "Autre");

            context.Database.ExecuteSqlRaw("""
            INSERT OR IGNORE INTO SchemaVersions (Version, Date, Description, Checksum)
            VALUES (31, datetime('now'), 'Étape 31 : facturation SYSCOHADA révisé (frais de transport, escompte, emballages, acomptes, livraison, comptes 7071/4194/673/4191/446)', 'v31');
        """);
        }

        /// <summary>
        /// Applies the schema additions of steps 31 to 36 in order without writing version rows,
        /// ensuring accounts, creating the step 36 indexes or calling ApplyUnitDecimals; those
        /// remain in the MigrateStepNN methods.
        /// </summary>
        private static void AddRecentColumns(AppDbContext context)
        {
            AddStep31Columns(context);
            AddStep32Columns(context);
            AddStep33Columns(context);
            AddStep34Objects(context);
            AddStep35Columns(context);
            AddStep36Columns(context);
        }

        /// <summary>
        /// Amounts and rates are TEXT columns with textual defaults such as '0', so existing sales
        /// and documents read as zero for each new charge, discount or deposit, and
        /// TauxTvaTransport defaults to '18'.
        /// </summary>
        private static void AddStep31Columns(AppDbContext context)
        {
            AddColumnIfMissing(context, "Sales", "ConditionsLivraison", "TEXT NULL");
            AddColumnIfMissing(context, "Sales", "ReferenceBonCommande", "TEXT NULL");
            AddColumnIfMissing(context, "Sales", "ReferenceBonLivraison", "TEXT NULL");
            // EmballagesConsignes below is the only INTEGER column in this group and defaults to
            // 0.
            AddColumnIfMissing(context, "Sales", "TauxEscompte", "TEXT NOT NULL DEFAULT '0'");
            AddColumnIfMissing(context, "Sales", "EscompteHT", "TEXT NOT NULL DEFAULT '0'");
            AddColumnIfMissing(context, "Sales", "FraisTransportHT", "TEXT NOT NULL DEFAULT '0'");
            AddColumnIfMissing(context, "Sales", "TauxTvaTransport", "TEXT NOT NULL DEFAULT '18'");
            AddColumnIfMissing(context, "Sales", "FraisTransportTVA", "TEXT NOT NULL DEFAULT '0'");
            AddColumnIfMissing(context, "Sales", "FraisTransportTTC", "TEXT NOT NULL DEFAULT '0'");
            AddColumnIfMissing(context, "Sales", "EmballagesHT", "TEXT NOT NULL DEFAULT '0'");
            AddColumnIfMissing(context, "Sales", "EmballagesConsignes", "INTEGER NOT NULL DEFAULT 0");
            AddColumnIfMissing(context, "Sales", "TauxTvaEmballages", "TEXT NOT NULL DEFAULT '0'");
            AddColumnIfMissing(context, "Sales", "EmballagesTVA", "TEXT NOT NULL DEFAULT '0'");
            AddColumnIfMissing(context, "Sales", "AutresTaxes", "TEXT NOT NULL DEFAULT '0'");
            AddColumnIfMissing(context, "Sales", "AcompteVerse", "TEXT NOT NULL DEFAULT '0'");
            AddColumnIfMissing(context, "Sales", "MentionExonerationTva", "TEXT NULL");
            AddColumnIfMissing(context, "SalesDocuments", "ConditionsLivraison", "TEXT NULL");
            AddColumnIfMissing(context, "SalesDocuments", "ReferenceBonLivraison", "TEXT NULL");
            AddColumnIfMissing(context, "SalesDocuments", "MontantBrutHt", "TEXT NOT NULL DEFAULT '0'");
            AddColumnIfMissing(context, "SalesDocuments", "NetCommercialHt", "TEXT NOT NULL DEFAULT '0'");
            AddColumnIfMissing(context, "SalesDocuments", "TauxEscompte", "TEXT NOT NULL DEFAULT '0'");
            AddColumnIfMissing(context, "SalesDocuments", "EscompteHt", "TEXT NOT NULL DEFAULT '0'");
            AddColumnIfMissing(context, "SalesDocuments", "NetFinancierHt", "TEXT NOT NULL DEFAULT '0'");
            AddColumnIfMissing(context, "SalesDocuments", "FraisTransportHt", "TEXT NOT NULL DEFAULT '0'");
            AddColumnIfMissing(context, "SalesDocuments", "TauxTvaTransport", "TEXT NOT NULL DEFAULT '18'");
            AddColumnIfMissing(context, "SalesDocuments", "FraisTransportTva", "TEXT NOT NULL DEFAULT '0'");
            AddColumnIfMissing(context, "SalesDocuments", "FraisTransportTtc", "TEXT NOT NULL DEFAULT '0'");
            AddColumnIfMissing(context, "SalesDocuments", "EmballagesHt", "TEXT NOT NULL DEFAULT '0'");
            AddColumnIfMissing(context, "SalesDocuments", "EmballagesConsignes", "INTEGER NOT NULL DEFAULT 0");
            AddColumnIfMissing(context, "SalesDocuments", "TauxTvaEmballages", "TEXT NOT NULL DEFAULT '0'");
            AddColumnIfMissing(context, "SalesDocuments", "EmballagesTva", "TEXT NOT NULL DEFAULT '0'");
            AddColumnIfMissing(context, "SalesDocuments", "AutresTaxes", "TEXT NOT NULL DEFAULT '0'");
            AddColumnIfMissing(context, "SalesDocuments", "AcompteVerse", "TEXT NOT NULL DEFAULT '0'");
            AddColumnIfMissing(context, "SalesDocuments", "MentionExonerationTva", "TEXT NULL");
            // New settings columns carry account codes as defaults, so existing settings rows
            // point at accounts without a separate update.
            AddColumnIfMissing(context, "AccountingSettings", "ComptePortsFactures", "TEXT NOT NULL DEFAULT '7071'");
            AddColumnIfMissing(context, "AccountingSettings", "CompteEmballagesConsignes", "TEXT NOT NULL DEFAULT '4194'");
            AddColumnIfMissing(context, "AccountingSettings", "CompteEscomptesAccordes", "TEXT NOT NULL DEFAULT '673'");
            AddColumnIfMissing(context, "AccountingSettings", "CompteAvancesClients", "TEXT NOT NULL DEFAULT '4191'");
            AddColumnIfMissing(context, "AccountingSettings", "CompteAutresTaxes", "TEXT NOT NULL DEFAULT '446'");
        }

        /// <summary>
        /// Records version 32 after adding the customer, cash movement, credit note and settings
        /// columns of AddStep32Columns.
        /// </summary>
        private static void MigrateStep32(AppDbContext context)
        {
            AddStep32Columns(context);
            context.Database.ExecuteSqlRaw("""
            INSERT OR IGNORE INTO SchemaVersions (Version, Date, Description, Checksum)
            VALUES (32, datetime('now'), 'Étape 32 : acomptes clients en caisse, frais accessoires des avoirs, port débours, RCCM et régime du client', 'v32');
        """);
        }

        /// <summary>
        /// CashMovements.CustomerId is nullable with no foreign key or index here, so existing
        /// movements stay unlinked.
        /// </summary>
        private static void AddStep32Columns(AppDbContext context)
        {
            AddColumnIfMissing(context, "Customers", "Rccm", "TEXT NULL");
            AddColumnIfMissing(context, "Customers", "RegimeImposition", "TEXT NULL");
            AddColumnIfMissing(context, "CashMovements", "CustomerId", "INTEGER NULL");
            AddColumnIfMissing(context, "CreditNotes", "EscompteHT", "TEXT NOT NULL DEFAULT '0'");
            AddColumnIfMissing(context, "CreditNotes", "FraisTransportHT", "TEXT NOT NULL DEFAULT '0'");
            AddColumnIfMissing(context, "CreditNotes", "FraisTransportTVA", "TEXT NOT NULL DEFAULT '0'");
            AddColumnIfMissing(context, "CreditNotes", "EmballagesHT", "TEXT NOT NULL DEFAULT '0'");
            AddColumnIfMissing(context, "CreditNotes", "EmballagesTVA", "TEXT NOT NULL DEFAULT '0'");
            AddColumnIfMissing(context, "CreditNotes", "AutresTaxes", "TEXT NOT NULL DEFAULT '0'");
            AddColumnIfMissing(context, "AccountingSettings", "CompteDebours", "TEXT NOT NULL DEFAULT '4711'");
        }

        /// <summary>
        /// Adds a single StockMovements column and records version 33; no data is backfilled, so
        /// existing movements keep PumpApres = '0'.
        /// </summary>
        private static void MigrateStep33(AppDbContext context)
        {
            AddStep33Columns(context);
            context.Database.ExecuteSqlRaw("""
            INSERT OR IGNORE INTO SchemaVersions (Version, Date, Description, Checksum)
            VALUES (33, datetime('now'), 'Étape 33 : coût moyen après chaque mouvement de stock (valorisation du stock à la fin de l''exercice)', 'v33');
        """);
        }

        private static void AddStep33Columns(AppDbContext context)
        {
            AddColumnIfMissing(context, "StockMovements", "PumpApres", "TEXT NOT NULL DEFAULT '0'");
        }

        /// <summary>
        /// Adds the purchase fee table and column, ensures account 6015, then records version 34.
        /// </summary>
        private static void MigrateStep34(AppDbContext context)
        {
            AddStep34Objects(context);
            EnsureAccountExists(context, "6015", "Frais sur achats", 6, "Debit", "Autre");
            context.Database.ExecuteSqlRaw("""
            INSERT OR IGNORE INTO SchemaVersions (Version, Date, Description, Checksum)
            VALUES (34, datetime('now'), 'Étape 34 : frais d''approche dans le coût d''achat, entrées de stock contrôlées et mouvements de stock protégés', 'v34');
        """);
        }

        /// <summary>
        /// Checks sqlite_master before altering PurchaseReceptionLines so the step does not fail on
        /// a database where that table does not exist; the fee table is created either way.
        /// </summary>
        private static void AddStep34Objects(AppDbContext context)
        {
            if (ScalarLong(context, "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'PurchaseReceptionLines'") > 0)
            {
                AddColumnIfMissing(context, "PurchaseReceptionLines", "FraisApprocheHT", "TEXT NOT NULL DEFAULT '0'");
            }
            // Fees are deleted with their reception (CASCADE) and block deletion of a referenced
            // supplier (RESTRICT); SQLite enforces both only when foreign key support is enabled
            // on the connection.
            context.Database.ExecuteSqlRaw("""
            CREATE TABLE IF NOT EXISTS PurchaseReceptionFees (
                Id INTEGER NOT NULL CONSTRAINT PK_PurchaseReceptionFees PRIMARY KEY AUTOINCREMENT,
                ReceptionId INTEGER NOT NULL,
                Nature TEXT NOT NULL,
                Libelle TEXT NULL,
                SupplierId INTEGER NULL,
                NumeroPiece TEXT NULL,
                MontantHT TEXT NOT NULL DEFAULT '0',
                MontantTVA TEXT NOT NULL DEFAULT '0',
                MontantTTC TEXT NOT NULL DEFAULT '0',
                DateEcheance TEXT NULL,
                CONSTRAINT FK_PurchaseReceptionFees_PurchaseReceptions_ReceptionId FOREIGN KEY (ReceptionId) REFERENCES PurchaseReceptions (Id) ON DELETE CASCADE,
                CONSTRAINT FK_PurchaseReceptionFees_Suppliers_SupplierId FOREIGN KEY (SupplierId) REFERENCES Suppliers (Id) ON DELETE RESTRICT
            );
        """);
            context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_PurchaseReceptionFees_ReceptionId ON PurchaseReceptionFees (ReceptionId);");
            context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_PurchaseReceptionFees_SupplierId ON PurchaseReceptionFees (SupplierId);");
        }

        /// <summary>
        /// The column is added before the guarded ApplyUnitDecimals call, which runs only while
        /// version 35 is absent; recording version 35 afterwards keeps later runs from repeating
        /// it.
        /// </summary>
        private static void MigrateStep35(AppDbContext context)
        {
            AddStep35Columns(context);
            if (ScalarLong(context, "SELECT COUNT(*) FROM SchemaVersions WHERE Version = 35") == 0)
            {
                ApplyUnitDecimals(context);
            }
            context.Database.ExecuteSqlRaw("""
            INSERT OR IGNORE INTO SchemaVersions (Version, Date, Description, Checksum)
            VALUES (35, datetime('now'), 'Étape 35 : quantités décimales (vente au poids, au volume, à la longueur) selon l''unité de l''article', 'v35');
        """);
        }

        private static void AddStep35Columns(AppDbContext context)
        {
            AddColumnIfMissing(context, "Products", "DecimalesQuantite", "INTEGER NOT NULL DEFAULT 0");
        }

        /// <summary>
        /// Adds nullable treasury account links on payments and refunds plus a due date on
        /// miscellaneous operations, then indexes the two new link columns.
        /// </summary>
        private static void MigrateStep36(AppDbContext context)
        {
            AddStep36Columns(context);
            context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_Payments_TreasuryAccountId ON Payments (TreasuryAccountId);");
            context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_Refunds_TreasuryAccountId ON Refunds (TreasuryAccountId);");
            context.Database.ExecuteSqlRaw("""
            INSERT OR IGNORE INTO SchemaVersions (Version, Date, Description, Checksum)
            VALUES (36, datetime('now'), 'Étape 36 : compte de trésorerie cible (Mobile Money par opérateur, ex. Wave) sur les règlements et remboursements clients', 'v36');
        """);
        }

        /// <summary>
        /// All three columns are nullable, so existing rows stay valid without any backfill.
        /// </summary>
        private static void AddStep36Columns(AppDbContext context)
        {
            AddColumnIfMissing(context, "Payments", "TreasuryAccountId", "INTEGER NULL");
            AddColumnIfMissing(context, "Refunds", "TreasuryAccountId", "INTEGER NULL");
            AddColumnIfMissing(context, "MiscOperations", "DateEcheance", "TEXT NULL");
        }

        /// <summary>
        /// Adds point-of-sale login columns on Users, non-cash reconciliation fields on
        /// CashSessions and a PosRiskEvents log, then records version 37.
        /// </summary>
        private static void MigrateStep37(AppDbContext context)
        {
            AddColumnIfMissing(context, "Users", "PosPinHash", "TEXT NULL");
            AddColumnIfMissing(context, "Users", "PosBadgeTokenHash", "TEXT NULL");
            AddColumnIfMissing(context, "Users", "PosBadgeLabel", "TEXT NULL");
            AddColumnIfMissing(context, "Users", "PosPatternHash", "TEXT NULL");
            AddColumnIfMissing(context, "CashSessions", "DetailRapprochementNonEspeces", "TEXT NULL");
            // EcartNonEspeces defaults to '0' so existing sessions show no non-cash difference.
            AddColumnIfMissing(context, "CashSessions", "EcartNonEspeces", "TEXT NOT NULL DEFAULT '0'");

            // Events reference a session and a user only through nullable ids with no foreign
            // keys, so deleting a session or user leaves its events in place.
            context.Database.ExecuteSqlRaw("""
            CREATE TABLE IF NOT EXISTS PosRiskEvents (
                Id INTEGER NOT NULL CONSTRAINT PK_PosRiskEvents PRIMARY KEY AUTOINCREMENT,
                CashSessionId INTEGER NULL,
                UserId INTEGER NULL,
                UserName TEXT NOT NULL DEFAULT '',
                EventType TEXT NOT NULL,
                Amount TEXT NOT NULL DEFAULT '0',
                Details TEXT NULL,
                CreatedAt TEXT NOT NULL
            );
        """);
            // The two indexes serve lookups by cash session and by creation time.
            context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_PosRiskEvents_CashSessionId ON PosRiskEvents (CashSessionId);");
            context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_PosRiskEvents_CreatedAt ON PosRiskEvents (CreatedAt);");
            context.Database.ExecuteSqlRaw("""
            INSERT OR IGNORE INTO SchemaVersions (Version, Date, Description, Checksum)
            VALUES (37, datetime('now'), 'Étape 37 : accès rapide caisse (PIN, badge QR/NFC, schéma), rapprochement Mobile Money et suivi des indicateurs de vigilance caisse', 'v37');
        """);
        }

        /// <summary>
        /// Adds the rounding amount on sales, the used amount on credit notes and a nullable credit
        /// note link on payments, indexed for lookups by credit note.
        /// </summary>
        private static void MigrateStep38(AppDbContext context)
        {
            AddColumnIfMissing(context, "Sales", "ArrondiCommercial", "TEXT NOT NULL DEFAULT '0'");
            AddColumnIfMissing(context, "CreditNotes", "MontantUtilise", "TEXT NOT NULL DEFAULT '0'");
            AddColumnIfMissing(context, "Payments", "CreditNoteId", "INTEGER NULL");
            context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_Payments_CreditNoteId ON Payments (CreditNoteId);");
            context.Database.ExecuteSqlRaw("""
            INSERT OR IGNORE INTO SchemaVersions (Version, Date, Description, Checksum)
            VALUES (38, datetime('now'), 'Étape 38 : dégagement coffre, paiement par avoir client, échange direct et arrondi commercial FCFA', 'v38');
        """);
        }

        /// <summary>
        /// Creates the customer reminder history and records version 43; unlike the step 30
        /// identifier indexes, the ReminderUid index has no WHERE filter, so every row, including
        /// one with '', must have a distinct value.
        /// </summary>
        private static void MigrateStep43(AppDbContext context)
        {
            // Reminders are deleted with their customer through ON DELETE CASCADE; UserId is a
            // plain nullable column without a foreign key.
            context.Database.ExecuteSqlRaw("""
            CREATE TABLE IF NOT EXISTS CustomerReminders (
                Id INTEGER NOT NULL CONSTRAINT PK_CustomerReminders PRIMARY KEY AUTOINCREMENT,
                ReminderUid TEXT NOT NULL,
                CustomerId INTEGER NOT NULL,
                Date TEXT NOT NULL,
                Canal TEXT NOT NULL,
                Factures TEXT NOT NULL DEFAULT '',
                Montant TEXT NOT NULL DEFAULT '0',
                Message TEXT NOT NULL DEFAULT '',
                UserId INTEGER NULL,
                UserName TEXT NULL,
                CONSTRAINT FK_CustomerReminders_Customers_CustomerId FOREIGN KEY (CustomerId) REFERENCES Customers (Id) ON DELETE CASCADE
            );
        """);
            context.Database.ExecuteSqlRaw("CREATE UNIQUE INDEX IF NOT EXISTS IX_CustomerReminders_ReminderUid ON CustomerReminders (ReminderUid);");
            // The composite index matches queries that filter by customer and order or range by
            // date.
            context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_CustomerReminders_CustomerId_Date ON CustomerReminders (CustomerId, Date);");
            context.Database.ExecuteSqlRaw("""
            INSERT OR IGNORE INTO SchemaVersions (Version, Date, Description, Checksum)
            VALUES (43, datetime('now'), 'Lot 6 P1 : historique des relances clients', 'v43');
        """);
        }
    }
}
