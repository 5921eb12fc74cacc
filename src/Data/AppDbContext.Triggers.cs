/*
 * Sets up SQLite triggers that make the database itself reject deleting or rewriting validated
 * sales, invoice documents, credit notes, stock movements, audit rows and journal data in closed
 * periods. The same class also holds the additive schema steps and small helpers these rely on.
 * RAISE(ABORT) fails the whole statement, so a blocked change reaches the caller as an exception
 * from the command or from SaveChanges. Most objects are created with IF NOT EXISTS, so an
 * existing trigger or table keeps its old definition. Only the two closed-period insert triggers
 * are dropped first, so their text is refreshed.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Data;

public partial class AppDbContext : DbContext
{
    /// <summary>
    /// Each statement stands alone and can be rerun at any time. Order matters only where the two
    /// insert triggers are dropped before the loop recreates them.
    /// </summary>
    internal static void EnsureFiscalTriggers(AppDbContext context)
    {
        // Deleting a sale is blocked unless it is still a draft and has no number. A 'Brouillon'
        // row with an empty Numero can be deleted. A 'Brouillon' row that already has a non-empty
        // Numero is still protected. In SQL logic, a NULL Statut with a NULL Numero makes WHEN
        // evaluate to NULL, so the trigger does not fire.
        context.Database.ExecuteSqlRaw(@"
            CREATE TRIGGER IF NOT EXISTS TR_Prevent_Delete_Validated_Sale
            BEFORE DELETE ON Sales
            WHEN OLD.Statut <> 'Brouillon' OR (OLD.Numero IS NOT NULL AND OLD.Numero <> '')
            BEGIN
                SELECT RAISE(ABORT, 'INTERDIT : la suppression d''une facture validée est impossible (annulation par avoir uniquement).');
            END;");

        // Only invoice-type documents with EstBrouillon = 0 are protected. Every other
        // TypeDocument, and draft invoices, can still be deleted.
        context.Database.ExecuteSqlRaw(@"
            CREATE TRIGGER IF NOT EXISTS TR_Prevent_Delete_Validated_InvoiceDocument
            BEFORE DELETE ON SalesDocuments
            WHEN OLD.TypeDocument = 'Facture de vente' AND OLD.EstBrouillon = 0
            BEGIN
                SELECT RAISE(ABORT, 'INTERDIT : la suppression d''une facture commerciale validée est impossible (annulation par avoir uniquement).');
            END;");

        // With no WHEN clause, every delete on CreditNotes is rejected, drafts included.
        context.Database.ExecuteSqlRaw(@"
            CREATE TRIGGER IF NOT EXISTS TR_Prevent_Delete_CreditNote
            BEFORE DELETE ON CreditNotes
            BEGIN
                SELECT RAISE(ABORT, 'INTERDIT : la suppression d''un avoir validé est impossible.');
            END;");

        // The trigger fires only when one of the listed columns appears in the UPDATE and its
        // value really changes. IS NOT compares NULLs as values, so NULL→0 counts as a change.
        // Rewriting the same total is accepted.
        context.Database.ExecuteSqlRaw(@"
            CREATE TRIGGER IF NOT EXISTS TR_Prevent_Update_Validated_Sale_Amounts
            BEFORE UPDATE OF Total, TotalHT, TotalTVA, Remise ON Sales
            WHEN OLD.Numero IS NOT NULL AND OLD.Numero <> ''
                 AND (NEW.Total IS NOT OLD.Total OR NEW.TotalHT IS NOT OLD.TotalHT OR NEW.TotalTVA IS NOT OLD.TotalTVA OR NEW.Remise IS NOT OLD.Remise)
            BEGIN
                SELECT RAISE(ABORT, 'INTERDIT : les montants d''une facture validée ne peuvent pas être modifiés (correction par avoir uniquement).');
            END;");

        // The parent sale's Numero is read through a subquery. If that Numero is NULL, or the sale
        // row is missing, the comparison yields NULL and line edits pass.
        context.Database.ExecuteSqlRaw(@"
            CREATE TRIGGER IF NOT EXISTS TR_Prevent_Update_Validated_SaleLine_Amounts
            BEFORE UPDATE OF Quantite, PrixUnitaire, TotalHT, TotalTVA, TotalTTC ON SaleLines
            WHEN (SELECT Numero FROM Sales WHERE Id = OLD.SaleId) <> ''
                 AND (NEW.Quantite IS NOT OLD.Quantite OR NEW.PrixUnitaire IS NOT OLD.PrixUnitaire OR NEW.TotalHT IS NOT OLD.TotalHT
                      OR NEW.TotalTVA IS NOT OLD.TotalTVA OR NEW.TotalTTC IS NOT OLD.TotalTTC)
            BEGIN
                SELECT RAISE(ABORT, 'INTERDIT : les lignes d''une facture validée ne peuvent pas être modifiées (correction par avoir uniquement).');
            END;");

        // Déclencheurs de protection des périodes clôturées : période close = date <= date(MAX(ClosedUntilDate)).
        // Les insertions d'écritures de clôture ('Cloture') et d'à-nouveaux ('A_Nouveaux') restent permises ;
        // toute modification ou suppression est bloquée. COALESCE(Source, '') évite qu'une Source NULL
        // contourne la condition.
        // Les déclencheurs d'insertion sont supprimés puis recréés pour appliquer leur définition actuelle.
        context.Database.ExecuteSqlRaw("DROP TRIGGER IF EXISTS TR_Closed_JournalEntry_Insert;");
        context.Database.ExecuteSqlRaw("DROP TRIGGER IF EXISTS TR_Closed_JournalLine_Insert;");
        // Les lignes sont contrôlées sur la date et la source de leur écriture (JournalEntries).
        static string EntryDate(string entryId) => $"(SELECT date(Date) FROM JournalEntries WHERE Id = {entryId})";
        // Both helpers splice an SQL expression such as NEW.EntryId into a correlated subquery. A
        // journal line is therefore judged by its parent entry's date and source, not by its own
        // columns.
        static string EntrySource(string entryId) => $"(SELECT Source FROM JournalEntries WHERE Id = {entryId})";

        // The closed bound is date(MAX(ClosedUntilDate)). With an empty PeriodClosures, MAX is
        // NULL, every comparison is NULL and nothing is blocked. date() cuts stored values to
        // YYYY-MM-DD, so a time part does not push an entry past the bound. The update triggers
        // test both OLD and NEW dates, so an entry can be moved neither out of nor into a closed
        // period. Example: an entry dated on the bound itself counts as closed, because the test
        // is <=.
        var triggers = new[]
        {
            ("TR_Closed_JournalEntry_Insert",
             "BEFORE INSERT ON JournalEntries WHEN date(NEW.Date) <= (SELECT date(MAX(ClosedUntilDate)) FROM PeriodClosures)" +
             " AND COALESCE(NEW.Source, '') NOT IN ('Cloture', 'A_Nouveaux')"),
            ("TR_Closed_JournalEntry_Update",
             "BEFORE UPDATE OF Numero, Date, JournalCode, Piece, Libelle, FiscalYearId, Source, SourceType, SourceId, ContrePasseDeId ON JournalEntries " +
             "WHEN date(OLD.Date) <= (SELECT date(MAX(ClosedUntilDate)) FROM PeriodClosures) OR date(NEW.Date) <= (SELECT date(MAX(ClosedUntilDate)) FROM PeriodClosures)"),
            ("TR_Closed_JournalEntry_Delete",
             "BEFORE DELETE ON JournalEntries WHEN date(OLD.Date) <= (SELECT date(MAX(ClosedUntilDate)) FROM PeriodClosures)"),
            ("TR_Closed_JournalLine_Insert",
             $"BEFORE INSERT ON JournalLines WHEN {EntryDate("NEW.EntryId")} <= (SELECT date(MAX(ClosedUntilDate)) FROM PeriodClosures)" +
             $" AND COALESCE({EntrySource("NEW.EntryId")}, '') NOT IN ('Cloture', 'A_Nouveaux')"),
            ("TR_Closed_JournalLine_Update",
             $"BEFORE UPDATE ON JournalLines WHEN {EntryDate("OLD.EntryId")} <= (SELECT date(MAX(ClosedUntilDate)) FROM PeriodClosures) OR {EntryDate("NEW.EntryId")} <= (SELECT date(MAX(ClosedUntilDate)) FROM PeriodClosures)"),
            ("TR_Closed_JournalLine_Delete",
             $"BEFORE DELETE ON JournalLines WHEN {EntryDate("OLD.EntryId")} <= (SELECT date(MAX(ClosedUntilDate)) FROM PeriodClosures)")
        };
        // These are CREATE TRIGGER IF NOT EXISTS, so the update and delete triggers keep whatever
        // definition they already have. Only the two insert triggers dropped above take the
        // current text.
        foreach (var (name, when) in triggers)
        {
            context.Database.ExecuteSqlRaw($@"
            CREATE TRIGGER IF NOT EXISTS {name}
            {when}
            BEGIN
                SELECT RAISE(ABORT, 'INTERDIT : période clôturée définitivement, les écritures comptables ne peuvent plus être modifiées.');
            END;");
        }
    }

    /// <summary>
    /// Removes every trigger named in FiscalTriggerNames and StockMovementTriggerNames. IF EXISTS
    /// lets a name that was never created pass silently. The names are interpolated directly into
    /// the SQL text.
    /// </summary>
    internal static void DropFiscalTriggers(AppDbContext context)
    {
        foreach (var name in FiscalTriggerNames.Concat(StockMovementTriggerNames))
        {
            context.Database.ExecuteSqlRaw($"DROP TRIGGER IF EXISTS {name};");
        }
    }

    public static void EnsureStockMovementTriggers(AppDbContext context)
    {
        // A movement can be deleted only if it is a 'StockInitial' row and its product has no
        // movement with another MotifCode. Example: a product holding only its initial stock row
        // can lose it; once any other movement exists for that product, deletion aborts.
        context.Database.ExecuteSqlRaw(@"
            CREATE TRIGGER IF NOT EXISTS TR_Protect_StockMovement_Delete
            BEFORE DELETE ON StockMovements
            WHEN NOT (OLD.MotifCode = 'StockInitial' AND NOT EXISTS (SELECT 1 FROM StockMovements o WHERE o.ProductId = OLD.ProductId AND o.MotifCode <> 'StockInitial'))
            BEGIN
                SELECT RAISE(ABORT, 'INTERDIT : un mouvement de stock enregistré ne peut pas être supprimé (correction par un ajustement de stock).');
            END;");
        // Core quantities, type, motif and product can never change. VariantId, SourceType,
        // SourceId and SourceNumero may be filled in while still NULL, but not changed afterwards.
        // UserId may be cleared to NULL, but not set to another value. DateMouvement and
        // PrixAchatUnitaire may be edited only under the same lone-initial-stock condition as
        // deletion. Columns outside the OF list never fire the trigger.
        context.Database.ExecuteSqlRaw(@"
            CREATE TRIGGER IF NOT EXISTS TR_Protect_StockMovement_Update
            BEFORE UPDATE OF ProductId, VariantId, DateMouvement, TypeMouvement, Quantite, Variation, PrixAchatUnitaire, StockApres, PumpApres,
                             MotifCode, SourceType, SourceId, SourceNumero, UserId ON StockMovements
            WHEN NEW.ProductId IS NOT OLD.ProductId
              OR (NEW.VariantId IS NOT OLD.VariantId AND OLD.VariantId IS NOT NULL)
              OR NEW.TypeMouvement IS NOT OLD.TypeMouvement OR NEW.Quantite IS NOT OLD.Quantite OR NEW.Variation IS NOT OLD.Variation
              OR NEW.StockApres IS NOT OLD.StockApres OR NEW.PumpApres IS NOT OLD.PumpApres OR NEW.MotifCode IS NOT OLD.MotifCode
              OR (NEW.SourceType IS NOT OLD.SourceType AND OLD.SourceType IS NOT NULL)
              OR (NEW.SourceId IS NOT OLD.SourceId AND OLD.SourceId IS NOT NULL)
              OR (NEW.SourceNumero IS NOT OLD.SourceNumero AND OLD.SourceNumero IS NOT NULL)
              OR (NEW.UserId IS NOT OLD.UserId AND NEW.UserId IS NOT NULL)
              OR ((NEW.DateMouvement IS NOT OLD.DateMouvement OR NEW.PrixAchatUnitaire IS NOT OLD.PrixAchatUnitaire) AND NOT (OLD.MotifCode = 'StockInitial' AND NOT EXISTS (SELECT 1 FROM StockMovements o WHERE o.ProductId = OLD.ProductId AND o.MotifCode <> 'StockInitial')))
            BEGIN
                SELECT RAISE(ABORT, 'INTERDIT : un mouvement de stock enregistré ne peut pas être modifié (correction par un ajustement de stock).');
            END;");
    }

    /// <summary>
    /// Numéro suivant des opérations diverses (préfixe OP + année), en tenant compte aussi des opérations
    /// déjà ajoutées au contexte mais pas encore enregistrées.
    /// </summary>
    public static string GetNextMiscOperationNumber(AppDbContext context, int year)
    {
        // The prefix comes from DocumentNumberingService.BuildPrefix with "OP" and the given year.
        // The pending numbers in MiscOperations.Local are passed to NextNumber with it.
        var prefix = Services.DocumentNumberingService.BuildPrefix("OP", year, null);
        return NextNumber(context, "MiscOperations", prefix, context.MiscOperations.Local.Select(x => x.Numero), 4, null);
    }

    private static void MigrateStep24F(AppDbContext context)
    {
        // Colonnes d'instantané du document, additives et nullables.
        AddColumnIfMissing(context, "Sales", "DocumentSnapshotJson", "TEXT NULL");
        // AddColumnIfMissing lets this step run again without error on a database that already has
        // the columns.
        AddColumnIfMissing(context, "CreditNotes", "DocumentSnapshotJson", "TEXT NULL");
        AddColumnIfMissing(context, "PurchaseOrders", "DocumentSnapshotJson", "TEXT NULL");
    }

    /// <summary>
    /// Ajoute les comptes 706 (Services vendus) et 6057 (Achats d'études et prestations de services)
    /// s'ils manquent, uniquement lorsque le plan comptable existe déjà. Idempotent.
    /// </summary>
    public static void EnsureCatalogAccounts(AppDbContext context)
    {
        // An empty Accounts table is left untouched, so these two accounts never make up a chart
        // on their own.
        if (!context.Accounts.Any())
        {
            return;
        }

        var toAdd = new[]
        {
            new Account { Numero = "706", Libelle = "Services vendus", Classe = 7, SensNormal = "Credit", Type = "Autre" },
            new Account { Numero = "6057", Libelle = "Achats d'études et prestations de services", Classe = 6, SensNormal = "Debit", Type = "Autre" },
        };
        // Matching is by exact Numero string, so an existing 706 or 6057 is never duplicated,
        // whatever its Libelle.
        var existing = context.Accounts.Select(a => a.Numero).ToHashSet();
        var added = false;
        foreach (var account in toAdd.Where(a => !existing.Contains(a.Numero)))
        {
            context.Accounts.Add(account);
            added = true;
        }

        // SaveChanges runs only when something was added, so a repeat call writes nothing.
        if (added)
        {
            context.SaveChanges();
        }
    }

    private static void MigrateStep21A(AppDbContext context)
    {
        // SQLite refuses to add a NOT NULL column without a default to a table that has rows.
        // DEFAULT 0 lets existing users get the new counters.
        AddColumnIfMissing(context, "Users", "MustChangePassword", "INTEGER NOT NULL DEFAULT 0");
        AddColumnIfMissing(context, "Users", "FailedLoginCount", "INTEGER NOT NULL DEFAULT 0");
        AddColumnIfMissing(context, "Users", "LockedUntil", "TEXT NULL");
        AddColumnIfMissing(context, "Users", "PasswordChangedAt", "TEXT NULL");
        AddColumnIfMissing(context, "Users", "RecoveryKeyHash", "TEXT NULL");

        // IF NOT EXISTS means an existing BackupRecords table with a different shape is kept as is
        // and is not altered.
        context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS BackupRecords (
                Id INTEGER NOT NULL CONSTRAINT PK_BackupRecords PRIMARY KEY AUTOINCREMENT,
                Date TEXT NOT NULL,
                Type TEXT NOT NULL,
                Operation TEXT NOT NULL,
                CheminLocal TEXT NOT NULL,
                CheminExterne TEXT NULL,
                Taille INTEGER NOT NULL,
                Sha256 TEXT NOT NULL,
                IntegriteOk INTEGER NOT NULL DEFAULT 1,
                VersionApp TEXT NOT NULL,
                VersionSchema INTEGER NOT NULL,
                Chiffree INTEGER NOT NULL DEFAULT 0,
                Statut TEXT NOT NULL DEFAULT 'Ok',
                Message TEXT NULL
            );
        ");
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_BackupRecords_Date ON BackupRecords (Date);");
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_BackupRecords_Type ON BackupRecords (Type);");

        context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS RestoreTests (
                Id INTEGER NOT NULL CONSTRAINT PK_RestoreTests PRIMARY KEY AUTOINCREMENT,
                Date TEXT NOT NULL,
                BackupId INTEGER NOT NULL,
                Resultat TEXT NOT NULL,
                DetailsJson TEXT NOT NULL,
                UserId INTEGER NULL
            );
        ");
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_RestoreTests_Date ON RestoreTests (Date);");
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_RestoreTests_BackupId ON RestoreTests (BackupId);");

        context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS AuditLogs (
                Id INTEGER NOT NULL CONSTRAINT PK_AuditLogs PRIMARY KEY AUTOINCREMENT,
                DateUtc TEXT NOT NULL,
                DateLocale TEXT NOT NULL,
                UserId INTEGER NULL,
                UserNom TEXT NOT NULL,
                Categorie TEXT NOT NULL,
                Action TEXT NOT NULL,
                EntityType TEXT NULL,
                EntityId TEXT NULL,
                Resume TEXT NOT NULL,
                DetailsJson TEXT NULL,
                Machine TEXT NOT NULL,
                VersionApp TEXT NOT NULL,
                PrevHash TEXT NOT NULL,
                Hash TEXT NOT NULL
            );
        ");
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_AuditLogs_DateLocale ON AuditLogs (DateLocale);");
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_AuditLogs_Categorie ON AuditLogs (Categorie);");
        context.Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_AuditLogs_Action ON AuditLogs (Action);");
        // Neither audit trigger has a WHEN clause, so any UPDATE or DELETE on AuditLogs aborts.
        // Rows can only be inserted.
        context.Database.ExecuteSqlRaw(@"
            CREATE TRIGGER IF NOT EXISTS trg_audit_no_update
            BEFORE UPDATE ON AuditLogs
            BEGIN
                SELECT RAISE(ABORT, 'Le journal d''audit ne peut pas être modifié.');
            END;
        ");
        context.Database.ExecuteSqlRaw(@"
            CREATE TRIGGER IF NOT EXISTS trg_audit_no_delete
            BEFORE DELETE ON AuditLogs
            BEGIN
                SELECT RAISE(ABORT, 'Le journal d''audit ne peut pas être supprimé.');
            END;
        ");

        context.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS SchemaVersions (
                Version INTEGER NOT NULL CONSTRAINT PK_SchemaVersions PRIMARY KEY,
                Date TEXT NOT NULL,
                Description TEXT NOT NULL,
                Checksum TEXT NOT NULL
            );
        ");
        // Version is the primary key, so INSERT OR IGNORE writes the version 21 row once. Later
        // runs keep its first Date.
        context.Database.ExecuteSqlRaw(@"
            INSERT OR IGNORE INTO SchemaVersions (Version, Date, Description, Checksum)
            VALUES (21, datetime('now'), 'Étape 21A : Fiabilité et sécurité des données (Sauvegardes, Tests, Audit, Protection arrêts brutaux)', 'v21');
        ");
    }
}
