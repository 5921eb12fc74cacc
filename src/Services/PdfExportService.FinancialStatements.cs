/*
 * Builds a two-page A4 PDF of financial statements with QuestPDF and writes it to the given path.
 * Page one lays out the income statement items as a table, and page two lays out the balance sheet
 * as two side-by-side columns of asset and liability lines. Both pages use the same page setup:
 * the watermark call, margins, 8.5pt default text and a red footer with a hard-coded page number.
 * The code computes no figures; it only formats the result objects and reads their flags
 * (IsStockEstimated, HasComparative, EstEquilibre) to add banners, an extra column or a balance
 * check line.
 */
using System.IO;
using Mon_Gestionnaire_Pro.Common;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Mon_Gestionnaire_Pro.Services;

public static partial class PdfExportService
{
    /// <summary>
    /// periodTitle is printed on both pages, as the period on page one and as the closing date on
    /// page two. filePath goes only to GeneratePdf at the end, so nothing is written until both
    /// page layouts have been described.
    /// </summary>
    public static void GenerateFinancialStatementsPdf(
        IncomeStatementResult income,
        BalanceSheetResult balance,
        string periodTitle,
        string filePath)
    {
        // Pages are emitted in the order they are added inside this lambda, which is why the
        // footers can hard-code "1/2" and "2/2".
        Document.Create(container =>
        {
            // ─── PAGE 1 : SIG (Compte de Résultat) ───
            container.Page(page =>
            {
                // Every page repeats this same setup block, so a change to page format or default
                // font must be made on both pages.
                ApplyFormationWatermark(page);
                page.Size(PageSizes.A4);
                page.Margin(24, Unit.Point);
                page.DefaultTextStyle(t => t.FontSize(8.5f));

                page.Header().Column(c =>
                {
                    c.Item().Row(r =>
                    {
                        r.RelativeItem().Column(sc =>
                        {
                            sc.Item().Text(AppConfig.CompanyName).FontSize(14).Bold().FontColor(Colors.Blue.Darken2);
                            sc.Item().Text("États Financiers — Compte de Résultat").FontSize(12).SemiBold();
                        });
                        r.RelativeItem().AlignRight().Column(sc =>
                        {
                            sc.Item().Text("Période : " + periodTitle).FontSize(10).SemiBold();
                            sc.Item().Text("Date : " + AppConfig.FormatDate(System.DateTime.Today))
                              .FontSize(8.5f).FontColor(Colors.Grey.Darken1);
                        });
                    });
                    // This disclaimer is printed unconditionally, whatever the income items
                    // contain.
                    c.Item().PaddingTop(4)
                     .Text("Note : Ne comprend ni charges financières, ni amortissements, ni impôt sur les bénéfices (non gérés).")
                     .Italic().FontSize(8).FontColor(Colors.Grey.Darken2);
                    // The amber banner appears only when the income result reports an estimated
                    // stock; otherwise the header goes straight to the separator line.
                    if (income.IsStockEstimated)
                    {
                        c.Item().PaddingTop(2)
                         .Background(Colors.Amber.Lighten5).Padding(3)
                         .Text("⚠ Inclut une estimation du stock au coût PUMP actuel (non comptabilisée).")
                         .Bold().FontColor(Colors.Amber.Darken3).FontSize(8);
                    }
                    c.Item().PaddingTop(4).LineHorizontal(1).LineColor(Colors.Grey.Lighten2);
                });

                page.Content().PaddingTop(8).Table(table =>
                {
                    // Fixed widths total 55 + 3×100 = 355 points. On A4 (about 595pt wide, minus
                    // 48pt of margins) the Libellé column gets about 192pt, or about 92pt once the
                    // 100pt comparative column is added.
                    table.ColumnsDefinition(cols =>
                    {
                        cols.ConstantColumn(55); // Code
                        cols.RelativeColumn(1);  // Libellé
                        cols.ConstantColumn(100); // Comptes
                        cols.ConstantColumn(100); // Montant N
                        if (income.HasComparative)
                            cols.ConstantColumn(100); // Montant N-1
                    });

                    // QuestPDF fills table cells left to right, row by row. The header must
                    // therefore emit exactly one cell per defined column, and the HasComparative
                    // test here must match the one in ColumnsDefinition.
                    table.Header(h =>
                    {
                        h.Cell().Background(Colors.Grey.Lighten3).Padding(4).Text("Code").Bold();
                        h.Cell().Background(Colors.Grey.Lighten3).Padding(4).Text("Poste de charges / produits").Bold();
                        h.Cell().Background(Colors.Grey.Lighten3).Padding(4).Text("Comptes").Bold();
                        h.Cell().Background(Colors.Grey.Lighten3).Padding(4).AlignRight().Text("Exercice N").Bold();
                        if (income.HasComparative)
                            h.Cell().Background(Colors.Grey.Lighten3).Padding(4).AlignRight().Text(income.ComparativeLabel).Bold();
                    });

                    // Each item emits four or five cells, in the same order as the columns. If a
                    // cell were skipped, every later cell would shift into the wrong column.
                    foreach (var item in income.Items)
                    {
                        // IsMainResult is checked first, so an item flagged as both main result
                        // and subtotal gets the green background.
                        var bgColor = item.IsMainResult ? Colors.Green.Lighten5
                                    : item.IsSubtotal ? Colors.Blue.Lighten5
                                    : Colors.White;
                        bool bold = item.IsSubtotal || item.IsMainResult;

                        var codeCell = table.Cell().Background(bgColor)
                            .BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2)
                            .Padding(3).Text(item.Code);
                        // Text returns a span descriptor, so bold is applied afterwards only for
                        // subtotal or main-result rows; plain rows keep the default weight.
                        if (bold) codeCell.Bold();

                        var libelleCell = table.Cell().Background(bgColor)
                            .BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2)
                            .Padding(3).Text(item.Libelle);
                        if (bold) libelleCell.Bold();

                        // The account list is always small and grey and is never bolded, even on
                        // subtotal rows.
                        table.Cell().Background(bgColor)
                             .BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2)
                             .Padding(3).Text(item.Comptes).FontSize(7.5f).FontColor(Colors.Grey.Darken1);

                        var montantCell = table.Cell().Background(bgColor)
                            .BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2)
                            .Padding(3).AlignRight().Text(item.FormattedMontant);
                        if (bold) montantCell.Bold();

                        // Must use the same condition as the column and header definitions so the
                        // row width matches the table.
                        if (income.HasComparative)
                        {
                            // The previous-period amount is written without the bold treatment
                            // given to the current-period amount on subtotal rows.
                            table.Cell().Background(bgColor)
                                 .BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2)
                                 .Padding(3).AlignRight().Text(item.FormattedMontantPrecedent);
                        }
                    }
                });

