/*
 * Keeps a tamper-evident audit trail in an AuditLogs table. Each row stores the SHA-256 hash of
 * its own fields together with the hash of the row before it. Log resolves the user and serializes
 * the details, then reads the latest hash, computes the new one with ComputeHash and inserts the
 * row, inside its own SQLite transaction with retries when the database is busy. VerifyIntegrity
 * runs the same ComputeHash over all rows in Id order and reports the first broken link or altered
 * row. GetPagedLogsAsync filters and pages rows for display, and ExportPdf and ExportExcel write a
 * given list of rows to a file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services
{
    /// <summary>
    /// Journal d'audit système / chaîne de traçabilité cryptographique inaltérable (chaîne type blockchain).
    /// <para>
    /// Chaque événement est enregistré dans une chaîne cryptographique (chaque nouvel enregistrement inclut le hachage SHA-256 du précédent).
    /// Toute suppression ou modification au sein de la base devient immédiatement détectable via l'intégrité de la chaîne.
    /// </para>
    /// </summary>
    public static class AuditService
    {
        /// <summary>
        /// Only VerifyIntegrity takes this lock, so verifications in this process run one at a
        /// time. Log does not use it and relies on the database transaction instead.
        /// </summary>
        private static readonly object _syncLock = new();

        /// <summary>
        /// Starting value of the chain. The first row's PrevHash must equal it for VerifyIntegrity
        /// to pass, and ComputeHash uses it in place of a null prevHash. Log also puts it in both
        /// hash fields of the unsaved record it returns when writing fails.
        /// </summary>
        private const string GenesisHash = "0000000000000000000000000000000000000000000000000000000000000000";

        /// <summary>Calcule le hachage SHA-256 d'un enregistrement basé sur tous les champs protégés
        /// concaténés séparés par un pipe (|) ainsi que le hachage du précédent pour sceller la chaîne blockchain.</summary>
        /// <remarks>
        /// Grâce au chaînage par déterminisme PrevHash-Hash, toute altération d'un enregistrement existant (même d'un seul bit)
        /// rompt la continuité de la chaîne pour tous les enregistrements suivants.
        /// </remarks>
        public static string ComputeHash(
            string prevHash,
            DateTime dateUtc,
            int? userId,
            string userNom,
            string categorie,
            string action,
            string? entityType,
            string? entityId,
            string resume,
            string? detailsJson,
            string machine,
            string versionApp)
        {
            string separator = "|";
            // Fields are joined in a fixed order and every null becomes an empty string, so a null
            // value and an empty value hash the same. DateUtc is written with six fractional
            // digits, so the hash depends on it only to the microsecond. Changing the order, the
            // separator or any format here changes every hash, and VerifyIntegrity would then
            // report the first stored row as altered.
            string rawData = string.Join(separator,
                prevHash ?? GenesisHash,
                dateUtc.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ"),
                userId?.ToString() ?? string.Empty,
                userNom ?? string.Empty,
                categorie ?? string.Empty,
                action ?? string.Empty,
                entityType ?? string.Empty,
                entityId ?? string.Empty,
                resume ?? string.Empty,
                detailsJson ?? string.Empty,
                machine ?? string.Empty,
                versionApp ?? string.Empty
            );

            using var sha256 = SHA256.Create();
            var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(rawData));
            // The 32 hash bytes become 64 hexadecimal characters, lowercased so that stored and
            // recomputed hashes compare as exact strings.
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }

        /// <summary>Journalise un événement dans la chaîne d'audit.</summary>
        public static AuditLog Log(
            string categorie, 
            string action, 
            string resume,
            string? entityType = null,
            string? entityId = null,
            object? details = null,
            User? user = null,
            AppDbContext? context = null)
        {
            // An explicit user takes precedence over the session user. With neither, UserId is
            // null and the name "Système" is stored and hashed like any other name.
            var currentUser = user ?? CurrentSession.CurrentUser;
            int? userId = currentUser?.Id;
            string userNom = currentUser?.Nom ?? "Système";

            string? detailsJson = null;
            if (details != null)
            {
                // A string is stored as given, without checking that it is JSON. Any other object
                // is serialized to compact JSON with no indentation.
                if (details is string strDetails)
                {
                    detailsJson = strDetails;
                }
                else
                {
                    var options = new JsonSerializerOptions { WriteIndented = false };
                    detailsJson = JsonSerializer.Serialize(details, options);
                }
            }

            // Both timestamps are taken once, before the retry loop, so every attempt writes and
            // hashes the same instant. Only DateUtc enters the hash; DateLocale is stored for the
            // date filters in GetPagedLogsAsync.
            var dateUtc = DateTime.UtcNow;
            var dateLocale = DateTime.Now;
            var machine = Environment.MachineName;
            var versionApp = AppConfig.AppVersion;

            // Contexte dédié lorsqu'aucun contexte n'est fourni par l'appelant.
            using var ownContext = context == null ? new AppDbContext() : null;
            // When the caller passes no context, one is created here and disposed when Log
            // returns. A context supplied by the caller is never disposed here.
            var db = context ?? ownContext!;
            var existingTransaction = db.Database.CurrentTransaction;
            // Log opens its own transaction only when the caller has none and the connection is
            // SQLite. Otherwise the read of the last hash and the insert run in the caller's
            // transaction, or in none, and busy errors are not retried.
            var useOwnTransaction = existingTransaction == null && 
                                    db.Database.GetDbConnection() is Microsoft.Data.Sqlite.SqliteConnection;

            const int maxRetries = 3;
            // On the first two attempts, the exception filters below let busy or locked SQLite
            // errors trigger a rollback and another attempt. On the last attempt the filters no
            // longer match, so the error reaches the general handlers instead.
            for (int attempt = 0; attempt < maxRetries; attempt++)
            {
                Microsoft.Data.Sqlite.SqliteTransaction? dbTransaction = null;
                Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction? efTransaction = null;
                // Records whether this attempt opened the connection. The finally block then
                // closes only a connection opened here and leaves a caller's open connection
                // alone.
                bool openedHere = false;
                try
                {
                    if (useOwnTransaction)
                    {
                        var connection = (Microsoft.Data.Sqlite.SqliteConnection)db.Database.GetDbConnection();
                        if (connection.State != System.Data.ConnectionState.Open)
                        {
                            connection.Open();
                            openedHere = true;
                        }
                        // IMMEDIATE verrouille l'écriture sur toute la durée de la séquence de verrouillage/lecture/insertion
                        dbTransaction = connection.BeginTransaction(false);
                        // Enlisting the SQLite transaction in the context makes the LINQ read
                        // below and SaveChanges run under the same write lock. Another writer
                        // therefore cannot insert a row between reading the last hash and
                        // inserting the new one.
                        efTransaction = db.Database.UseTransaction(dbTransaction);
                    }

                    // 1. Lecture du hachage du dernier enregistrement enraciné dans la transaction
                    string lastHash;
                    try
                    {
                        // The row with the highest Id is taken as the chain tip. An empty table
                        // yields null, and the chain then starts from GenesisHash.
                        lastHash = db.AuditLogs.AsNoTracking().OrderByDescending(l => l.Id).Select(l => l.Hash).FirstOrDefault() ?? GenesisHash;
                    }
                    catch (Exception)
                    {
                        // A failed read is taken to mean the table is missing. The table is
                        // created and the read is retried. If it still fails, the error is
                        // passed on and no row is written.
                        EnsureTableExists(db);
                        try
                        {
                            lastHash = db.AuditLogs.AsNoTracking().OrderByDescending(l => l.Id).Select(l => l.Hash).FirstOrDefault() ?? GenesisHash;
                        }
                        catch
                        {
                            throw;
                        }
                    }

                    // 2. Calcul du Hash SHA-256 actuel
                    string currentHash = ComputeHash(
                        lastHash,
                        dateUtc,
                        userId,
                        userNom,
                        categorie,
                        action,
                        entityType,
                        entityId,
                        resume,
                        detailsJson,
                        machine,
                        versionApp);

                    // 3. Création de l'entité et sauvegarde instantanée
                    var log = new AuditLog
                    {
                        DateUtc = dateUtc,
                        DateLocale = dateLocale,
                        UserId = userId,
                        UserNom = userNom,
                        Categorie = categorie,
                        Action = action,
                        EntityType = entityType,
                        EntityId = entityId,
                        Resume = resume,
                        DetailsJson = detailsJson,
                        Machine = machine,
                        VersionApp = versionApp,
                        PrevHash = lastHash,
                        Hash = currentHash
                    };

                    try
                    {
                        // SQLite error codes 5 and 6 are the busy and locked results. Only those,
                        // and only while retries remain, go to the retry path.
                        db.AuditLogs.Add(log);
                        db.SaveChanges();
                    }
                    catch (Microsoft.Data.Sqlite.SqliteException ex) when (useOwnTransaction && (ex.SqliteErrorCode == 5 || ex.SqliteErrorCode == 6) && attempt < maxRetries - 1)
                    {
                        // Detaching the abandoned entity keeps a later SaveChanges on the same
                        // context from saving it too. Each retry builds a fresh AuditLog whose
                        // PrevHash is read again.
                        db.Entry(log).State = EntityState.Detached;
                        throw; // Relancer pour les mécanismes de retry supérieurs
                    }
                    catch (Exception)
                    {
                        // Any other save error, including a busy error on the last attempt, is
                        // handled as a missing table. The table is created, the same entity is
                        // marked Added again and saved once more. A second failure goes to the
                        // outer general handler.
                        EnsureTableExists(db);
                        db.Entry(log).State = EntityState.Added;
                        db.SaveChanges();
                    }

                    // efTransaction is set only when Log began its own transaction. Otherwise
                    // SaveChanges either committed on its own or left the row to the caller's
                    // transaction.
                    if (efTransaction != null)
                    {
                        efTransaction.Commit();
                    }

                    // The returned entity carries the Id the database assigned during SaveChanges.
                    return log;
                }
                catch (Microsoft.Data.Sqlite.SqliteException ex) when (useOwnTransaction && (ex.SqliteErrorCode == 5 || ex.SqliteErrorCode == 6) && attempt < maxRetries - 1)
                {
                    // Serrure ou base de données occupée : on tente un Rollback propre et on relance la boucle
                    try
                    {
                        efTransaction?.Rollback();
                    }
                    catch { }
                    // The wait grows linearly: 50 ms after attempt 0 and 100 ms after attempt 1.
                    System.Threading.Thread.Sleep(50 * (attempt + 1));
                    continue;
                }
                catch (Exception ex)
                {
                    try
                    {
                        efTransaction?.Rollback();
                    }
                    catch { }
                    // Errors inside the loop are logged rather than thrown. The caller gets an
                    // unsaved record whose Id keeps its default value and whose PrevHash and Hash
                    // are both GenesisHash.
                    LoggerService.LogException(ex, "AuditService.Log");

                    return new AuditLog
                    {
                        DateUtc = dateUtc,
                        DateLocale = dateLocale,
                        UserId = userId,
                        UserNom = userNom,
                        Categorie = categorie,
                        Action = action,
                        EntityType = entityType,
                        EntityId = entityId,
                        Resume = resume,
                        DetailsJson = detailsJson,
                        Machine = machine,
                        VersionApp = versionApp,
                        PrevHash = GenesisHash,
                        Hash = GenesisHash
                    };
                }
                finally
                {
                    // Runs on every exit path, including continue, so each attempt releases its
                    // transaction before the next one begins.
                    if (efTransaction != null)
                    {
                        efTransaction.Dispose();
                    }
                    dbTransaction?.Dispose();
                    if (openedHere)
                    {
                        try
                        {
                            // Closing after the transaction is disposed returns a connection
                            // opened here to its earlier closed state.
                            db.Database.GetDbConnection().Close();
                        }
                        catch { }
                    }
                }
            }

            return new AuditLog 
            { 
                Categorie = categorie, 
                Action = action, 
                Resume = resume 
            }; // Ne devrait pas être atteint
        }

        /// <summary>
        /// Creates the AuditLogs table, three indexes and two triggers, each with IF NOT EXISTS, so
        /// calling this again has no effect on objects that already exist. The triggers abort any
        /// UPDATE or DELETE on the table inside SQLite itself. Errors are logged and not rethrown,
        /// so a caller such as Log finds out only when its next query fails.
        /// </summary>
        public static void EnsureTableExists(AppDbContext db)
        {
            try
            {
                // The columns and their nullability match the AuditLog fields that Log fills. The
                // DateLocale and Categorie indexes match the filters in GetPagedLogsAsync.
                db.Database.ExecuteSqlRaw(@"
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
                CREATE INDEX IF NOT EXISTS IX_AuditLogs_DateLocale ON AuditLogs (DateLocale);
                CREATE INDEX IF NOT EXISTS IX_AuditLogs_Categorie ON AuditLogs (Categorie);
                CREATE INDEX IF NOT EXISTS IX_AuditLogs_Action ON AuditLogs (Action);

                CREATE TRIGGER IF NOT EXISTS trg_audit_no_update
                BEFORE UPDATE ON AuditLogs
                BEGIN
                    SELECT RAISE(ABORT, 'Le journal d''audit ne peut pas être modifié.');
                END;

                CREATE TRIGGER IF NOT EXISTS trg_audit_no_delete
                BEFORE DELETE ON AuditLogs
                BEGIN
                    SELECT RAISE(ABORT, 'Le journal d''audit ne peut pas être supprimé.');
                END;
            ");
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "AuditService.EnsureTableExists");
            }
        }

        public static Task<AuditLog> LogAsync(
            string categorie,
            string action,
            string resume,
            string? entityType = null,
            string? entityId = null,
            object? details = null,
            User? user = null)
        {
            // Runs the synchronous Log on a thread-pool thread without a context, so each call
            // creates its own context and never joins a caller's transaction. The retry waits
            // block that pool thread, not the caller.
            return Task.Run(() => Log(categorie, action, resume, entityType, entityId, details, user));
        }

        /// <summary>Vérifie l'intégrité complète de la chaîne blockchain des hachages d'audit.</summary>
        public static AuditIntegrityResult VerifyIntegrity(AppDbContext? context = null)
        {
            lock (_syncLock)
            {
                using var ownContext = context == null ? new AppDbContext() : null;
                var db = context ?? ownContext!;

                // Loads every row into memory in Id order, so memory use grows with the table. The
                // walk needs the oldest row first.
                var logs = db.AuditLogs.AsNoTracking().OrderBy(l => l.Id).ToList();
                if (logs.Count == 0)
                {
                    // An empty table counts as intact with zero rows checked.
                    return new AuditIntegrityResult(true, 0);
                }

                // Because the walk starts from GenesisHash, the first row must have been written
                // against an empty table.
                string expectedPrevHash = GenesisHash;

                // Each row gets two checks in order: its PrevHash must equal the previous row's
                // stored Hash, then its recomputed hash must equal its own stored Hash. The first
                // failing row ends the walk. For example, with rows 1, 2 and 3, deleting row 2
                // leaves row 3 pointing at row 2's hash instead of row 1's, which is reported as a
                // chain break at 3. Editing row 2's Resume instead keeps the links intact, but row
                // 2's recomputed hash differs, which is reported as an alteration at 2.
                foreach (var log in logs)
                {
                    // 1. Vérifier si le hachage précédent stocké correspond au précédent calculé
                    if (log.PrevHash != expectedPrevHash)
                    {
                        return new AuditIntegrityResult(
                            false,
                            logs.Count,
                            log.Id,
                            log.FormattedDate,
                            log.Resume,
                            $"Rupture de chaîne détectée à la ligne {log.Id} ({log.FormattedDate}). Le PrevHash ne correspond pas à l'enregistrement précédent (suppression ou insertion détectée)."
                        );
                    }

                    // 2. Recalculer le hachage SHA256 de l'enregistrement et comparer avec le Hash stocké
                    string computedHash = ComputeHash(
                        log.PrevHash,
                        log.DateUtc,
                        log.UserId,
                        log.UserNom,
                        log.Categorie,
                        log.Action,
                        log.EntityType,
                        log.EntityId,
                        log.Resume,
                        log.DetailsJson,
                        log.Machine,
                        log.VersionApp);

                    // The comparison is ordinal. ComputeHash returns lowercase, so a Hash stored
                    // in any other case also counts as altered.
                    if (computedHash != log.Hash)
                    {
                        return new AuditIntegrityResult(
                            false,
                            logs.Count,
                            log.Id,
                            log.FormattedDate,
                            log.Resume,
                            $"Altération de données détectée à la ligne {log.Id} ({log.FormattedDate}). Le contenu de l'enregistrement a été modifié (hachage invalide)."
                        );
                    }

                    // Tout est OK, on passe le Hash actuel au suivant
                    expectedPrevHash = log.Hash;
                }

                // Reaching here means every row passed both checks. The count is the number of
                // rows walked.
                return new AuditIntegrityResult(true, logs.Count);
            }
        }

        /// <summary>Récupère la liste des logs d'audit paginés avec filtres de dates, catégorie, utilisateur et recherche textuelle.</summary>
        public static async Task<(List<AuditLog> Items, int TotalCount)> GetPagedLogsAsync(
            DateTime? from = null,
            DateTime? to = null,
            string? category = null,
            int? userId = null,
            string? searchQuery = null,
            int page = 1,
            int pageSize = 20,
            User? requestingUser = null,
            AppDbContext? context = null)
        {
            using var ownContext = context == null ? new AppDbContext() : null;
            var db = context ?? ownContext!;

            IQueryable<AuditLog> query = db.AuditLogs.AsNoTracking();

            if (from.HasValue)
            {
                // The lower bound is cut to midnight of the given day, so any time on that day
                // includes the whole day.
                var fromDate = from.Value.Date;
                query = query.Where(l => l.DateLocale >= fromDate);
            }

            if (to.HasValue)
            {
                // The upper bound is inclusive to the last tick of the given day. A `to` at any
                // hour becomes 23:59:59.9999999 of that day.
                var toDate = to.Value.Date.AddDays(1).AddTicks(-1);
                query = query.Where(l => l.DateLocale <= toDate);
            }

            // A blank category or "Toutes" means no category filter.
            if (!string.IsNullOrWhiteSpace(category) && category != "Toutes")
            {
                query = query.Where(l => l.Categorie == category);
            }

            if (userId.HasValue)
            {
                query = query.Where(l => l.UserId == userId.Value);
            }

            if (!string.IsNullOrWhiteSpace(searchQuery))
            {
                // The term is trimmed and lowercased, then compared against lowercased Resume,
                // Action, Categorie and UserNom. A row matches when any of the four contains the
                // term, regardless of case.
                string term = searchQuery.Trim().ToLower();
                query = query.Where(l => 
                    (l.Resume != null && l.Resume.ToLower().Contains(term)) ||
                    (l.Action != null && l.Action.ToLower().Contains(term)) ||
                    (l.Categorie != null && l.Categorie.ToLower().Contains(term)) ||
                    (l.UserNom != null && l.UserNom.ToLower().Contains(term))
                );
            }

            // The total counts every filtered row before paging, so the caller can work out the
            // number of pages.
            int total = await query.CountAsync();

            // Rows are ordered newest first by DateUtc, while the date filters above use
            // DateLocale. Page 3 with pageSize 20 skips 40 rows and takes the next 20.
            var data = await query
                .OrderByDescending(l => l.DateUtc)
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .ToListAsync();

            return (data, total);
        }

        /// <summary>Export PDF professionnel du journal d'audit.</summary>
        public static void ExportPdf(
            IReadOnlyList<AuditLog> logs,
            string periodTitle,
            string filePath)
        {
            // Builds the QuestPDF document in memory; nothing is written until GeneratePdf. Rows
            // appear in the order of the logs list, with no sorting or filtering here.
            Document document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    PdfExportService.ApplyFormationWatermark(page);

                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(1.2f, Unit.Centimetre);
                    page.DefaultTextStyle(x => x.FontSize(8.5f));

                    page.Header()
                        .Element(c =>
                        {
                            PdfExportService.ComposeDocumentHeader(c, "Journal d'audit système", $"Période : {periodTitle} — {logs.Count} événement(s)");
                        });

                    page.Footer().Element(PdfExportService.ComposeDocumentFooter);

                    page.Content()
                        .PaddingVertical(10)
                        .Column(col =>
                        {
                            col.Spacing(8);

                            col.Item().Table(table =>
                            {
                                // 7 colonnes : N°, Date & Heure, Catégorie, Action, Utilisateur, Résumé, Machine
                                table.ColumnsDefinition(cols =>
                                {
                                    cols.ConstantColumn(40);  // ID
                                    cols.ConstantColumn(110); // Date & Heure
                                    cols.ConstantColumn(95);  // Categorie
                                    cols.ConstantColumn(80);  // Action
                                    cols.ConstantColumn(110); // Utilisateur
                                    // The six fixed columns take 515 points. On landscape A4 (842
                                    // points wide) with 1.2 cm margins on each side, about 259
                                    // points remain for Résumé, the only relative column.
                                    cols.RelativeColumn(3);   // Résumé
                                    cols.ConstantColumn(80);  // Machine
                                });

                                // Header
                                table.Header(h =>
                                {
                                    // Declaring the labels in table.Header makes QuestPDF repeat
                                    // them at the top of each page when the table runs over
                                    // several pages.
                                    h.Cell().Element(HeaderCell).Text("N°").Bold();
                                    h.Cell().Element(HeaderCell).Text("Date & Heure").Bold();
                                    h.Cell().Element(HeaderCell).Text("Catégorie").Bold();
                                    h.Cell().Element(HeaderCell).Text("Action").Bold();
                                    h.Cell().Element(HeaderCell).Text("Utilisateur").Bold();
                                    h.Cell().Element(HeaderCell).Text("Résumé").Bold();
                                    h.Cell().Element(HeaderCell).Text("Machine").Bold();
                                });

                                // Rows
                                foreach (var log in logs)
                                {
                                    // Seven cells per log fill one table row in column order. Any
                                    // added or removed cell would shift every later value into the
                                    // wrong column.
                                    table.Cell().Element(DataCell).Text(log.Id.ToString());
                                    table.Cell().Element(DataCell).Text(log.FormattedDate);
                                    table.Cell().Element(DataCell).Text(log.Categorie);
                                    table.Cell().Element(DataCell).Text(log.Action);
                                    table.Cell().Element(DataCell).Text(log.UserNom);
                                    table.Cell().Element(DataCell).Text(log.Resume);
                                    table.Cell().Element(DataCell).Text(log.Machine);
                                }
                            });
                        });
                });
            });

            document.GeneratePdf(filePath);

            // Local helpers give header cells a dark fill with white semibold text, and data cells
            // a light bottom border with padding.
            static IContainer HeaderCell(IContainer container) =>
                container.Background("#0F172A").Padding(5).DefaultTextStyle(x => x.FontColor(Colors.White).SemiBold());

            static IContainer DataCell(IContainer container) =>
                container.BorderBottom(1).BorderColor("#E2E8F0").Padding(4);
        }

        /// <summary>Export Excel du journal d'audit complet via ClosedXML.</summary>
        public static void ExportExcel(
            IReadOnlyList<AuditLog> logs,
            string periodTitle,
            string filePath)
        {
            // Rows 1 to 3 hold the company name, the title with the period, and the edition date
            // with the record count. Row 4 stays empty, headers go on row 5 and data starts on row
            // 6. Unlike the PDF, the sheet also includes DetailsJson, VersionApp and Hash.
            using var workbook = new XLWorkbook();
            var ws = workbook.Worksheets.Add("Journal d'audit");

            ws.Cell("A1").Value = AppConfig.CompanyName;
            ws.Cell("A1").Style.Font.Bold = true;
            ws.Cell("A1").Style.Font.FontSize = 14;
            ws.Cell("A1").Style.Font.FontColor = XLColor.FromHtml("#0066FF");

            ws.Cell("A2").Value = $"Journal d'audit système — {periodTitle}";
            ws.Cell("A2").Style.Font.Bold = true;
            ws.Cell("A2").Style.Font.FontSize = 11;

            ws.Cell("A3").Value = $"Date d'édition : {AppConfig.FormatDate(DateTime.Today)} | Nombre d'enregistrements : {logs.Count}";
            ws.Cell("A3").Style.Font.FontColor = XLColor.FromHtml("#64748B");

            int row = 5;
            var headers = new[] { "Id", "Date & Heure", "Catégorie", "Code Action", "Utilisateur", "Résumé", "Détails JSON", "Machine", "Version App", "Hash SHA-256" };
            for (int c = 0; c < headers.Length; c++)
            {
                var cell = ws.Cell(row, c + 1);
                cell.Value = headers[c];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#0F172A");
                cell.Style.Font.FontColor = XLColor.White;
            }
            row++;

            foreach (var log in logs)
            {
                ws.Cell(row, 1).Value = log.Id;
                ws.Cell(row, 2).Value = log.FormattedDate;
                ws.Cell(row, 3).Value = log.Categorie;
                ws.Cell(row, 4).Value = log.Action;
                ws.Cell(row, 5).Value = log.UserNom;
                ws.Cell(row, 6).Value = log.Resume;
                // A null DetailsJson is written as an empty string, so the cell still gets a text
                // value.
                ws.Cell(row, 7).Value = log.DetailsJson ?? string.Empty;
                ws.Cell(row, 8).Value = log.Machine;
                ws.Cell(row, 9).Value = log.VersionApp;
                ws.Cell(row, 10).Value = log.Hash;
                row++;
            }

            // Widths are fitted after every row is written, so they account for the data as well
            // as the headers.
            ws.Columns().AdjustToContents();
            // Called on the whole workbook after all cells, including the title rows, are filled
            // and before saving, so it sees every value written above.
            SpreadsheetSafety.NeutralizeFormulas(ws.Workbook);
            workbook.SaveAs(filePath);
        }
    }
}
