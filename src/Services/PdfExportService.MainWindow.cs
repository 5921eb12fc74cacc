/*
 * Exports A4 PDFs for credit notes, supplier purchase orders and the dashboard financial report.
 * The first two convert their entity into a shared DocumentModel and hand it to
 * DocumentPdfGenerator. The report is built directly with QuestPDF from a FinancialReportData:
 * eight numbered sections of label/value pairs, then optional tables of top products and payment
 * methods. Amounts, numbers and dates are formatted through AppConfig. The page header, footer,
 * watermark and cell styles come from the partial class's helpers ComposeDocumentHeader,
 * ComposeDocumentFooter, ApplyFormationWatermark, BodyCell and HeaderCell.
 */
using System.Collections.Generic;
using System.Linq;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Documents;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Mon_Gestionnaire_Pro.Services;

public static partial class PdfExportService
{
    /// <summary>Facture d'avoir au format A4, par le générateur de documents commun.</summary>
    public static void GenerateCreditNotePdfA4(CreditNote creditNote, string filePath)
        => DocumentPdfGenerator.GeneratePdf(DocumentModel.FromCreditNote(creditNote), filePath);

    /// <summary>Bon de commande fournisseur au format A4, par le générateur de documents commun.</summary>
    public static void GeneratePurchaseOrderPdf(PurchaseOrder order, string filePath)
        => DocumentPdfGenerator.GeneratePdf(DocumentModel.FromPurchaseOrder(order), filePath);

