using System;
using System.IO;
using System.Linq;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Reports;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using static Mon_Gestionnaire_Pro.Localization.Tr;

namespace Mon_Gestionnaire_Pro.Services;

public static partial class PdfExportService
{
    public static void GenerateReportPdf(ReportDocument document, string filePath, int maxRows)
    {
        var columns = document.Columns;
        // More than six columns switches to landscape. For example, 7 columns are landscape and 6
        // stay portrait.
        var landscape = columns.Count > 6;
        // The font shrinks in steps as columns grow: up to 8 columns use 8.5 pt, 9 to 11 use 7.5
        // pt, and 12 or more use 6.5 pt.
        var fontSize = columns.Count > 11 ? 6.5f : (columns.Count > 8 ? 7.5f : 8.5f);
        Document.Create(doc =>
        {
            doc.Page(page =>
            {
                ApplyFormationWatermark(page);
                page.Size(landscape ? PageSizes.A4.Landscape() : PageSizes.A4);
                // Margins are given in millimetres here, while the inventory report uses points.
                page.Margin(TableReportLayout.MarginTop, QuestPDF.Infrastructure.Unit.Millimetre);
                page.DefaultTextStyle(t => t.FontSize(fontSize));

                page.Header().Element(c => ComposeDocumentHeader(c, document.Title, document.Subtitle));

                page.Content().PaddingVertical(12, QuestPDF.Infrastructure.Unit.Millimetre).Column(col =>
                {
                    col.Spacing(8);

                    // The notice is added above the table, which is still drawn with its header
                    // alone.
                    if (document.Rows.Count == 0)
                        col.Item().PaddingTop(18, QuestPDF.Infrastructure.Unit.Millimetre).AlignCenter()
                            .Text("Aucune donnée pour ces critères").FontSize(12).FontColor(Colors.Grey.Darken1);

                    col.Item().Table(table =>
                    {
                        table.ColumnsDefinition(define =>
                        {
                            foreach (var column in columns)
                                define.RelativeColumn(column.Width);
                        });

                        table.Header(h =>
                        {
                            foreach (var column in columns)
                            {
                                var border = h.Cell().Element(HeaderCell);
                                if (column.Align == ReportColumnAlign.Right) border = border.AlignRight();
                                else if (column.Align == ReportColumnAlign.Center) border = border.AlignCenter();
                                border.Text(column.Header).Bold();
                            }
                        });

                        // Only the first maxRows rows are rendered. A negative maxRows makes Take
                        // yield nothing, while the remainder message below would still show the
                        // full count plus that number.
                        foreach (var row in document.Rows.Take(maxRows))
                        {
                            // Each row is cut or padded to exactly the column count, because a
                            // table cell missing from a row would shift every following cell into
                            // the wrong column.
                            var cells = row.Take(columns.Count).ToList();
                            while (cells.Count < columns.Count) cells.Add(string.Empty);

                            for (var i = 0; i < columns.Count; i++)
                            {
                                var align = columns[i].Align;
                                // Une ligne "total" est mise en avant (gras + fond gris).
                                var border = table.Cell().ElementWhen(row.IsTotal, HeaderCell).Element(BodyCell);
                                if (align == ReportColumnAlign.Right) border = border.AlignRight();
                                else if (align == ReportColumnAlign.Center) border = border.AlignCenter();
                                // A null cell is printed as empty text, so the row keeps its
                                // width.
                                var text = border.Text(cells[i] ?? string.Empty);
                                if (row.IsTotal) text.Bold();
                            }
                        }
                    });

                    // When rows are capped, the count of left-out rows is stated, e.g. 1250 rows
                    // with maxRows 1000 prints "… et 250".
                    if (document.Rows.Count > maxRows)
                        col.Item().PaddingTop(8, QuestPDF.Infrastructure.Unit.Millimetre)
                            .Text($"… et {document.Rows.Count - maxRows} ligne(s) supplémentaire(s). Exportez en Excel pour l'intégralité.")
                            .FontSize(8.5f).FontColor(Colors.Grey.Darken1);

                    if (!string.IsNullOrWhiteSpace(document.Summary))
                        col.Item().AlignRight().PaddingTop(8, QuestPDF.Infrastructure.Unit.Millimetre)
                            .Text(document.Summary).FontSize(9.5f).Bold();
                });

                page.Footer().Element(ComposeDocumentFooter);
            });
        }).GeneratePdf(filePath);
    }

