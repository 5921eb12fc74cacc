/*
 * Renders the opening balance sheet as an A4 PDF at filePath, using figures taken as given from an
 * opening summary. The carried-forward balance (report à nouveau) is first split by sign to decide
 * which side gets the extra row and how much each side total grows. The page then stacks, in
 * order: an intro text, the side-by-side assets and liabilities tables, an optional warning, stock
 * by category, opening receivables and payables, the opening entry with its debit and credit
 * totals, and two signature blocks. The header, footer, money formatting and cell styles come from
 * shared helpers of the partial class.
 */
using System;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Services
{
    public static partial class PdfExportService
    {
        // ------------------------------------------------------------------
        // Bilan d'ouverture : situation de l'entreprise à la date de bascule
        // vers le logiciel. Actif et passif, stock d'ouverture, créances et
        // dettes, puis l'écriture d'ouverture (journal des à-nouveaux, pièce
        // OUVERTURE). Les chiffres viennent du résumé fourni.
        // ------------------------------------------------------------------
        public static void GenerateOpeningBalanceSheetPdf(Commissioning.OpeningSummary summary,
            string userName, string filePath)
        {
            // A positive balance is a profit and only raises the liabilities total. A negative one
            // is a loss and raises the assets total by its absolute value. Example: ran = -1500
            // with TotalActif 10000 gives totalActif 11500 and leaves totalPassif at
            // summary.TotalPassif. At zero, both totals stay unchanged.
            decimal ran = summary.ReportANouveau;        // + bénéfices accumulés (121) · − pertes (129)
            decimal totalPassif = summary.TotalPassif + Math.Max(0, ran);
            decimal totalActif = summary.TotalActif + Math.Max(0, -ran);

            // The whole layout is described inside this lambda, and the file is written only by
            // GeneratePdf at the end of the chain.
            Document.Create(container =>
            {
                container.Page(page =>
                {
                    ApplyFormationWatermark(page);
                    page.Size(PageSizes.A4);
                    page.Margin(1.4f, Unit.Centimetre);
                    page.DefaultTextStyle(x => x.FontSize(9));

                    page.Header().Element(c => ComposeDocumentHeader(c, "Bilan d'ouverture",
                        $"Date de bascule : {AppConfig.FormatDate(summary.Date)}"));
                    page.Footer().Element(ComposeDocumentFooter);
                    page.Content().PaddingVertical(10).Column(col =>
                    {
                        col.Spacing(12);
                        col.Item().Text(
                            $"Situation de l'entreprise à la mise en service du logiciel, validée par {userName}. " +
                            $"Montants en {AppConfig.Currency}. " +
                            "Les opérations antérieures à la date de bascule ne sont pas reprises : elles sont résumées par le report à nouveau.")
                            .FontSize(8.5f).FontColor(Colors.Grey.Darken2);

                        col.Item().Row(row =>
                        {
                            row.Spacing(14);
                            // The extra row is null unless ran is negative, so the loss line shows
                            // on the assets side only. The side is handed the adjusted total
                            // computed above, so its printed total includes that row.
                            row.RelativeItem().Element(c => BalanceSide(c, "ACTIF — ce que l'entreprise possède", summary.Actif,
                                ran < 0 ? new Commissioning.OpeningAmountRow { Libelle = "Report à nouveau débiteur — pertes accumulées (129)", Montant = -ran } : null, totalActif));
                            // This mirrors the assets side: only a positive ran adds the profit
                            // row here, and the adjusted totalPassif is shown.
                            row.RelativeItem().Element(c => BalanceSide(c, "PASSIF — ce qu'elle doit et ses capitaux", summary.Passif,
                                ran > 0 ? new Commissioning.OpeningAmountRow { Libelle = "Report à nouveau créditeur — bénéfices accumulés (121)", Montant = ran } : null, totalPassif));
                        });
                        // The warning depends only on the summary's own flag. This method does not
                        // compare the balance with the assets total itself.
                        if (summary.ReportEleve)
                            col.Item().Text("Attention : le report à nouveau dépasse la moitié du total de l'actif. Vérifiez les soldes saisis avec votre expert-comptable.")
                                .FontSize(8.5f).SemiBold().FontColor(Colors.Orange.Darken3);

                        // Stock d'ouverture, par catégorie (valeur au coût)
                        col.Item().Column(block =>
                        {
                            // The heading is printed even when there is no stock, so the section
                            // stays visible with its zero counts.
                            block.Item().PaddingBottom(3).Text(
                                $"Stock d'ouverture par catégorie — {summary.Stock.Produits:N0} produit(s), {Qty.Format(summary.Stock.Unites)} unité(s)")
                                .FontSize(10.5f).Bold();
                            if (summary.Stock.Categories.Count == 0)
                            {
                                block.Item().Text("Aucun stock à la date de bascule.").FontColor(Colors.Grey.Darken1);
                                // This return leaves only this block's lambda. The sections that
                                // follow are still composed.
                                return;
                            }
                            block.Item().Table(table =>
                            {
                                table.ColumnsDefinition(cd =>
                                {
                                    // The name column is weighted 3 against 1, 1 and 1.5, so it
                                    // takes half of the table width.
                                    cd.RelativeColumn(3);
                                    cd.RelativeColumn(1);
                                    cd.RelativeColumn(1);
                                    cd.RelativeColumn(1.5f);
                                });
                                table.Header(h =>
                                {
                                    h.Cell().Element(HeaderCell).Text("Catégorie").Bold();
                                    h.Cell().Element(HeaderCell).AlignRight().Text("Produits").Bold();
                                    h.Cell().Element(HeaderCell).AlignRight().Text("Unités").Bold();
                                    h.Cell().Element(HeaderCell).AlignRight().Text("Valeur au coût").Bold();
                                });
                                foreach (var c in summary.Stock.Categories)
                                {
                                    table.Cell().Element(BodyCell).Text(c.Categorie);
                                    table.Cell().Element(BodyCell).AlignRight().Text(c.Produits.ToString("N0"));
                                    table.Cell().Element(BodyCell).AlignRight().Text(Qty.Format(c.Unites));
                                    table.Cell().Element(BodyCell).AlignRight().Text(Money(c.Valeur));
                                }
                                // The label spans the three left columns so that the value falls
                                // under "Valeur au coût". The value is the summary's stock total,
                                // not a sum of the rows printed above.
                                table.Cell().ColumnSpan(3).Element(HeaderCell).Text("Total").Bold();
                                table.Cell().Element(HeaderCell).AlignRight().Text(Money(summary.Stock.Valeur)).Bold();
                            });
                        });

                        // Both third-party sections share one helper. Only the payables section
                        // asks for the due-date column.
                        col.Item().Element(c => TiersBlock(c, "Créances clients d'ouverture", "Client", summary.Creances, summary.TotalCreances, withDueDate: false));
                        col.Item().Element(c => TiersBlock(c, "Dettes fournisseurs d'ouverture", "Fournisseur", summary.Dettes, summary.TotalDettes, withDueDate: true));

                        // Écriture d'ouverture : ce que le journal des à-nouveaux enregistre
                        // (pièce OUVERTURE). Les totaux débit/crédit sont ceux de l'écriture.
                        col.Item().Column(block =>
                        {
                            block.Item().PaddingBottom(3).Text("Écriture d'ouverture (journal des à-nouveaux, pièce « OUVERTURE »)")
                                .FontSize(10.5f).Bold();
                            // With no entry lines, the heading is kept and a note replaces the
                            // table. The return ends only this block, and the signatures still
                            // follow.
                            if (summary.Lines.Count == 0)
                            {
                                block.Item().Text("Aucun solde d'ouverture : aucune écriture n'a été créée.").FontColor(Colors.Grey.Darken1);
                                return;
                            }
                            block.Item().Table(table =>
                            {
                                table.ColumnsDefinition(cd =>
                                {
                                    cd.RelativeColumn(2.2f);
                                    cd.RelativeColumn(2.6f);
                                    cd.RelativeColumn(1.3f);
                                    cd.RelativeColumn(1.3f);
                                });
                                table.Header(h =>
                                {
                                    h.Cell().Element(HeaderCell).Text("Compte").Bold();
                                    h.Cell().Element(HeaderCell).Text("Libellé").Bold();
                                    h.Cell().Element(HeaderCell).AlignRight().Text("Débit").Bold();
                                    h.Cell().Element(HeaderCell).AlignRight().Text("Crédit").Bold();
                                });
                                foreach (var line in summary.Lines)
                                {
                                    table.Cell().Element(BodyCell).Text(line.Compte);
                                    table.Cell().Element(BodyCell).Text(line.Libelle);
                                    // Amounts that are not above zero print as an empty cell, so
                                    // each line shows a figure only in the column where it is
                                    // positive.
                                    table.Cell().Element(BodyCell).AlignRight().Text(line.Debit > 0 ? Money(line.Debit) : string.Empty);
                                    table.Cell().Element(BodyCell).AlignRight().Text(line.Credit > 0 ? Money(line.Credit) : string.Empty);
                                }
                                // The label spans the account and description columns so that the
                                // two totals line up under Débit and Crédit.
                                table.Cell().ColumnSpan(2).Element(HeaderCell).Text("Totaux").Bold();
                                // Totals are read from the summary rather than added up here, so
                                // they show the entry's own balance as recorded.
                                table.Cell().Element(HeaderCell).AlignRight().Text(Money(summary.TotalDebit)).Bold();
                                table.Cell().Element(HeaderCell).AlignRight().Text(Money(summary.TotalCredit)).Bold();
                            });
                        });

                        // ShowEntire keeps the signature row in one piece: if it does not fit on
                        // the current page, it moves whole to the next one.
                        col.Item().PaddingTop(16).ShowEntire().Row(row =>
                        {
                            row.Spacing(30);
                            foreach (var signer in new[] { "Le dirigeant", "L'expert-comptable" })
                            {
                                row.RelativeItem().Column(c =>
                                {
                                    c.Item().Text(signer).SemiBold();
                                    c.Item().Text("Nom, date et signature").FontSize(8).FontColor(Colors.Grey.Darken1);
                                    // The top padding leaves blank room above the rule for a
                                    // handwritten signature.
                                    c.Item().PaddingTop(46).LineHorizontal(0.8f).LineColor(Colors.Grey.Darken1);
                                });
                            }
                        });
                    });
                });
            }).GeneratePdf(filePath);
        }
    }
}
