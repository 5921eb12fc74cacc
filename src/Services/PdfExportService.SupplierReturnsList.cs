/*
 * Builds a landscape A4 PDF listing supplier returns as an eight-column table and writes it to the
 * given path. The page uses the shared watermark, header and footer helpers. Each return becomes
 * one row, in list order. A footer row totals only the returns whose status is not cancelled, and
 * a flag can hide credit-note amounts in both the rows and the footer.
 */
using System.Collections.Generic;
using System.Linq;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;

namespace Mon_Gestionnaire_Pro.Services;

public static partial class PdfExportService
{
    public static void GenerateSupplierReturnsListPdf(IReadOnlyList<SupplierReturn> returns, string filterName, bool showCreditAmounts, string filePath)
    {
        Document.Create(doc => doc.Page(page =>
        {
            ApplyFormationWatermark(page);
            page.Size(PageSizes.A4.Landscape());
            page.Margin(26);
            page.DefaultTextStyle(t => t.FontSize(8.5f));

            page.Header().Element(c => ComposeDocumentHeader(c, "RETOURS FOURNISSEURS", filterName));

            page.Content().PaddingVertical(12).Table(t =>
            {
                // Each header, body and footer row below supplies exactly eight cells in this
                // order, so any column added or removed must be changed in all three places.
                t.ColumnsDefinition(c =>
                {
                    c.RelativeColumn(1.2f); // N°
                    c.RelativeColumn(0.9f); // Date
                    c.RelativeColumn(2.2f); // Fournisseur
                    c.RelativeColumn(1.7f); // Motif
                    c.RelativeColumn(0.8f); // Articles
                    c.RelativeColumn(1.4f); // HT estimé
                    c.RelativeColumn(1.4f); // Avoir
                    c.RelativeColumn(1.4f); // Statut
                });

                t.Header(h =>
                {
                    foreach (var col in new[] { "N°", "Date", "Fournisseur", "Motif" })
                        h.Cell().Element(HeaderCell).Text(col).Bold();
                    h.Cell().Element(HeaderCell).AlignRight().Text("Articles").Bold();
                    h.Cell().Element(HeaderCell).AlignRight().Text("HT estimé").Bold();
                    h.Cell().Element(HeaderCell).AlignRight().Text("Avoir TTC").Bold();
                    h.Cell().Element(HeaderCell).Text("Statut").Bold();
                });

                foreach (var r in returns)
                {
                    t.Cell().Element(BodyCell).Text(r.Numero);
                    t.Cell().Element(BodyCell).Text(r.FormattedDate);
                    t.Cell().Element(BodyCell).Text(r.SupplierName);
                    t.Cell().Element(BodyCell).Text(r.Motif);
                    t.Cell().Element(BodyCell).AlignRight().Text(Qty.Format(r.NombreArticles));
                    t.Cell().Element(BodyCell).AlignRight().Text(r.FormattedMontantHTEstime);
                    // Without a credit note the cell shows a dash whatever the flag is, so
                    // "Masqué" appears only for returns that actually have a credit note.
                    t.Cell().Element(BodyCell).AlignRight().Text(r.CreditNote == null ? "—" : showCreditAmounts ? r.CreditNote.FormattedTotalTTC : "Masqué");
                    t.Cell().Element(BodyCell).Text(r.StatutDisplay);
                }

                t.Footer(f =>
                {
                    // The match is exact and case-sensitive. With 5 returns of which 2 are
                    // "Annule", the label reads "5 retour(s), dont 2 annulé(s)" and the sums cover
                    // the other 3.
                    var actifs = returns.Where(r => r.Statut != "Annule").ToList();
                    // Spanning four columns lines the totals up under Articles, HT estimé and
                    // Avoir TTC.
                    f.Cell().ColumnSpan(4).Element(HeaderCell).Text($"{returns.Count} retour(s), dont {returns.Count - actifs.Count} annulé(s) hors totaux").Bold();
                    f.Cell().Element(HeaderCell).AlignRight().Text(Qty.Format(actifs.Sum(r => r.NombreArticles))).Bold();
                    f.Cell().Element(HeaderCell).AlignRight().Text(AppConfig.FormatAmount(actifs.Sum(r => r.MontantHTEstime))).Bold();
                    // Active returns without a credit note add zero to this sum.
                    f.Cell().Element(HeaderCell).AlignRight().Text(showCreditAmounts ? AppConfig.FormatAmount(actifs.Sum(r => r.CreditNote?.TotalTTC ?? 0m)) : "Masqué").Bold();
                    // Fills the Statut column so the footer row has all eight cells.
                    f.Cell().Element(HeaderCell).Text(string.Empty);
                });
            });

            page.Footer().Element(ComposeDocumentFooter);
        })).GeneratePdf(filePath);
    }
}
