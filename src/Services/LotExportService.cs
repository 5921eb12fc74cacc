/*
 * Writes lot data that the caller has already prepared into Excel or PDF files, with no
 * recalculation beyond two totals in the PDF header. Both Excel exports build a ClosedXML workbook
 * with bold headers and one sheet row per input row. Their text cells go through the Text helper,
 * and the finished workbook passes through SpreadsheetSafety.NeutralizeFormulas just before saving
 * to the given path. The PDF export builds a landscape A4 QuestPDF document with a summary header,
 * a striped table and a page counter. The three export methods share no state and can be called in
 * any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services.Catalog;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Mon_Gestionnaire_Pro.Services
{
    /// <summary>
    /// Export Excel / PDF de la répartition des péremptions et de la traçabilité d'un lot, d'après
    /// les données déjà affichées à l'écran (aucun recalcul).
    /// </summary>
    public static class LotExportService
    {
        /// <summary>
        /// Null becomes an empty string, and any text starting with =, + , - or @ gets a leading
        /// apostrophe so it is not read as a formula; for example "=SUM(A1)" is written as
        /// "'=SUM(A1)".
        /// </summary>
        private static void Text(IXLCell cell, string? value)
        {
            string text = value ?? string.Empty;
            cell.SetValue(text.Length > 0 && "=+-@".Contains(text[0]) ? "'" + text : text);
        }

        /// <summary>Exporte la répartition des lots en Excel.</summary>
        public static void ExportLotsExcel(IReadOnlyList<LotStockRow> rows, string path)
        {
            // The using declaration disposes the workbook when the method returns, after SaveAs
            // has written the file.
            using var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add("Péremptions");

            string[] headers = { "Article / variante", "Référence", "Catégorie", "N° de lot", "Date de péremption",
                                 "Jours restants", "Quantité", "PUMP", "Valeur", "Statut" };
            for (int c = 0; c < headers.Length; c++)
            {
                // Headers fill row 1, so list item i lands on sheet row i + 2.
                ws.Cell(1, c + 1).Value = headers[c];
            }
            ws.Row(1).Style.Font.Bold = true;

            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                Text(ws.Cell(i + 2, 1), r.Article);
                Text(ws.Cell(i + 2, 2), r.Reference);
                Text(ws.Cell(i + 2, 3), r.Categorie);
                Text(ws.Cell(i + 2, 4), r.Numero);
                // A known expiry is stored as a real date so it can be sorted and filtered; an
                // unknown one becomes the text "Inconnue" in the same column.
                if (r.DateExpiration.HasValue)
                {
                    ws.Cell(i + 2, 5).Value = r.DateExpiration.Value;   // vraie date : filtrable
                }
                else
                {
                    Text(ws.Cell(i + 2, 5), "Inconnue");
                }
                // When no day count exists, column 6 is left blank rather than holding zero.
                if (r.DaysLeft.HasValue)
                {
                    ws.Cell(i + 2, 6).Value = r.DaysLeft.Value;
                }
                ws.Cell(i + 2, 7).Value = r.Quantity;
                // Only the unit cost is rounded, using the default to-even midpoint rule (2.125
                // gives 2.12); the total value is written unrounded.
                ws.Cell(i + 2, 8).Value = (double)Math.Round(r.UnitCost, 2);
                ws.Cell(i + 2, 9).Value = (double)r.Value;
                Text(ws.Cell(i + 2, 10), r.Status);
            }
            // The date format is set on the whole column after filling, so it covers every data
            // row.
            ws.Column(5).Style.DateFormat.Format = "dd/MM/yyyy";
            ws.Columns().AdjustToContents();
            // Neutralization runs on the complete workbook right before saving, after all cells
            // are written.
            SpreadsheetSafety.NeutralizeFormulas(wb);
            wb.SaveAs(path);
        }

        /// <summary>Exporte la traçabilité d'un lot en Excel.</summary>
        public static void ExportTraceExcel(string numero, IReadOnlyList<LotTraceRow> rows, string path)
        {
            using var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add("Traçabilité");
            // The title occupies row 1 and row 2 stays empty, so headers go on row 3 and item i on
            // row i + 4.
            Text(ws.Cell(1, 1), $"Traçabilité du lot {numero} — {AppConfig.CompanyName} — {AppConfig.FormatDateTime(DateTime.Now)}");
            ws.Cell(1, 1).Style.Font.Bold = true;

            string[] headers = { "Date", "Article", "Lot", "Mouvement", "Quantité", "Pièce", "Client", "Téléphone du client", "Utilisateur" };
            for (int c = 0; c < headers.Length; c++)
            {
                ws.Cell(3, c + 1).Value = headers[c];
            }
            ws.Row(3).Style.Font.Bold = true;

            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                // The movement date is written as a date value, shown with its time by the column
                // 1 format set below.
                ws.Cell(i + 4, 1).Value = r.Date;
                Text(ws.Cell(i + 4, 2), r.Article);
                Text(ws.Cell(i + 4, 3), r.Lot);
                Text(ws.Cell(i + 4, 4), r.Motif);
                ws.Cell(i + 4, 5).Value = r.Quantity;
                Text(ws.Cell(i + 4, 6), r.Piece);
                Text(ws.Cell(i + 4, 7), r.Client);
                Text(ws.Cell(i + 4, 8), r.ClientPhone);
                Text(ws.Cell(i + 4, 9), r.User);
            }
            ws.Column(1).Style.DateFormat.Format = "dd/MM/yyyy HH:mm";
            ws.Columns().AdjustToContents();
            SpreadsheetSafety.NeutralizeFormulas(wb);
            wb.SaveAs(path);
        }

        /// <summary>Exporte la répartition des lots en PDF.</summary>
        public static void ExportLotsPdf(IReadOnlyList<LotStockRow> rows, string path)
        {
            Document.Create(container =>
            {
                container.Page(page =>
                {
                    // The watermark is applied first, before size, margins and content are set on
                    // the page.
                    PdfExportService.ApplyFormationWatermark(page);   // [FORMATION]
                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(22);
                    page.DefaultTextStyle(x => x.FontSize(8.5f));

                    page.Header().Column(col =>
                    {
                        col.Item().Text(AppConfig.CompanyName).FontSize(14).Bold().FontColor(Colors.Blue.Darken3);
                        col.Item().Text("Péremptions — lots en stock au " + AppConfig.FormatDate(DateTime.Today)).FontSize(11).SemiBold();
                        // The first total sums Value over all rows and the second only over rows
                        // whose Status is exactly "Périmé"; for values 100, 50 and 20 with only
                        // the 50 expired, this shows 170 and 50.
                        col.Item().Text($"{rows.Count} lot(s) • valeur au PUMP "
                                             + $"{AppConfig.FormatAmount(rows.Sum(r => r.Value))} • périmés "
                                             + $"{AppConfig.FormatAmount(rows.Where(r => r.Status == "Périmé").Sum(r => r.Value))}")
                            .FontSize(9).FontColor(Colors.Grey.Darken1);
                        col.Item().PaddingTop(4).LineHorizontal(0.8f).LineColor(Colors.Grey.Lighten1);
                    });

                    page.Content().PaddingVertical(6).Table(table =>
                    {
                        // Eight columns are defined, and each data row must add exactly eight
                        // cells; any other count shifts cells into the wrong columns. The last
                        // three widths are fixed in points.
                        table.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn(3);    // article
                            c.RelativeColumn(1.4f); // référence
                            c.RelativeColumn(1.4f); // numéro
                            c.RelativeColumn(1.1f); // péremption
                            c.RelativeColumn(1.2f); // jours
                            c.ConstantColumn(55);   // quantité
                            c.ConstantColumn(80);   // valeur
                            c.ConstantColumn(80);   // statut
                        });

                        table.Header(h =>
                        {
                            // Unlike the Excel sheet, the PDF omits the category and unit cost
                            // columns.
                            foreach (string title in new[] { "Article / variante", "Référence", "N° de lot", "Péremption", "Jours restants", "Quantité", "Valeur", "Statut" })
                            {
                                h.Cell().Background(Colors.Grey.Lighten3).Padding(4).Text(title).Bold();
                            }
                        });

                        for (var i = 0; i < rows.Count; i++)
                        {
                            var r = rows[i];
                            // Even-indexed rows are white and odd ones light grey, giving
                            // alternating stripes.
                            var bg = i % 2 == 0 ? Colors.White : Colors.Grey.Lighten5;
                            // Only the exact strings "Périmé" and "Bientôt périmé" get red or
                            // orange; every other status is shown in green.
                            var statusColor = r.Status == "Périmé" ? Colors.Red.Darken2
                                            : r.Status == "Bientôt périmé" ? Colors.Orange.Darken3 : Colors.Green.Darken2;
                            table.Cell().Background(bg).Padding(3).Text(r.Article);
                            table.Cell().Background(bg).Padding(3).Text(r.Reference);
                            table.Cell().Background(bg).Padding(3).Text(r.Numero);
                            // The PDF uses the row's prepared display strings for expiry and days
                            // left, while the Excel export uses the raw values.
                            table.Cell().Background(bg).Padding(3).Text(r.ExpirationDisplay);
                            table.Cell().Background(bg).Padding(3).Text(r.DaysLeftDisplay);
                            table.Cell().Background(bg).Padding(3).AlignRight().Text(Qty.Format(r.Quantity));
                            table.Cell().Background(bg).Padding(3).AlignRight().Text(AppConfig.FormatAmount(r.Value));
                            table.Cell().Background(bg).Padding(3).Text(r.Status).FontColor(statusColor).SemiBold();
                        }
                    });

                    // The footer shows the current page and the total, for example "Page 2 / 5".
                    page.Footer().AlignRight().Text(txt =>
                    {
                        txt.Span("Page ");
                        txt.CurrentPageNumber();
                        txt.Span(" / ");
                        txt.TotalPages();
                    });
                });
            }).GeneratePdf(path);
        }
    }
}
