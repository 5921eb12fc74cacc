/*
 * Builds an A4 PDF summarising a list of purchase orders and writes it to a file path.
 * GeneratePurchasesPdf first computes totals from the list, then describes the page with
 * QuestPDF's fluent API: a header with the totals and the generation time, a seven-column table
 * with one row per order in list order, and a footer with the time and page numbering. Nothing is
 * rendered until GeneratePdf runs at the end. Row backgrounds alternate through the shared Td
 * helper.
 */
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services;

using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

public static partial class PdfExportService
{
    public static void GeneratePurchasesPdf(IReadOnlyList<PurchaseOrder> orders, string filePath)
    {
        // Totals use the TTC amount and the item count of every order; an empty list gives 0, and
        // the header then reads 0 bons de commande with 0.00 €.
        var totalAchats = orders.Sum(o => o.MontantTTC);
        var totalArticles = orders.Sum(o => o.NombreArticles);
        var recues = orders.Count(o => o.Statut == "Reçue");
        var enCours = orders.Count(o => o.Statut is "En cours" or "Partielle");

        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(36);
                page.PageColor(Colors.White);
                // Every text inherits this font and size unless a cell overrides it.
                page.DefaultTextStyle(x => x.FontFamily("Liberation Sans").FontSize(9));

                // ── En-tête ───────────────────────────────────
                page.Header().BorderBottom(1).BorderColor(Colors.Grey.Lighten1)
                    .PaddingBottom(10).Row(row =>
                {
                    row.RelativeItem().Column(col =>
                    {
                        col.Item().Text("Récapitulatif des achats")
                            .Bold().FontSize(18).FontColor(Colors.Blue.Darken2);
                        // F2 gives two decimals, so a sum of 1234.5 prints as 1234.50 €.
                        col.Item().Text($"{orders.Count} bons de commande  •  Payé : {totalAchats:F2} €  •  {totalArticles} articles");
                        col.Item().Text("Mon Gestionnaire Pro");
                    });
                    // Fixed 120-point block on the right keeps the timestamp from being squeezed
                    // by the title column.
                    row.ConstantItem(120).AlignRight().Column(col =>
                    {
                        col.Item().Text($"Généré : {DateTime.Now:dd/MM/yyyy HH:mm}");
                    });
                });

                // ── Tableau ───────────────────────────────────
                page.Content().PaddingTop(15).Table(table =>
                {
                    // The five fixed columns take 340 points. The two relative columns share what
                    // is left of the width inside the margins in a 3 to 2 ratio, so Titre is
                    // always 1.5 times as wide as Fournisseur.
                    table.ColumnsDefinition(cols =>
                    {
                        cols.ConstantColumn(80);  // Réf
                        cols.RelativeColumn(3);   // Titre
                        cols.RelativeColumn(2);   // Fournisseur
                        cols.ConstantColumn(70);  // Statut
                        cols.ConstantColumn(50);  // Articles
                        cols.ConstantColumn(70);  // Montant HT
                        cols.ConstantColumn(70);  // Montant TTC
                    });

                    // En-tête tableau
                    table.Header(header =>
                    {
                        // Local static style shared by the seven header cells, so they differ only
                        // in label and alignment.
                        static IContainer Th(IContainer c) => c
                            .Background(Colors.Grey.Lighten2)
                            .PaddingVertical(6).PaddingHorizontal(4);

                        header.Cell().Element(Th).Text("Référence").Bold().FontSize(8).FontColor(Colors.Blue.Darken2);
                        header.Cell().Element(Th).Text("Titre").Bold().FontSize(8).FontColor(Colors.Blue.Darken2);
                        header.Cell().Element(Th).Text("Fournisseur").Bold().FontSize(8).FontColor(Colors.Blue.Darken2);
                        header.Cell().Element(Th).Text("Statut").Bold().FontSize(8).FontColor(Colors.Blue.Darken2);
                        // The last three headers are right-aligned to line up with the numeric
                        // cells below them.
                        header.Cell().Element(Th).Text("Articles").Bold().FontSize(8).FontColor(Colors.Blue.Darken2).AlignRight();
                        header.Cell().Element(Th).Text("Montant HT").Bold().FontSize(8).FontColor(Colors.Blue.Darken2).AlignRight();
                        header.Cell().Element(Th).Text("Montant TTC").Bold().FontSize(8).FontColor(Colors.Blue.Darken2).AlignRight();
                    });

                    // Lignes de données
                    var index = 0;
                    foreach (var order in orders)
                    {
                        // The flag is taken before the increment: the first order (index 0) gets
                        // true and a white background, the second gets false and light grey, and
                        // so on.
                        var odd = index++ % 2 == 0;

                        table.Cell().Element(e => Td(e, odd)).Text(order.NumeroCommande).FontSize(9);
                        // The Titre column shows the order's notes, with a dash when they are
                        // null.
                        table.Cell().Element(e => Td(e, odd)).Text(order.Notes ?? "—").FontSize(9).Bold();
                        table.Cell().Element(e => Td(e, odd)).Text(order.EffectiveSupplierName).FontSize(9);
                        table.Cell().Element(e => Td(e, odd)).Text(order.Statut).FontSize(9);
                        // Numeric cells are right-aligned so their digits line up under the
                        // right-aligned headers.
                        table.Cell().Element(e => Td(e, odd)).Text(order.NombreArticles.ToString()).FontSize(9).AlignRight();
                        table.Cell().Element(e => Td(e, odd)).Text($"{order.TotalHT:F2}").FontSize(9).AlignRight();
                        table.Cell().Element(e => Td(e, odd)).Text($"{order.MontantTTC:F2}").FontSize(9).AlignRight();
                    }

                    // Ligne vide pour détacher le footer visuellement
                    table.Cell().ColumnSpan(7).Background(Colors.White).PaddingVertical(4);
                });

                // ── Pied de page ──────────────────────────────
                page.Footer().BorderTop(1).BorderColor(Colors.Grey.Lighten1)
                    .PaddingTop(0).PaddingBottom(5).Row(row =>
                    {
                        row.RelativeItem()
                            .Text($"Mon Gestionnaire Pro — {DateTime.Now:dd/MM/yyyy HH:mm}")
                            .FontSize(8).FontColor(Colors.Grey.Medium);
                        // Page X / Y is filled in by QuestPDF at render time, since the total page
                        // count is only known after layout.
                        row.RelativeItem().AlignRight()
                            .DefaultTextStyle(s => s.FontSize(8).FontColor(Colors.Grey.Medium))
                            .Text(x =>
                            {
                                x.Span("Page ");
                                x.CurrentPageNumber();
                                x.Span(" / ");
                                x.TotalPages();
                            });
                    });
            });
        })
        .GeneratePdf(filePath);
    }

    /// <summary>
    /// Returns the cell container with the row background and padding applied, so every data cell
    /// in a row shares the same look; odd true gives white, false gives light grey.
    /// </summary>
    private static IContainer Td(IContainer cell, bool odd) =>
        cell.Background(odd ? Colors.White : Colors.Grey.Lighten3)
            .PaddingVertical(5).PaddingHorizontal(4);
}
