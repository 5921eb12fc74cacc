/*
 * Exports one accounting report to a file at the given path, choosing the report by its identifier
 * and the output by the format string. Each case loads data for the context's period through the
 * context's database, mostly via AccountingService and for K5 by querying journal entries
 * directly. It then passes the data and a shared period title to the PDF or Excel generator. Any
 * format other than exactly "PDF" takes the Excel branch. K6 accepts only PDF, and an unknown
 * identifier throws.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Services.Reports
{
    /// <summary>
    /// Exports the native accounting reports (Kx identifiers of the report catalogue).
    /// Reuses the accounting services and PDF/Excel generators of the accounting page,
    /// with the selected period.
    /// </summary>
    public static class AccountingReportExporter
    {
        public static async Task ExportAsync(ReportDefinition definition, ReportContext c, string format, string path)
        {
            // Time parts are dropped so that both bounds are whole days, and end is midnight at
            // the start of the last day.
            var start = c.P.Start.Date;
            var end = c.P.End.Date;
            // One title built from the formatted start and end dates is reused by every generator
            // below.
            var periodTitle = PdfExportService.Rep("{0} au {1}", AppConfig.FormatDate(start), AppConfig.FormatDate(end));
            // The comparison is exact and case-sensitive, so "pdf" or any other string selects
            // Excel.
            bool pdf = format == "PDF";

            switch (definition.Id)
            {
                case "K1":
                    // Unlike the other service calls, the end date comes before the start date
                    // here.
                    var balance = await AccountingService.GetBalanceSheetAsync(end, start, false, c.Db);
                    if (pdf) PdfExportService.GenerateBalanceSheetPdf(balance, periodTitle, path);
                    else ExcelExportService.ExportBalanceSheetExcel(balance, periodTitle, path);
                    break;

                case "K2":
                    var income = await AccountingService.GetIncomeStatementAsync(start, end, false, c.Db);
                    if (pdf) PdfExportService.GenerateIncomeStatementPdf(income, periodTitle, path);
                    else ExcelExportService.ExportIncomeStatementExcel(income, periodTitle, path);
                    break;

                case "K3":
                    var trial = await AccountingService.GetTrialBalanceAsync(start, end, null, true, c.Db);
                    if (pdf) PdfExportService.GenerateTrialBalancePdf(trial, periodTitle, path);
                    else ExcelExportService.ExportTrialBalanceExcel(trial, periodTitle, path);
                    break;

                case "K4":
                    var ledger = await AccountingService.GetGeneralLedgerAsync(null, start, end, null, null, c.Db);
                    if (pdf) PdfExportService.GenerateGeneralLedgerPdf(ledger, periodTitle, path);
                    else ExcelExportService.ExportGeneralLedgerExcel(ledger, periodTitle, path);
                    break;

                case "K5":
                    // Moves the bound to the last tick of the end day so that entries timed during
                    // that day are kept, e.g. end 31 March 00:00 becomes 31 March
                    // 23:59:59.9999999.
                    var endExcl = end.AddDays(1).AddTicks(-1);
                    // Read-only query that loads lines and their accounts with each entry, so the
                    // generators receive complete entries. Entries are grouped by journal code,
                    // then sorted by date.
                    var entries = await c.Db.JournalEntries
                        .AsNoTracking()
                        .Include(e => e.Lines).ThenInclude(l => l.Account)
                        .Where(e => e.Date >= start && e.Date <= endExcl)
                        .OrderBy(e => e.JournalCode).ThenBy(e => e.Date)
                        .ToListAsync();
                    if (pdf) PdfExportService.GenerateJournalEntriesPdf(entries, periodTitle, path);
                    else ExcelExportService.ExportJournalEntriesExcel(entries, periodTitle, path);
                    break;

                case "K6":
                    // Rejects non-PDF formats before any data is queried.
                    if (!pdf)
                        throw new InvalidOperationException("L'état de TVA n'est disponible qu'en PDF, comme dans la page Comptabilité.");
                    var vat = await AccountingService.GetVatSummaryAsync(start, end, c.Db, true);
                    PdfExportService.GenerateVatStatementPdf(vat, periodTitle, path);
                    break;

                default:
                    throw new InvalidOperationException("Rapport comptable inconnu : " + definition.Id);
            }
        }
    }
}
