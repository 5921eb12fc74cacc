/*
 * Turns a prepared ReportDocument into a PDF inside the export callback given to
 * Hooks.ExecuteExport. Sections are stacked in a fixed order: filter and edition lines, summary
 * cards, the main table with an optional totals row, notes for empty or truncated output, a
 * consistency-check line, and additional block tables. The main table stops after maxRows rows,
 * while totals are read from document.Totals. As a result, the totals row and the truncation note
 * describe the whole report rather than only the printed rows.
 */
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services.Reports;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using static Mon_Gestionnaire_Pro.Localization.LocalizationCatalog;

namespace Mon_Gestionnaire_Pro.Services;

public static partial class PdfExportService
{
    /// <summary>
    /// landscape switches to rotated A4. fontSize sets the default text size, which the explicit
    /// FontSize calls below override for their own text.
    /// </summary>
    public static void GenerateReportPdf(
        ReportDocument document,
        string fileName,
        bool landscape = false,
        int maxRows = 2000,
        float fontSize = 8)
    {
        Hooks.ExecuteExport(ExportKind.Pdf, fileName, () =>
        {
            Document.Create(container => container.Page(page =>
            {
                ApplyFormationWatermark(page);

                page.Size(landscape ? PageSizes.A4.Landscape() : PageSizes.A4);
                page.Margin(1.2f, Unit.Centimetre);
                page.DefaultTextStyle(x => x.FontSize(fontSize));

                page.Header().Element(c =>
                    ComposeDocumentHeader(c, document.Title, ReportExportService.LocalizePeriod(document.PeriodText)));
                page.Footer().Element(ComposeDocumentFooter);

                page.Content().PaddingVertical(8).Column(col =>
                {
                    col.Spacing(8f);

                    col.Item().Column(info =>
                    {
                        info.Item().Text(Rep("Filtres appliqués : ") + document.FiltersText).FontSize(8)
                            .FontColor(Colors.Grey.Darken2);
                        // The currency suffix is appended only when the document declares amounts,
                        // so reports without amounts carry no currency mention.
                        info.Item().Text(document.EditionLine +
                                         (document.HasAmounts
                                             ? Rep(" — montants en {0}", AppConfig.Currency)
                                             : string.Empty))
                            .FontSize(8).FontColor(Colors.Grey.Darken2);
                    });

                    // Cartes de pilotage.
                    if (document.Cards.Count > 0)
                    {
                        // Every card gets RelativeItem(1f), so the cards share one row equally;
                        // four cards each get a quarter of the width minus the 6-point gaps, and
                        // the cards never wrap onto a second row.
                        col.Item().Row(row =>
                        {
                            row.Spacing(6f);
                            foreach (var card in document.Cards)
                            {
                                row.RelativeItem(1f)
                                    .Border(0.5f).BorderColor(Colors.Grey.Lighten1)
                                    .Padding(6).Column(cell =>
                                    {
                                        cell.Item().Text(Rep(card.Label)).FontSize(7.5f).FontColor(Colors.Grey.Darken2);
                                        cell.Item().Text(card.Value).Bold().FontSize(11);
                                        if (card.HasSub)
                                            cell.Item().Text(Rep(card.Sub)).FontSize(7).FontColor(Colors.Grey.Darken1);
                                    });
                            }
                        });
                    }

                    // Table tabulaire.
                    if (document.Columns.Count > 0)
                    {
                        // written and truncated are set inside the table lambda and read after the
                        // Table call, so the empty and truncation notes below depend on that
                        // lambda having already run.
                        var columns = document.Columns;
                        var written = 0;
                        var truncated = false;

                        col.Item().Table(table =>
                        {
                            table.ColumnsDefinition(cd =>
                            {
                                // Column weights come from the document and are cast to float
                                // because RelativeColumn takes a float.
                                foreach (var c in columns) cd.RelativeColumn((float)c.Weight);
                            });
                            table.Header(header =>
                            {
                                foreach (var c in columns)
                                {
                                    var cell = header.Cell().Element(HeaderCell);
                                    (c.IsNumeric ? cell.AlignRight() : cell).Text(Rep(c.Header)).Bold();
                                }
                            });

                            foreach (var values in document.Rows)
                            {
                                // The limit is tested before a row is written, so truncated is set
                                // only when a row beyond the limit exists. With maxRows 2000, 2500
                                // rows print 2000 and set truncated, while exactly 2000 rows print
                                // in full and leave it false. With maxRows 0, any row sets
                                // truncated without being written, so both the empty message and
                                // the truncation note appear.
                                if (written >= maxRows) { truncated = true; break; }
                                // values is indexed by column position, so each row must hold at
                                // least as many values as there are columns.
                                for (var i = 0; i < columns.Count; i++)
                                {
                                    var cell = table.Cell().Element(BodyCell);
                                    (columns[i].IsNumeric ? cell.AlignRight() : cell)
                                        .Text(columns[i].Format(values[i]));
                                }
                                written++;
                            }

                            // Ligne de totaux.
                            if (written > 0 && columns.Any(c => c.HasTotal))
                            {
                                // This totals row is added only after at least one row was written
                                // and when some column has a total. Its figures come from
                                // document.Totals by column key, not from the rows printed above.
                                for (var i = 0; i < columns.Count; i++)
                                {
                                    var cell = table.Cell().Element(c => c
                                        .Background(Colors.Grey.Lighten3)
                                        .PaddingVertical(5).PaddingHorizontal(4));
                                    // The first column shows the Total label only when it has no
                                    // total of its own. Other columns without totals get an empty
                                    // cell, so the row still adds one cell per column and stays
                                    // aligned.
                                    var content = i == 0 && !columns[i].HasTotal
                                        ? Rep("Total")
                                        : columns[i].HasTotal
                                            ? columns[i].Format(document.Totals.Get(columns[i].Key))
                                            : string.Empty;
                                    (columns[i].IsNumeric ? cell.AlignRight() : cell).Text(content).Bold();
                                }
                            }
                        });

                        // This is true both when the document has no rows and when maxRows is zero
                        // or less, so the empty message can appear alongside the truncation note.
                        if (written == 0)
                        {
                            col.Item().PaddingVertical(14).AlignCenter()
                                .Text(document.EmptyMessage).FontSize(10)
                                .FontColor(Colors.Grey.Darken1);
                        }

                        if (truncated)
                        {
                            // Compares maxRows with document.Totals.RowCount using N0 formatting,
                            // for example 2,000 of 2,500 rows.
                            col.Item().Text(
                                    Rep("Le PDF est limité aux {0:N0} premières lignes sur {1:N0} : les totaux portent sur tout le rapport. " +
                                        "Exportez en Excel pour obtenir toutes les lignes.",
                                        maxRows, document.Totals.RowCount))
                                .FontSize(8).FontColor(Colors.Orange.Darken3);
                        }
                    }

                    // Vérification de cohérence.
                    if (document.Check is { } check)
                    {
                        // Reached only when Check is not null. Both the prefix and the color
                        // follow check.Ok, giving a green OK or a red ÉCART.
                        col.Item().Text(Rep("Vérification de cohérence : ") +
                                        (check.Ok ? Rep("OK —") : Rep("ÉCART —")) + " " + Rep(check.Message))
                            .FontSize(8.5f).SemiBold()
                            .FontColor(check.Ok ? Colors.Green.Darken2 : Colors.Red.Darken1);
                    }

                    // Encadrés complémentaires.
                    foreach (var block in document.Blocks)
                    {
                        // Each block renders its title, then either its empty text or a table.
                        col.Item().PaddingTop(4).Column(b =>
                        {
                            b.Item().PaddingBottom(3).Text(Rep(block.Title)).Bold().FontSize(10);

                            // This return leaves only this block's column lambda, so the loop
                            // moves on to the next block.
                            if (block.IsEmpty)
                            {
                                b.Item().Text(block.EmptyText).FontColor(Colors.Grey.Darken1);
                                return;
                            }

                            b.Item().Table(table =>
                            {
                                table.ColumnsDefinition(cd =>
                                {
                                    // The first column weighs 2.2 and the rest weigh 1 each; with
                                    // three headers the first column gets 2.2/4.2, about 52% of
                                    // the width.
                                    for (var i = 0; i < block.Headers.Length; i++)
                                        cd.RelativeColumn(i == 0 ? 2.2f : 1f);
                                });
                                table.Header(header =>
                                {
                                    for (var i = 0; i < block.Headers.Length; i++)
                                    {
                                        var cell = header.Cell().Element(HeaderCell);
                                        (block.IsNumeric(i) ? cell.AlignRight() : cell).Text(Rep(block.Headers[i])).Bold();
                                    }
                                });
                                foreach (var values in block.Rows)
                                {
                                    // Cells follow values.Length rather than the header count, and
                                    // the table wraps cells by column count. A row with a
                                    // different number of values therefore shifts every later cell
                                    // under the wrong header.
                                    for (var i = 0; i < values.Length; i++)
                                    {
                                        var cell = table.Cell().Element(BodyCell);
                                        (block.IsNumeric(i) ? cell.AlignRight() : cell).Text(values[i]);
                                    }
                                }
                            });
                        });
                    }
                });
            })).GeneratePdf(fileName);
        });
    }
}
