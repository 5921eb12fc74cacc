using System.IO;
using System;
using System.Linq;
using System.Threading.Tasks;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;

namespace Mon_Gestionnaire_Pro.Data;

public partial class AppDbContext : DbContext
{
    /// <summary>
    /// Startup order matters: reject newer schemas, create tables, add late columns, decide whether
    /// a backup is needed, load configuration, back up, fingerprint stock and accounts, migrate,
    /// compare fingerprints, then sync files. Any failure after the backup restores it and
    /// rethrows.
    /// </summary>
    public static void InitializeDatabase()
    {
        // Pendant qu'une restauration de sauvegarde tourne (déclenchée d'en dessous par la
        // récupération automatique sur échec de migration), ne pas rouvrir la base : l'appelant
        // va s'en charger.
        if (_migrationRollbackInProgress)
        {
            // Returning here leaves the database untouched while the restored file is being put
            // back.
            return;
        }

        var dbDir = Path.GetDirectoryName(DatabasePath);
        if (!string.IsNullOrEmpty(dbDir) && !Directory.Exists(dbDir))
        {
            Directory.CreateDirectory(dbDir);
        }

        // Garde-fou anti-rétrogradation : une version plus ancienne du logiciel qui
        // réécrirait une base écrite par une version plus récente corromprait les données.
        // On refuse donc explicitement de démarrer dans ce cas.
        if (File.Exists(DatabasePath))
        {
            try
            {
                using var guardConn = new SqliteConnection($"Data Source={DatabasePath}");
                guardConn.Open();
                DataProtectionService.ConfigureSqlitePragmas(guardConn);
                using var cmd = guardConn.CreateCommand();
                cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='SchemaVersions';";
                if (cmd.ExecuteScalar() == null)
                {
                    // Base d'avant ce mécanisme : constitue la version de référence 1.
                }
                else
                {
                    cmd.CommandText = "SELECT MAX(Version) FROM SchemaVersions;";
                    var val = cmd.ExecuteScalar();
                    if (val != null && val != DBNull.Value)
                    {
                        // A schema version above CurrentSchemaVersion means a newer build wrote
                        // this file; for example v7 against a current v5 stops startup here with
                        // the guard message.
                        var dbSchema = Convert.ToInt32(val);
                        if (dbSchema > CurrentSchemaVersion)
                        {
                            throw new InvalidOperationException(
                                $"Cette base de données provient d'une version supérieure du logiciel " +
                                $"(v{dbSchema}, version actuelle : v{CurrentSchemaVersion}). Veuillez mettre à jour le logiciel.");
                        }
                    }
                }
            }
            catch (InvalidOperationException)
            {
                // Only this guard exception propagates; other read errors are logged and startup
                // continues.
                throw; // remonter le message de garde-fou tel quel
            }
            catch (Exception ex)
            {
                // Lecture impossible (base neuve, format non reconnu) : on continue le démarrage normal;
                // tout problème réel sera signalé par EnsureCreated/Migrate
                LoggerService.LogException(ex, "AppDbContext.InitializeDatabase - version check");
            }
        }

        var context = new AppDbContext();
        try
        {
            // Créer la BD (Sqlite)
            context.Database.EnsureCreated();

            // Ajouter la colonne DocumentSnapshotJson sur les bases existantes (EnsureCreated ne modifie pas les tables existantes)
            AddColumnIfMissing(context, "Sales", "DocumentSnapshotJson", "TEXT NULL");
            // Each call adds the column only if it is missing, so running it again on every start
            // is harmless.
            AddColumnIfMissing(context, "CreditNotes", "DocumentSnapshotJson", "TEXT NULL");
            AddColumnIfMissing(context, "PurchaseOrders", "DocumentSnapshotJson", "TEXT NULL");

            // 1. Déterminer si la base existante doit être migrée (et donc sauvegardée au préalable).
            bool isDatabaseReadyForMigration = false;
            if (File.Exists(DatabasePath))
            {
                try
                {
                    using var conn = new SqliteConnection($"Data Source={DatabasePath}");
                    conn.Open();
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='SchemaVersions';";

                    if (cmd.ExecuteScalar() == null)
                    {
                        // Pas de notion de schéma : si la base contient déjà des tables métier (elle
                        // a donc été créée par une version réelle du logiciel), migrer doit passer
                        // par une sauvegarde préalable.
                        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('Products', 'Users', 'Sales');";
                        // ExecuteScalar can return null, so it falls back to 0; any one of the
                        // three tables is enough to treat the file as real data that needs a
                        // backup.
                        if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0)
                        {
                            isDatabaseReadyForMigration = true;
                        }
                    }
                    else
                    {
                        cmd.CommandText = "SELECT MAX(Version) FROM SchemaVersions;";
                        var val = cmd.ExecuteScalar();
                        // A SchemaVersions table that is empty (MAX gives NULL) also counts as
                        // needing a migration.
                        if (val == null || val == DBNull.Value || Convert.ToInt32(val) < CurrentSchemaVersion)
                        {
                            isDatabaseReadyForMigration = true;
                        }
                    }
                }
                catch { /* Ignorer l'erreur, la migration gérera si besoin */ }
            }

            // Charger la configuration depuis la base
            AppConfig.LoadFromDatabase(context);
            // Clears what configuration loading tracked, so the backup and the migration start
            // from an empty change tracker.
            context.ChangeTracker.Clear();

            // Sauvegarde préalable à la migration, faite AVANT MigrateSchema : si la migration
            // échoue, la restauration depuis cette sauvegarde remet la base dans son état de départ.
            string? preMigrationBackup = null;
            BackupRecord? preMigrationRecord = null;
            if (isDatabaseReadyForMigration)
            {
                try
                {
                    // Any backup failure throws before MigrateSchema runs, so an upgrade never
                    // proceeds without a backup in hand.
                    var record = Task.Run(() => BackupService.CreateBackupAsync(
                        "AvantMigration",
                        $"Sauvegarde automatique avant migration vers le schéma v{CurrentSchemaVersion}",
                        null, null, context)).GetAwaiter().GetResult();
                    preMigrationBackup = record.CheminLocal;
                    preMigrationRecord = record;
                }
                catch (Exception ex)
                {
                    LoggerService.LogException(ex, "AppDbContext.InitializeDatabase - pre-migration backup");
                    throw new InvalidOperationException(
                        $"La sauvegarde automatique qui précède la mise à jour de la base a échoué : " +
                        $"la base n'a pas été modifiée. Vérifiez l'espace disque et les droits sur " +
                        $"le dossier des sauvegardes, puis relancez le logiciel. ({ex.Message})", ex);
                }
                // Without this, entities read by the backup would stay tracked and could be saved
                // again by the migration.
                context.ChangeTracker.Clear(); // la lecture ci-dessus a peuplé le contexte
            }

            // Garde-fous du stock : la migration ne doit pas modifier une seule quantité, un
            // seul de ces deux totaux. Relevés sur la base encore intacte, comparés après migration.
            (decimal Units, decimal Value)? stockBefore = isDatabaseReadyForMigration ? StockFingerprint(context) : null;

            // Idem pour la comptabilité : empreinte des écritures et des comptes de TRÉSORERIE.
            // La migration ne doit jamais rien inscrire ni modifier en compta ; si l'empreinte change,
            // c'est une régression → on bloque, on ne démarre pas.
            string? accountingBefore = isDatabaseReadyForMigration ? AccountingFingerprint(context) : null;

            // 2. Migration propre
            try
            {
                MigrateSchema(context);

                // A null "before" fingerprint, meaning no accounting tables yet or a read error,
                // skips the check; a null "after" with a non-null "before" counts as a change.
                if (accountingBefore != null)
                {
                    var accountingAfter = AccountingFingerprint(context);
                    if (accountingAfter != accountingBefore)
                    {
                        throw new InvalidOperationException(
                            $"la comptabilité a changé pendant la migration (avant : {accountingBefore} ; après : {accountingAfter ?? "illisible"}). " +
                            $"Par sécurité, la migration a été annulée");
                    }
                }

                if (stockBefore != null)
                {
                    var stockAfter = StockFingerprint(context);
                    // The nullable tuples compare by value: quantity rounded to 3 decimals and
                    // value to 2, so 12.0004 units against 12.0001 both read 12.000 and pass.
                    if (stockAfter != stockBefore)
                    {
                        throw new InvalidOperationException(
                            $"le stock a changé pendant la migration (avant : {stockBefore.Value.Units:N3} unité(s) pour {stockBefore.Value.Value:N2} FCFA ; " +
                            $"après : {stockAfter?.Units ?? 0:N3} unité(s) pour {stockAfter?.Value ?? 0:N2} FCFA). " +
                            $"Par sécurité, la migration a été annulée");
                    }
                }

                // The backup is recorded only after both fingerprints match, so a rolled-back
                // migration leaves no history row for a backup whose database was just replaced.
                if (preMigrationRecord != null)
                {
                    RecordPreMigrationBackup(context, preMigrationRecord);
                }

                // 3. Synchronisation et rapatriement des images articles
                ProductImageService.SyncWithDatabase(context);

                // 4. Rapatriement des fichiers d'en-tête / pied de page
                CompanyFilesService.SyncWithDatabase(context);
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "AppDbContext.InitializeDatabase - MigrateSchema failed");

                // La migration a échoué : on restaure automatiquement la sauvegarde faite juste
                // avant pour ne pas laisser la base intermédiaire en place. Une base "à moitié
                // migrée" qu'on relancerait ensuite ne passerait plus par le garde-fou de
                // schéma (elle porte déjà la cible), c'est donc à ce point-ci de restaurer.
                // Voir _migrationRollbackInProgress : sans ce drapeau, la restauration rouvre
                // la base via InitializeDatabase, le validateur y voit la base restaurée
                // (encore plus ancienne que la cible) et relance l'échec, en boucle.
                var rollbackDone = false;
                // No backup exists for a brand-new database, so a failure there is only rethrown,
                // with "aucune sauvegarde créée" in the message.
                if (!string.IsNullOrEmpty(preMigrationBackup) && File.Exists(preMigrationBackup))
                {
                    try
                    {
                        _migrationRollbackInProgress = true;

                        context.ChangeTracker.Clear();
                        // Toutes les connexions à la base en cours doivent être fermées avant la
                        // restauration du fichier (sinon le fichier est verrouillé) : libérer le
                        // contexte ci-dessous, puis purger les connexions du pool.
                        context.Dispose();
                        // Nulled so the outer finally's context?.Dispose() skips the context
                        // already disposed here; the final LoadFromDatabase(null) is only reached
                        // on success, when the context is still live.
                        context = null!;
                        // Disposing the context alone can leave pooled SQLite connections holding
                        // the file open; clearing every pool releases them before the file is
                        // replaced.
                        SqliteConnection.ClearAllPools();

                        // Run on the thread pool and blocked on, as with the backup, because
                        // InitializeDatabase is synchronous; the restore is expected to call back
                        // into InitializeDatabase, which the flag above turns into an immediate
                        // return.
                        Task.Run(() => BackupService.RestoreDatabaseFromFileAsync(preMigrationBackup, null, null, null, false)).GetAwaiter().GetResult();
                        rollbackDone = true;
                    }
                    catch (Exception rollbackEx)
                    {
                        LoggerService.LogException(rollbackEx, "AppDbContext.InitializeDatabase - auto rollback failed");
                    }
                    finally
                    {
                        _migrationRollbackInProgress = false;
                    }
                }

                // Thrown whether or not the restore worked: startup must stop after a failed
                // migration, and the message tells the user which of the two states the file is
                // in, naming the backup path when it must be restored by hand.
                throw new InvalidOperationException(
                    "Échec de la migration du schéma : " + ex.Message +
                    (rollbackDone
                        ? ". La sauvegarde faite juste avant la migration a été restaurée : vos données sont dans l'état où vous les avez laissées."
                        : ". La sauvegarde préalable n'a pas pu être restaurée automatiquement : restaurez-la depuis le dossier des sauvegardes (" + (preMigrationBackup ?? "aucune sauvegarde créée") + ")."),
                    ex);
            }