    /// <summary>
    /// Bilan financier du tableau de bord : les chiffres de la période, étape par étape, puis les
    /// meilleurs articles et la répartition des encaissements.
    /// </summary>
    public static void GenerateFinancialReportPdf(FinancialReportData data, string filePath)
    {
        // Every figure is turned into a string before layout starts, so the render loop only
        // places text. The array order is the print order, and a new section only needs a new
        // entry here. Amounts go through AppConfig.FormatAmount and counts through ToString. The
        // margin rate uses F1 plus " %", so 23.456 prints as 23.5 % with the current culture's
        // decimal separator.
        var steps = new (string Title, (string Label, string Value)[] Lines)[]
        {
            ("1. Chiffre d'affaires", new[]
            {
                ("Chiffre d'affaires HT", AppConfig.FormatAmount(data.ChiffreAffairesHT)),
                ("TVA collectée", AppConfig.FormatAmount(data.TotalTVA)),
                ("Chiffre d'affaires TTC", AppConfig.FormatAmount(data.ChiffreAffairesTTC)),
                ("Nombre de ventes", data.NombreVentes.ToString()),
                ("Panier moyen HT", AppConfig.FormatAmount(data.PanierMoyenHT))
            }),
            ("2. Avoirs", new[]
            {
                ("Avoirs HT", AppConfig.FormatAmount(data.TotalAvoirsHT)),
                ("Avoirs TTC", AppConfig.FormatAmount(data.TotalAvoirsTTC))
            }),
            ("3. Marge brute", new[]
            {
                ("Coût des ventes HT", AppConfig.FormatAmount(data.CoutVentesHT)),
                ("Marge brute HT", AppConfig.FormatAmount(data.MargeBruteHT)),
                ("Taux de marge", $"{data.TauxMarge:F1} %")
            }),
            ("4. Achats", new[]
            {
                ("Achats reçus HT", AppConfig.FormatAmount(data.AchatsRecusHT)),
                ("Commandes en cours", data.CommandesEnCoursCount.ToString())
            }),
            ("5. Trésorerie", new[]
            {
                ("Encaissements de la période", AppConfig.FormatAmount(data.EncaissementsPeriode)),
                ("Créances clients", AppConfig.FormatAmount(data.CreancesClients)),
                ("Clients avec solde", data.ClientsAvecSoldeCount.ToString())
            }),
            ("6. Stocks", new[]
            {
                ("Valeur du stock (PUMP)", AppConfig.FormatAmount(data.ValeurStockPump)),
                ("Valeur du stock (prix de vente)", AppConfig.FormatAmount(data.ValeurStockVente)),
                ("Articles en alerte", data.ProduitsEnAlerteCount.ToString()),
                ("Articles en rupture", data.ProduitsEnRuptureCount.ToString())
            }),
            ("7. Dettes et charges", new[]
            {
                ("Dettes fournisseurs", AppConfig.FormatAmount(data.DettesFournisseurs)),
                ("Dont échues", AppConfig.FormatAmount(data.DettesEchues)),
                ("Dépenses de la période HT", AppConfig.FormatAmount(data.DepensesPeriodeHT))
            }),
            ("8. Résultat", new[]
            {
                ("Résultat estimé", AppConfig.FormatAmount(data.ResultatEstime))
            })
        };

        // One page definition is enough here: QuestPDF flows the content over as many pages as it
        // needs, repeating the header and footer on each one. The finished file is written by
        // GeneratePdf at the end of the chain.
        Document.Create(doc =>
        {
            doc.Page(page =>
            {
                ApplyFormationWatermark(page);
                page.Size(PageSizes.A4);
                // Margin is 30 points, QuestPDF's default unit; the 9-point default text size
                // applies wherever a text element does not set its own FontSize.
                page.Margin(30);
                page.DefaultTextStyle(t => t.FontSize(9));

                // The subtitle joins the period label with the start and end dates, each formatted
                // by AppConfig.FormatDate.
                page.Header().Element(c => ComposeDocumentHeader(c, "BILAN FINANCIER",
                    $"{data.PeriodLabel} — du {AppConfig.FormatDate(data.DateDebut)} au {AppConfig.FormatDate(data.DateFin)}"));

                page.Content().PaddingVertical(10).Column(col =>
                {
                    col.Spacing(8);
                    // The edition line shows the edition date, the user, and the user's role in
                    // parentheses, in dark grey.
                    col.Item().Text($"Édité le {AppConfig.FormatDate(data.DateEdition)} par {data.Utilisateur} ({data.RoleUtilisateur})")
                        .FontColor(Colors.Grey.Darken1);

                    // Each section prints a bold blue title followed by a header-less table with
                    // one row per label/value pair.
                    foreach (var (title, lines) in steps)
                    {
                        col.Item().Text(title).FontSize(11).Bold().FontColor(Colors.Blue.Darken3);
                        col.Item().Table(t =>
                        {
                            t.ColumnsDefinition(c =>
                            {
                                // The 3:2 weights give the label 60 % of the width and the
                                // right-aligned value 40 %.
                                c.RelativeColumn(3);
                                c.RelativeColumn(2);
                            });
                            foreach (var (label, value) in lines)
                            {
                                // Cells fill the table row by row, so the two cells per pair make
                                // exactly one row; adding or removing a cell here would shift
                                // every later row.
                                t.Cell().Element(BodyCell).Text(label);
                                t.Cell().Element(BodyCell).AlignRight().Text(value).SemiBold();
                            }
                        });
                    }

                    // The whole block, title included, is skipped when the list is empty.
                    // TopProducts and PaymentBreakdown are read without a null check, so callers
                    // must pass a list even when it has no items.
                    if (data.TopProducts.Count > 0)
                    {
                        col.Item().Text("Meilleurs articles").FontSize(11).Bold().FontColor(Colors.Blue.Darken3);
                        col.Item().Table(t =>
                        {
                            t.ColumnsDefinition(c =>
                            {
                                // Six weights summing to 8.5; the rank column gets 0.5/8.5, about
                                // 6 % of the width, and the name gets about 35 %.
                                c.RelativeColumn(0.5f);
                                c.RelativeColumn(3);
                                c.RelativeColumn(1);
                                c.RelativeColumn(1.5f);
                                c.RelativeColumn(1.5f);
                                c.RelativeColumn(1);
                            });
                            // Table headers repeat when a table breaks across pages. The four
                            // numeric headings are right-aligned to sit over their right-aligned
                            // values.
                            t.Header(h =>
                            {
                                h.Cell().Element(HeaderCell).Text("#").Bold();
                                h.Cell().Element(HeaderCell).Text("Article").Bold();
                                foreach (var head in new[] { "Qté", "CA", "Marge", "Taux" })
                                    h.Cell().Element(HeaderCell).AlignRight().Text(head).Bold();
                            });
                            // Revenue, margin and rate come from the item as pre-formatted
                            // strings; only the sold quantity is formatted here, through
                            // AppConfig.FormatNumber.
                            foreach (var p in data.TopProducts)
                            {
                                t.Cell().Element(BodyCell).Text(p.Rank.ToString());
                                t.Cell().Element(BodyCell).Text(p.Name);
                                t.Cell().Element(BodyCell).AlignRight().Text(AppConfig.FormatNumber(p.QuantitySold));
                                t.Cell().Element(BodyCell).AlignRight().Text(p.FormattedRevenue);
                                t.Cell().Element(BodyCell).AlignRight().Text(p.FormattedMargin);
                                t.Cell().Element(BodyCell).AlignRight().Text(p.FormattedMarginRate);
                            }
                        });
                    }

                    // Same pattern as the top-products block: skipped when there are no entries,
                    // four columns weighted 3:1:2:1, and numeric columns right-aligned.
                    if (data.PaymentBreakdown.Count > 0)
                    {
                        col.Item().Text("Répartition des encaissements").FontSize(11).Bold().FontColor(Colors.Blue.Darken3);
                        col.Item().Table(t =>
                        {
                            t.ColumnsDefinition(c =>
                            {
                                c.RelativeColumn(3);
                                c.RelativeColumn(1);
                                c.RelativeColumn(2);
                                c.RelativeColumn(1);
                            });
                            t.Header(h =>
                            {
                                h.Cell().Element(HeaderCell).Text("Mode").Bold();
                                foreach (var head in new[] { "Nombre", "Montant", "Part" })
                                    h.Cell().Element(HeaderCell).AlignRight().Text(head).Bold();
                            });
                            foreach (var m in data.PaymentBreakdown)
                            {
                                t.Cell().Element(BodyCell).Text(m.Method);
                                t.Cell().Element(BodyCell).AlignRight().Text(m.Count.ToString());
                                t.Cell().Element(BodyCell).AlignRight().Text(m.FormattedAmount);
                                t.Cell().Element(BodyCell).AlignRight().Text(m.FormattedPercentage);
                            }
                        });
                    }
                });

                // The shared footer is composed on every page, like the header.
                page.Footer().Element(ComposeDocumentFooter);
            });
        }).GeneratePdf(filePath);
    }
}