                page.Footer().Column(fc =>
                {
                    fc.Item().LineHorizontal(0.5f).LineColor(Colors.Grey.Lighten2);
                    fc.Item().PaddingTop(3).Row(r =>
                    {
                        r.RelativeItem().Text("Document de travail à valider par un expert-comptable")
                         .Bold().FontColor(Colors.Red.Darken2).FontSize(8.5f);
                        // The page count is literal text, not a computed page number, so it stays
                        // "1/2" even if the table overflows onto more pages.
                        r.RelativeItem().AlignRight().Text("Mon Gestionnaire Pro | Page 1/2")
                         .FontSize(8f).FontColor(Colors.Grey.Darken1);
                    });
                });
            });

            // ─── PAGE 2 : BILAN ───
            container.Page(page =>
            {
                ApplyFormationWatermark(page);
                page.Size(PageSizes.A4);
                page.Margin(24, Unit.Point);
                page.DefaultTextStyle(t => t.FontSize(8.5f));

                page.Header().Column(c =>
                {
                    c.Item().Row(r =>
                    {
                        r.RelativeItem().Column(sc =>
                        {
                            sc.Item().Text(AppConfig.CompanyName).FontSize(14).Bold().FontColor(Colors.Blue.Darken2);
                            sc.Item().Text("États Financiers — Bilan Patrimonial").FontSize(12).SemiBold();
                        });
                        r.RelativeItem().AlignRight().Column(sc =>
                        {
                            sc.Item().Text("Date d'arrêté : " + periodTitle).FontSize(10).SemiBold();
                            // Despite its name, eqColor holds the message text, not a colour. The
                            // gap is formatted with N0, meaning group separators and no decimals
                            // in the current culture; for example, an Ecart of 1500000 prints as
                            // "1,500,000" under en-US.
                            string eqColor = balance.EstEquilibre ? "✓ Bilan équilibré (Actif = Passif)" : $"✗ Écart : {balance.Ecart:N0} FCFA";
                            // The colour is chosen from the same EstEquilibre flag, so the green
                            // tick and red cross always match their wording.
                            sc.Item().Text(eqColor).FontSize(9).Bold()
                             .FontColor(balance.EstEquilibre ? Colors.Green.Darken2 : Colors.Red.Darken2);
                        });
                    });
                    // Unlike page one, this banner has no top padding before its background, and
                    // it shows only when the balance result flags an estimated stock.
                    if (balance.IsStockEstimated)
                    {
                        c.Item().PaddingTop(2).Background(Colors.Amber.Lighten5).Padding(3)
                         .Text("⚠ La ligne Stocks inclut une estimation non comptabilisée.")
                         .Bold().FontColor(Colors.Amber.Darken3).FontSize(8);
                    }
                    c.Item().PaddingTop(4).LineHorizontal(1).LineColor(Colors.Grey.Lighten2);
                });

                // The two RelativeItem columns split the width equally, and the 6pt right and left
                // paddings leave a 12pt gap between assets and liabilities.
                page.Content().PaddingTop(8).Row(row =>
                {
                    // ACTIF
                    row.RelativeItem().PaddingRight(6).Column(c =>
                    {
                        c.Item().Background(Colors.Blue.Darken2).Padding(4)
                         .Text("ACTIF (Emplois)").Bold().FontColor(Colors.White).FontSize(9);

                        // Each line is classified in order: category header, then total, then
                        // detail. A line flagged as both header and total is therefore drawn as a
                        // header.
                        foreach (var line in balance.ActifLines)
                        {
                            if (line.IsCategoryHeader)
                            {
                                c.Item().Background(Colors.Grey.Lighten3).Padding(3)
                                 .Text(line.Rubrique).Bold().FontSize(8);
                            }
                            else if (line.IsTotal)
                            {
                                // Total rows print only the net amount next to the label, on a
                                // tinted band with a heavier bottom border.
                                c.Item().Background(Colors.Blue.Lighten5)
                                 .BorderBottom(1).BorderColor(Colors.Blue.Lighten2).Padding(3)
                                 .Row(r =>
                                 {
                                     r.RelativeItem().Text(line.Rubrique).Bold().FontSize(8);
                                     r.RelativeItem().AlignRight().Text(line.FormattedNet).Bold().FontSize(8);
                                 });
                            }
                            else
                            {
                                c.Item().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(2).Row(r =>
                                {
                                    // Only asset detail lines get the " [Est.]" suffix, so an
                                    // estimated stock line is marked where it appears.
                                    r.RelativeItem().Text(line.Rubrique + (line.IsEstimated ? " [Est.]" : "")).FontSize(7.5f);
                                    r.RelativeItem().AlignRight().Text(line.FormattedNet).FontSize(7.5f);
                                });
                            }
                        }
                    });

                    // PASSIF
                    row.RelativeItem().PaddingLeft(6).Column(c =>
                    {
                        c.Item().Background(Colors.Green.Darken2).Padding(4)
                         .Text("PASSIF (Ressources)").Bold().FontColor(Colors.White).FontSize(9);

                        // Mirrors the asset loop with green styling. Passif detail lines ignore
                        // IsEstimated and never receive the suffix.
                        foreach (var line in balance.PassifLines)
                        {
                            if (line.IsCategoryHeader)
                            {
                                c.Item().Background(Colors.Grey.Lighten3).Padding(3)
                                 .Text(line.Rubrique).Bold().FontSize(8);
                            }
                            else if (line.IsTotal)
                            {
                                c.Item().Background(Colors.Green.Lighten5)
                                 .BorderBottom(1).BorderColor(Colors.Green.Lighten2).Padding(3)
                                 .Row(r =>
                                 {
                                     r.RelativeItem().Text(line.Rubrique).Bold().FontSize(8);
                                     r.RelativeItem().AlignRight().Text(line.FormattedNet).Bold().FontSize(8);
                                 });
                            }
                            else
                            {
                                c.Item().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(2).Row(r =>
                                {
                                    r.RelativeItem().Text(line.Rubrique).FontSize(7.5f);
                                    r.RelativeItem().AlignRight().Text(line.FormattedNet).FontSize(7.5f);
                                });
                            }
                        }
                    });
                });

                // The footer repeats page one's footer except for the page label.
                page.Footer().Column(fc =>
                {
                    fc.Item().LineHorizontal(0.5f).LineColor(Colors.Grey.Lighten2);
                    fc.Item().PaddingTop(3).Row(r =>
                    {
                        r.RelativeItem().Text("Document de travail à valider par un expert-comptable")
                         .Bold().FontColor(Colors.Red.Darken2).FontSize(8.5f);
                        // Hard-coded like page one, so it reads "2/2" regardless of how many
                        // physical pages the balance content needs.
                        r.RelativeItem().AlignRight().Text("Mon Gestionnaire Pro | Page 2/2")
                         .FontSize(8f).FontColor(Colors.Grey.Darken1);
                    });
                });
            });
        })
        .GeneratePdf(filePath);
    }
}
