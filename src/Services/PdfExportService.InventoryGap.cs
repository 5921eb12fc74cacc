/*
 * Renders an inventory count's gap report as a landscape A4 PDF written to filePath. The caller
 * supplies the table rows and the aggregated summary already computed; this method only formats
 * them. The page carries the shared header and footer. Its content stacks an info block from the
 * count and summary, a table with one line for every element of rows, a totals block and two
 * signature areas. Uncounted rows stay in the table with placeholders instead of quantities.
 */
using System;
using System.Collections.Generic;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Mon_Gestionnaire_Pro.Services;

public static partial class PdfExportService
{
    /// <summary>
    /// Rapport PDF des écarts d'un inventaire : une ligne par produit avec écart,
    /// synthèse (écart net, valeur) et signatures (compteur / administrateur).
    /// </summary>
    public static void GenerateInventoryGapReportPdf(
        InventoryCount count, IReadOnlyList<InventoryLineRow> rows, InventorySummary summary,
        string compteur, string administrateur, string filePath)
    {
        // GeneratePdf writes the file at the end; no exception is caught here, so layout or write
        // failures reach the caller.
        Document.Create(doc =>
        {
            doc.Page(page =>
            {
                ApplyFormationWatermark(page);
                // The landscape orientation gives the eight-column table enough width.
                page.Size(PageSizes.A4.Landscape());
                page.Margin(26);
                page.DefaultTextStyle(t => t.FontSize(8.5f));

                // The header slot repeats on every page, so long reports keep the title and the
                // inventory number.
                page.Header().Element(c => ComposeDocumentHeader(c, "RAPPORT D'ÉCARTS D'INVENTAIRE",
                    $"Inventaire {count.Numero} — {count.StatutDisplay}"));

                page.Content().PaddingVertical(12)
                    .Column(col =>
                    {
                        col.Spacing(8);

                        // Résumé de l'inventaire
                        col.Item().Row(row =>
                        {
                            row.RelativeItem().Column(c =>
                            {
                                InfoLine(c, "Inventaire", count.Numero);
                                InfoLine(c, "Périmètre", count.PerimetreDisplay);
                                InfoLine(c, "Comptage à l'aveugle", count.AveugleDisplay);
                            });
                            row.RelativeItem().Column(c =>
                            {
                                InfoLine(c, "Ouvert le", count.FormattedDateOuverture);
                                InfoLine(c, "Validé le", count.FormattedDateValidation);
                                // Counted and total product figures both come from summary, e.g.
                                // "42 sur 50", and are not recounted from rows.
                                InfoLine(c, "Produits comptés",
                                    $"{summary.ProduitsComptes} sur {summary.ProduitsTotal}");
                            });
                        });

                        if (!string.IsNullOrWhiteSpace(count.Notes))
                            col.Item().Text($"Notes : {count.Notes}").FontColor(Colors.Grey.Darken2);

                        // Tableau des lignes
                        col.Item().Table(table =>
                        {
                            // The relative widths add up to 12.5, so the product column gets
                            // 3/12.5, about 24% of the table width, and each quantity column about
                            // 7%.
                            table.ColumnsDefinition(cols =>
                            {
                                cols.RelativeColumn(3);   // Produit
                                cols.RelativeColumn(1.5f); // Référence
                                cols.RelativeColumn(0.9f); // Théorique
                                cols.RelativeColumn(0.9f); // Compté
                                cols.RelativeColumn(0.9f); // Écart
                                cols.RelativeColumn(1.3f); // PUMP
                                cols.RelativeColumn(1.4f); // Valeur
                                cols.RelativeColumn(2.6f); // Commentaire
                            });

                            // A table header is repeated by QuestPDF on each page that the table
                            // spans.
                            table.Header(h =>
                            {
                                h.Cell().Element(HeaderCell).Text("Produit").Bold();
                                h.Cell().Element(HeaderCell).Text("Référence").Bold();
                                h.Cell().Element(HeaderCell).AlignRight().Text("Théorique").Bold();
                                h.Cell().Element(HeaderCell).AlignRight().Text("Compté").Bold();
                                h.Cell().Element(HeaderCell).AlignRight().Text("Écart").Bold();
                                h.Cell().Element(HeaderCell).AlignRight().Text("PUMP").Bold();
                                h.Cell().Element(HeaderCell).AlignRight().Text("Valeur").Bold();
                                h.Cell().Element(HeaderCell).Text("Commentaire").Bold();
                            });

                            // Each row must emit exactly eight cells in column order; adding a
                            // column needs a new definition, header cell and body cell, or every
                            // later cell shifts.
                            foreach (var row in rows)
                            {
                                table.Cell().Element(BodyCell).Text(row.Name);
                                table.Cell().Element(BodyCell).Text(row.Reference);
                                table.Cell().Element(BodyCell).AlignRight()
                                    .Text(row.EstCompte ? Qty.Format(row.StockTheorique) : "—");
                                // QuantiteComptee is dereferenced only when EstCompte is true, so
                                // a counted row must always have a quantity.
                                table.Cell().Element(BodyCell).AlignRight()
                                    .Text(row.EstCompte ? Qty.Format(row.QuantiteComptee!.Value) : "Non compté");
                                // A gap above zero gets an explicit '+' prefix; zero and negative
                                // gaps go straight to Qty.Format.
                                table.Cell().Element(BodyCell).AlignRight()
                                    .Text(row.EstCompte
                                        ? (row.Ecart > 0 ? $"+{Qty.Format(row.Ecart)}" : Qty.Format(row.Ecart))
                                        : "—")
                                    .Bold();
                                // The unit cost is shown even for uncounted rows and is rounded to
                                // whole units first; Math.Round uses midpoint-to-even by default,
                                // so 1249.6 gives 1250 and 1250.5 gives 1250.
                                table.Cell().Element(BodyCell).AlignRight()
                                    .Text(AppConfig.FormatAmount(Math.Round(row.CoutUnitaire, 0)));
                                table.Cell().Element(BodyCell).AlignRight()
                                    .Text(row.EstCompte ? AppConfig.FormatAmount(row.ValeurEcart) : "—");
                                table.Cell().Element(BodyCell).Text(row.Commentaire ?? string.Empty);
                            }
                        });

                        // Synthèse des gaps
                        col.Item().AlignRight().Width(320).Column(c =>
                        {
                            // These totals are read from summary as given and are not derived from
                            // the rows printed above.
                            InfoLine(c, "Produits avec écart", summary.ProduitsAvecEcart.ToString());
                            InfoLine(c, "Écarts positifs", AppConfig.FormatAmount(summary.EcartsPositifs));
                            InfoLine(c, "Écarts négatifs", AppConfig.FormatAmount(summary.EcartsNegatifs));
                            InfoLine(c, "Écart net", AppConfig.FormatAmount(summary.EcartNet));
                        });

                        // Signatures
                        col.Item().PaddingTop(22).Row(row =>
                        {
                            row.RelativeItem().Column(c =>
                            {
                                c.Item().Text("Le compteur").Bold();
                                c.Item().Text(compteur);
                                c.Item().PaddingTop(28)
                                    .Text("Signature : ______________________");
                            });
                            row.RelativeItem().Column(c =>
                            {
                                c.Item().Text("L'administrateur").Bold();
                                // A blank administrator name is replaced by a single space so the
                                // name line is not empty and the two signature columns stay level.
                                c.Item().Text(string.IsNullOrWhiteSpace(administrateur) ? " " : administrateur);
                                c.Item().PaddingTop(28)
                                    .Text("Signature : ______________________");
                            });
                        });
                    });

                // Uses the shared footer, which adds the edit timestamp and the page counter to
                // every page.
                page.Footer().Element(ComposeDocumentFooter);
            });
        }).GeneratePdf(filePath);
    }
}
