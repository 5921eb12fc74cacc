/*
 * Builds and writes a one-page-layout A4 stock status report as a PDF at the given path, using
 * QuestPDF. The stock totals are computed from the product list before any layout work, so the
 * header and the summary box show figures from the same pass. The header shows the export time and
 * the article and alert counts, the content is an eight-column product table followed by a summary
 * row, and the footer uses the class's shared document footer. The file is written only when
 * GeneratePdf runs at the end.
 */
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Génère les documents PDF de l'application avec la bibliothèque QuestPDF.
/// </summary>
public static partial class PdfExportService
{
    /// <summary>Génère la page d'état de stock.</summary>
    public static void GenerateStockStatusPdf(
        string outputPath,
        IReadOnlyList<Product> products,
        IReadOnlyDictionary<int, List<ProductVariant>>? variantsByProduct = null)
    {
        // Uses <=, so a product exactly at its threshold counts as in alert: stock 5 with
        // threshold 5 is counted, stock 6 is not.
        var alertCount = products.Count(p => p.StockActuel <= p.SeuilAlerte);
        var totalItems = products.Sum(p => p.StockActuel);
        // Purchase value of the stock, as the sum of quantity × purchase price: 10 units at 200
        // plus 4 at 50 gives 2200.
        var totalStockAchat = products.Sum(p => p.StockActuel * p.PrixAchat);
        // Valeur du stock = stock actuel × prix de vente HT.
        var totalStockVente = products.Sum(p => p.StockActuel * p.PrixVenteHT);
        // Estimated margin is sale value minus purchase value and can be negative, which the
        // summary row shows in red.
        var totalMargeEstimee = totalStockVente - totalStockAchat;

        // The layout lambdas only describe the document; QuestPDF runs them and renders when
        // GeneratePdf is called on the result.
        Document.Create(container =>
        {
            container.Page(page =>
            {
                ApplyFormationWatermark(page);
                page.Size(PageSizes.A4);
                page.Margin(25);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(9).FontColor(Colors.Grey.Darken3));

                page.Header().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        row.RelativeItem(1).Column(c =>
                        {
                            c.Item().Text("ÉTAT DE STOCK")
                                .FontSize(14).Bold().FontColor(Colors.Grey.Darken4);
                        });
                        row.RelativeItem(1).AlignRight().Column(c =>
                        {
                            // Uses local machine time at generation, not a time passed in by the
                            // caller.
                            c.Item().Text($"Date d'export : {DateTime.Now:dd/MM/yyyy HH:mm}")
                                .FontSize(8.5f).FontColor(Colors.Grey.Darken1);
                            // Turns red and semi-bold as soon as one product is in alert,
                            // following the <= count above.
                            c.Item().Text($"Articles : {products.Count} | En alerte : {alertCount}")
                                .FontSize(8.5f)
                                .FontColor(alertCount > 0 ? Colors.Red.Darken2 : Colors.Grey.Darken1)
                                .SemiBold();
                        });
                    });
                    col.Item().PaddingTop(6).LineHorizontal(1).LineColor(Colors.Grey.Lighten1);
                });

                page.Content().PaddingVertical(8).Column(col =>
                {
                    // Tableau principal.
                    col.Item().Table(t =>
                    {
                        // Constant columns get fixed widths in points, and relative columns share
                        // the remaining page width in proportion to their weights. There are eight
                        // definitions, so each header row and each product row must add exactly
                        // eight cells in this order.
                        t.ColumnsDefinition(cols =>
                        {
                            cols.RelativeColumn(2.2f);   // Référence
                            cols.RelativeColumn(3.0f);   // Designation
                            cols.RelativeColumn(1.6f);   // Category
                            cols.ConstantColumn(58);     // Unit
                            cols.ConstantColumn(72);     // Stock
                            cols.ConstantColumn(92);     // PurchasePrice
                            cols.RelativeColumn(2.2f);   // SellingPriceHT
                            cols.RelativeColumn(1.5f);   // Status
                        });

                        // The table header is repeated by QuestPDF at the top of each page the
                        // table spans.
                        t.Header(h =>
                        {
                            foreach (var title in new[]
                            {
                                "Référence","Désignation","Catégorie","Unité",
                                "Stock actuel","Prix d'achat HT","Prix de vente HT","Statut"
                            })
                            {
                                h.Cell().Element(HeaderCell).Text(title);
                            }
                        });

                        foreach (var p in products)
                        {
                            // Any EtatStock value other than the three listed states, including an
                            // unexpected string, falls through to green.
                            var statusColor = p.EtatStock switch
                            {
                                Common.StockStates.Out        => Colors.Red.Medium,
                                Common.StockStates.Critical   => Colors.Orange.Darken2,
                                Common.StockStates.AlertLevel => Colors.Amber.Darken3,
                                _                             => Colors.Green.Darken2
                            };

                            t.Cell().Element(BodyCell).Text(p.Reference);
                            t.Cell().Element(BodyCell).Text(p.Designation);
                            t.Cell().Element(BodyCell).Text(p.Categorie);
                            // A null unit becomes an empty cell so the row keeps its eight cells.
                            t.Cell().Element(BodyCell).Text(p.Unit ?? string.Empty);
                            // Shows the quantity with its alert threshold, for example "12 (seuil
                            // 5)".
                            t.Cell().Element(BodyCell).AlignRight().Text($"{p.StockActuel} (seuil {p.SeuilAlerte})");
                            t.Cell().Element(BodyCell).AlignRight().Text(AppConfig.FormatAmount(p.PrixAchat));
                            t.Cell().Element(BodyCell).AlignRight().Text(AppConfig.FormatAmount(p.PrixVenteHT));
                            // Prints the EtatStock text as it is; only its colour comes from the
                            // switch above.
                            t.Cell().Element(BodyCell).Text(p.EtatStock).FontColor(statusColor).SemiBold();
                        }
                    });

                    // Summary row.
                    col.Item().PaddingTop(12).Border(1).BorderColor(Colors.Grey.Lighten1)
                        .Background(Colors.Grey.Lighten4).Padding(8)
                        .Row(row =>
                        {
                            // All three totals use the same amount formatting as the table cells,
                            // followed by the DA suffix.
                            row.RelativeItem().Text($"Valeur du stock (PA×Qté) : {AppConfig.FormatAmount(totalStockAchat)} DA")
                                .FontSize(9).SemiBold().FontColor(Colors.Grey.Darken3);
                            row.RelativeItem().Text($"Valeur du stock (PV×Qté) : {AppConfig.FormatAmount(totalStockVente)} DA")
                                .FontSize(9).SemiBold().FontColor(Colors.Grey.Darken3);
                            row.RelativeItem().Text($"Marge estimée : {AppConfig.FormatAmount(totalMargeEstimee)} DA")
                                .FontSize(9).SemiBold()
                                .FontColor(totalMargeEstimee >= 0 ? Colors.Green.Darken2 : Colors.Red.Medium);
                        });
                });

                // The footer is wrapped in a column so the shared footer gets extra space above
                // it.
                page.Footer().Column(col =>
                {
                    // Dated banner.
                    col.Item().PaddingTop(6).Element(ComposeDocumentFooter);
                });
            });
        }).GeneratePdf(outputPath);
    }
}
