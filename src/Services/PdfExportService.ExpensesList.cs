/*
 * Builds a landscape A4 PDF listing expenses and writes it to the given path. Expenses marked as
 * annulled are dropped first, so the row list, the count in the header subtitle and the grand
 * total all cover only the remaining expenses. Page layout, the watermark and the header/cell
 * styling come from shared helpers of this partial class, so this method only supplies the columns
 * and the row values.
 */
using Mon_Gestionnaire_Pro.Common;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services
{
    public static partial class PdfExportService
    {
        public static void GenerateExpensesListPdf(IReadOnlyList<Expense> expenses, string filterName, string filePath)
        {
            // Materialised once because the filtered list is read three times: for the header
            // count, for the rows and for the closing total.
            var counted = expenses.Where(x => !x.IsAnnulee).ToList();

            Document.Create(doc =>
            {
                doc.Page(page =>
                {
                    ApplyFormationWatermark(page);
                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(30);
                    page.DefaultTextStyle(t => t.FontSize(9));

                    page.Header().Element(c => ComposeDocumentHeader(c, "LISTE DES DÉPENSES", $"{filterName} ({counted.Count})"));

                    page.Content().PaddingVertical(15).Table(t =>
                    {
                        t.ColumnsDefinition(c =>
                        {
                            // Two fixed-width columns (28 and 65 points) hold the row number and
                            // the date, and the remaining eight share the leftover width in
                            // proportion. Ten definitions match the ten headers and the ten cells
                            // written per row.
                            c.ConstantColumn(28); c.ConstantColumn(65); c.RelativeColumn(0.7f); c.RelativeColumn(1f);
                            c.RelativeColumn(1.8f); c.RelativeColumn(1.2f); c.RelativeColumn(1.4f); c.RelativeColumn(0.8f); c.RelativeColumn(0.8f); c.RelativeColumn(0.8f);
                        });

                        t.Header(h =>
                        {
                            string[] headers = { "#", "Date", "Période", "Catégorie", "Désignation", "Bénéficiaire", "Mode", "Salarié", "Montant", "Reçu" };
                            foreach (var col in headers)
                                h.Cell().Element(HeaderCell).Text(col).Bold();
                        });

                        // The number is the 1-based position in the filtered list, not an
                        // identifier. With three expenses where the second is annulled, the rows
                        // read 1 and 2.
                        int num = 1;
                        foreach (var e in counted)
                        {
                            t.Cell().Element(BodyCell).Text(num.ToString());
                            t.Cell().Element(BodyCell).Text(e.Date.ToString("dd/MM/yyyy"));
                            t.Cell().Element(BodyCell).Text(e.PeriodeLabel);
                            t.Cell().Element(BodyCell).Text(e.Category?.Name ?? "—");
                            t.Cell().Element(BodyCell).Text(e.Designation);
                            // A linked supplier's name takes precedence over the free-text
                            // beneficiary, with a dash when neither is set.
                            t.Cell().Element(BodyCell).Text(e.Supplier?.Name ?? e.Beneficiaire ?? "—");
                            t.Cell().Element(BodyCell).Text(e.ModePaiement);
                            // The employee name is shown only for salary expenses, so other
                            // expenses get a dash even if an employee is linked.
                            t.Cell().Element(BodyCell).Text(e.IsSalaire ? (e.Employee?.FullName ?? "—") : "—");
                            t.Cell().Element(BodyCell).AlignRight().Text(AppConfig.FormatAmount(e.Montant)).SemiBold();
                            t.Cell().Element(BodyCell).Text(e.NumeroRecu ?? "—");
                            num++;
                        }

                        // The total is added as ordinary cells after the last row, spanning the
                        // first eight of the ten columns, so it appears once at the end of the
                        // table.
                        t.Cell().ColumnSpan(8).Element(HeaderCell).Text(AppConfig.FormatAmount(counted.Sum(x => x.Montant))).Bold();
                    });
                });
            }).GeneratePdf(filePath);
        }
    }
}
