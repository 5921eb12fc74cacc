/*
 * Writes a landscape A4 stock-status PDF for a list of products, with optional per-product variant
 * lists. It first computes totals over the products for five indicator cards: product count,
 * physical items, sale value, estimated margin and alerts. It then writes one table with a grey
 * group row each time the category changes. Each product gets a row, followed by indented rows for
 * its active, individually priced variants that are included in the cash ledger. The barcode and
 * cost columns depend on ProductColumnPresentation flags. Displayed prices come from
 * VentePrixModel.EffectivePc, variant quantities from StockService, discounts from PricingService,
 * and labels go through Rep.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services;

public static partial class PdfExportService
{
    /// <summary>
    /// variantsByProduct is keyed by product Id. When it is null, has no entry for a product, or
    /// has an empty list, that product is treated as having no variants. Group rows are emitted
    /// whenever a product's category differs from the previous one, so products should arrive
    /// sorted by category to get one group per category.
    /// </summary>
    public static void GenerateStockPdf(IReadOnlyList<Product> products, string filePath, IReadOnlyDictionary<int, System.Collections.Generic.List<ProductVariant>>? variantsByProduct = null)
    {
        // The card totals use each product's raw Quantity, PrixVente and PrixAchat over every
        // product in the list. They ignore the effective prices, variant quantities and
        // cash-ledger inclusion used in the table rows, so the cards need not equal the sum of the
        // rows. Example: Quantity 10, PrixVente 1500 and PrixAchat 1000 give a sale value of
        // 15000, a purchase value of 10000 and a margin of 5000.
        var totalStockVente = products.Sum(p => p.Quantity * p.PrixVente);
        var totalStockAchat = products.Sum(p => p.PrixAchat * p.Quantity);
        var totalMargeEstimee = totalStockVente - totalStockAchat;
        // Quantities can be fractional; the card shows them with "0.##", so 12.5 prints as 12.5
        // and 12.0 as 12.
        var totalItems = products.Sum(p => p.Quantity);

        // A product counts once even if it is both low on stock and out of stock.
        var alertCount = products.Count(p => p.IsStockBas || p.IsRupture);

        QuestPDF.Fluent.Document.Create(document =>
        {
            document.Page(page =>
            {
                // Landscape orientation gives room for the eleven table columns. The font list is
                // given in priority order, so text still renders where the first families are not
                // installed.
                page.Size(PageSizes.A4.Landscape());
                page.Margin(0.8f, Unit.Centimetre);
                page.DefaultTextStyle(x => x.FontSize(9).FontFamily("DejaVu Sans", "Noto Sans", "Liberation Sans", "FreeSans", "Arial", "Tahoma", "Verdana"));

                page.Header().Element(container =>
                {
                    container.PaddingBottom(20).Row(row =>
                    {
                        row.RelativeItem().Column(col =>
                        {
                            col.Item().Text(Rep("État du Stock")).FontSize(24).SemiBold().FontColor(Colors.Blue.Darken3);
                            // The timestamp and the month name in the right-hand date use the
                            // current culture.
                            col.Item().Text(Rep("Généré le {0}", DateTime.Now.ToString("dd/MM/yyyy HH:mm"))).FontSize(10).FontColor(Colors.Grey.Medium);
                            col.Item().Text(Rep("Portée : catalogue métier complet filtré")).FontSize(9).FontColor(Colors.Grey.Medium);
                        });

                        row.ConstantItem(260).AlignRight().Column(col =>
                        {
                            col.Item().AlignRight().Text(DateTime.Now.ToString("dd MMMM yyyy")).FontSize(14).SemiBold();
                            col.Item().AlignRight().Text(DateTime.Now.ToString("HH:mm")).FontSize(10);
                        });
                    });
                });

                page.Content().Column(column =>
                {
                    column.Spacing(15);

                    // Indicateurs chiffrés (parité avec les cards de StockView à l'écran)
                    column.Item().Row(row =>
                    {
                        // The five cards share the row width equally, separated by fixed 8-point
                        // spacers.
                        row.RelativeItem().Border(1).Background(Colors.Grey.Lighten4).Padding(8).Column(c =>
                        {
                            c.Item().Text(Rep("Produits")).FontSize(8).FontColor(Colors.Grey.Medium);
                            c.Item().Text(products.Count.ToString()).FontSize(16).SemiBold();
                        });
                        row.ConstantItem(8);
                        row.RelativeItem().Border(1).Background(Colors.Blue.Lighten5).Padding(8).Column(c =>
                        {
                            c.Item().Text(Rep("Articles physiques")).FontSize(8).FontColor(Colors.Grey.Medium);
                            c.Item().Text($"{totalItems:0.##}").FontSize(16).SemiBold();
                        });
                        row.ConstantItem(8);
                        row.RelativeItem().Border(1).Background(Colors.Green.Lighten5).Padding(8).Column(c =>
                        {
                            c.Item().Text(Rep("Valeur vente")).FontSize(8).FontColor(Colors.Grey.Medium);
                            // N0 rounds to a whole number with group separators, and the FCFA
                            // currency suffix is written as fixed text.
                            c.Item().Text(totalStockVente.ToString("N0") + " FCFA").FontSize(16).SemiBold();
                        });
                        row.ConstantItem(8);
                        row.RelativeItem().Border(1).Background(Colors.Orange.Lighten5).Padding(8).Column(c =>
                        {
                            c.Item().Text(Rep("Marge")).FontSize(8).FontColor(Colors.Grey.Medium);
                            c.Item().Text(totalMargeEstimee.ToString("N0") + " FCFA").FontSize(16).SemiBold();
                        });
                        row.ConstantItem(8);
                        row.RelativeItem().Border(1).Background(Colors.Red.Lighten5).Padding(8).Column(c =>
                        {
                            c.Item().Text(Rep("Alertes"))
                                .FontSize(8).FontColor(Colors.Grey.Medium);

                            c.Item().Text(alertCount.ToString())
                                .FontSize(16)
                                .SemiBold();
                        });
                    });

                    // Tableau récapitulatif
                    column.Item().Table(table =>
                    {
                        // Eleven columns are declared. ID (35 pt) and State (55 pt) have fixed
                        // widths, and the rest share the remaining width by their weights.
                        table.ColumnsDefinition(columns =>
                        {
                            columns.ConstantColumn(35); // ID
                            columns.RelativeColumn(2.5f); // Nom
                            columns.RelativeColumn(1.2f); // Catégorie
                            columns.RelativeColumn(1.8f); // SKU / Code-barres
                            columns.RelativeColumn(1.5f); // Prix Vente
                            columns.RelativeColumn(1.5f); // Prix Achat
                            columns.RelativeColumn(1.5f); // Remise
                            columns.RelativeColumn(1.5f); // Total TTC
                            columns.RelativeColumn(1.0f); // Stock
                            columns.RelativeColumn(1.0f); // Seuil
                            columns.ConstantColumn(55); // État
                        });

                        // Header de la table.
                        // AfficherSurFicheCaisse=false ⇒ colonnes métier/détaillées
                        // (code-barres/SKU, prix achat) masquées : la fiche caisse reste sobre
                        // sans perdre l'information comptable d'un article métier.
                        static IContainer HeaderCellStock(IContainer c) => c.Background(Colors.Blue.Darken3).Padding(5);
                        // Like any QuestPDF table header, this row repeats at the top of each page
                        // the table spans.
                        table.Header(header =>
                        {
                            header.Cell().Element(HeaderCellStock).Text(Rep("ID")).FontColor(Colors.White).SemiBold();
                            header.Cell().Element(HeaderCellStock).Text(Rep("Nom du produit")).FontColor(Colors.White).SemiBold();
                            header.Cell().Element(HeaderCellStock).Text(Rep("Catégorie")).FontColor(Colors.White).SemiBold();
                            if (Mon_Gestionnaire_Pro.Services.ProductColumnPresentation.ShowsBarcodeSku)
                                header.Cell().Element(HeaderCellStock).Text(Rep("Code-barres / SKU")).FontColor(Colors.White).SemiBold();
                            header.Cell().Element(HeaderCellStock).Text(Rep("Prix Vente")).FontColor(Colors.White).SemiBold();
                            if (Mon_Gestionnaire_Pro.Services.ProductColumnPresentation.ShowsCostPrice)
                                header.Cell().Element(HeaderCellStock).Text(Rep("Prix Achat")).FontColor(Colors.White).SemiBold();
                            header.Cell().Element(HeaderCellStock).Text(Rep("Remise")).FontColor(Colors.White).SemiBold();
                            header.Cell().Element(HeaderCellStock).Text(Rep("Total TTC")).FontColor(Colors.White).SemiBold();
                            header.Cell().Element(HeaderCellStock).Text(Rep("Qté")).FontColor(Colors.White).SemiBold();
                            header.Cell().Element(HeaderCellStock).Text(Rep("Seuil")).FontColor(Colors.White).SemiBold();
                            header.Cell().Element(HeaderCellStock).Text(Rep("État")).FontColor(Colors.White).SemiBold();
                        });

                        // lastCategory starts as null, so a leading run of products whose
                        // Categorie is null gets no group row, because null equals the initial
                        // value.
                        string? lastCategory = null;
                        foreach (var product in products)
                        {
                            if (lastCategory != product.Categorie)
                            {
                                lastCategory = product.Categorie;
                                // The group row spans all eleven columns; a null category is
                                // labelled with Rep("Non classée").
                                table.Cell().ColumnSpan(11).Background(Colors.Grey.Lighten2).Padding(6).Text(Rep("Catégorie : {0}", product.Categorie ?? Rep("Non classée"))).FontSize(10).SemiBold().FontColor(Colors.Blue.Darken3);
                            }

                            // Inclusion dans la fiche caisse (effective, avec rétro-compat
                            // op_number) : un produit exclu n'apparaît pas ici, quel que soit
                            // son indicateur global seuil/valeur.
                            var show = variantsByProduct?.TryGetValue(product.Id, out var sv) != true || sv.Count == 0
                                ? product.IsIncludedInCashLedger
                                : sv.Any(v => v.IsActive && v.HasOwnPriceCost && v.IsIncludedInCashLedger);
                            // show takes the product's own IsIncludedInCashLedger when it has no
                            // variant list, and otherwise is true if any variant is active, has
                            // its own price and cost, and is included. variantRows is that same
                            // filtered list, or empty when show is false. The product's own row is
                            // written either way. Example: variant A (active, priced, included)
                            // and inactive variant B give show = true and variantRows = [A].
                            var variantRows = !show ? new System.Collections.Generic.List<ProductVariant>()
                                : (variantsByProduct?.TryGetValue(product.Id, out var vr) == true ? vr : new System.Collections.Generic.List<ProductVariant>()).Where(v => v.IsActive && v.HasOwnPriceCost && v.IsIncludedInCashLedger).ToList();
                            // Writes one table row for the product (vid 0) or for one variant.
                            // strong marks a product row that is followed by variant rows: it gets
                            // a grey background, and only strong rows print vid in the ID cell.
                            void Cells(string label, string cat, int vid, decimal qty, decimal pv, decimal pa, string? bc, bool strong)
                            {
                                // Red quantity needs stock tracking, qty > 0 and qty <=
                                // SeuilStock: with a threshold of 5, qty 3 is red, but qty 0 is
                                // not.
                                var stockBas = !product.UsesStockMetierReporting && qty > 0 && qty <= product.SeuilStock;
                                var bg = strong ? Colors.Grey.Lighten3 : Colors.White;
                                IContainer BaseCell(IContainer c) => c.Background(bg).PaddingVertical(4).PaddingHorizontal(5).BorderBottom(1).BorderColor(Colors.Grey.Lighten2);
                                table.Cell().Element(BaseCell).Text(strong ? vid.ToString() : "").FontSize(8.5f);
                                table.Cell().Element(BaseCell).Text(label).SemiBold();
                                // Stock-per figures are only computed for saved products (Id > 0).
                                // When present, the figure is appended after an arrow to the
                                // measurement label and shown in blue.
                                int? stockPar = product.Id > 0 ? Mon_Gestionnaire_Pro.Data.StockService.ComputeStockPar(product, vid, qty) : null;
                                table.Cell().Element(BaseCell).Text(Mon_Gestionnaire_Pro.Services.ProductCategoryService.GetMeasurementLabel(cat) + (stockPar.HasValue ? " → " + stockPar.Value : "")).FontSize(8.5f).FontColor(stockPar.HasValue ? Colors.Blue.Darken2 : Colors.Black);
                                // Code-barres/SKU : essence caisse (n'apparaît pas sur un
                                // document à destination client).
                                if (Mon_Gestionnaire_Pro.Services.ProductColumnPresentation.ShowsBarcodeSku)
                                    table.Cell().Element(BaseCell).Text(bc ?? "-").FontSize(8.5f);
                                // Sale and cost prices print as whole numbers via N0.
                                table.Cell().Element(BaseCell).Text(pv.ToString("N0")).FontSize(8.5f);
                                // Coût caisse : essence caisse non plus.
                                if (Mon_Gestionnaire_Pro.Services.ProductColumnPresentation.ShowsCostPrice)
                                    table.Cell().Element(BaseCell).Text(pa.ToString("N0")).FontSize(8.5f);
                                // Remise/Total TTC en essence caisse : l'état de stock porte sur la fiche caisse.
                                decimal remisePct = 0m, totalTtc = pv * qty;
                                // With pricing metrics on, the discount is looked up for the
                                // variant id (0 for the product itself). The printed total is the
                                // discounted unit price converted to TTC, without the quantity;
                                // the pv * qty default is never printed.
                                if (Mon_Gestionnaire_Pro.Services.ProductColumnPresentation.ShowsPricingMetrics)
                                {
                                    remisePct = Mon_Gestionnaire_Pro.Services.Pricing.PricingService.GetEffectiveDiscountPercent(pv, variantId: vid);
                                    totalTtc = Mon_Gestionnaire_Pro.Services.Pricing.PricingService.ToPrixTtc(Mon_Gestionnaire_Pro.Services.Pricing.PricingService.ApplyDiscount(pv, remisePct));
                                    table.Cell().Element(BaseCell).Text(remisePct > 0 ? $"{remisePct:0.##} %" : "-").FontSize(8.5f);
                                    table.Cell().Element(BaseCell).Text($"{totalTtc:N0}").FontSize(8.5f);
                                }
                                // Products using métier stock reporting show "Non suivi (stock
                                // métier)" instead of a quantity and "-" as threshold. Other
                                // quantities print with "0.##".
                                table.Cell().Element(BaseCell).Text(product.UsesStockMetierReporting ? "Non suivi (stock métier)" : qty.ToString("0.##")).FontSize(8.5f).FontColor(product.UsesStockMetierReporting ? Colors.Grey.Medium : (stockBas ? Colors.Red.Darken2 : Colors.Black));
                                table.Cell().Element(BaseCell).Text(product.UsesStockMetierReporting ? "-" : product.SeuilStock.ToString("0.##")).FontSize(8.5f);
                                // The state icon reads the product's own IsStockBas and IsRupture
                                // flags, so variant rows repeat their parent's state.
                                table.Cell().Element(BaseCell).Text(product.UsesStockMetierReporting ? "Non suivi (stock métier)" : (product.IsStockBas || product.IsRupture ? "🚨" : "✅")).FontSize(8.5f);
                            }
                            // The product row gets its displayed prices from EffectivePc with
                            // variant id 0, taking the product's own prices as inputs, and uses
                            // EffectiveStockQuantity as its quantity.
                            VentePrixModel.EffectivePc(product.Id, 0, product.Categorie, product.PrixVente, product.PrixAchat, out var bPv, out var bPa);
                            Cells(product.DisplayName, product.Categorie, 0, product.EffectiveStockQuantity, bPv, bPa, product.Barcode, variantRows.Count > 0);
                            foreach (var variant in variantRows)
                            {
                                // Variant rows take on-hand stock from StockService for saved
                                // products and variant.Quantity otherwise. The barcode falls back
                                // to the product's, and the name is indented with "↳ ".
                                VentePrixModel.EffectivePc(product.Id, variant.Id, product.Categorie, variant.PrixVente, variant.PrixAchat, out var vPv, out var vPa);
                                Cells("↳ " + variant.DisplayName, product.Categorie, variant.Id, product.Id > 0 ? Mon_Gestionnaire_Pro.Data.StockService.GetOnHand(product.Id, variant.Id, product.LegacyQuantityValue) : variant.Quantity, vPv, vPa, variant.Barcode ?? product.Barcode, false);
                            }
                        }
                    });

                    // The certification notice closes the content in small grey text after the
                    // table.
                    column.Item().PaddingTop(20).Text(OfflineSecurityService.CertificationNotice).FontSize(7).FontColor(Colors.Grey.Medium);
                });

            });
        }).GeneratePdf(filePath);
    }
}
