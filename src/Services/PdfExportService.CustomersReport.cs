/*
 * Renders a customer list to an A4 PDF file with QuestPDF as one table: a repeated header row, one
 * row per customer, and a final totals row. The table fills the page content, between the shared
 * document header and footer that the partial class's helpers compose. The caller computes both
 * grand totals and passes them in. They are printed as given, so nothing here checks that they
 * match the rows.
 */
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Common;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Mon_Gestionnaire_Pro.Services
{
    public static partial class PdfExportService
    {
        /// <summary>
        /// Returns a task that finishes once the whole document has been laid out and written to
        /// filePath. Any layout or file-write error surfaces when the task is awaited.
        /// </summary>
        public static Task GenerateCustomersPdf(
            IReadOnlyList<Customer> customers,
            string filePath,
            decimal totalAchats,
            decimal totalSoldes,
            string userName)
        {
            // Task.Run moves the synchronous QuestPDF layout and file write off the calling
            // thread, so a UI caller can await the export instead of blocking on it.
            return Task.Run(() =>
            {
                Document.Create(container =>
                {
                    container.Page(page =>
                    {
                        // The watermark is applied to the page descriptor before size, margins and
                        // slots are set, so it is part of every page this descriptor produces.
                        ApplyFormationWatermark(page);
                        page.Size(PageSizes.A4);
                        page.Margin(1.5f, Unit.Centimetre);
                        page.DefaultTextStyle(x => x.FontSize(9));

                        // The subtitle is built from the list length, so three customers give "3
                        // client(s)". An empty list still produces a document, with only the
                        // header row and the totals row in the table.
                        page.Header().Element(c => ComposeDocumentHeader(c, "Rapport Clients", $"{customers.Count} client(s)"));
                        page.Footer().Element(ComposeDocumentFooter);

                        page.Content()
                            .PaddingVertical(15)
                            .Column(col =>
                            {
                                // Table
                                col.Item().Table(table =>
                                {
                                    // Eight columns are defined, and every data row and the totals
                                    // row must add up to exactly eight cells, or QuestPDF wraps
                                    // the surplus into the next row. Relative columns share the
                                    // width left after the fixed ones in a 3:2 ratio between name
                                    // and email.
                                    table.ColumnsDefinition(columns =>
                                    {
                                        columns.RelativeColumn(3); // Nom
                                        columns.ConstantColumn(85); // Type
                                        columns.ConstantColumn(115); // Téléphone
                                        columns.RelativeColumn(2); // Email
                                        columns.ConstantColumn(90); // Plafond
                                        columns.ConstantColumn(100); // Total Achats
                                        columns.ConstantColumn(100); // Solde
                                        columns.ConstantColumn(65); // Statut
                                    });

                                    // Header
                                    table.Header(header =>
                                    {
                                        // Cells declared in table.Header are repeated at the top
                                        // of each page when the table breaks across pages.
                                        header.Cell().Background(Colors.Grey.Lighten3).Padding(5).Text("Nom / Raison sociale").Bold();
                                        header.Cell().Background(Colors.Grey.Lighten3).Padding(5).Text("Type").Bold();
                                        header.Cell().Background(Colors.Grey.Lighten3).Padding(5).Text("Téléphone").Bold();
                                        header.Cell().Background(Colors.Grey.Lighten3).Padding(5).Text("Email / Adresse").Bold();
                                        header.Cell().Background(Colors.Grey.Lighten3).Padding(5).AlignRight().Text("Plafond").Bold();
                                        header.Cell().Background(Colors.Grey.Lighten3).Padding(5).AlignRight().Text("Total Achats").Bold();
                                        header.Cell().Background(Colors.Grey.Lighten3).Padding(5).AlignRight().Text("Solde Dû").Bold();
                                        header.Cell().Background(Colors.Grey.Lighten3).Padding(5).AlignCenter().Text("Statut").Bold();
                                    });

                                    // Rows
                                    for (int i = 0; i < customers.Count; i++)
                                    {
                                        var c = customers[i];
                                        // Even indexes are white and odd ones light grey, so the
                                        // first customer (i = 0) is white and the second is
                                        // shaded.
                                        var rowColor = i % 2 == 0 ? Colors.White : Colors.Grey.Lighten5;

                                        table.Cell().Background(rowColor).Padding(5).Text(c.Nom).SemiBold();
                                        table.Cell().Background(rowColor).Padding(5).Text(c.Type).FontSize(8);
                                        table.Cell().Background(rowColor).Padding(5).Text(c.Telephone).FontSize(8);
                                        // Email and address are stacked in one cell, and each is
                                        // added only when it is not blank. A customer with neither
                                        // still gets an empty cell, which keeps the row at eight
                                        // cells.
                                        table.Cell().Background(rowColor).Padding(5).Column(colEmail =>
                                        {
                                            if (!string.IsNullOrWhiteSpace(c.Email))
                                            {
                                                colEmail.Item().Text(c.Email).FontSize(7.5f).FontColor(Colors.Grey.Darken2);
                                            }
                                            if (!string.IsNullOrWhiteSpace(c.Adresse))
                                            {
                                                colEmail.Item().Text(c.Adresse).FontSize(7.5f).FontColor(Colors.Grey.Darken2);
                                            }
                                        });
                                        table.Cell().Background(rowColor).Padding(5).AlignRight().Text(c.FormattedPlafondCredit).FontSize(8);
                                        table.Cell().Background(rowColor).Padding(5).AlignRight().Text(c.FormattedTotalAchats).FontSize(8);
                                        // Only a strictly positive balance is shown in red. A zero
                                        // or negative balance uses the dark grey.
                                        table.Cell().Background(rowColor).Padding(5).AlignRight().Text(c.FormattedSoldeDu).FontSize(8)
                                            .Bold().FontColor(c.SoldeDu > 0 ? Colors.Red.Darken2 : Colors.Grey.Darken3);
                                        table.Cell().Background(rowColor).Padding(5).AlignCenter().Text(c.StatutDisplay).FontSize(8)
                                            .FontColor(c.Actif ? Colors.Green.Darken2 : Colors.Grey.Darken1);
                                    }

                                    // Ligne de Total
                                    table.Cell().ColumnSpan(5).Background(Colors.Grey.Lighten3).Padding(6).AlignRight().Text("TOTAUX GÉNÉRAUX :").Bold();
                                    // The label spans five columns, covering name through credit
                                    // limit, so this amount falls under "Total Achats". The next
                                    // one falls under "Solde Dû", and the empty cell completes the
                                    // row under "Statut".
                                    table.Cell().Background(Colors.Grey.Lighten3).Padding(6).AlignRight().Text(Common.AppConfig.FormatAmount(totalAchats)).Bold();
                                    table.Cell().Background(Colors.Grey.Lighten3).Padding(6).AlignRight().Text(Common.AppConfig.FormatAmount(totalSoldes)).Bold().FontColor(Colors.Red.Darken2);
                                    table.Cell().Background(Colors.Grey.Lighten3).Padding(6).Text("");
                                });

                            });
                    });
                })
                .GeneratePdf(filePath);
            });
        }
    }
}
