/*
 * Builds a landscape A4 general-ledger PDF from a list of per-account sections and writes it to
 * filePath. Each page repeats a header with the company name, report title, period and edition
 * date, plus a footer with page numbering. The content area stacks one block per account: a shaded
 * title bar with the opening balance, then an eight-column table of entries with alternating row
 * shading and a totals footer. All text and formatting pass through Rep and AppConfig helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Avalonia.Media.Imaging;
using Microsoft.EntityFrameworkCore;
using SkiaSharp;
using QRCoder;
using System.Net.Http;
using Avalonia.Platform;

namespace Mon_Gestionnaire_Pro.Services
{
    public static partial class PdfExportService
    {
        // ── Grand Livre Général ──────────────────────────────────────────────
        public static void GenerateGeneralLedgerPdf(IReadOnlyList<GeneralLedgerAccountSection> accountReports,
            string periodTitle, string filePath)
        {
            // Document.Create only describes the layout; GeneratePdf at the end renders it and
            // writes the file. A single page definition is enough because QuestPDF flows the
            // content onto as many physical pages as it needs.
            Document.Create(doc =>
            {
                doc.Page(page =>
                {
                    ApplyFormationWatermark(page);
                    // With 20-point margins, A4 landscape (842 points wide) leaves 802 points. The
                    // seven constant columns take 495, so the Libellé column receives the
                    // remaining 307.
                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(20);
                    page.DefaultTextStyle(t => t.FontSize(8.5f));

                    // QuestPDF draws the page header and footer on every generated page, so the
                    // period and edition date appear on each sheet.
                    page.Header().Column(c =>
                    {
                        c.Item().Row(r =>
                        {
                            r.RelativeItem().Column(col =>
                            {
                                col.Item().Text(AppConfig.CompanyName).FontSize(14).Bold().FontColor(Colors.Blue.Darken2);
                                col.Item().Text(Rep("Grand Livre Général des Comptes")).FontSize(12).SemiBold();
                            });
                            r.RelativeItem().AlignRight().Column(col =>
                            {
                                col.Item().Text(Rep("Période : ") + periodTitle).FontSize(10).SemiBold();
                                col.Item().Text(Rep("Édité le ") + AppConfig.FormatDate(DateTime.Today)).FontSize(8.5f).FontColor(Colors.Grey.Darken1);
                            });
                        });
                        c.Item().PaddingTop(6).LineHorizontal(1).LineColor(Colors.Grey.Lighten2);
                    });

                    page.Content().PaddingVertical(8).Column(mainCol =>
                    {
                        // An empty accountReports list still yields a document containing only the
                        // header and footer.
                        foreach (var acc in accountReports)
                        {
                            mainCol.Item().PaddingTop(6).Column(accCol =>
                            {
                                accCol.Item().Background(Colors.Grey.Lighten3).Padding(4).Row(r =>
                                {
                                    r.RelativeItem().Text(acc.AccountNumero + " — " + acc.AccountLibelle).FontSize(10).Bold();
                                    r.RelativeItem().AlignRight().Text(Rep("Report initial : {0:N0} FCFA", acc.ReportInitial)).FontSize(9).Italic();
                                });

                                // Several tables sit in one column, so a long account table can
                                // break across pages while later accounts continue after it.
                                accCol.Item().Table(table =>
                                {
                                    table.ColumnsDefinition(cols =>
                                    {
                                        cols.ConstantColumn(65); cols.ConstantColumn(85); cols.ConstantColumn(35);
                                        cols.ConstantColumn(80); cols.RelativeColumn(1); cols.ConstantColumn(75);
                                        cols.ConstantColumn(75); cols.ConstantColumn(80);
                                    });

                                    // The eight labels must match the eight column definitions one
                                    // for one. Cells fill left to right and wrap after eight.
                                    table.Header(h =>
                                    {
                                        foreach (var lbl in new[] { Rep("Date"), Rep("N° Écriture"), Rep("Jnl"), Rep("Pièce"),
        Rep("Libellé"), Rep("Débit (FCFA)"), Rep("Crédit (FCFA)"), Rep("Solde prog.") })
                                            h.Cell().Background(Colors.Grey.Lighten4).Padding(3).Text(lbl).FontSize(8).SemiBold();
                                    });

                                    // The counter is reset for each account, so every table starts
                                    // with a white row.
                                    int idx = 0;
                                    foreach (var d in acc.Rows)
                                    {
                                        // Row 0 is white, row 1 light grey, row 2 white again, and
                                        // so on.
                                        var bg = idx % 2 == 0 ? Colors.White : Colors.Grey.Lighten5;
                                        // Each entry adds exactly eight cells. Adding or removing
                                        // one would shift every later cell into the wrong column.
                                        table.Cell().Background(bg).Padding(2.5f).Text(AppConfig.FormatDate(d.Date));
                                        table.Cell().Background(bg).Padding(2.5f).Text(d.Numero);
                                        table.Cell().Background(bg).Padding(2.5f).Text(d.JournalCode);
                                        table.Cell().Background(bg).Padding(2.5f).Text(d.Piece);
                                        table.Cell().Background(bg).Padding(2.5f).Text(d.Libelle);
                                        // Only strictly positive amounts are printed; zero or
                                        // negative values show "-". N0 formats with no decimals
                                        // and culture-dependent thousands separators, so 1234567
                                        // becomes 1,234,567 under an English culture.
                                        table.Cell().Background(bg).Padding(2.5f).AlignRight().Text(d.Debit > 0 ? $"{d.Debit:N0}" : "-");
                                        table.Cell().Background(bg).Padding(2.5f).AlignRight().Text(d.Credit > 0 ? $"{d.Credit:N0}" : "-");
                                        // The running balance is always printed, even when it is
                                        // zero or negative.
                                        table.Cell().Background(bg).Padding(2.5f).AlignRight().Text($"{d.SoldeProgressif:N0}");
                                        idx++;
                                    }

                                    table.Footer(f =>
                                    {
                                        // This cell spans the five columns from Date to Libellé.
                                        // That places the next three cells, 5+1+1+1 = 8, under
                                        // Débit, Crédit and Solde prog.
                                        f.Cell().ColumnSpan(5).Background(Colors.Grey.Lighten3).Padding(4)
                                         .Text(Rep("Totaux {0} — Solde final : {1:N0} FCFA ({2})", acc.AccountNumero, acc.SoldeFinal, Rep(acc.SensSoldeFinal)))
                                         .Bold();
                                        f.Cell().Background(Colors.Grey.Lighten3).Padding(4).AlignRight().Text($"{acc.TotalDebit:N0}").Bold();
                                        f.Cell().Background(Colors.Grey.Lighten3).Padding(4).AlignRight().Text($"{acc.TotalCredit:N0}").Bold();
                                        f.Cell().Background(Colors.Grey.Lighten3).Padding(4).AlignRight().Text($"{acc.SoldeFinal:N0}").Bold();
                                    });
                                });
                            });
                        }
                    });

                    page.Footer().Row(r =>
                    {
                        r.RelativeItem().Text("SYSCOHADA révisé — " + Mon_Gestionnaire_Pro.Common.AppConfig.CompanyName).FontSize(7.5f).FontColor(Colors.Grey.Darken1);
                        // CurrentPageNumber and TotalPages are filled in at render time, producing
                        // text such as "Page 3 / 7".
                        r.RelativeItem().AlignRight().Text(x =>
                        {
                            x.Span(Rep("Page ")); x.CurrentPageNumber(); x.Span(" / "); x.TotalPages();
                        });
                    });
                });
            }).GeneratePdf(filePath);
        }
    }
}
