/*
 * Renders a balance sheet result into an A4 PDF saved at the given path, using QuestPDF's fluent
 * layout API. The header shows the company name, the title, the period title, the edition date and
 * a balanced or imbalance status taken from the result. The content is split into two equal
 * columns: assets on the left from ActifLines and liabilities on the right from PassifLines, each
 * walked in list order. The footer carries a fixed label and the generation timestamp. Displayed
 * literals mostly pass through Rep, and the method only reads the result.
 */
using System;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Services
{
    public static partial class PdfExportService
    {
        /// <summary>
        /// The result must be non-null, since its flags and line lists are read directly;
        /// periodTitle is shown as given.
        /// </summary>
        public static void GenerateBalanceSheetPdf(BalanceSheetResult result, string periodTitle, string filePath)
        {
            // Document.Create only describes the layout; the file is produced by the GeneratePdf
            // call chained at the end of this statement.
            Document.Create(doc =>
            {
                doc.Page(page =>
                {
                    // The shared watermark is set on this page descriptor, so it appears on every
                    // page QuestPDF creates when content overflows.
                    ApplyFormationWatermark(page);
                    page.Size(PageSizes.A4);
                    page.Margin(24);
                    // The 8.5 pt default applies only where a text element sets no FontSize of its
                    // own.
                    page.DefaultTextStyle(t => t.FontSize(8.5f));

                    // ── En-tête ──────────────────────────────────
                    page.Header().Column(c =>
                    {
                        // Both RelativeItem calls have the same weight, so the title block and the
                        // date/status block each take half the width.
                        c.Item().Row(r =>
                        {
                            r.RelativeItem().Column(sc =>
                            {
                                sc.Item().Text(AppConfig.CompanyName).FontSize(14).Bold().FontColor(Colors.Blue.Darken2);
                                sc.Item().Text(Rep("Bilan Comptable (SYSCOHADA)")).FontSize(12).SemiBold();
                            });
                            r.RelativeItem().AlignRight().Column(sc =>
                            {
                                // periodTitle is concatenated after Rep returns, so the caller's
                                // text is not passed through Rep.
                                sc.Item().Text(Rep("Date d'arrêté : ") + periodTitle).FontSize(10).SemiBold();
                                sc.Item().Text(Rep("Édité le ") + AppConfig.FormatDate(DateTime.Today)).FontSize(8.5f).FontColor(Colors.Grey.Darken1);
                                // The same EstEquilibre flag picks both the message and its colour
                                // below, so the text and the colour always agree; Ecart is shown
                                // only in the unbalanced case.
                                var statut = result.EstEquilibre
                                    ? Rep("✓ Bilan équilibré (Actif = Passif)")
                                    : Rep("✗ Écart : {0:N0} FCFA", result.Ecart);
                                sc.Item().Text(statut).FontSize(9).Bold()
                                    .FontColor(result.EstEquilibre ? Colors.Green.Darken2 : Colors.Red.Darken2);
                            });
                        });
                        // A thin rule separates the header from the two-column body on each page.
                        c.Item().PaddingTop(6).LineHorizontal(1).LineColor(Colors.Grey.Lighten2);
                    });

                    // ── Contenu (Split View) ──────────────────
                    page.Content().PaddingTop(10).Row(row =>
                    {
                        // ACTIF
                        row.RelativeItem().PaddingRight(8).Column(c =>
                        {
                            c.Item().Background(Colors.Blue.Darken2).Padding(4).Text(Rep("ACTIF (Emplois)")).Bold().FontColor(Colors.White).FontSize(9.5f);
                            // IsCategoryHeader is tested before IsTotal, so a line with both flags
                            // renders as a plain header with no amount.
                            foreach (var line in result.ActifLines)
                            {
                                if (line.IsCategoryHeader)
                                    c.Item().Background(Colors.Grey.Lighten3).Padding(3).Text(line.Rubrique).Bold().FontSize(8.5f);
                                else if (line.IsTotal)
                                    c.Item().Background(Colors.Blue.Lighten5).BorderBottom(1).BorderColor(Colors.Blue.Lighten2).Padding(3).Row(r =>
                                    {
                                        r.RelativeItem().Text(line.Rubrique).Bold().FontSize(8.5f);
                                        // FormattedNet is printed as already formatted; only its
                                        // right alignment is handled here.
                                        r.RelativeItem().AlignRight().Text(line.FormattedNet).Bold().FontSize(8.5f);
                                    });
                                else
                                    c.Item().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(2).Row(r =>
                                    {
                                        r.RelativeItem().Text(line.Rubrique).FontSize(8);
                                        r.RelativeItem().AlignRight().Text(line.FormattedNet).FontSize(8);
                                    });
                            }
                        });

                        // PASSIF
                        row.RelativeItem().PaddingLeft(8).Column(c =>
                        {
                            c.Item().Background(Colors.Green.Darken2).Padding(4).Text(Rep("PASSIF (Ressources)")).Bold().FontColor(Colors.White).FontSize(9.5f);
                            // This column mirrors the ACTIF branch and uses a green palette, so
                            // layout changes must be made in both loops.
                            foreach (var line in result.PassifLines)
                            {
                                if (line.IsCategoryHeader)
                                    c.Item().Background(Colors.Grey.Lighten3).Padding(3).Text(line.Rubrique).Bold().FontSize(8.5f);
                                else if (line.IsTotal)
                                    c.Item().Background(Colors.Green.Lighten5).BorderBottom(1).BorderColor(Colors.Green.Lighten2).Padding(3).Row(r =>
                                    {
                                        r.RelativeItem().Text(line.Rubrique).Bold().FontSize(8.5f);
                                        r.RelativeItem().AlignRight().Text(line.FormattedNet).Bold().FontSize(8.5f);
                                    });
                                else
                                    c.Item().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(2).Row(r =>
                                    {
                                        r.RelativeItem().Text(line.Rubrique).FontSize(8);
                                        r.RelativeItem().AlignRight().Text(line.FormattedNet).FontSize(8);
                                    });
                            }
                        });
                    });

                    // ── Pied de page ─────────────────────────────
                    page.Footer().Row(r =>
                    {
                        // This label is printed verbatim, unlike the other literals, which go
                        // through Rep.
                        r.RelativeItem().Text("Mon Gestionnaire Pro — SYSCOHADA Révisé").FontSize(8).FontColor(Colors.Grey.Darken1);
                        // The footer uses DateTime.Now with hours and minutes, while the header
                        // date uses DateTime.Today, which has no time.
                        r.RelativeItem().AlignRight().Text(Rep("Édité le {0:dd/MM/yyyy HH:mm}", DateTime.Now)).FontSize(8).FontColor(Colors.Grey.Darken1);
                    });
                });
            }).GeneratePdf(filePath);
        }
    }
}
