/*
 * Renders a stock card (a product's movement journal over a period) as a landscape A4 PDF written
 * to the given path. The method fills the page in order: shared header, a two-column summary
 * block, an optional discrepancy notice, the movement table, then the shared footer. Every value
 * comes from the StockCard passed in, and the cell helpers are reused from the other parts of
 * PdfExportService.
 */
using System.IO;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Service de génération des documents PDF exportés.
/// </summary>
public static partial class PdfExportService
{
    /// <summary>Exporte une fiche de stock (journal période) au format PDF.</summary>
    public static void GenerateStockCardPdf(StockCard card, string filePath)
    {
        // Document.Create only describes the layout through the nested lambdas; the PDF is
        // produced and written to filePath by the chained GeneratePdf call at the end.
        Document.Create(doc =>
            {
                doc.Page(page =>
                {
                    ApplyFormationWatermark(page);
                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(26f, Unit.Point);
                    page.DefaultTextStyle(t => t.FontSize(8.5f));

                    // The period text from PeriodeDisplay is passed to the shared header helper as
                    // its second line next to the title.
                    page.Header().Element(c => ComposeDocumentHeader(c, "FICHE DE STOCK", card.PeriodeDisplay));

                    page.Content().PaddingVertical(12f, Unit.Point).Column(col =>
                    {
                        col.Spacing(8f, Unit.Point);

                        col.Item().Row(row =>
                        {
                            row.RelativeItem().Column(c =>
                            {
                                InfoLine(c, "Produit", card.Product.Name);
                                InfoLine(c, "Référence", card.Product.Reference);
                                // A blank or whitespace-only location is shown as a dash so the
                                // line is never empty.
                                InfoLine(c, "Emplacement",
                                    string.IsNullOrWhiteSpace(card.Product.Emplacement) ? "—" : card.Product.Emplacement);
                            });
                            row.RelativeItem().Column(c =>
                            {
                                InfoLine(c, "Stock initial", card.StockInitial.ToString());
                                // Entries always get a "+" and exits a typographic minus, so
                                // totals of 12 and 5 print as "+12 / −5".
                                InfoLine(c, "Entrées / Sorties", $"+{card.TotalEntrees} / −{card.TotalSorties}");
                                InfoLine(c, "Stock final", card.StockFinal.ToString());
                            });
                        });

                        // The warning appears only when HasEcart is set. It shows the product's
                        // current quantity through Qty.Format beside StockFinal so the reader can
                        // see the gap.
                        if (card.HasEcart)
                        {
                            col.Item().Background(Colors.Orange.Lighten4).Padding(6f, Unit.Point)
                                .Text($"Le stock actuel du produit ({Qty.Format(card.Product.Quantity)}) diffère du stock final de la fiche ({card.StockFinal}) : des mouvements manquent au journal. Utilisez « Contrôler le stock ».")
                                .FontColor(Colors.Orange.Darken3);
                        }

                        col.Item().Table(t =>
                        {
                            // Seven relative columns; every row added to the table must fill
                            // exactly seven cells, or later cells shift into the wrong columns.
                            t.ColumnsDefinition(c =>
                            {
                                c.RelativeColumn(1.5f); // Date
                                c.RelativeColumn(1.3f); // Type
                                c.RelativeColumn(0.8f); // Qté
                                c.RelativeColumn(0.9f); // Stock
                                c.RelativeColumn(1.8f); // Source
                                c.RelativeColumn(1.3f); // Utilisateur
                                c.RelativeColumn(3f);   // Motif
                            });

                            // QuestPDF repeats table header and footer rows on each page when the
                            // table runs over several pages.
                            t.Header(h =>
                            {
                                h.Cell().Element(HeaderCell).Text("Date").Bold();
                                h.Cell().Element(HeaderCell).Text("Type").Bold();
                                h.Cell().Element(HeaderCell).AlignRight().Text("Quantité").Bold();
                                h.Cell().Element(HeaderCell).AlignRight().Text("Stock").Bold();
                                h.Cell().Element(HeaderCell).Text("Source").Bold();
                                h.Cell().Element(HeaderCell).Text("Utilisateur").Bold();
                                h.Cell().Element(HeaderCell).Text("Motif").Bold();
                            });

                            // The opening row spans 3 + 1 + 3 = 7 cells, which puts the initial
                            // stock under the Stock column and leaves the other cells blank.
                            t.Cell().ColumnSpan(3).Element(BodyCell).Text("Stock initial").Italic();
                            t.Cell().Element(BodyCell).AlignRight().Text(card.StockInitial.ToString()).Bold();
                            t.Cell().ColumnSpan(3).Element(BodyCell).Text(string.Empty);

                            // Each movement adds seven cells in column order. The running balance
                            // StockProgressif sits in the fourth column, under the initial stock.
                            // With no rows, only the opening row and footer are drawn.
                            foreach (var row in card.Rows)
                            {
                                t.Cell().Element(BodyCell).Text(row.FormattedDate);
                                t.Cell().Element(BodyCell).Text(row.MotifLabel);
                                t.Cell().Element(BodyCell).AlignRight().Text(row.VariationDisplay);
                                t.Cell().Element(BodyCell).AlignRight().Text(row.StockProgressif.ToString()).Bold();
                                t.Cell().Element(BodyCell).Text(row.SourceDisplay);
                                t.Cell().Element(BodyCell).Text(row.UserName);
                                t.Cell().Element(BodyCell).Text(row.MotifDisplay);
                            }

                            t.Footer(f =>
                            {
                                // Cells span 2 + 1 + 1 + 3 = 7: the count, the entry/exit totals
                                // under Quantité, the final stock under Stock, and the label.
                                f.Cell().ColumnSpan(2).Element(HeaderCell).Text($"{card.Rows.Count} mouvement(s)").Bold();
                                f.Cell().Element(HeaderCell).AlignRight().Text($"+{card.TotalEntrees} / −{card.TotalSorties}").Bold();
                                f.Cell().Element(HeaderCell).AlignRight().Text(card.StockFinal.ToString()).Bold();
                                f.Cell().ColumnSpan(3).Element(HeaderCell).Text("Stock final").Bold();
                            });
                        });
                    });

                    page.Footer().Element(ComposeDocumentFooter);
                });
            })
            .GeneratePdf(filePath);
    }
}
