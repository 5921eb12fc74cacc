/*
 * Builds a printable A4 counting sheet for one inventory count with QuestPDF and writes it to the
 * given file path. The shared header, footer and watermark helpers frame the page. The body has a
 * two-column block of count details and a table with one line per row passed in. The table ends
 * with a product total and a signature line. The caller's flag decides whether the expected stock
 * column appears, so blind counts can be printed without it.
 */
using System.Collections.Generic;
using System.IO;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Fiche d'inventaire imprimable.
/// </summary>
public static partial class PdfExportService
{
    /// <summary>
    /// The table has 5 columns, or 6 when showTheoretical is true, and rows come out in the order
    /// given.
    /// </summary>
    public static void GenerateInventoryCountSheetPdf(InventoryCount count, IReadOnlyList<InventoryLineRow> rows,
        bool showTheoretical, string filePath)
    {
        // Only one page template is defined; QuestPDF flows the content onto more pages as needed,
        // and GeneratePdf writes the finished file to filePath.
        Document.Create(doc => doc.Page(page =>
        {
            ApplyFormationWatermark(page);
            page.Size(PageSizes.A4);
            page.Margin(26);
            page.DefaultTextStyle(t => t.FontSize(9));

            page.Header().Element(c => ComposeDocumentHeader(c, "FICHE DE COMPTAGE", $"Inventaire {count.Numero}"));

            page.Content().PaddingVertical(12).Column(col =>
            {
                col.Spacing(8);

                col.Item().Row(row =>
                {
                    row.RelativeItem().Column(c =>
                    {
                        InfoLine(c, "Inventaire", count.Numero);
                        InfoLine(c, "Ouvert le", count.FormattedDateOuverture);
                    });
                    row.RelativeItem().Column(c =>
                    {
                        InfoLine(c, "Périmètre", count.PerimetreDisplay);
                        InfoLine(c, "Comptage à l'aveugle", count.AveugleDisplay);
                    });
                });

                col.Item().Table(t =>
                {
                    // QuestPDF fills table cells left to right, so this conditional column must
                    // stay in step with the conditional header cell and body cell below; otherwise
                    // every following cell shifts into the wrong column.
                    t.ColumnsDefinition(c =>
                    {
                        c.RelativeColumn(3.2f);
                        c.RelativeColumn(1.6f);
                        c.RelativeColumn(1.6f);
                        if (showTheoretical) c.RelativeColumn(1f);
                        c.RelativeColumn(1.3f);
                        c.RelativeColumn(2f);
                    });

                    // The table header is repeated at the top of each page when the rows run past
                    // one page.
                    t.Header(h =>
                    {
                        h.Cell().Element(HeaderCell).Text("Produit").Bold();
                        h.Cell().Element(HeaderCell).Text("Référence").Bold();
                        h.Cell().Element(HeaderCell).Text("Emplacement").Bold();
                        if (showTheoretical) h.Cell().Element(HeaderCell).AlignRight().Text("Théorique").Bold();
                        h.Cell().Element(HeaderCell).AlignCenter().Text("Qté comptée").Bold();
                        h.Cell().Element(HeaderCell).Text("Observations").Bold();
                    });

                    foreach (var line in rows)
                    {
                        // Serial-tracked products get a suffix so the counter knows to note each
                        // serial number rather than just a quantity.
                        t.Cell().Element(BodyCell).Text(line.TracksSerialNumbers ? $"{line.Name} (numéros de série)" : line.Name);
                        t.Cell().Element(BodyCell).Text(line.Reference);
                        t.Cell().Element(BodyCell).Text(line.EmplacementDisplay);
                        if (showTheoretical)
                            t.Cell().Element(BodyCell).AlignRight().Text(Qty.Format(line.StockTheorique));
                        // Zone de saisie pour le comptage à la main.
                        t.Cell().Element(BodyCell).Border(0.5f).BorderColor(Colors.Grey.Medium).MinHeight(16).Text(string.Empty);
                        // The Observations cell is left blank for handwritten notes.
                        t.Cell().Element(BodyCell).Text(string.Empty);
                    }
                });

                // The total is the number of rows, so an empty list prints an empty table and "0
                // produit(s)".
                col.Item().PaddingTop(4).Text($"{rows.Count} produit(s) à compter. Pour un produit suivi par numéro de série, relevez chaque numéro trouvé.")
                    .FontSize(8).FontColor(Colors.Grey.Darken1);

                col.Item().PaddingTop(18).Row(row =>
                {
                    row.RelativeItem().Text("Compté par : ____________________    Date : ____________    Signature :").FontSize(9);
                });
            });

            page.Footer().Element(ComposeDocumentFooter);
        })).GeneratePdf(filePath);
    }
}
