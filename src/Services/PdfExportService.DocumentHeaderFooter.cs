/*
 * Builds the shared QuestPDF page parts used by the PDF reports. The header has the company
 * identity block on the left and the document title on the right, with a rule underneath. The
 * footer shows an edit timestamp and a "Page n / total" counter. Small cell and label/value
 * helpers give report tables and info blocks a common look; the inventory gap report below plugs
 * these in through Element(...) and direct calls.
 */
using System;
using System.IO;
using System.Linq;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Reports;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Mon_Gestionnaire_Pro.Services;

public static partial class PdfExportService
{
    public static void ComposeDocumentHeader(this IContainer container, string title, string subtitle)
    {
        container.Column(col =>
        {
            col.Item().Row(row =>
            {
                row.RelativeItem().Column(c =>
                {
                    // The logo is drawn only when the configuration enables it and the file
                    // exists; any exception raised while adding the image is logged, so the header
                    // still renders without it.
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
                    // Only Ncc decides whether this line appears, so the RCCM part is printed even
                    // when Rccm is empty.
                    if (!string.IsNullOrWhiteSpace(AppConfig.Ncc))
                        c.Item().Text(Rep("NCC : {0} | RCCM : {1}", AppConfig.Ncc, AppConfig.Rccm)).FontSize(8f).FontColor(Colors.Grey.Darken1);
                });
                // The title block has a fixed 230-point width, and the identity column to its left
                // takes all remaining width.
                row.ConstantItem(230).AlignRight().Column(c =>
                {
                    c.Item().AlignRight().Text(Rep(title)).FontSize(15).Bold().FontColor(Colors.Grey.Darken4);
                    c.Item().AlignRight().Text(Rep(subtitle)).FontSize(9.5f).FontColor(Colors.Grey.Darken2);
                });
            });
            col.Item().PaddingTop(8).LineHorizontal(1).LineColor(Colors.Grey.Lighten1);
        });
    }

    /// <summary>
    /// Unlike the header, this is not an extension method, so it can be passed directly as a method
    /// group to page.Footer().Element(...).
    /// </summary>
    public static void ComposeDocumentFooter(IContainer container)
    {
        container.Row(row =>
        {
            row.RelativeItem().Text(Rep("Édité le {0} — {1}", AppConfig.FormatDateTime(DateTime.Now), AppConfig.AppName)).FontSize(7.5f).FontColor(Colors.Grey.Darken1);
            row.ConstantItem(80).AlignRight().Text(t =>
            {
                t.DefaultTextStyle(s => s.FontSize(7.5f).FontColor(Colors.Grey.Darken1));
                // CurrentPageNumber and TotalPages are placeholders that QuestPDF fills in at
                // layout time, giving text such as "Page 2 / 5"; only the "Page " span goes
                // through Rep.
                t.Span(Rep("Page ")); t.CurrentPageNumber(); t.Span(" / "); t.TotalPages();
            });
        });
    }

    /// <summary>
    /// Header cells are shaded, while body cells below get a thin bottom border; both are applied
    /// through Element(HeaderCell) and Element(BodyCell).
    /// </summary>
    private static IContainer HeaderCell(IContainer c) => c.Background(Colors.Grey.Lighten3).PaddingVertical(5).PaddingHorizontal(4);
    private static IContainer BodyCell(IContainer c) => c.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(4).PaddingHorizontal(4);

    /// <summary>
    /// Writes one label/value pair: the label sits in a fixed 150-point grey column and the value,
    /// in semi-bold, takes the rest of the row.
    /// </summary>
    private static void InfoLine(ColumnDescriptor col, string label, string value) =>
        col.Item().PaddingVertical(2).Row(r =>
        {
            r.ConstantItem(150).Text(label).FontColor(Colors.Grey.Darken2);
            r.RelativeItem().Text(value).SemiBold();
        });
}