    public static void ComposeDocumentHeader(this IContainer container, string title, string subtitle)
    {
        container.Column(col =>
        {
            col.Item().Row(row =>
            {
                row.RelativeItem().Column(c =>
                {
                    // The logo is drawn only if it is enabled and the file exists. A failure while
                    // loading the image is logged and the header continues with text only.
                    if (AppConfig.HasLogo && File.Exists(AppConfig.LogoPath))
                    {
                        try { c.Item().Height(40).Image(AppConfig.LogoPath).FitArea(); }
                        catch (Exception ex) { LoggerService.LogException(ex, "PdfExportService - logo"); }
                    }
                    c.Item().Text(AppConfig.CompanyName).FontSize(15).Bold().FontColor(Colors.Blue.Darken3);
                    if (!string.IsNullOrWhiteSpace(AppConfig.Adresse))
                        c.Item().Text(AppConfig.Adresse).FontSize(8.5f).FontColor(Colors.Grey.Darken2);
                    if (!string.IsNullOrWhiteSpace(AppConfig.Telephone))
                        c.Item().Text(Rep("Tél : {0}", AppConfig.Telephone)).FontSize(8.5f).FontColor(Colors.Grey.Darken2);
                    // RCCM is printed only together with NCC; if NCC is blank, RCCM is left out
                    // even when it is set.
                    if (!string.IsNullOrWhiteSpace(AppConfig.Ncc))
                        c.Item().Text(Rep("NCC : {0} | RCCM : {1}", AppConfig.Ncc, AppConfig.Rccm)).FontSize(8f).FontColor(Colors.Grey.Darken1);
                });
                row.ConstantItem(230).AlignRight().Column(c =>
                {
                    c.Item().AlignRight().Text(Rep(title)).FontSize(15).Bold().FontColor(Colors.Grey.Darken4);
                    c.Item().AlignRight().Text(Rep(subtitle)).FontSize(9.5f).FontColor(Colors.Grey.Darken2);
                });
            });
            col.Item().PaddingTop(8).LineHorizontal(1).LineColor(Colors.Grey.Lighten1);
        });
    }

    public static void ComposeDocumentFooter(IContainer container)
    {
        container.Row(row =>
        {
            // DateTime.Now is read each time the footer is composed, so it reflects the moment of
            // generation.
            row.RelativeItem().Text(Rep("Édité le {0} — {1}", AppConfig.FormatDateTime(DateTime.Now), AppConfig.AppName)).FontSize(7.5f).FontColor(Colors.Grey.Darken1);
            row.ConstantItem(80).AlignRight().Text(t =>
            {
                t.DefaultTextStyle(s => s.FontSize(7.5f).FontColor(Colors.Grey.Darken1));
                // CurrentPageNumber and TotalPages are filled in by QuestPDF during layout, so the
                // total is known even on the first page.
                t.Span(Rep("Page ")); t.CurrentPageNumber(); t.Span(" / "); t.TotalPages();
            });
        });
    }

    /// <summary>
    /// HeaderCell is also applied to total rows in tabular reports, so changing it restyles those
    /// rows as well.
    /// </summary>
    private static IContainer HeaderCell(IContainer c) => c.Background(Colors.Grey.Lighten3).PaddingVertical(5).PaddingHorizontal(4);
    private static IContainer BodyCell(IContainer c) => c.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(4).PaddingHorizontal(4);

    private static void InfoLine(ColumnDescriptor col, string label, string value) =>
        col.Item().PaddingVertical(2).Row(r =>
        {
            r.ConstantItem(150).Text(label).FontColor(Colors.Grey.Darken2);
            r.RelativeItem().Text(value).SemiBold();
        });
}
