/*
 * Renders a stock report as a landscape A4 PDF with QuestPDF: one row per product, then indented
 * rows for its listed variants, then a block of totals. GenerateStockPdf computes those totals
 * from the product list and blocks until GenerateInventoryReport has written the file, while other
 * callers can await GenerateInventoryReport directly with their own totals. The report method
 * builds the whole layout inside a callback handed to GeneratePdf, which composes and writes the
 * document on the thread pool. GetProductVariants decides which variants appear and feeds both the
 * variant rows and GetProductTotalValue, so a parent's sale value and its variant rows cover the
 * same variants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using QuestPDF.Helpers;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Services
{
    public static partial class PdfExportService
    {
        #region Rapports de stock

        // Format de page du rapport de stock : A4 paysage, en centimètres.
        private const float INV_PAGE_WIDTH_CM = 29.7f;
        private const float INV_PAGE_HEIGHT_CM = 21.0f;
        private const float INV_PAGE_MARGIN_CM = 1.0f;
        /// <summary>
        /// 72 points per inch divided by 2.54 cm per inch gives about 28.35 points per cm. The page
        /// is therefore about 841.9 by 595.3 points, with margins of about 28.3 points.
        /// </summary>
        private const float CM_IN_PT = 72f / 2.54f;

        /// <summary>
        /// Fiche de stock (export « Stock » de la fenêtre principale) : les totaux portent sur tous
        /// les produits passés, au prix de vente et au coût d'achat bruts.
        /// </summary>
        public static void GenerateStockPdf(IReadOnlyList<Product> products, string filePath, IReadOnlyDictionary<int, List<ProductVariant>>? variantsByProduct = null)
        {
            // These totals read only each product's own fields. Variant prices and the per-row
            // Val. Vente figures do not enter them.
            var totalStockVente = products.Sum(p => p.Quantity * p.Price);
            var totalStockAchat = products.Sum(p => p.PrixAchat * p.Quantity);
            var totalItems = products.Sum(p => p.Quantity);
            // A product with both flags set is counted once, because Count tests the combined
            // condition.
            var alertCount = products.Count(p => p.IsStockBas || p.IsRupture);
            // Task.Run moves the async report onto the thread pool, so its awaits do not try to
            // resume on the caller's synchronization context while GetAwaiter().GetResult()
            // blocks. GetResult rethrows the original exception of a failed export rather than an
            // AggregateException. The returned bool is discarded.
            Task.Run(() => GenerateInventoryReport(products, alertCount, totalItems, totalStockAchat, totalStockVente,
                products.Sum(p => p.Quantity * p.MargeUnitaire), filePath, variantsByProduct)).GetAwaiter().GetResult();
        }

        /// <summary>Compose le document et l'écrit dans <paramref name="filePath"/>.</summary>
        private static Task<bool> GeneratePdf(Action<IDocumentContainer> compose, string filePath) =>
            Task.Run(() =>
            {
                // Create runs the compose callback, and GeneratePdf lays out the pages and writes
                // them to filePath. Any exception from layout, image loading or writing faults the
                // task, so an awaiting caller gets either true or that exception.
                QuestPDF.Fluent.Document.Create(compose).GeneratePdf(filePath);
                return true;
            });

        /// <summary>
        /// Exporte le rapport d'inventaire au format PDF.
        /// </summary>
        public static async Task<bool> GenerateInventoryReport(
            IReadOnlyList<Product> products, int alertCount,
            decimal totalItems, decimal totalStockAchat, decimal totalStockVente, decimal totalMargeEstimee,
            string filePath,
            IReadOnlyDictionary<int, List<ProductVariant>>? variantsByProduct = null)
        {
            // The callback captures products and variantsByProduct and reads them only when the
            // pool thread runs it, so both should stay unchanged until the returned task
            // completes.
            return await GeneratePdf(
                doc =>
            {
                doc.Page(page =>
                {
                    // Width and height come from the centimetre constants converted to points,
                    // which keeps the page landscape.
                    page.Size(INV_PAGE_WIDTH_CM  * CM_IN_PT, INV_PAGE_HEIGHT_CM * CM_IN_PT, Unit.Point);
                    page.Margin(INV_PAGE_MARGIN_CM * CM_IN_PT, Unit.Point);
                    page.DefaultTextStyle(x => x.FontSize(8));

                    // The border and the 5-point horizontal padding wrap all content, so the table
                    // is narrower than the page minus margins.
                    page.Content()
                        .Border(2).BorderColor(Colors.Black).PaddingHorizontal(5).PaddingVertical(3)
                        .Column(column =>
                        {
                        column.Item().Row(row =>
                        {
                            row.RelativeItem()
                               .Text("RAPPORT DE STOCK")
                               .FontSize(16).Bold().FontColor(Colors.Black);
                            // The logo cell is added only when the configured file exists at
                            // render time. Without it, the title's relative item takes the full
                            // row.
                            if (AppConfig.HasLogo && System.IO.File.Exists(AppConfig.LogoPath))
                                row.ConstantItem(64)
                                   .Image(AppConfig.LogoPath);
                        });
                        column.Item().Element(table => table.Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                // The seven fixed columns total 505 points. Article is the only
                                // relative column, so it takes the remaining width, roughly 265
                                // points here, and its weight of 3 has no effect.
                                columns.ConstantColumn(85);
                                columns.RelativeColumn(3);
                                columns.ConstantColumn(75);
                                columns.ConstantColumn(75);
                                columns.ConstantColumn(45);
                                columns.ConstantColumn(65);
                                columns.ConstantColumn(80);
                                columns.ConstantColumn(80);
                            });

                            // QuestPDF repeats a table header on every page. Its eight cells must
                            // follow the same order as the column definitions.
                            table.Header(header =>
                            {
                                header.Cell().Background(Colors.Grey.Lighten3).Padding(4).Text("Réf.").Bold();
                                header.Cell().Background(Colors.Grey.Lighten3).Padding(4).Text("Article").Bold();
                                header.Cell().Background(Colors.Grey.Lighten3).Padding(4).AlignRight().Text("PUMP").Bold();
                                header.Cell().Background(Colors.Grey.Lighten3).Padding(4).AlignRight().Text("P. Vente").Bold();
                                header.Cell().Background(Colors.Grey.Lighten3).Padding(4).AlignCenter().Text("Qté").Bold();
                                header.Cell().Background(Colors.Grey.Lighten3).Padding(4).AlignCenter().Text("Statut").Bold();
                                header.Cell().Background(Colors.Grey.Lighten3).Padding(4).AlignRight().Text("Val. Achat").Bold();
                                header.Cell().Background(Colors.Grey.Lighten3).Padding(4).AlignRight().Text("Val. Vente").Bold();
                            });

                            // Cells fill the table left to right and wrap after every eight. Each
                            // product row and each variant row must therefore add exactly eight
                            // cells in column order, otherwise every later value shifts into the
                            // wrong column.
                            for (int a = 0; a < products.Count; a++)
                            {
                                Product p = products[a];
                                // Shading alternates by product index: product 0 is white and
                                // product 1 is light grey. Variant rows reuse their parent's
                                // colour, so each group reads as one band.
                                Color rowBg = a % 2 == 0 ? Colors.White : Colors.Grey.Lighten5;
                                // Rupture is tested first, so a product flagged both out of stock
                                // and low shows red.
                                Color statusColor = p.IsRupture ? Colors.Red.Darken2 : p.IsStockBas ? Colors.Orange.Darken2 : Colors.Green.Darken2;

                                table.Cell().Background(rowBg).Padding(4)
                                   .Text(p.Reference).FontSize(8);

                                table.Cell().Background(rowBg).Padding(4)
                                   .Column(col =>
                                   {
                                       col.Item().Text(p.Name).SemiBold();
                                       // The barcode line is added only when a barcode exists, so
                                       // products without one keep a single-line cell.
                                       if (!string.IsNullOrEmpty(p.CodeBarre))
                                           col.Item().Text($"CB: {p.CodeBarre}")
                                               .FontSize(7).FontColor(Colors.Grey.Darken1);
                                   });

                                table.Cell().Background(rowBg).Padding(4)
                                   .AlignRight()
                                   .Text($"{p.PrixAchat:N0}").FontSize(8);

                                table.Cell().Background(rowBg).Padding(4)
                                   .AlignRight()
                                   .Text($"{p.Price:N0}").FontSize(8);

                                table.Cell().Background(rowBg).Padding(4)
                                   .AlignCenter()
                                   .Text(Qty.Format(p.Quantity)).Bold();

                                table.Cell().Background(rowBg).Padding(4)
                                   .AlignCenter()
                                   .Text(p.StatutStock)
                                   .FontColor(statusColor).SemiBold().FontSize(7.5f);

                                table.Cell().Background(rowBg).Padding(4)
                                   .AlignRight()
                                   .Text($"{p.ValeurAchatStock:N0}").FontSize(8);

                                // With variants, this is the sum of their effective prices times
                                // their quantities. Variants of 2 at 1500 and 3 at 1000 give 6000
                                // here, not Price × Quantity.
                                table.Cell().Background(rowBg).Padding(4)
                                   .AlignRight()
                                   .Text($"{GetProductTotalValue(p, variantsByProduct):N0}").FontSize(8).Bold();

                                // Variantes sous l'article parent (hors variante par défaut de la migration).
                                var vars = GetProductVariants(p, variantsByProduct);
                                // Variant rows follow their parent row directly and add the same
                                // eight cells, with smaller fonts and indentation.
                                foreach (var v in vars)
                                {
                                    Color vStatusColor = v.IsRupture(p)
                                        ? Colors.Red.Darken2
                                        : v.IsStockBas(p) ? Colors.Orange.Darken2 : Colors.Green.Darken2;
                                    // For a product that is not stocked, the text copies the
                                    // parent's status, while the colour still comes from the
                                    // variant's own rupture and low-stock checks.
                                    string vStatus = !p.IsStocked
                                        ? p.StatutStock
                                        : v.IsRupture(p) ? "Rupture"
                                            : v.IsStockBas(p) ? "Stock faible" : "En stock";

                                    // PaddingLeft(10) followed by Padding(3) nests the two
                                    // paddings. The left indent becomes 13 points against 4 for
                                    // product cells, and the other sides get 3.
                                    table.Cell().Background(rowBg).PaddingLeft(10).Padding(3)
                                        .Text(v.Reference)
                                        .FontSize(7.5f).FontColor(Colors.Grey.Darken2);

                                    table.Cell().Background(rowBg).PaddingLeft(10).Padding(3)
                                        .Column(col =>
                                        {
                                            col.Item().Text($"↳ {v.Libelle}").FontSize(8);
                                            if (!string.IsNullOrEmpty(v.CodeBarre))
                                                col.Item().Text($"CB: {v.CodeBarre}")
                                                    .FontSize(7).FontColor(Colors.Grey.Darken1);
                                        });

                                    table.Cell().Background(rowBg).Padding(3)
                                        .AlignRight().Text($"{v.PrixAchat:N0}").FontSize(7.5f);

                                    table.Cell().Background(rowBg).Padding(3)
                                        .AlignRight().Text($"{v.EffectivePrice(p):N0}").FontSize(7.5f);

                                    table.Cell().Background(rowBg).Padding(3)
                                        .AlignCenter().Text(Qty.Format(v.Quantity)).FontSize(8);

                                    table.Cell().Background(rowBg).Padding(3)
                                        .AlignCenter()
                                        .Text(vStatus)
                                        .FontColor(vStatusColor).FontSize(7);

                                    // Variant purchase value is computed here from quantity and
                                    // purchase price, while the parent row shows the product's
                                    // ValeurAchatStock.
                                    table.Cell().Background(rowBg).Padding(3)
                                        .AlignRight()
                                        .Text($"{v.Quantity * v.PrixAchat:N0}").FontSize(7.5f);

                                    table.Cell().Background(rowBg).Padding(3)
                                        .AlignRight()
                                        .Text($"{v.Quantity * v.EffectivePrice(p):N0}").FontSize(7.5f);
                                }
                            }
                        }));

                        // The summary sits after the table, so it appears once, below the last
                        // row, on whichever page the table ends.
                        column.Item().PaddingTop(8).AlignRight().Row(summaryRow =>
                        {
                            summaryRow.RelativeItem().Column(col =>
                            {
                                col.Item().Text(t =>
                                {
                                    t.Span("Pièces en stock : ")
                                     .SemiBold();
                                    // The item count uses the decimal's default ToString rather
                                    // than Qty.Format, so it can look different from the Qté
                                    // column, for example by keeping trailing decimals.
                                    t.Span($"{totalItems}")
                                     .Bold();
                                });
                                col.Item().Text(t =>
                                {
                                    t.Span("Articles en alerte : ")
                                     .SemiBold();
                                    // The alert count turns red as soon as at least one product is
                                    // in alert.
                                    t.Span($"{alertCount}")
                                     .Bold()
                                     .FontColor(alertCount > 0 ? Colors.Red.Darken2 : Colors.Black);
                                });
                            });

                            summaryRow.RelativeItem().AlignRight().Column(col =>
                            {
                                col.Item().Text(t =>
                                {
                                    t.Span("Valeur Stock Achat (PUMP) : ")
                                     .SemiBold();
                                    // The totals use AppConfig.FormatAmount, while the table cells
                                    // use plain N0 formatting.
                                    t.Span(AppConfig.FormatAmount(totalStockAchat))
                                     .Bold();
                                });
                                col.Item().Text(t =>
                                {
                                    t.Span("Valeur Stock Vente : ")
                                     .SemiBold();
                                    t.Span(AppConfig.FormatAmount(totalStockVente))
                                     .Bold()
                                     .FontColor(Colors.Blue.Darken3);
                                });
                                col.Item().Text(t =>
                                {
                                    t.Span("Marge Brute Potentielle : ")
                                     .SemiBold();
                                    // This value is printed as received. GenerateStockPdf passes
                                    // the sum of Quantity × MargeUnitaire.
                                    t.Span(AppConfig.FormatAmount(totalMargeEstimee))
                                     .Bold()
                                     .FontColor(Colors.Green.Darken2);
                                });
                            });
                        });
                    });
                });
            }, filePath);
        }

        /// <summary>
        /// Gives the sale value shown in a product's Val. Vente cell, using the same variant filter
        /// as the variant rows.
        /// </summary>
        private static decimal GetProductTotalValue(Product p,
            IReadOnlyDictionary<int, List<ProductVariant>>? variants)
        {
            var list = GetProductVariants(p, variants);
            // When no variant survives filtering, the parent's own Price × Quantity is used. This
            // covers, for example, a product whose only variant is the unlabelled default.
            if (list == null || list.Count <= 0)
                return p.Price * p.Quantity;
            // Each variant contributes EffectivePrice(p) × Quantity. The parent's own quantity is
            // ignored in this case.
            return list.Sum(v => v.EffectivePrice(p) * v.Quantity);
        }

        private static List<ProductVariant> GetProductVariants(Product p,
            IReadOnlyDictionary<int, List<ProductVariant>>? variants)
        {
            // Every rejection path returns a new empty list rather than null, so callers can
            // enumerate the result directly.
            if (!p.HasVariants || variants is null || !variants.TryGetValue(p.Id, out var list))
                return new List<ProductVariant>();
            // Variante par défaut post-migration (sans libellé propre) : déjà listée par la ligne mère.
            // Les variantes archivées dont le stock est épuisé sont exclues du rapport.
            return list.Where(v => (!v.IsDefault || !string.IsNullOrEmpty(v.Libelle))
                                && (!v.IsArchived || v.Quantity != 0)).ToList();
        }

        #endregion
    }
}
