/*
 * Renders a debt schedule of supplier debts as a landscape A4 PDF written to the given path, with
 * the filter name as the header subtitle and the shared page footer. Rows are printed in the order
 * received, with no filtering. A table footer adds the count and the overdue remainder, along with
 * totals of the three amount columns. Those figures are computed over the whole input list rather
 * than over the rows on any one page. Status comparison relies on the exact text "Échue" both for
 * colouring and for the overdue sum.
 */
using Mon_Gestionnaire_Pro.Common;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Mon_Gestionnaire_Pro.Models;
using System.Linq;
using System.IO;
using System.Collections.Generic;

namespace Mon_Gestionnaire_Pro.Services
{
    public static partial class PdfExportService
    {
        public static void GenerateSupplierDebtsSchedulePdf(IReadOnlyList<SupplierDebtRow> debts, string filterName, string filePath)
        {
            Document.Create(doc =>
            {
                doc.Page(page =>
                {
                    ApplyFormationWatermark(page);
                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(26);
                    page.DefaultTextStyle(t => t.FontSize(8.5f));

                    page.Header().Element(c => ComposeDocumentHeader(c, "ÉCHÉANCIER DES DETTES", filterName));

                    page.Content().PaddingVertical(12)
                        .Table(t =>
                        {
                            t.ColumnsDefinition(c =>
                            {
                                c.RelativeColumn(2.2f); // Fournisseur
                                c.RelativeColumn(1.5f); // Pièce
                                c.RelativeColumn(1f);   // Nature
                                c.RelativeColumn(1f);   // Date
                                c.RelativeColumn(1f);   // Échéance
                                c.RelativeColumn(1.3f); // Montant TTC
                                c.RelativeColumn(1.3f); // Déjà réglé
                                c.RelativeColumn(1.3f); // Reste
                                c.RelativeColumn(1.4f); // Statut
                            });

                            // The amount headers are right-aligned to line up with the
                            // right-aligned amount cells below them. The nine header cells match
                            // the nine column definitions.
                            t.Header(h =>
                            {
                                foreach (var col in new[] { "Fournisseur", "Pièce", "Nature", "Date", "Échéance" })
                                    h.Cell().Element(HeaderCell).Text(col).Bold();
                                foreach (var col in new[] { "Montant TTC", "Déjà réglé", "Reste" })
                                    h.Cell().Element(HeaderCell).AlignRight().Text(col).Bold();
                                h.Cell().Element(HeaderCell).Text("Statut").Bold();
                            });

                            // Cells read the preformatted display properties of each row. The
                            // footer sums instead use the raw numeric fields MontantTTC, DejaRegle
                            // and Reste.
                            foreach (var d in debts)
                            {
                                t.Cell().Element(BodyCell).Text(d.SupplierName);
                                t.Cell().Element(BodyCell).Text(d.Piece);
                                t.Cell().Element(BodyCell).Text(d.NatureDisplay);
                                t.Cell().Element(BodyCell).Text(d.FormattedDate);
                                t.Cell().Element(BodyCell).Text(d.FormattedEcheance);
                                t.Cell().Element(BodyCell).AlignRight().Text(d.FormattedMontantTTC);
                                t.Cell().Element(BodyCell).AlignRight().Text(d.FormattedDejaRegle);
                                t.Cell().Element(BodyCell).AlignRight().Text(d.FormattedReste).SemiBold();
                                // Only the exact status "Échue" is shown in red, and any other
                                // value or spelling gets dark grey.
                                t.Cell().Element(BodyCell).Text(d.Statut).FontColor(
                                    d.Statut == "Échue" ? Colors.Red.Darken1 : Colors.Grey.Darken3);
                            }

                            t.Footer(f =>
                            {
                                // The label spans the first five columns so that the three totals
                                // fall under the amount columns. The overdue figure sums Reste of
                                // "Échue" rows only. For example, one overdue debt with 300 left
                                // and one other with 200 left gives "2 dette(s) — dont échu :
                                // 300", while the Reste column total shows 500.
                                f.Cell().ColumnSpan(5).Element(HeaderCell).Text($"{debts.Count} dette(s) — dont échu : {AppConfig.FormatAmount(debts.Where(d => d.Statut == "Échue").Sum(d => d.Reste))}").Bold();
                                f.Cell().Element(HeaderCell).AlignRight().Text(AppConfig.FormatAmount(debts.Sum(d => d.MontantTTC))).Bold();
                                f.Cell().Element(HeaderCell).AlignRight().Text(AppConfig.FormatAmount(debts.Sum(d => d.DejaRegle))).Bold();
                                f.Cell().Element(HeaderCell).AlignRight().Text(AppConfig.FormatAmount(debts.Sum(d => d.Reste))).Bold();
                                // An empty cell fills the Statut column so the footer row has all
                                // nine cells.
                                f.Cell().Element(HeaderCell).Text(string.Empty);
                            });
                        });

                    page.Footer().Element(ComposeDocumentFooter);
                });
            }).GeneratePdf(filePath);
        }
    }
}
