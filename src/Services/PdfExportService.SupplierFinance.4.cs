/*
 * Renders a list of expenses as a landscape PDF table with a summary block and numbered pages. The
 * caller supplies the rows and their summary in one result object; the header prints the summary
 * figures as given, and each row fills the ten columns in order. HeaderCell and BodyCell hold the
 * shared cell styling.
 */
using System;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Mon_Gestionnaire_Pro.Services;

public static partial class PdfExportService
{
    /// <summary>
    /// dateFilter is used only for the header text; the rows are printed exactly as supplied.
    /// </summary>
    public static void GenerateExpensesListPdf(Mon_Gestionnaire_Pro.ViewModels.ExpensesListResult data, DateTime dateFilter, string filePath)
    {
        var rows = data.Rows;
        var summary = data.Summary;
        // Document layout is only described here; the file is written at the end.
        var container2 = Document.Create(container =>
        {
            container.Page(page =>
            {
                // The watermark is applied to the page before the other page settings.
                ApplyFormationWatermark(page);
                page.Size(PageSizes.A4.Landscape());
                // Landscape A4 with an 18 mm margin leaves room for ten columns at 8-point text.
                page.Margin(18, Unit.Millimetre);
                page.DefaultTextStyle(x => x.FontSize(8).FontColor(Colors.Black));

                page.Header().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("LISTE DES DÉPENSES").Bold().FontSize(18).FontColor(Colors.Blue.Darken3);
                            c.Item().Text($"Date du jour : {dateFilter:dd/MM/yyyy}").FontSize(9).SemiBold();
                        });
                        // The summary uses the precomputed Summary rather than adding up the rows.
                        row.ConstantItem(300).AlignRight().Column(c =>
                        {
                            c.Item().Text("Résumé").Bold();
                            // Summary amounts use "N0", with no decimals.
                            c.Item().Text($"Total HT : {summary.TotalHT.ToString("N0")} {AppConfig.Currency}");
                            c.Item().Text($"Total TVA : {summary.TotalTVA.ToString("N0")} {AppConfig.Currency}");
                            c.Item().Text($"Total TTC : {summary.TotalTTC.ToString("N0")} {AppConfig.Currency}");
                            c.Item().Text($"Nb dépenses : {summary.Count}");
                        });
                    });
                    col.Item().PaddingTop(8).LineHorizontal(1).LineColor(Colors.Blue.Darken3);
                });

                // A single table makes up the page content, so it flows across pages.
                page.Content().PaddingVertical(12).Table(table =>
                {
                    // Ten relative columns; the weights only set proportions of the available
                    // width.
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(1.3f);   // N°
                        columns.RelativeColumn(0.90f);  // Date
                        columns.RelativeColumn(1.40f); // catégorie
                        columns.RelativeColumn(2.20f);  // libelle
                        columns.RelativeColumn(1.60f);  // bénéficiaire
                        columns.RelativeColumn(1.10f);  // Montant HT
                        columns.RelativeColumn(1.00f);  // Montant TVA
                        columns.RelativeColumn(1.10f);   // Montant TTC
                        columns.RelativeColumn(1.30f);  // mode paiment
                        columns.RelativeColumn(1.20f);  // statut
                    });

                    // Five left-aligned headings, three right-aligned amount headings and two
                    // more: ten cells, one per column.
                    table.Header(h =>
                    {
                        foreach (var text in new[] { "N°", "Date", "Catégorie", "Libellé", "Bénéficiaire" })
                            h.Cell().Element(HeaderCell).Text(text).Bold();

                        foreach (var text in new[] { "HT", "TVA", "TTC" })
                            h.Cell().Element(HeaderCell).AlignRight().Text(text).Bold();

                        h.Cell().Element(HeaderCell).Text("Mode").Bold();
                        h.Cell().Element(HeaderCell).Text("Statut").Bold();
                    });

                    // Each expense emits exactly ten cells in column order; a different count
                    // would shift every following row.
                    foreach (var r in rows)
                    {
                        table.Cell().Element(BodyCell).Element(c => c.Text(r.Numero));
                        table.Cell().Element(BodyCell).Element(c => c.Text(r.Date.ToString("dd/MM/yyyy")));
                        table.Cell().Element(BodyCell).Element(c => c.Text(r.Categorie));
                        table.Cell().Element(BodyCell).Element(c => c.Text(r.Libelle));
                        table.Cell().Element(BodyCell).Element(c => c.Text(r.Beneficiaire));
                        // The amount cells are not right-aligned, unlike their headings.
                        table.Cell().Element(BodyCell).Element(c => c.Text(r.MontantHT.ToString("N0")));
                        // A zero VAT amount is shown as "-".
                        table.Cell().Element(BodyCell).Element(c => c.Text(r.MontantTVA == 0 ? "-" : r.MontantTVA.ToString("N0")));
                        table.Cell().Element(BodyCell).Element(c => c.Text(r.MontantTTC.ToString("N0")));
                        table.Cell().Element(BodyCell).Element(c => c.Text(r.Mode));
                        table.Cell().Element(BodyCell).Element(c => c.Text(r.Statut));
                    }
                });

                // Generation time on the left and the page number on the right, on every page.
                page.Footer().Row(row =>
                {
                    row.RelativeItem().Text($"Rapport généré le {AppConfig.FormatDateTime(DateTime.Now)}").FontSize(8).FontColor(Colors.Grey.Medium);
                    // The default style is set on the container so both spans share the small grey
                    // font.
                    row.RelativeItem().AlignRight().DefaultTextStyle(x => x.FontSize(8).FontColor(Colors.Grey.Medium)).Text(t =>
                    {
                        t.Span("Page ");
                        // CurrentPageNumber is filled in by QuestPDF when each page is rendered.
                        t.CurrentPageNumber();
                    });
                });

                // Static local helpers, callable above their declaration; header cells get a grey
                // background and semibold text, body cells a light bottom border.
                static IContainer HeaderCell(IContainer c) => c.Background(Colors.Grey.Lighten3).Padding(4).DefaultTextStyle(x => x.SemiBold());
                static IContainer BodyCell(IContainer c) => c.BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(3);
            });
        });

        // The PDF is rendered and written to filePath here.
        container2.GeneratePdf(filePath);
    }
}
