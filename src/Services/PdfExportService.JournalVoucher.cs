/*
 * Renders one journal entry as a single A4 PDF voucher and writes it to filePath. The header shows
 * the company name, entry number, date and journal code. The body has a summary band, a table with
 * one row per entry line and debit and credit totals, then two signature boxes. The footer carries
 * the generation timestamp. The running totals are filled while the rows are added, and the table
 * footer is declared after the loop, so it reads the finished sums.
 */
using System;
using System.IO;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Services;

public static partial class PdfExportService
{
    public static void GenerateVoucherPdf(JournalEntry entry, string filePath)
    {
        // The whole layout is built in nested QuestPDF callbacks, and the GeneratePdf call at the
        // end of this chain writes the file to filePath.
        Document.Create(doc =>
        {
            doc.Page(page =>
            {
                ApplyFormationWatermark(page);
                page.Size(PageSizes.A4);
                page.Margin(32);
                page.DefaultTextStyle(t => t.FontSize(9.5f));

                page.Header().Column(c =>
                {
                    c.Item().Row(r =>
                    {
                        r.RelativeItem().Column(sc =>
                        {
                            sc.Item().Text(AppConfig.CompanyName)
                                .FontSize(16).Bold().FontColor(Colors.Blue.Darken2);
                            sc.Item().Text(Rep("PIÈCE COMPTABLE / BORDEREAU D'ÉCRITURE"))
                                .FontSize(13).Bold().FontColor(Colors.Grey.Darken3);
                        });

                        // The right half is right-aligned, so the number, date and journal code
                        // sit against the right margin, opposite the company block.
                        r.RelativeItem().AlignRight().Column(sc =>
                        {
                            sc.Item().Text(Rep("N° : ") + entry.Numero).FontSize(13).Bold();
                            sc.Item().Text(Rep("Date : ") + AppConfig.FormatDate(entry.Date)).FontSize(10);
                            sc.Item().Text(Rep("Journal : [") + entry.JournalCode + "]").SemiBold().FontSize(10);
                        });
                    });
                    c.Item().PaddingTop(8).LineHorizontal(1.5f).LineColor(Colors.Blue.Darken2);
                });

                page.Content().PaddingVertical(14).Column(col =>
                {
                    col.Item().Background(Colors.Grey.Lighten4).Padding(10).Row(r =>
                    {
                        r.RelativeItem().Column(sc =>
                        {
                            sc.Item().Text(Rep("Pièce justificative : ") + entry.Piece).Bold();
                            sc.Item().Text(Rep("Libellé principal : ") + entry.Libelle);
                        });

                        r.RelativeItem().AlignRight().Column(sc =>
                        {
                            sc.Item().Text(Rep("Origine : ") + entry.SourceDisplay);
                            // The ?. operator gives null when there is no reversed entry, and
                            // IsNullOrWhiteSpace then skips the orange line. For example, a
                            // ContrePasseDeId of 42 prints the reversal line with 42, and null
                            // prints nothing.
                            if (!string.IsNullOrWhiteSpace(entry.ContrePasseDeId?.ToString()))
                            {
                                sc.Item().Text(Rep("Contre-passation de #{0}", entry.ContrePasseDeId))
                                  .Bold().FontColor(Colors.Orange.Darken2);
                            }
                        });
                    });

                    col.Item().PaddingTop(16).Table(table =>
                    {
                        table.ColumnsDefinition(cols =>
                        {
                            // Widths are in points. The three constant columns take 255 points,
                            // and the remaining width is shared 1.8 to 1.2, which is 60% for the
                            // label column and 40% for the third-party column.
                            cols.ConstantColumn(75); // N° Compte
                            cols.RelativeColumn(1.8f); // Intitulé Compte / Libellé de ligne
                            cols.RelativeColumn(1.2f); // Tiers
                            cols.ConstantColumn(90); // Débit
                            cols.ConstantColumn(90); // Crédit
                        });

                        table.Header(h =>
                        {
                            foreach (var title in new[] { Rep("N° Compte"), Rep("Intitulé / Libellé de ligne"), Rep("Tiers"), Rep("Débit (FCFA)"), Rep("Crédit (FCFA)") })
                            {
                                h.Cell().Background(Colors.Grey.Lighten3).Padding(5).Text(title).Bold();
                            }
                        });

                        // These running sums add every raw Debit and Credit value, including the
                        // ones shown as "-" in their cells.
                        decimal totD = 0, totC = 0;
                        int idx = 0;
                        foreach (var line in entry.Lines)
                        {
                            // The row shading alternates with idx: rows 0, 2 and 4 are white, and
                            // rows 1 and 3 are very light grey.
                            var bg = (idx % 2 == 0) ? Colors.White : Colors.Grey.Lighten5;

                            // The table fills cells left to right, so these five calls must stay
                            // in the same order and count as the five columns defined above, or
                            // every later row shifts.
                            table.Cell().Background(bg).Padding(5).Text(line.Account?.Numero ?? "—").Bold();
                            // With an account, the cell shows the account title, a dash, then the
                            // line label. Without one, it shows only the line label.
                            table.Cell().Background(bg).Padding(5).Text(line.Account != null ? $"{line.Account.Libelle} — {line.Libelle}" : line.Libelle);
                            table.Cell().Background(bg).Padding(5).Text(line.TiersNom ?? "—");
                            // Only positive amounts are printed. N0 drops decimals and adds the
                            // current culture's group separators, so 150000 may appear as "150
                            // 000" or "150,000". Zero or negative amounts show "-".
                            table.Cell().Background(bg).Padding(5).AlignRight().Text(line.Debit > 0 ? $"{line.Debit:N0}" : "-");
                            table.Cell().Background(bg).Padding(5).AlignRight().Text(line.Credit > 0 ? $"{line.Credit:N0}" : "-");

                            totD += line.Debit;
                            totC += line.Credit;
                            idx++;
                        }

                        table.Footer(f =>
                        {
                            // Spanning three columns puts the two total cells directly under the
                            // Débit and Crédit columns.
                            f.Cell().ColumnSpan(3).Background(Colors.Grey.Lighten3).Padding(6).Text(Rep("TOTAL DE LA PIÈCE")).Bold();
                            f.Cell().Background(Colors.Grey.Lighten3).Padding(6).AlignRight().Text(Rep("{0:N0} FCFA", totD)).Bold();
                            f.Cell().Background(Colors.Grey.Lighten3).Padding(6).AlignRight().Text(Rep("{0:N0} FCFA", totC)).Bold();
                        });
                    });

                    // Zone de signatures alignées côte à côte
                    col.Item().PaddingTop(36).Row(r =>
                    {
                        r.RelativeItem().Border(1).BorderColor(Colors.Grey.Lighten1).Padding(8).Column(sc =>
                        {
                            sc.Item().Text(Rep("Établi par :")).Bold().FontSize(9);
                            // The 35-point top padding leaves blank space above the caption for a
                            // handwritten signature.
                            sc.Item().PaddingTop(35).Text(Rep("Signature & Date")).FontSize(8).FontColor(Colors.Grey.Darken1);
                        });
                        
                        // This fixed 24-point spacer keeps the two equal-width signature boxes
                        // apart.
                        r.ConstantItem(24);

                        r.RelativeItem().Border(1).BorderColor(Colors.Grey.Lighten1).Padding(8).Column(sc =>
                        {
                            sc.Item().Text(Rep("Vérifié & Approuvé par :")).Bold().FontSize(9);
                            sc.Item().PaddingTop(35).Text(Rep("Signature & Cachet")).FontSize(8).FontColor(Colors.Grey.Darken1);
                        });
                    });
                });

                page.Footer().Row(r =>
                {
                    r.RelativeItem().Text("Mon Gestionnaire Pro — SYSCOHADA Révisé").FontSize(8).FontColor(Colors.Grey.Darken1);
                    // DateTime.Now is the local clock when the PDF is built, not the entry date.
                    r.RelativeItem().AlignRight().Text(Rep("Édité le {0:dd/MM/yyyy HH:mm}", DateTime.Now)).FontSize(8).FontColor(Colors.Grey.Darken1);
                });
            });
        }).GeneratePdf(filePath);
    }
}
