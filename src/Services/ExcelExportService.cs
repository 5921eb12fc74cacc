/*
 * Builds accounting reports as .xlsx workbooks with ClosedXML: the journal of entries, a single
 * journal, the general ledger, the trial balance, the income statement, the balance sheet, and a
 * two-sheet financial statements workbook. Each public method creates its own workbook and writes
 * a title block with the company name and a report title carrying the period. It then writes a
 * dark header row and one row per data item, often followed by a bold totals row, and auto-sizes
 * the columns. Every method then passes the workbook to Commissioning.FormationMark.Apply and
 * SpreadsheetSafety.NeutralizeFormulas, in that order, before saving to filePath. Labels go
 * through Rep, which forwards to PdfExportService.Rep, and all amounts share one number format;
 * the class keeps no other state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Services
{
    /// <summary>
    /// Service dédié à l'exportation des états comptables (Journal, Grand Livre, etc.) au format Excel (.xlsx) avec la bibliothèque ClosedXML.
    /// </summary>
    public static class ExcelExportService
    {
        /// <summary>
        /// Groups thousands with no decimals, so a stored 1234567.4 displays as 1,234,567 (the
        /// separator follows the reader's Excel locale) while the cell keeps the full value for any
        /// formula that reads it.
        /// </summary>
        private const string AmountFormat = "#,##0";

        /// <summary>
        /// Both overloads forward to PdfExportService.Rep, so the Excel and PDF exports pass their
        /// labels through the same routine; the second overload passes a composite format along
        /// with its arguments.
        /// </summary>
        private static string Rep(string french) => PdfExportService.Rep(french);
        private static string Rep(string frenchFormat, params object[] args) => PdfExportService.Rep(frenchFormat, args);

        /// <summary>
        /// Writes every line of every entry as its own row and closes with grand totals of debit
        /// and credit. Layout: rows 1–3 hold the title block, row 4 is blank, row 5 holds the
        /// headers and data starts on row 6. Example: 3 entries of 2 lines each give 6 data rows
        /// (6–11), A3 reports 3 entries, and the totals land on row 12. With no entries, the totals
        /// row is row 6 and shows 0 and 0.
        /// </summary>
        public static void ExportJournalEntriesExcel(IReadOnlyList<JournalEntry> entries, string periodTitle, string filePath)
        {
            // The workbook is disposed when the method returns; if any step throws before SaveAs,
            // this method writes no file.
            using var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add(Rep("Écritures"));

            // The company name, in bold 14-point blue, heads the title block of every export in
            // this class.
            ws.Cell("A1").Value = AppConfig.CompanyName;
            ws.Cell("A1").Style.Font.Bold = true;
            ws.Cell("A1").Style.Font.FontSize = 14;
            ws.Cell("A1").Style.Font.FontColor = XLColor.FromHtml("#0066FF");

            ws.Cell("A2").Value = Rep("Journal des écritures comptables — Période : ") + periodTitle;
            ws.Cell("A2").Style.Font.Bold = true;
            ws.Cell("A2").Style.Font.FontSize = 11;

            // The count is of entries, not of lines, so it differs from the number of data rows
            // whenever an entry has more than one line.
            ws.Cell("A3").Value = Rep("Date d'édition : {0} | Nombre d'écritures : {1}", AppConfig.FormatDate(DateTime.Today), entries.Count);
            ws.Cell("A3").Style.Font.FontColor = XLColor.FromHtml("#64748B");

            // Row 4 stays empty as a gap between the title block and the table.
            int row = 5;
            var headers = new[] { Rep("Date"), Rep("N° Écriture"), Rep("Journal"), Rep("Pièce"), Rep("Libellé écriture"), Rep("Compte"), Rep("Libellé compte"), Rep("Tiers"), Rep("Débit (FCFA)"), Rep("Crédit (FCFA)") };
            for (int i = 0; i < headers.Length; i++)
            {
                var cell = ws.Cell(row, i + 1);
                cell.Value = headers[i];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#0F172A");
                cell.Style.Font.FontColor = XLColor.White;
                cell.Style.Alignment.Horizontal = i >= 8 ? XLAlignmentHorizontalValues.Right : XLAlignmentHorizontalValues.Left;
            }

            row++;
            // Totals are summed in decimal from the line amounts and cast only once when written,
            // so rounding from the double conversion does not build up across rows.
            decimal totalD = 0, totalC = 0;
            foreach (var entry in entries)
            {
                foreach (var l in entry.Lines)
                {
                    // Entry-level fields (date, number, journal, piece, label) are repeated on
                    // each of the entry's lines, so every row carries its full context.
                    ws.Cell(row, 1).Value = AppConfig.FormatDate(entry.Date);
                    ws.Cell(row, 2).Value = entry.Numero;
                    ws.Cell(row, 3).Value = entry.JournalCode;
                    ws.Cell(row, 4).Value = entry.Piece;
                    ws.Cell(row, 5).Value = entry.Libelle;
                    // A line with no account shows a dash in the number column and falls back to
                    // its own label in the next column; a missing third-party name becomes an
                    // empty cell.
                    ws.Cell(row, 6).Value = l.Account?.Numero ?? "—";
                    ws.Cell(row, 7).Value = l.Account?.Libelle ?? l.Libelle;
                    ws.Cell(row, 8).Value = l.TiersNom ?? string.Empty;

                    var dCell = ws.Cell(row, 9);
                    // The cast to double makes the cell hold a number rather than text, which lets
                    // AmountFormat apply and lets the column be summed in Excel.
                    dCell.Value = (double)l.Debit;
                    dCell.Style.NumberFormat.Format = AmountFormat;

                    var cCell = ws.Cell(row, 10);
                    cCell.Value = (double)l.Credit;
                    cCell.Style.NumberFormat.Format = AmountFormat;

                    totalD += l.Debit;
                    totalC += l.Credit;
                    row++;
                }
            }

            ws.Cell(row, 1).Value = Rep("TOTAUX GÉNÉRAUX");
            // The totals label is written to A first, then A–H are merged so it spans all the text
            // columns, leaving the two totals under the debit and credit columns.
            ws.Range(row, 1, row, 8).Merge().Style.Font.Bold = true;
            ws.Range(row, 1, row, 8).Style.Fill.BackgroundColor = XLColor.FromHtml("#F1F5F9");

            var tdCell = ws.Cell(row, 9);
            tdCell.Value = (double)totalD;
            tdCell.Style.Font.Bold = true;
            tdCell.Style.NumberFormat.Format = AmountFormat;
            tdCell.Style.Fill.BackgroundColor = XLColor.FromHtml("#F1F5F9");

            var tcCell = ws.Cell(row, 10);
            tcCell.Value = (double)totalC;
            tcCell.Style.Font.Bold = true;
            tcCell.Style.NumberFormat.Format = AmountFormat;
            tcCell.Style.Fill.BackgroundColor = XLColor.FromHtml("#F1F5F9");

            // Columns are sized only after every row, including the totals, is written, so the
            // widths reflect the longest value.
            ws.Columns().AdjustToContents();
            // Both calls run after every cell is written, so they see the finished workbook;
            // SaveAs comes last, so the saved file carries their changes.
            Commissioning.FormationMark.Apply(wb);
            SpreadsheetSafety.NeutralizeFormulas(wb);
            wb.SaveAs(filePath);
        }

        /// <summary>
        /// Uses the same layout as the entries journal but for one journal, so the journal column
        /// is dropped and every numeric column shifts left by one: debit in H, credit in I, and the
        /// totals label merged over A–G. The sheet name is built from journalCode, so the code must
        /// fit Excel's sheet-name rules (at most 31 characters in the whole name, none of : \ / ? *
        /// [ ]).
        /// </summary>
        public static void ExportJournalReportExcel(string journalCode, string journalLibelle, IReadOnlyList<JournalEntry> entries, string periodTitle, string filePath)
        {
            using var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add(Rep("Journal ") + journalCode);

            ws.Cell("A1").Value = AppConfig.CompanyName;
            ws.Cell("A1").Style.Font.Bold = true;
            ws.Cell("A1").Style.Font.FontSize = 14;
            ws.Cell("A1").Style.Font.FontColor = XLColor.FromHtml("#0066FF");

            ws.Cell("A2").Value = Rep("Journal [{0}] {1} — Période : {2}", journalCode, journalLibelle, periodTitle);
            ws.Cell("A2").Style.Font.Bold = true;
            ws.Cell("A2").Style.Font.FontSize = 11;

            ws.Cell("A3").Value = Rep("Date d'édition : {0} | Nombre d'écritures : {1}", AppConfig.FormatDate(DateTime.Today), entries.Count);
            ws.Cell("A3").Style.Font.FontColor = XLColor.FromHtml("#64748B");

            int row = 5;
            var headers = new[] { Rep("Date"), Rep("N° Écriture"), Rep("Pièce"), Rep("Libellé écriture"), Rep("Compte"), Rep("Libellé compte"), Rep("Tiers"), Rep("Débit (FCFA)"), Rep("Crédit (FCFA)") };
            for (int i = 0; i < headers.Length; i++)
            {
                var cell = ws.Cell(row, i + 1);
                cell.Value = headers[i];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#0F172A");
                cell.Style.Font.FontColor = XLColor.White;
                // Indexes 7 and 8 are the debit and credit columns here, one lower than in the
                // entries export.
                cell.Style.Alignment.Horizontal = i >= 7 ? XLAlignmentHorizontalValues.Right : XLAlignmentHorizontalValues.Left;
            }

            row++;
            decimal totalD = 0, totalC = 0;
            foreach (var entry in entries)
            {
                foreach (var l in entry.Lines)
                {
                    ws.Cell(row, 1).Value = AppConfig.FormatDate(entry.Date);
                    ws.Cell(row, 2).Value = entry.Numero;
                    ws.Cell(row, 3).Value = entry.Piece;
                    ws.Cell(row, 4).Value = entry.Libelle;
                    ws.Cell(row, 5).Value = l.Account?.Numero ?? "—";
                    ws.Cell(row, 6).Value = l.Account?.Libelle ?? l.Libelle;
                    ws.Cell(row, 7).Value = l.TiersNom ?? string.Empty;

                    var dCell = ws.Cell(row, 8);
                    dCell.Value = (double)l.Debit;
                    dCell.Style.NumberFormat.Format = AmountFormat;

                    var cCell = ws.Cell(row, 9);
                    cCell.Value = (double)l.Credit;
                    cCell.Style.NumberFormat.Format = AmountFormat;

                    totalD += l.Debit;
                    totalC += l.Credit;
                    row++;
                }
            }

            // These totals sum only the lines of the entries passed in; nothing in this method
            // filters them by journalCode.
            ws.Cell(row, 1).Value = Rep("TOTAL DU JOURNAL");
            ws.Range(row, 1, row, 7).Merge().Style.Font.Bold = true;
            ws.Range(row, 1, row, 7).Style.Fill.BackgroundColor = XLColor.FromHtml("#F1F5F9");

            var tdCell = ws.Cell(row, 8);
            tdCell.Value = (double)totalD;
            tdCell.Style.Font.Bold = true;
            tdCell.Style.NumberFormat.Format = AmountFormat;
            tdCell.Style.Fill.BackgroundColor = XLColor.FromHtml("#F1F5F9");

            var tcCell = ws.Cell(row, 9);
            tcCell.Value = (double)totalC;
            tcCell.Style.Font.Bold = true;
            tcCell.Style.NumberFormat.Format = AmountFormat;
            tcCell.Style.Fill.BackgroundColor = XLColor.FromHtml("#F1F5F9");

            ws.Columns().AdjustToContents();
            Commissioning.FormationMark.Apply(wb);
            SpreadsheetSafety.NeutralizeFormulas(wb);
            wb.SaveAs(filePath);
        }

        /// <summary>
        /// Writes the general ledger as one stacked block per account on a single sheet, in the
        /// order of accountReports. Each block shows the opening balance, the movements with their
        /// running balance, and the account totals. The title block carries only the edition date,
        /// with no entry count.
        /// </summary>
        public static void ExportGeneralLedgerExcel(IReadOnlyList<GeneralLedgerAccountSection> accountReports, string periodTitle, string filePath)
        {
            using var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add(Rep("Grand Livre"));

            ws.Cell("A1").Value = AppConfig.CompanyName;
            ws.Cell("A1").Style.Font.Bold = true;
            ws.Cell("A1").Style.Font.FontSize = 14;
            ws.Cell("A1").Style.Font.FontColor = XLColor.FromHtml("#0066FF");

            ws.Cell("A2").Value = Rep("Grand Livre des Comptes — Période : ") + periodTitle;
            ws.Cell("A2").Style.Font.Bold = true;
            ws.Cell("A2").Style.Font.FontSize = 11;

            ws.Cell("A3").Value = Rep("Date d'édition : ") + AppConfig.FormatDate(DateTime.Today);
            ws.Cell("A3").Style.Font.FontColor = XLColor.FromHtml("#64748B");

            int row = 5;
            // Each account section takes a title row, an opening-balance row, its own header row,
            // one row per movement and a total row, followed by a blank row. Example: a section
            // starting at row 5 with 3 movements uses rows 5–11, and the next section starts at
            // row 13.
            foreach (var accRep in accountReports)
            {
                ws.Cell(row, 1).Value = accRep.AccountNumero + " — " + accRep.AccountLibelle;
                ws.Range(row, 1, row, 8).Merge().Style.Font.Bold = true;
                ws.Range(row, 1, row, 8).Style.Fill.BackgroundColor = XLColor.FromHtml("#E2E8F0");
                ws.Range(row, 1, row, 8).Style.Font.FontSize = 11;
                row++;

                ws.Cell(row, 1).Value = Rep("Report à nouveau");
                // The opening-balance label spans A–G, so ReportInitial lands in H, the same
                // column as the running balance below it.
                ws.Range(row, 1, row, 7).Merge().Style.Font.Italic = true;
                var rcCell = ws.Cell(row, 8);
                rcCell.Value = (double)accRep.ReportInitial;
                rcCell.Style.NumberFormat.Format = AmountFormat;
                rcCell.Style.Font.Italic = true;
                row++;

                // The header row is repeated inside every account section rather than written once
                // at the top.
                var headers = new[] { Rep("Date"), Rep("N° Écriture"), Rep("Journal"), Rep("Pièce"), Rep("Libellé"), Rep("Débit (FCFA)"), Rep("Crédit (FCFA)"), Rep("Solde progressif (FCFA)") };
                for (int i = 0; i < headers.Length; i++)
                {
                    var cell = ws.Cell(row, i + 1);
                    cell.Value = headers[i];
                    cell.Style.Font.Bold = true;
                    cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#0F172A");
                    cell.Style.Font.FontColor = XLColor.White;
                    // Indexes 5 to 7 (debit, credit and running balance) are right-aligned.
                    cell.Style.Alignment.Horizontal = i >= 5 ? XLAlignmentHorizontalValues.Right : XLAlignmentHorizontalValues.Left;
                }
                row++;

                foreach (var r in accRep.Rows)
                {
                    ws.Cell(row, 1).Value = AppConfig.FormatDate(r.Date);
                    ws.Cell(row, 2).Value = r.Numero;
                    ws.Cell(row, 3).Value = r.JournalCode;
                    ws.Cell(row, 4).Value = r.Piece;
                    ws.Cell(row, 5).Value = r.Libelle;

                    var rd = ws.Cell(row, 6);
                    rd.Value = (double)r.Debit;
                    rd.Style.NumberFormat.Format = AmountFormat;

                    var rc = ws.Cell(row, 7);
                    rc.Value = (double)r.Credit;
                    rc.Style.NumberFormat.Format = AmountFormat;

                    var rs = ws.Cell(row, 8);
                    // The running balance is written as each row supplies it; this method does no
                    // arithmetic on it.
                    rs.Value = (double)r.SoldeProgressif;
                    rs.Style.NumberFormat.Format = AmountFormat;
                    row++;
                }

                ws.Cell(row, 1).Value = Rep("Total ") + accRep.AccountNumero;
                ws.Range(row, 1, row, 5).Merge().Style.Font.Bold = true;
                ws.Range(row, 1, row, 5).Style.Fill.BackgroundColor = XLColor.FromHtml("#F8FAFC");

                var total_d = ws.Cell(row, 6);
                // The section totals and final balance come from the section object rather than
                // being summed from the rows written above, so they show whatever the section
                // holds.
                total_d.Value = (double)accRep.TotalDebit;
                total_d.Style.Font.Bold = true;
                total_d.Style.NumberFormat.Format = AmountFormat;
                total_d.Style.Fill.BackgroundColor = XLColor.FromHtml("#F8FAFC");

                var total_c = ws.Cell(row, 7);
                total_c.Value = (double)accRep.TotalCredit;
                total_c.Style.Font.Bold = true;
                total_c.Style.NumberFormat.Format = AmountFormat;
                total_c.Style.Fill.BackgroundColor = XLColor.FromHtml("#F8FAFC");

                var total_solde = ws.Cell(row, 8);
                total_solde.Value = (double)accRep.SoldeFinal;
                total_solde.Style.Font.Bold = true;
                total_solde.Style.NumberFormat.Format = AmountFormat;
                total_solde.Style.Fill.BackgroundColor = XLColor.FromHtml("#F8FAFC");

                // Moving on by two rows leaves one blank row between account blocks.
                row += 2;
            }

            ws.Columns().AdjustToContents();
            Commissioning.FormationMark.Apply(wb);
            SpreadsheetSafety.NeutralizeFormulas(wb);
            wb.SaveAs(filePath);
        }

        /// <summary>
        /// Writes one row per account from the trial balance, with movement totals and debit or
        /// credit balances, then a grand-total row taken from the result. The edition line also
        /// states whether the balance is even.
        /// </summary>
        public static void ExportTrialBalanceExcel(TrialBalanceResult balanceResult, string periodTitle, string filePath)
        {
            using var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add(Rep("Balance générale"));

            ws.Cell("A1").Value = AppConfig.CompanyName;
            ws.Cell("A1").Style.Font.Bold = true;
            ws.Cell("A1").Style.Font.FontSize = 14;
            ws.Cell("A1").Style.Font.FontColor = XLColor.FromHtml("#0066FF");

            ws.Cell("A2").Value = Rep("Balance générale des comptes — Période : ") + periodTitle;
            ws.Cell("A2").Style.Font.Bold = true;
            ws.Cell("A2").Style.Font.FontSize = 11;

            // The status text and the color of A3 both follow IsEquilibree: green when balanced,
            // red otherwise.
            var isBalanced = balanceResult.IsEquilibree ? Rep("✓ Balance équilibrée") : Rep("✗ Balance déséquilibrée");
            ws.Cell("A3").Value = Rep("Date d'édition : ") + AppConfig.FormatDate(DateTime.Today) + Rep(" | État : ") + isBalanced;
            ws.Cell("A3").Style.Font.FontColor = balanceResult.IsEquilibree ? XLColor.FromHtml("#16A34A") : XLColor.FromHtml("#DC2626");
            ws.Cell("A3").Style.Font.Bold = true;

            int row = 5;
            var headers = new[] { Rep("N° Compte"), Rep("Libellé du compte"), Rep("Total Débit (FCFA)"), Rep("Total Crédit (FCFA)"), Rep("Solde Débiteur (FCFA)"), Rep("Solde Créditeur (FCFA)") };
            for (int i = 0; i < headers.Length; i++)
            {
                var cell = ws.Cell(row, i + 1);
                cell.Value = headers[i];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#0F172A");
                cell.Style.Font.FontColor = XLColor.White;
                // Only the account number and label (indexes 0 and 1) stay left-aligned; the four
                // amount columns are right-aligned.
                cell.Style.Alignment.Horizontal = i >= 2 ? XLAlignmentHorizontalValues.Right : XLAlignmentHorizontalValues.Left;
            }

            row++;
            foreach (var r in balanceResult.Rows)
            {
                ws.Cell(row, 1).Value = r.Numero;
                ws.Cell(row, 2).Value = r.Libelle;

                var td = ws.Cell(row, 3);
                td.Value = (double)r.TotalDebit;
                td.Style.NumberFormat.Format = AmountFormat;

                var tc = ws.Cell(row, 4);
                tc.Value = (double)r.TotalCredit;
                tc.Style.NumberFormat.Format = AmountFormat;

                var sd = ws.Cell(row, 5);
                sd.Value = (double)r.SoldeDebiteur;
                sd.Style.NumberFormat.Format = AmountFormat;

                var sc = ws.Cell(row, 6);
                sc.Value = (double)r.SoldeCrediteur;
                sc.Style.NumberFormat.Format = AmountFormat;

                row++;
            }

            ws.Cell(row, 1).Value = Rep("TOTAL GÉNÉRAL");
            ws.Range(row, 1, row, 2).Merge().Style.Font.Bold = true;
            ws.Range(row, 1, row, 2).Style.Fill.BackgroundColor = XLColor.FromHtml("#F1F5F9");

            var ttd = ws.Cell(row, 3);
            // The grand totals are read from the result's own properties, not added up from the
            // rows written above.
            ttd.Value = (double)balanceResult.TotalMouvementsDebit;
            ttd.Style.Font.Bold = true;
            ttd.Style.NumberFormat.Format = AmountFormat;
            ttd.Style.Fill.BackgroundColor = XLColor.FromHtml("#F1F5F9");

            var ttc = ws.Cell(row, 4);
            ttc.Value = (double)balanceResult.TotalMouvementsCredit;
            ttc.Style.Font.Bold = true;
            ttc.Style.NumberFormat.Format = AmountFormat;
            ttc.Style.Fill.BackgroundColor = XLColor.FromHtml("#F1F5F9");

            var tsd = ws.Cell(row, 5);
            tsd.Value = (double)balanceResult.TotalSoldesDebiteurs;
            tsd.Style.Font.Bold = true;
            tsd.Style.NumberFormat.Format = AmountFormat;
            tsd.Style.Fill.BackgroundColor = XLColor.FromHtml("#F1F5F9");

            var tsc = ws.Cell(row, 6);
            tsc.Value = (double)balanceResult.TotalSoldesCrediteurs;
            tsc.Style.Font.Bold = true;
            tsc.Style.NumberFormat.Format = AmountFormat;
            tsc.Style.Fill.BackgroundColor = XLColor.FromHtml("#F1F5F9");

            ws.Columns().AdjustToContents();
            Commissioning.FormationMark.Apply(wb);
            SpreadsheetSafety.NeutralizeFormulas(wb);
            wb.SaveAs(filePath);
        }

        /// <summary>
        /// Writes the income statement items in order, one row each, highlighting subtotals and the
        /// main result; no totals row is added because the items themselves carry the intermediate
        /// balances. The title block has two lines, so the headers sit on row 4 and the items start
        /// on row 5.
        /// </summary>
        public static void ExportIncomeStatementExcel(IncomeStatementResult result, string periodTitle, string filePath)
        {
            using var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add(Rep("Compte de Résultat"));

            ws.Cell(1, 1).Value = AppConfig.CompanyName;
            ws.Cell(1, 1).Style.Font.Bold = true; ws.Cell(1, 1).Style.Font.FontSize = 14;
            ws.Cell(2, 1).Value = Rep("Compte de Résultat (SYSCOHADA) — ") + periodTitle;
            ws.Cell(2, 1).Style.Font.FontSize = 11; ws.Cell(2, 1).Style.Font.FontColor = XLColor.FromHtml("#64748B");

            int row = 4;
            var headers = new[] { Rep("Code"), Rep("Rubrique / Solde Intermédiaire"), Rep("Comptes inclus"), Rep("Montant (FCFA)"), Rep("Part CA (%)") };
            for (int i = 0; i < headers.Length; i++)
            {
                var cell = ws.Cell(row, i + 1);
                cell.Value = headers[i];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#0F172A");
                cell.Style.Font.FontColor = XLColor.White;
                cell.Style.Alignment.Horizontal = i >= 3 ? XLAlignmentHorizontalValues.Right : XLAlignmentHorizontalValues.Left;
            }
            row++;

            foreach (var item in result.Items)
            {
                ws.Cell(row, 1).Value = item.Code;
                ws.Cell(row, 2).Value = item.Libelle;
                ws.Cell(row, 3).Value = item.Comptes;
                var mCell = ws.Cell(row, 4);
                mCell.Value = (double)item.Montant;
                mCell.Style.NumberFormat.Format = AmountFormat;

                if (item.PartCA.HasValue)
                {
                    var pCell = ws.Cell(row, 5);
                    // PartCA holds a percentage; dividing by 100 stores it as a fraction so the
                    // 0.0% format reads correctly. For example, 12.5 becomes 0.125 and displays as
                    // 12.5%.
                    pCell.Value = (double)item.PartCA.Value / 100.0;
                    pCell.Style.NumberFormat.Format = "0.0%";
                }
                else
                {
                    // A dash marks items with no share of revenue, so that cell holds text instead
                    // of a number.
                    ws.Cell(row, 5).Value = "—";
                }

                // IsSubtotal is checked first, so an item flagged both as subtotal and as main
                // result gets the subtotal fill. The main result is green when EstBenefice is true
                // and red otherwise.
                if (item.IsSubtotal)
                {
                    ws.Range(row, 1, row, 5).Style.Font.Bold = true;
                    ws.Range(row, 1, row, 5).Style.Fill.BackgroundColor = XLColor.FromHtml("#EFF6FF");
                }
                else if (item.IsMainResult)
                {
                    ws.Range(row, 1, row, 5).Style.Font.Bold = true;
                    ws.Range(row, 1, row, 5).Style.Fill.BackgroundColor = result.EstBenefice ? XLColor.FromHtml("#DCFCE7") : XLColor.FromHtml("#FEE2E2");
                }
                row++;
            }

            ws.Columns().AdjustToContents();
            Commissioning.FormationMark.Apply(wb);
            SpreadsheetSafety.NeutralizeFormulas(wb);
            wb.SaveAs(filePath);
        }

        /// <summary>
        /// Writes the balance sheet as two side-by-side lists of lines, assets on the left and
        /// liabilities on the right. Row 3 is a status line showing either that the sheet is
        /// balanced or the amount of the gap.
        /// </summary>
        public static void ExportBalanceSheetExcel(BalanceSheetResult result, string periodTitle, string filePath)
        {
            using var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add(Rep("Bilan"));

            ws.Cell(1, 1).Value = AppConfig.CompanyName;
            ws.Cell(1, 1).Style.Font.Bold = true; ws.Cell(1, 1).Style.Font.FontSize = 14;
            ws.Cell(2, 1).Value = Rep("Bilan Comptable (SYSCOHADA) — Date d'arrêté : ") + periodTitle;
            ws.Cell(2, 1).Style.Font.FontSize = 11; ws.Cell(2, 1).Style.Font.FontColor = XLColor.FromHtml("#64748B");

            // The unbalanced message formats Ecart with N0, which groups thousands and drops
            // decimals.
            ws.Cell(3, 1).Value = result.EstEquilibre ? Rep("✓ Bilan équilibré (Total Actif = Total Passif)") : Rep("✗ Écart : {0:N0} FCFA", result.Ecart);
            ws.Cell(3, 1).Style.Font.Bold = true;
            ws.Cell(3, 1).Style.Font.FontColor = result.EstEquilibre ? XLColor.FromHtml("#15803D") : XLColor.FromHtml("#DC2626");

            // Row 4 stays blank; row 5 holds the two section banners side by side.
            int row = 5;
            // Entêtes sections
            ws.Cell(row, 1).Value = Rep("ACTIF (Emplois)");
            ws.Range(row, 1, row, 2).Merge().Style.Font.Bold = true;
            ws.Range(row, 1, row, 2).Style.Fill.BackgroundColor = XLColor.FromHtml("#1E40AF");
            ws.Range(row, 1, row, 2).Style.Font.FontColor = XLColor.White;

            ws.Cell(row, 4).Value = Rep("PASSIF (Ressources)");
            ws.Range(row, 4, row, 5).Merge().Style.Font.Bold = true;
            ws.Range(row, 4, row, 5).Style.Fill.BackgroundColor = XLColor.FromHtml("#166534");
            ws.Range(row, 4, row, 5).Style.Font.FontColor = XLColor.White;
            row++;

            // Assets fill columns A–B and liabilities fill D–E, with column C left empty as a
            // gutter. Each side keeps its own row counter, so both lists start on row 6 and may
            // end on different rows.
            int rowActif = row, rowPassif = row;
            foreach (var item in result.ActifLines)
            {
                ws.Cell(rowActif, 1).Value = item.Rubrique;
                // Category headers carry no amount, so only their label is written.
                if (!item.IsCategoryHeader)
                {
                    var mCell = ws.Cell(rowActif, 2);
                    mCell.Value = (double)item.MontantNet;
                    mCell.Style.NumberFormat.Format = AmountFormat;
                }
                // IsCategoryHeader is tested before IsTotal, so a line flagged as both is styled
                // as a header, and its amount cell stays empty.
                if (item.IsCategoryHeader) { ws.Cell(rowActif, 1).Style.Font.Bold = true; ws.Cell(rowActif, 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#F1F5F9"); }
                else if (item.IsTotal) { ws.Range(rowActif, 1, rowActif, 2).Style.Font.Bold = true; ws.Range(rowActif, 1, rowActif, 2).Style.Fill.BackgroundColor = XLColor.FromHtml("#EFF6FF"); }
                rowActif++;
            }

            foreach (var item in result.PassifLines)
            {
                ws.Cell(rowPassif, 4).Value = item.Rubrique;
                if (!item.IsCategoryHeader)
                {
                    var pMCell = ws.Cell(rowPassif, 5);
                    pMCell.Value = (double)item.MontantNet;
                    pMCell.Style.NumberFormat.Format = AmountFormat;
                }
                // Liability totals get a green tint instead of the blue used for asset totals;
                // otherwise this loop mirrors the asset loop in columns D–E.
                if (item.IsCategoryHeader) { ws.Cell(rowPassif, 4).Style.Font.Bold = true; ws.Cell(rowPassif, 4).Style.Fill.BackgroundColor = XLColor.FromHtml("#F1F5F9"); }
                else if (item.IsTotal) { ws.Range(rowPassif, 4, rowPassif, 5).Style.Font.Bold = true; ws.Range(rowPassif, 4, rowPassif, 5).Style.Fill.BackgroundColor = XLColor.FromHtml("#F0FDF4"); }
                rowPassif++;
            }

            // Totals appear only as lines flagged IsTotal in the input; this sheet adds no summary
            // row of its own.
            ws.Columns().AdjustToContents();
            Commissioning.FormationMark.Apply(wb);
            SpreadsheetSafety.NeutralizeFormulas(wb);
            wb.SaveAs(filePath);
        }

        /// <summary>
        /// Builds one workbook with two sheets, the income statement and then the balance sheet,
        /// each ending with a red disclaimer row. The marking, the formula neutralizing and the
        /// save happen once for the whole workbook at the end. Compared with the single-statement
        /// exports, it adds an optional comparative column, a note row, and an [Estimation] tag on
        /// estimated asset lines.
        /// </summary>
        public static void ExportFinancialStatementsExcel(IncomeStatementResult income, BalanceSheetResult balance, string periodTitle, string filePath)
        {
            using var wb = new XLWorkbook();

            // Sheet 1: Income Statement
            var wsIncome = wb.Worksheets.Add(Rep("Compte de résultat"));
            wsIncome.Cell(1, 1).Value = AppConfig.CompanyName;
            wsIncome.Cell(1, 1).Style.Font.Bold = true; wsIncome.Cell(1, 1).Style.Font.FontSize = 14;
            wsIncome.Cell(2, 1).Value = Rep("États Financiers — Compte de Résultat par nature — Période : ") + periodTitle;
            wsIncome.Cell(2, 1).Style.Font.FontSize = 11; wsIncome.Cell(2, 1).Style.Font.FontColor = XLColor.FromHtml("#64748B");
            wsIncome.Cell(3, 1).Value = Rep("Note : Ne comprend ni charges financières, ni amortissements, ni impôt sur les bénéfices (non gérés).");
            wsIncome.Cell(3, 1).Style.Font.Italic = true; wsIncome.Cell(3, 1).Style.Font.FontColor = XLColor.FromHtml("#94A3B8");

            int row = 5;
            // With a comparative period, the header gains a sixth column titled with
            // ComparativeLabel; headers.Length then sets the highlight width below, so the row
            // styling covers that column too.
            var headers = !income.HasComparative
                ? new[] { Rep("Code"), Rep("Poste de charges / produits"), Rep("Comptes"), Rep("Exercice N (FCFA)"), Rep("Part CA") }
                : new[] { Rep("Code"), Rep("Poste de charges / produits"), Rep("Comptes"), Rep("Exercice N (FCFA)"), Rep("Part CA"), income.ComparativeLabel };

            for (int i = 0; i < headers.Length; i++)
            {
                var cell = wsIncome.Cell(row, i + 1);
                cell.Value = headers[i];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#0F172A");
                cell.Style.Font.FontColor = XLColor.White;
                cell.Style.Alignment.Horizontal = i >= 3 ? XLAlignmentHorizontalValues.Right : XLAlignmentHorizontalValues.Left;
            }
            row++;

            foreach (var item in income.Items)
            {
                wsIncome.Cell(row, 1).Value = item.Code;
                wsIncome.Cell(row, 2).Value = item.Libelle;
                wsIncome.Cell(row, 3).Value = item.Comptes;
                
                var mCell = wsIncome.Cell(row, 4);
                mCell.Value = (double)item.Montant;
                mCell.Style.NumberFormat.Format = AmountFormat;

                if (item.PartCA.HasValue)
                {
                    var pCell = wsIncome.Cell(row, 5);
                    // This uses the same percent conversion as the single income statement: 40
                    // becomes 0.4 and displays as 40.0%.
                    pCell.Value = (double)item.PartCA.Value / 100.0;
                    pCell.Style.NumberFormat.Format = "0.0%";
                }
                else
                {
                    wsIncome.Cell(row, 5).Value = "—";
                }

                // Column F is written only when the statement has a comparative period; an item
                // with no previous amount shows a dash there.
                if (income.HasComparative)
                {
                    var pMCell = wsIncome.Cell(row, 6);
                    if (item.MontantPrecedent.HasValue)
                    {
                        pMCell.Value = (double)item.MontantPrecedent.Value;
                        pMCell.Style.NumberFormat.Format = AmountFormat;
                    }
                    else
                    {
                        pMCell.Value = "—";
                    }
                }

                if (item.IsSubtotal)
                {
                    wsIncome.Range(row, 1, row, headers.Length).Style.Font.Bold = true;
                    wsIncome.Range(row, 1, row, headers.Length).Style.Fill.BackgroundColor = XLColor.FromHtml("#EFF6FF");
                }
                else if (item.IsMainResult)
                {
                    wsIncome.Range(row, 1, row, headers.Length).Style.Font.Bold = true;
                    wsIncome.Range(row, 1, row, headers.Length).Style.Fill.BackgroundColor = income.EstBenefice ? XLColor.FromHtml("#DCFCE7") : XLColor.FromHtml("#FEE2E2");
                }
                row++;
            }
            // Leaves one blank row after the last item before the disclaimer.
            row += 1;
            wsIncome.Cell(row, 1).Value = Rep("Document de travail à valider par un expert-comptable");
            wsIncome.Cell(row, 1).Style.Font.Bold = true;
            wsIncome.Cell(row, 1).Style.Font.FontColor = XLColor.FromHtml("#DC2626");
            // Each sheet is auto-sized as soon as its own content is complete, before the next
            // sheet is added.
            wsIncome.Columns().AdjustToContents();

            // Sheet 2: Balance Sheet
            var wsBalance = wb.Worksheets.Add(Rep("Bilan"));
            wsBalance.Cell(1, 1).Value = AppConfig.CompanyName;
            wsBalance.Cell(1, 1).Style.Font.Bold = true; wsBalance.Cell(1, 1).Style.Font.FontSize = 14;
            wsBalance.Cell(2, 1).Value = Rep("États Financiers — Bilan Patrimonial — Date d'arrêté : ") + periodTitle;
            wsBalance.Cell(2, 1).Style.Font.FontSize = 11; wsBalance.Cell(2, 1).Style.Font.FontColor = XLColor.FromHtml("#64748B");
            wsBalance.Cell(3, 1).Value = balance.EstEquilibre ? Rep("✓ Bilan équilibré (Total Actif = Total Passif)") : Rep("✗ Écart : {0:N0} FCFA", balance.Ecart);
            wsBalance.Cell(3, 1).Style.Font.Bold = true;
            wsBalance.Cell(3, 1).Style.Font.FontColor = balance.EstEquilibre ? XLColor.FromHtml("#15803D") : XLColor.FromHtml("#DC2626");

            int rowActif = 5;
            // Entêtes sections
            wsBalance.Cell(rowActif, 1).Value = Rep("ACTIF (Emplois)");
            wsBalance.Range(rowActif, 1, rowActif, 2).Merge().Style.Font.Bold = true;
            wsBalance.Range(rowActif, 1, rowActif, 2).Style.Fill.BackgroundColor = XLColor.FromHtml("#1E40AF");
            wsBalance.Range(rowActif, 1, rowActif, 2).Style.Font.FontColor = XLColor.White;

            wsBalance.Cell(rowActif, 4).Value = Rep("PASSIF (Ressources)");
            wsBalance.Range(rowActif, 4, rowActif, 5).Merge().Style.Font.Bold = true;
            wsBalance.Range(rowActif, 4, rowActif, 5).Style.Fill.BackgroundColor = XLColor.FromHtml("#166534");
            wsBalance.Range(rowActif, 4, rowActif, 5).Style.Font.FontColor = XLColor.White;
            rowActif++;

            // Assets and liabilities again run in parallel from row 6, each with its own counter.
            int rowA = rowActif, rowP = rowActif;
            foreach (var item in balance.ActifLines)
            {
                // Only asset lines get the [Estimation] suffix; liability lines are written
                // without it.
                wsBalance.Cell(rowA, 1).Value = item.Rubrique + (item.IsEstimated ? Rep(" [Estimation]") : "");
                if (!item.IsCategoryHeader)
                {
                    var mCell = wsBalance.Cell(rowA, 2);
                    mCell.Value = (double)item.MontantNet;
                    mCell.Style.NumberFormat.Format = AmountFormat;
                }
                if (item.IsCategoryHeader) { wsBalance.Cell(rowA, 1).Style.Font.Bold = true; wsBalance.Cell(rowA, 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#F1F5F9"); }
                else if (item.IsTotal) { wsBalance.Range(rowA, 1, rowA, 2).Style.Font.Bold = true; wsBalance.Range(rowA, 1, rowA, 2).Style.Fill.BackgroundColor = XLColor.FromHtml("#EFF6FF"); }
                rowA++;
            }

            foreach (var item in balance.PassifLines)
            {
                wsBalance.Cell(rowP, 4).Value = item.Rubrique;
                if (!item.IsCategoryHeader)
                {
                    var pMCell = wsBalance.Cell(rowP, 5);
                    pMCell.Value = (double)item.MontantNet;
                    pMCell.Style.NumberFormat.Format = AmountFormat;
                }
                if (item.IsCategoryHeader) { wsBalance.Cell(rowP, 4).Style.Font.Bold = true; wsBalance.Cell(rowP, 4).Style.Fill.BackgroundColor = XLColor.FromHtml("#F1F5F9"); }
                else if (item.IsTotal) { wsBalance.Range(rowP, 4, rowP, 5).Style.Font.Bold = true; wsBalance.Range(rowP, 4, rowP, 5).Style.Fill.BackgroundColor = XLColor.FromHtml("#F0FDF4"); }
                rowP++;
            }

            // rowA and rowP point just past each list, so the disclaimer goes one blank row below
            // whichever side is longer. Example: assets ending on row 15 and liabilities on row 12
            // give rowA 16 and rowP 13, which puts the disclaimer on row 17.
            int endRow = Math.Max(rowA, rowP) + 1;
            wsBalance.Cell(endRow, 1).Value = Rep("Document de travail à valider par un expert-comptable");
            wsBalance.Cell(endRow, 1).Style.Font.Bold = true;
            wsBalance.Cell(endRow, 1).Style.Font.FontColor = XLColor.FromHtml("#DC2626");
            wsBalance.Columns().AdjustToContents();

            // Marking and formula neutralizing run once over both sheets, after both are complete
            // and before saving.
            Commissioning.FormationMark.Apply(wb);
            SpreadsheetSafety.NeutralizeFormulas(wb);
            wb.SaveAs(filePath);
        }
    }
}
