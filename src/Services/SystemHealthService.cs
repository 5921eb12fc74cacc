/*
 * Runs a sequence of health checks against the application database and its environment,
 * collecting each outcome as a HealthCheckItem in a SystemHealthReport, then derives a global
 * status and stores the date and status of the run in AppConfig. The SQLite file check runs in a
 * background task on its own connection, while the audit, consistency, go-live, stock and backup
 * checks use the EF context; the file result is awaited midway and placed first in the list. The
 * weekly entry point reads the stored check date to decide whether to launch a full run in the
 * background. The PDF export renders a finished report with QuestPDF.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Consistency;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Centralise tous les contrôles de cohérence et d’intégrité du système pour permettre
/// à l’utilisateur d’évaluer facilement la santé de son installation.
/// </summary>
public static class SystemHealthService
{
    /// <summary>
    /// Exécute tous les contrôles (base de données, stocks, comptabilité annexe, chaîne d'audit, sauvegardes)
    /// et génère un rapport de santé exhaustif. Le contrôle d'intégrité du fichier s'exécute en parallèle.
    /// </summary>
    public static async Task<SystemHealthReport> RunGeneralHealthCheckAsync(AppDbContext? context = null, IProgress<string>? progress = null)
    {
        // A context created here is disposed when the method returns; a caller-supplied context is
        // left to the caller (ownedDb stays null and the using does nothing).
        using var ownedDb = context == null ? new AppDbContext() : null;
        var db = context ?? ownedDb!;
        var dbPath = AppDbContext.DatabasePath;
        var report = new SystemHealthReport
        {
            Date = DateTime.Now,
            DatabaseSizeBytes = File.Exists(dbPath) ? new FileInfo(dbPath).Length : 0
        };
        // Only the formatted free-space string is kept; the second argument is 50 × 1024 × 1024 =
        // 52,428,800 bytes.
        report.FreeDiskSpaceFormatted = BackupService.CheckDiskSpace(dbPath, 50L * 1024 * 1024).FreeStr;

        // 1. Intégrité physique SQLite (en parallèle)
        progress?.Report("Intégrité du fichier de la base (en parallèle)…");
        // This uses a separate SqliteConnection rather than db, so it can overlap with the EF
        // queries below, since a DbContext does not support concurrent use. The task is awaited
        // further down, before the stock checks.
        var sqliteTask = Task.Run(async () =>
        {
            var sqliteCheck = new HealthCheckItem { Id = "integrite_base", Name = "Intégrité SQLite de la base de données" };
            try
            {
                using var conn = new SqliteConnection("Data Source=" + dbPath);
                await conn.OpenAsync();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "PRAGMA integrity_check;";
                var res = (await cmd.ExecuteScalarAsync())?.ToString();
                // A null result, meaning no row was returned, counts as a failure just like any
                // other non-"ok" text.
                if (res != null && res.Equals("ok", StringComparison.OrdinalIgnoreCase))
                {
                    sqliteCheck.Status = HealthStatus.Ok;
                    sqliteCheck.Details = "Fichier de base intact, aucune corruption physique ou d'index.";
                    sqliteCheck.Recommendation = "Aucune action requise.";
                }
                else
                {
                    sqliteCheck.Status = HealthStatus.Error;
                    sqliteCheck.Details = $"Échec du contrôle d'intégrité : {res}";
                    sqliteCheck.Recommendation = "Que faire ? Restaurez immédiatement la dernière sauvegarde valide.";
                }
            }
            catch (Exception ex)
            {
                sqliteCheck.Status = HealthStatus.Error;
                sqliteCheck.Details = "Erreur lors de la vérification : " + ex.Message;
                sqliteCheck.Recommendation = "Que faire ? Vérifiez les permissions du disque et redémarrez.";
            }
            return sqliteCheck;
        });

        // 2. Chaîne d'audit
        progress?.Report("Chaîne du journal d'audit…");
        var chaiteCheck = new HealthCheckItem { Id = "chaine_audit", Name = "Intégrité de la chaîne d'audit" };
        // This call is synchronous and not inside a try, so an exception here ends the whole run
        // and leaves no report.
        var audit = AuditService.VerifyIntegrity(db);
        if (audit.IsValid)
        {
            chaiteCheck.Status = HealthStatus.Ok;
            chaiteCheck.Details = $"Chaîne cryptographique intacte ({audit.TotalCount} événements vérifiés).";
            chaiteCheck.Recommendation = "Le journal d'audit est intègre et non altéré.";
        }
        else
        {
            chaiteCheck.Status = HealthStatus.Error;
            // When the audit result gives no ErrorMessage, a generic tampering message is used
            // instead.
            chaiteCheck.Details = audit.ErrorMessage ?? "Altération détectée dans le journal d'audit.";
            chaiteCheck.Recommendation = "Que faire ? Alerte de sécurité : le journal a été modifié hors de l'application. Signalez cet incident.";
        }
        report.Checks.Add(chaiteCheck);

        // 3..5. Cohérence métier — service principal
        var consistencyChecks = await GeneralConsistencyService.RunAsync(db, progress);
        report.Checks.AddRange(consistencyChecks);

        // 6. Mise en service
        var goLive = await db.GoLives.FirstOrDefaultAsync();
        if (goLive?.Statut == "Validee" && goLive.OpeningEntryId == null)
        {
            report.Checks.Add(new HealthCheckItem {
                Id = "ecriture_ouverture", Name = "Écriture d'ouverture de la mise en service",
                Status = HealthStatus.Warning,
                Details = "Mise en service validée mais l'écriture d'ouverture est manquante.",
                Recommendation = "Que faire ? Consultez l'écran Mise en service pour régénérer le bilan d'ouverture."
            });
        }

        // Insérer le résultat de la base en première position de la liste des contrôles
        progress?.Report("Fin du contrôle d'intégrité du fichier…");
        // Inserting at index 0 puts the file check first whatever order the tasks finished in.
        // Awaiting here means the checks below run only after the file check is done.
        report.Checks.Insert(0, await sqliteTask);

        // 7. Cohérence stocks supplémentaire : stock négatif & doublons de numéros de série
        progress?.Report("Stock négatif et doublons de numéros de série…");
        var stockCheck = new HealthCheckItem { Id = "stock_series", Name = "Stock négatif et doublons de numéros de série" };
        try
        {
            // The serial numbers are loaded into memory so duplicates can be counted
            // case-insensitively.
            var serialList = await db.SerialNumbers
                .Where(s => s.Statut == "En stock")
                .Select(s => s.Numero)
                .ToListAsync();
            // This counts extra copies, not distinct duplicated values. For example, "SN1", "sn1",
            // "SN2" gives 3 − 2 = 1, and three copies of one number give 2.
            var duplicateSerialsCount = serialList.Count - serialList.Distinct(StringComparer.OrdinalIgnoreCase).Count();

            var negativeStockCount = await db.Products.CountAsync(p => p.Quantity < 0);

            // Duplicates take precedence: when both problems exist, only the duplicate Error is
            // reported and the negative-stock count is not shown.
            if (duplicateSerialsCount > 0)
            {
                stockCheck.Status = HealthStatus.Error;
                stockCheck.Details = $"{duplicateSerialsCount} numéro(s) de série en doublon détecté(s) avec le statut « En stock ».";
                stockCheck.Recommendation = "Que faire ? Corrigez les numéros de série en doublon depuis la vue Stock.";
            }
            else if (negativeStockCount > 0)
            {
                stockCheck.Status = HealthStatus.Warning;
                stockCheck.Details = $"{negativeStockCount} produit(s) présentent un stock négatif.";
                stockCheck.Recommendation = "Que faire ? Effectuez un inventaire ou un ajustement de stock pour régulariser les quantités.";
            }
            else
            {
                stockCheck.Status = HealthStatus.Ok;
                stockCheck.Details = "Aucun stock négatif, aucun doublon de numéro de série actif.";
                stockCheck.Recommendation = "Traçabilité et quantités cohérentes.";
            }
        }
        catch (Exception ex)
        {
            // A failure in this block downgrades the item to a Warning rather than an Error, and
            // the run continues.
            stockCheck.Status = HealthStatus.Warning;
            stockCheck.Details = $"Vérification partielle : {ex.Message}";
            stockCheck.Recommendation = "Que faire ? Consultez le module Stock.";
        }
        report.Checks.Add(stockCheck);

        // 8. Sauvegardes : politique respectée ?
        progress?.Report("État des sauvegardes…");
        var backupCheck = new HealthCheckItem { Id = "sauvegardes", Name = "État des sauvegardes et tests" };
        try
        {
            // Only backups with Statut "Ok" that also passed the integrity flag count. The most
            // recent one by Date is used.
            var lastBackup = await db.BackupRecords
                .Where(r => r.Statut == "Ok" && r.IntegriteOk)
                .OrderByDescending(r => r.Date).FirstOrDefaultAsync();
            var lastRestoreTest = await db.RestoreTests
                .Where(t => t.Resultat == "Ok")
                .OrderByDescending(t => t.Date).FirstOrDefaultAsync();

            if (lastBackup == null)
            {
                backupCheck.Status = HealthStatus.Error;
                backupCheck.Details = "Aucune sauvegarde valide trouvée sur ce système.";
                backupCheck.Recommendation = "Que faire ? Lancez immédiatement une sauvegarde complète depuis l'onglet Sauvegarde.";
            }
            else
            {
                // Times are dropped before subtracting, so calendar days are compared. A backup
                // made yesterday at 23:59 counts as 1 day old.
                var daysSinceLast = (DateTime.Now.Date - lastBackup.Date.Date).TotalDays;
                // With no successful restore test, MaxValue makes the reminder branch below fire
                // whatever RestoreTestReminderDays is set to.
                var daysSinceLastTest = lastRestoreTest != null ? (DateTime.Now.Date - lastRestoreTest.Date.Date).TotalDays : double.MaxValue;
                // The conditions are checked in order (age over 7 days, then missing external
                // copy, then overdue restore test), and only the first match is reported. An age
                // of exactly 7 days passes the first test.
                if (daysSinceLast > 7)
                {
                    backupCheck.Status = HealthStatus.Warning;
                    backupCheck.Details = $"Dernière sauvegarde valide il y a {daysSinceLast:F0} jour(s) ({lastBackup.Date:dd/MM/yyyy}).";
                    backupCheck.Recommendation = "Que faire ? Effectuez une sauvegarde récente pour limiter la perte en cas d'incident.";
                }
                else if (AppConfig.BackupRequireExternal && string.IsNullOrEmpty(lastBackup.CheminExterne))
                {
                    backupCheck.Status = HealthStatus.Warning;
                    backupCheck.Details = "L'option « Exiger une copie externe » est active mais la dernière sauvegarde n'a pas de copie externe.";
                    backupCheck.Recommendation = "Que faire ? Connectez votre support externe (clé USB, disque réseau) et sauvegardez.";
                }
                else if (daysSinceLastTest > AppConfig.RestoreTestReminderDays)
                {
                    backupCheck.Status = HealthStatus.Warning;
                    backupCheck.Details = lastRestoreTest == null
                        ? "Aucun test de restauration n'a encore été réalisé."
                        : $"Dernier test de restauration réussi il y a {daysSinceLastTest:F0} jour(s) (délai conseillé : {AppConfig.RestoreTestReminderDays} j).";
                    backupCheck.Recommendation = "Que faire ? Cliquez sur « Tester la sauvegarde » dans l'onglet Sauvegarde pour valider la restauration.";
                }
                else
                {
                    backupCheck.Status = HealthStatus.Ok;
                    backupCheck.Details = $"Dernière sauvegarde : {lastBackup.Date:dd/MM/yyyy HH:mm} (Valide). Test de restauration à jour.";
                    backupCheck.Recommendation = "Votre politique de sauvegarde est parfaitement respectée.";
                }
            }
        }
        catch (Exception ex)
        {
            backupCheck.Status = HealthStatus.Warning;
            backupCheck.Details = ex.Message;
            backupCheck.Recommendation = "Que faire ? Vérifiez vos paramètres de sauvegarde.";
        }
        report.Checks.Add(backupCheck);

        // Statut global
        if (report.HasErrors) report.GlobalStatus = HealthStatus.Error;
        else if (report.HasWarnings) report.GlobalStatus = HealthStatus.Warning;
        else report.GlobalStatus = HealthStatus.Ok;

        // The date part must stay first and be followed by a space, because
        // RunWeeklyAutoCheckIfNeeded splits on the first space and parses "dd/MM/yyyy".
        AppConfig.LastSystemCheckDate = DateTime.Now.ToString("dd/MM/yyyy à HH:mm");
        AppConfig.LastSystemCheckStatus = report.GlobalStatus.ToString();
        // The context is passed on as received, which is null when this method created its own.
        AppConfig.SaveKeys(context, ("LastSystemCheckDate", AppConfig.LastSystemCheckDate), ("LastSystemCheckStatus", AppConfig.LastSystemCheckStatus));

        return report;
    }

    /// <summary>
    /// Point d’entrée du contrôle automatique hebdomadaire : n’exécute le contrôle complet
    /// que si aucun contrôle n’a été réalisé au cours des 7 derniers jours.
    /// </summary>
    public static void RunWeeklyAutoCheckIfNeeded()
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(AppConfig.LastSystemCheckDate))
            {
                // Element 0 of the split is the "dd/MM/yyyy" part written by
                // RunGeneralHealthCheckAsync. With a null provider, both the formatting and the
                // parsing use the current culture for "/".
                var datePart = AppConfig.LastSystemCheckDate.Split(' ')[0];
                // If the stored value cannot be parsed, the skip test is bypassed and a full check
                // is launched.
                if (DateTime.TryParseExact(datePart, "dd/MM/yyyy", null, DateTimeStyles.None, out var lastCheck))
                {
                    // The run is skipped only when fewer than 7 calendar days have passed. For
                    // example, last check on the 1st and today the 8th gives 7, so the check runs.
                    if ((DateTime.Now.Date - lastCheck.Date).TotalDays < 7) return;
                }
            }
            // This is fire-and-forget, so the method returns at once. No context is passed, so the
            // background run creates and disposes its own.
            _ = Task.Run(async () =>
            {
                try
                {
                    var report = await RunGeneralHealthCheckAsync();
                    // An audit entry is written only when the report has errors or warnings; a
                    // clean run leaves only the AppConfig date and status.
                    if (report.HasErrors || report.HasWarnings)
                    {
                        AuditService.Log("Donnees", "SYSTEM_HEALTH_ALERT", $"Contrôle de santé automatique hebdomadaire : {report.GlobalSummary}");
                    }
                }
                catch (Exception ex) { LoggerService.LogException(ex, "RunWeeklyAutoCheckIfNeeded Task"); }
            });
        }
        catch (Exception ex) { LoggerService.LogException(ex, "RunWeeklyAutoCheckIfNeeded"); }
    }

    /// <summary>
    /// Builds a PDF of the report with QuestPDF and writes it to filePath. Content that exceeds one
    /// A4 page flows onto further pages with the same header and footer.
    /// </summary>
    public static void ExportHealthReportPdf(SystemHealthReport report, string filePath)
    {
        Document.Create(container =>
        {
            container.Page(page =>
            {
                PdfExportService.ApplyFormationWatermark(page);
                page.Size(PageSizes.A4);
                page.Margin(1.4f, Unit.Centimetre);
                page.DefaultTextStyle(x => x.FontSize(9));
                page.Header().Element(c => PdfExportService.ComposeDocumentHeader(c, "Rapport de santé du système", $"Date : {report.Date:dd/MM/yyyy à HH:mm}"));
                page.Footer().Element(PdfExportService.ComposeDocumentFooter);
                page.Content().PaddingVertical(10).Column(col =>
                {
                    col.Spacing(12);
                    // The default arm covers Error and any other status value, so those get the
                    // red banner.
                    var bannerBg = report.GlobalStatus switch { HealthStatus.Ok => "#DCFCE7", HealthStatus.Warning => "#FEF3C7", _ => "#FEE2E2" };
                    var bannerFg = report.GlobalStatus switch { HealthStatus.Ok => "#15803D", HealthStatus.Warning => "#B45309", _ => "#B91C1C" };
                    col.Item().Background(bannerBg).Padding(12).Column(bCol =>
                    {
                        bCol.Spacing(4);
                        bCol.Item().Text("État général : " + report.GlobalStatus.ToString().ToUpperInvariant()).Bold().FontSize(11).FontColor(bannerFg);
                        bCol.Item().Text(report.GlobalSummary).FontSize(9.5f).FontColor(bannerFg);
                    });

                    // Four equal-width boxes show the version, schema, database size and free disk
                    // space values carried by the report.
                    col.Item().Row(r =>
                    {
                        r.Spacing(10);
                        r.RelativeItem(1).Border(1).BorderColor("#E2E8F0").Padding(8).Column(c =>
                        {
                            c.Item().Text("Version Application").FontSize(8).FontColor("#64748B");
                            c.Item().Text("v" + report.AppVersion).Bold().FontSize(10);
                        });
                        r.RelativeItem(1).Border(1).BorderColor("#E2E8F0").Padding(8).Column(c =>
                        {
                            c.Item().Text("Version Schéma").FontSize(8).FontColor("#64748B");
                            c.Item().Text($"v{report.SchemaVersion}").Bold().FontSize(10);
                        });
                        r.RelativeItem(1).Border(1).BorderColor("#E2E8F0").Padding(8).Column(c =>
                        {
                            c.Item().Text("Taille de la base").FontSize(8).FontColor("#64748B");
                            c.Item().Text(report.DatabaseSizeFormatted).Bold().FontSize(10);
                        });
                        r.RelativeItem(1).Border(1).BorderColor("#E2E8F0").Padding(8).Column(c =>
                        {
                            c.Item().Text("Espace disque libre").FontSize(8).FontColor("#64748B");
                            c.Item().Text(report.FreeDiskSpaceFormatted).Bold().FontSize(10);
                        });
                    });

                    col.Item().Text("Détail des points de contrôle").Bold().FontSize(11);
                    col.Item().Table(table =>
                    {
                        // The first 40-point column holds the status icon, and the remaining width
                        // is split in the ratio 2 : 3 : 2.5. For example, 450 points left gives
                        // 120, 180 and 150.
                        table.ColumnsDefinition(cd =>
                        {
                            cd.ConstantColumn(40);
                            cd.RelativeColumn(2);
                            cd.RelativeColumn(3);
                            cd.RelativeColumn(2.5f);
                        });
                        // These local static helpers are applied through Element so every header
                        // and data cell shares the same padding and styling.
                        static IContainer HeaderCell(IContainer container) =>
                            container.Background("#0F172A").Padding(6).DefaultTextStyle(x => x.FontColor(Colors.White).SemiBold());
                        static IContainer DataCell(IContainer container) =>
                            container.BorderBottom(1).BorderColor("#E2E8F0").Padding(6);
                        // QuestPDF repeats a table header on each page the table spans.
                        table.Header(h =>
                        {
                            h.Cell().Element(HeaderCell).Text("État").Bold();
                            h.Cell().Element(HeaderCell).Text("Point de contrôle").Bold();
                            h.Cell().Element(HeaderCell).Text("Détails").Bold();
                            h.Cell().Element(HeaderCell).Text("Recommandation").Bold();
                        });
                        // Rows follow the order of report.Checks, so the SQLite file check comes
                        // first when the report comes from RunGeneralHealthCheckAsync.
                        foreach (var check in report.Checks)
                        {
                            table.Cell().Element(DataCell).AlignCenter().Text(check.StatusIcon).Bold().FontColor(check.StatusBadgeFg);
                            table.Cell().Element(DataCell).Text(check.Name).SemiBold();
                            table.Cell().Element(DataCell).Text(check.Details);
                            table.Cell().Element(DataCell).Text(check.Recommendation).FontColor("#475569");
                        }
                    });
                });
            });
        }).GeneratePdf(filePath);
    }
}
