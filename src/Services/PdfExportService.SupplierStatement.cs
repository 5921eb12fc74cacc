/*
 * Renders a supplier's account statement as an A4 PDF and writes it to the given path. The caller
 * supplies an already computed SupplierStatement, and its totals, final balance and per-entry
 * running balances are printed as given. A summary box with the supplier's contact details and
 * totals sits above a six-column movements table, whose footer repeats the totals. The page
 * header, footer and watermark come from shared helpers of this partial class.
 */
using System;
using Mon_Gestionnaire_Pro.Common;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Mon_Gestionnaire_Pro.Services;

public static partial class PdfExportService
{
    public static void GenerateSupplierStatementPdf(Mon_Gestionnaire_Pro.Models.Supplier supplier, SupplierStatement statement, string filePath)
    {
        // When both bounds are null the statement covers the whole history. When only one bound is
        // missing, its side falls back to "début" or "ce jour", so a statement with only an end
        // date reads "Période du début au <end date>".
        string period = statement.DateDebut == null && statement.DateFin == null
            ? "Historique complet des opérations"
            : "Période du " + (statement.DateDebut?.ToString("dd/MM/yyyy") ?? "début") + " au " + (statement.DateFin?.ToString("dd/MM/yyyy") ?? "ce jour");
        Document.Create(doc =>
        {
            doc.Page(page =>
            {
                ApplyFormationWatermark(page);
                page.Size(PageSizes.A4);
                page.Margin(26);
                page.DefaultTextStyle(t => t.FontSize(8.5f));
                page.Header().Element(c => ComposeDocumentHeader(c, "RELEVÉ FOURNISSEUR", period));
                page.Content().PaddingVertical(10).Column(col =>
                {
                    col.Item().Border(1).BorderColor(Colors.Grey.Lighten2)
                        .Background(Colors.Grey.Lighten5).Padding(10).Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("FOURNISSEUR :").FontSize(8f).SemiBold().FontColor(Colors.Grey.Darken2);
                            c.Item().Text(supplier.Name).FontSize(13f).Bold();
                            // Optional contact lines are skipped when they are null, empty or
                            // whitespace, so no bare labels appear.
                            if (!string.IsNullOrWhiteSpace(supplier.Telephone)) c.Item().Text("Téléphone : " + supplier.Telephone).FontColor(Colors.Grey.Darken3);
                            if (!string.IsNullOrWhiteSpace(supplier.Email)) c.Item().Text("E-mail : " + supplier.Email).FontColor(Colors.Grey.Darken3);
                            if (!string.IsNullOrWhiteSpace(supplier.NCC)) c.Item().Text("NCC : " + supplier.NCC).FontColor(Colors.Grey.Darken3);
                        });
                        row.RelativeItem().AlignRight().Column(c =>
                        {
                            c.Item().AlignRight().Text("Achats et frais : " + AppConfig.FormatAmount(statement.TotalFactures));
                            c.Item().AlignRight().Text("Règlements et avoirs : " + AppConfig.FormatAmount(statement.TotalReglements)).FontColor(Colors.Green.Darken2);
                            // The sign goes into the label and the amount is printed as an
                            // absolute value, so -1500 prints as a credit of 1500 in green. A zero
                            // balance takes the "due" label but is still green, because red is
                            // used only for a strictly positive balance.
                            string solde = statement.SoldeFinal >= 0 ? "SOLDE DÛ AU FOURNISSEUR : " : "CRÉDIT EN NOTRE FAVEUR : ";
                            c.Item().AlignRight().PaddingTop(4).Text(solde + AppConfig.FormatAmount(Math.Abs(statement.SoldeFinal))).FontSize(11.5f).Bold().FontColor(statement.SoldeFinal > 0 ? Colors.Red.Darken2 : Colors.Green.Darken2);
                        });
                    });
                    col.Item().PaddingTop(12).Table(t =>
                    {
                        t.ColumnsDefinition(c =>
                        {
                            // The header, each entry row and the footer must each fill exactly
                            // these six cells. Table cells flow row by row, so one extra or
                            // missing cell shifts every following row.
                            c.ConstantColumn(62); c.ConstantColumn(95); c.RelativeColumn(3);
                            c.ConstantColumn(80); c.ConstantColumn(80); c.ConstantColumn(85);
                        });
                        t.Header(h =>
                        {
                            foreach (string text in new[] { "Date", "Pièce", "Libellé" })
                                h.Cell().Element(HeaderCell).Text(text).Bold();
                            foreach (string text in new[] { "Achats / frais", "Règlements", "Solde dû" })
                                h.Cell().Element(HeaderCell).AlignRight().Text(text).Bold();
                        });
                        foreach (var e in statement.Entries)
                        {
                            t.Cell().Element(BodyCell).Text(e.Date.ToString("dd/MM/yyyy"));
                            t.Cell().Element(BodyCell).Text(e.Piece).SemiBold();
                            t.Cell().Element(BodyCell).Text(e.Libelle).FontColor(Colors.Grey.Darken3);
                            // Credit feeds the purchases column and Debit feeds the payments
                            // column. A zero or negative value shows a dash instead of an amount.
                            t.Cell().Element(BodyCell).AlignRight().Text(e.Credit > 0 ? AppConfig.FormatAmount(e.Credit) : "—");
                            t.Cell().Element(BodyCell).AlignRight().Text(e.Debit > 0 ? AppConfig.FormatAmount(e.Debit) : "—")
                                .FontColor(e.Debit > 0 ? Colors.Green.Darken2 : Colors.Black);
                            // The running balance is printed with its sign, exactly as the
                            // statement provides it, so the order of Entries decides what each row
                            // shows.
                            t.Cell().Element(BodyCell).AlignRight().Text(AppConfig.FormatAmount(e.SoldeCumule)).Bold();
                        }
                        t.Footer(f =>
                        {
                            // The count cell spans the three text columns, so the three totals
                            // line up under their amount columns.
                            f.Cell().ColumnSpan(3).Element(HeaderCell).Text($"{statement.Entries.Count} mouvement(s)").Bold();
                            f.Cell().Element(HeaderCell).AlignRight().Text(AppConfig.FormatAmount(statement.TotalFactures)).Bold();
                            f.Cell().Element(HeaderCell).AlignRight().Text(AppConfig.FormatAmount(statement.TotalReglements)).Bold();
                            // Unlike the summary box, the footer prints the final balance with its
                            // sign.
                            f.Cell().Element(HeaderCell).AlignRight().Text(AppConfig.FormatAmount(statement.SoldeFinal)).Bold();
                        });
                    });
                });
                page.Footer().Element(ComposeDocumentFooter);
            });
        }).GeneratePdf(filePath);
    }
}