            // Recharge finale de la configuration en s'assurant que le contexte de persistance soit libre
            AppConfig.LoadFromDatabase(null);
        }
        finally
        {
            // context may be null after a rollback; the null-conditional skips a second Dispose.
            context?.Dispose();
        }
    }

    /// <summary>
    /// Empreinte comptable de la base : nombre et montants des écritures, soldes non nuls des
    /// comptes de trésorerie (Caisse/Banque/MobileMoney), agrégats des dépenses.
    /// </summary>
    private static string? AccountingFingerprint(AppDbContext context)
    {
        try
        {
            // Reads through its own connection in raw SQL, so the result depends neither on the EF
            // model nor on pending tracked changes; the context parameter is not used.
            using var conn = new SqliteConnection($"Data Source={DatabasePath}");
            conn.Open();
            using var cmd = conn.CreateCommand();

            cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('JournalLines', 'Accounts', 'Expenses');";
            // All three tables must exist; if any is missing the method returns null, which turns
            // the comparison off.
            if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) < 3)
            {
                return null; // pas encore de compta
            }

            var sb = new System.Text.StringBuilder();

            // Amounts are cast to REAL and rounded to 2 decimals on both sides, so float noise
            // does not trigger a false mismatch.
            cmd.CommandText = "SELECT COUNT(*), COALESCE(ROUND(SUM(CAST(Debit AS REAL)), 2), 0), COALESCE(ROUND(SUM(CAST(Credit AS REAL)), 2), 0) FROM JournalLines;";
            using (var reader = cmd.ExecuteReader())
            {
                reader.Read();
                sb.Append($"écritures : {reader.GetInt64(0):N0} ligne(s), débits {reader.GetDouble(1):N2}, crédits {reader.GetDouble(2):N2}");
            }

            cmd.CommandText = @"SELECT a.Numero, COALESCE(ROUND(SUM(CAST(l.Debit AS REAL) - CAST(l.Credit AS REAL)), 2), 0)
                FROM Accounts a LEFT JOIN JournalLines l ON l.AccountId = a.Id
                WHERE a.Type IN ('Caisse', 'Banque', 'MobileMoney') GROUP BY a.Id
                HAVING ABS(COALESCE(SUM(CAST(l.Debit AS REAL) - CAST(l.Credit AS REAL)), 0)) > 0.004 ORDER BY a.Numero;";
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    sb.Append($" ; trésorerie {reader.GetString(0)} : {reader.GetDouble(1):N2}");
                }
            }

            cmd.CommandText = "SELECT COUNT(*), COALESCE(ROUND(SUM(CAST(MontantTTC AS REAL)), 2), 0) FROM Expenses;";
            using (var reader = cmd.ExecuteReader())
            {
                reader.Read();
                sb.Append($" ; dépenses : {reader.GetInt64(0):N0} pour {reader.GetDouble(1):N2}");
            }

            // Returns a readable string that also appears as-is in the error message when the two
            // reads differ.
            return sb.ToString();
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "AppDbContext.AccountingFingerprint");
            return null;
        }
    }

    /// <summary>
    /// Empreinte du stock : (quantité totale en unités, valeur totale au prix d'achat HT),
    /// relevée en SQL brut pour ne dépendre ni d'une requête suivie ni du modèle.
    /// </summary>
    private static (decimal Units, decimal Value)? StockFingerprint(AppDbContext context)
    {
        try
        {
            using var conn = new SqliteConnection($"Data Source={DatabasePath}");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='Products';";
            if (cmd.ExecuteScalar() == null)
            {
                return null; // pas encore de catalogue
            }
            // Value is the sum of Quantity × PrixAchat, e.g. 3 × 1500 + 2 × 250 = 5000.00; an
            // empty table gives (0, 0) through COALESCE.
            cmd.CommandText = "SELECT COALESCE(ROUND(SUM(CAST(Quantity AS REAL)), 3), 0), COALESCE(ROUND(SUM(CAST(Quantity AS REAL) * CAST(PrixAchat AS REAL)), 2), 0) FROM Products;";
            using var reader = cmd.ExecuteReader();
            reader.Read();
            // The doubles are converted to decimal and rounded again, so the tuple compares
            // exactly across the two reads.
            return (Math.Round(Convert.ToDecimal(reader.GetDouble(0)), 3), Math.Round(Convert.ToDecimal(reader.GetDouble(1)), 2));
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "AppDbContext.StockFingerprint");
            // Null on error means the stock check is skipped if the "before" read fails, and
            // counts as a mismatch if only the "after" read fails.
            return null;
        }
    }

    /// <summary>
    /// Inscrit (en base, dans la base elle-même) la sauvegarde prise avant une migration
    /// lorsque la base en comportait déjà : l'Historique reflète alors l'état réel de
    /// la protection des données. Une base neuve ne reçoit pas cette trace.
    /// </summary>
    private static void RecordPreMigrationBackup(AppDbContext context, BackupRecord record)
    {
        try
        {
            // Repartir d'un suivi d'entités vierge avant l'insertion.
            context.ChangeTracker.Clear();

            // Jamais de « ressusciter » une sauvegarde déjà référencée (cas d'une migration rejouée).
            if (record.Id != 0 && context.BackupRecords.Any(b => b.Id == record.Id))
            {
                return;
            }

            // Reset to 0 so SQLite assigns the key and no stale Id from the backup service
            // conflicts on insert.
            record.Id = 0; // laisser la base attribuer l'identifiant
            context.BackupRecords.Add(record);
            context.SaveChanges();
        }
        catch (Exception ex)
        {
            // Failure to record the backup is logged only; the migration itself has already been
            // checked and is kept.
            context.ChangeTracker.Clear();
            LoggerService.LogException(ex, "AppDbContext.InitializeDatabase - inscription de la sauvegarde avant migration");
        }
    }

    // Génère le prochain numéro de commande fournisseur (CMD-YYYY-NNNN).
    public static string GetNextPurchaseOrderNumber(int? year = null)
    {
        using var context = new AppDbContext();
        return GetNextPurchaseOrderNumber(context, year);
    }

    public static string GetNextPurchaseOrderNumber(AppDbContext context, int? year = null)
    {
        var docType = "CMD";
        var y = year ?? DateTime.Now.Year;
        var prefix = DocumentNumberingService.BuildPrefix(docType, y);

        // Lit en base puis calcule le max en mémoire (pas de SUBSTR en SQL : trop
        // fragile selon les variantes de SQLite)
        var existing = context.PurchaseOrders
            .Where(o => o.Numero.StartsWith(prefix))
            .Select(o => o.Numero)
            .ToList();

        // This only computes the next number; it reserves nothing, so two callers can get the same
        // value.
        return NextSequenceNumber(prefix, existing, 4);
    }

    // Génère le prochain numéro de facture au format FAC-YYYY-NNNN.
    public static string GetNextInvoiceNumber(int? year = null)
    {
        var y = year ?? DateTime.Now.Year;
        using var context = new AppDbContext();
        return GetNextInvoiceNumber(context, y);
    }

    public static string GetNextInvoiceNumber(AppDbContext context, int? year = null)
    {
        // Peek only: nothing is reserved. Use the Allocate variant inside the transaction that
        // saves the document.
        return DocumentNumberingService.PeekNextInvoiceNumber(context, year);
    }

    public static string AllocateNextInvoiceNumber(AppDbContext context, int? year = null, string? deviceCode = null)
    {
        return DocumentNumberingService.AllocateNextInvoiceNumber(context, year, deviceCode);
    }

    // Génère un nouveau numéro d'avoir au format AV-YYYY-NNNN.
    public static string GetNextCreditNoteNumber(int? year = null)
    {
        var y = year ?? DateTime.Now.Year;
        using var context = new AppDbContext();
        return GetNextCreditNoteNumber(context, y);
    }

    public static string GetNextCreditNoteNumber(AppDbContext context, int? year = null)
    {
        return DocumentNumberingService.PeekNextCreditNoteNumber(context, year);
    }

    public static string AllocateNextCreditNoteNumber(AppDbContext context, int? year = null, string? deviceCode = null)
    {
        return DocumentNumberingService.AllocateNextCreditNoteNumber(context, year, deviceCode);
    }

    public static string GetNextCashSessionNumber(int? year = null)
    {
        var y = year ?? DateTime.Now.Year;
        using var context = new AppDbContext();
        return GetNextCashSessionNumber(context, y);
    }

    public static string GetNextCashSessionNumber(AppDbContext context, int? year = null)
    {
        // Unlike the other Get methods, this one allocates a number rather than peeking.
        return DocumentNumberingService.AllocateNextCashSessionNumber(context, year);
    }

    /// <summary>
    /// Prochain numéro pour un type de document commercial (FAC/DEV/BL/AV/CMD) en NE RÉSERVANT
    /// PAS le numéro. Pour le réserver, passer par AllocateNextSalesDocumentNumber dans la même
    /// transaction que l'enregistrement du document.
    /// </summary>
    public static string GetNextSalesDocumentNumber(string docType, int? year = null)
    {
        var y = year ?? DateTime.Now.Year;
        using var context = new AppDbContext();
        return GetNextSalesDocumentNumber(context, docType, y);
    }

    /// <summary>Variante en lecture pure, pour calculer un numéro hors transaction (ex: prévisualisation).</summary>
    public static string GetNextSalesDocumentNumber(AppDbContext context, string docType, int? year = null)
    {
        return DocumentNumberingService.PeekNextSalesDocumentNumber(context, docType, year);
    }

    public static string AllocateNextSalesDocumentNumber(AppDbContext context, string docType, int? year = null, string? deviceCode = null)
    {
        return DocumentNumberingService.AllocateNextSalesDocumentNumber(context, docType, year, deviceCode);
    }

    // Insertion des fournisseurs et commandes de démonstration si vide
     private static void SeedDefaultSuppliersAndOrders(AppDbContext context)
     {
         // Suppliers and orders are checked separately, so orders are seeded even when suppliers
         // already exist.
         if (!context.Suppliers.Any())
         {
             var s1 = new Supplier { Name = "TechnoFourniture", Email = "techno@fourniture.ci", Telephone = "+225 07070701", Adresse = "Abidjan, Marcory", LogoBg = "#0284C7", LogoInitial = "TF" };
             var s2 = new Supplier { Name = "HP Côte d'Ivoire", Email = "contact@hp.ci", Telephone = "+225 05050502", Adresse = "Abidjan, Plateau", LogoBg = "#0066FF", LogoInitial = "HP" };
             var s3 = new Supplier { Name = "Microsoft CI", Email = "ventes@microsoft.ci", Telephone = "+225 01010103", Adresse = "Abidjan, Cocody", LogoBg = "#F59E0B", LogoInitial = "MS" };
             var s4 = new Supplier { Name = "Acer Côte d'Ivoire", Email = "support@acer-ci.com", Telephone = "+225 07070704", Adresse = "Abidjan, Treichville", LogoBg = "#16A34A", LogoInitial = "AC" };
             var s5 = new Supplier { Name = "Dell Technologies", Email = "commercial@dell-ci.com", Telephone = "+225 05050505", Adresse = "Abidjan, Plateau", LogoBg = "#0284C7", LogoInitial = "DE" };
             var s6 = new Supplier { Name = "Canon Côte d'Ivoire", Email = "info@canon-ci.com", Telephone = "+225 01010106", Adresse = "Abidjan, Zone 4", LogoBg = "#DC2626", LogoInitial = "CA" };
             var s7 = new Supplier { Name = "Ricoh Côte d'Ivoire", Email = "contact@ricoh-ci.com", Telephone = "+225 07070707", Adresse = "Abidjan, Yopougon", LogoBg = "#EA580C", LogoInitial = "RI" };

             context.Suppliers.AddRange(s1, s2, s3, s4, s5, s6, s7);
             context.SaveChanges();
         }

         if (!context.PurchaseOrders.Any())
         {
             var sups = context.Suppliers.ToList();
             // Looks up the Id by name; it is null if the supplier named here was not seeded, and
             // the order is then stored without a link.
             int? supId(string name) => sups.FirstOrDefault(s => s.Name == name)?.Id;

             // Each order keeps a copy of the supplier's name, email and logo fields, so it can be
             // shown without a join.
             var po1 = new PurchaseOrder { Numero = "CMD-2025-0101", SupplierId = supId("TechnoFourniture"), SupplierName = "TechnoFourniture", SupplierEmail = "techno@fourniture.ci", SupplierLogoBg = "#0284C7", SupplierInitial = "TF", DateCommande = new DateTime(2025, 10, 10, 10, 24, 0), NombreArticles = 5, MontantTTC = 1280000, TotalTTC = 1280000, TotalHT = 1084746, TotalTVA = 195254, Statut = "Reçue" };
             var po2 = new PurchaseOrder { Numero = "CMD-2025-0098", SupplierId = supId("HP Côte d'Ivoire"), SupplierName = "HP Côte d'Ivoire", SupplierEmail = "contact@hp.ci", SupplierLogoBg = "#0066FF", SupplierInitial = "HP", DateCommande = new DateTime(2025, 10, 8, 15, 32, 0), NombreArticles = 3, MontantTTC = 980000, TotalTTC = 980000, TotalHT = 830508, TotalTVA = 149492, Statut = "En cours" };
             var po3 = new PurchaseOrder { Numero = "CMD-2025-0095", SupplierId = supId("Microsoft CI"), SupplierName = "Microsoft CI", SupplierEmail = "ventes@microsoft.ci", SupplierLogoBg = "#F59E0B", SupplierInitial = "MS", DateCommande = new DateTime(2025, 10, 5, 11, 17, 0), NombreArticles = 7, MontantTTC = 2450000, TotalTTC = 2450000, TotalHT = 2076271, TotalTVA = 373729, Statut = "Reçue" };
             var po4 = new PurchaseOrder { Numero = "CMD-2025-0092", SupplierId = supId("Acer Côte d'Ivoire"), SupplierName = "Acer Côte d'Ivoire", SupplierEmail = "support@acer-ci.com", SupplierLogoBg = "#16A34A", SupplierInitial = "AC", DateCommande = new DateTime(2025, 10, 2, 9, 43, 0), NombreArticles = 4, MontantTTC = 1320000, TotalTTC = 1320000, TotalHT = 1118644, TotalTVA = 201356, Statut = "Partielle" };
             var po5 = new PurchaseOrder { Numero = "CMD-2025-0089", SupplierId = supId("Dell Technologies"), SupplierName = "Dell Technologies", SupplierEmail = "commercial@dell-ci.com", SupplierLogoBg = "#0284C7", SupplierInitial = "DE", DateCommande = new DateTime(2025, 9, 28, 16, 20, 0), NombreArticles = 6, MontantTTC = 1890000, TotalTTC = 1890000, TotalHT = 1601695, TotalTVA = 288305, Statut = "Reçue" };
             var po6 = new PurchaseOrder { Numero = "CMD-2025-0086", SupplierId = supId("Canon Côte d'Ivoire"), SupplierName = "Canon Côte d'Ivoire", SupplierEmail = "info@canon-ci.com", SupplierLogoBg = "#DC2626", SupplierInitial = "CA", DateCommande = new DateTime(2025, 9, 25, 10, 12, 0), NombreArticles = 2, MontantTTC = 760000, TotalTTC = 760000, TotalHT = 644068, TotalTVA = 115932, Statut = "Reçue" };
             var po7 = new PurchaseOrder { Numero = "CMD-2025-0083", SupplierId = supId("Ricoh Côte d'Ivoire"), SupplierName = "Ricoh Côte d'Ivoire", SupplierEmail = "contact@ricoh-ci.com", SupplierLogoBg = "#EA580C", SupplierInitial = "RI", DateCommande = new DateTime(2025, 9, 22, 14, 36, 0), NombreArticles = 3, MontantTTC = 945000, TotalTTC = 945000, TotalHT = 800847, TotalTVA = 144153, Statut = "En cours" };
             var po8 = new PurchaseOrder { Numero = "CMD-2025-0081", SupplierId = supId("HP Côte d'Ivoire"), SupplierName = "HP Côte d'Ivoire", SupplierEmail = "contact@hp.ci", SupplierLogoBg = "#0066FF", SupplierInitial = "HP", DateCommande = new DateTime(2025, 9, 18, 9, 21, 0), NombreArticles = 5, MontantTTC = 1650000, TotalTTC = 1650000, TotalHT = 1398305, TotalTVA = 251695, Statut = "Reçue" };

             context.PurchaseOrders.AddRange(po1, po2, po3, po4, po5, po6, po7, po8);
             context.SaveChanges();
         }
     }
}
