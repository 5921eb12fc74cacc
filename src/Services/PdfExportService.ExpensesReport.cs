/*
 * Renders the expense journal as a landscape A4 PDF table and writes it to outputPath. Every
 * expense passed in is listed, and cancelled ones are greyed. The footer totals count only
 * expenses that are not cancelled, and these are filtered once before layout. The page header,
 * footer, watermark and cell styles come from the class's shared helpers, so this report matches
 * the other exports.
 */
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Partie de <see cref="PdfExportService"/> consacrée aux états financiers :
/// liste des dépenses.
/// </summary>
public static partial class PdfExportService
{
    /// <summary>
    /// Génère la liste (journal) des dépenses au format PDF.
    /// </summary>
    /// <param name="outputPath">Chemin du fichier PDF de sortie.</param>
    /// <param name="expenses">Dépenses à imprimer (déjà filtrées par l'UI).</param>
    /// <param name="filterName">
    /// Libellé du filtre actif affiché en sous-titre (ex. « Période : du… au… »).
    /// </param>
    public static void GenerateExpensesListPdf(
        IReadOnlyList<Expense> expenses,
        string? filterName,
        string outputPath)
    {
        // Totaux sur les dépenses NON annulées uniquement.
        var counted = expenses.Where(x => !x.IsAnnulee).ToList();

        // The counted list is built before this call, so the footer reads a fixed snapshot rather
        // than filtering again during layout.
        Document.Create(container =>
        {
            container.Page(page =>
            {
                ApplyFormationWatermark(page);
                // Landscape orientation gives the ten columns enough width.
                page.Size(PageSizes.A4.Landscape());
                page.Margin(26);
                page.DefaultTextStyle(x => x.FontSize(9).FontColor(Colors.Grey.Darken3));

                page.Header().Element(c => ComposeDocumentHeader(
                    c, "LISTE DES DÉPENSES", filterName));

                page.Content().PaddingVertical(12).Table(t =>
                {
                    // #, Date, Catégorie, Libellé, Bénéficiaire, HT, TVA, TTC, Mode, Statut
                    t.ColumnsDefinition(cols =>
                    {
                        // Ten definitions, matching the ten header titles, the ten cells per
                        // expense row and the footer spans of 5 + 1 + 1 + 1 + 2.
                        cols.ConstantColumn(52);
                        cols.ConstantColumn(62);
                        cols.ConstantColumn(92);
                        cols.RelativeColumn(1.9f);
                        cols.RelativeColumn(1.4f);
                        cols.RelativeColumn(1f);
                        cols.RelativeColumn(1f);
                        cols.RelativeColumn(1f);
                        cols.RelativeColumn(1f);
                        cols.ConstantColumn(76);
                    });

                    t.Header(h =>
                    {
                        foreach (var title in new[]
                        {
                            "N°","Date","Catégorie","Libellé","Bénéficiaire",
                            "Total HT (DA)","Total TVA (DA)","Total TTC (DA)",
                            "Mode","Statut"
                        })
                        {
                            h.Cell().Element(HeaderCell).Text(title);
                        }
                    });

                    // Cancelled expenses are still printed here. They are only left out of the
                    // footer totals.
                    foreach (var e in expenses)
                    {
                        // Une dépense annulée est signalée en grisé.
                        var fc = e.IsAnnulee ? Colors.Grey.Medium : Colors.Black;
                        // Displays the model's preformatted fields, while the footer sums the raw
                        // MontantHT, MontantTVA and MontantTTC amounts.
                        t.Cell().Element(BodyCell).Text(e.Numero).FontColor(fc);
                        t.Cell().Element(BodyCell).Text(e.FormattedDate).FontColor(fc);
                        t.Cell().Element(BodyCell).Text(e.CategorieDisplay).FontColor(fc);
                        t.Cell().Element(BodyCell).Text(e.Libelle).FontColor(fc);
                        t.Cell().Element(BodyCell).Text(e.BeneficiaireDisplay).FontColor(fc);
                        t.Cell().Element(BodyCell).AlignRight().Text(e.FormattedHT).FontColor(fc);
                        t.Cell().Element(BodyCell).AlignRight().Text(e.FormattedTVA).FontColor(fc);
                        t.Cell().Element(BodyCell).AlignRight().Text(e.FormattedTTC).FontColor(fc);
                        t.Cell().Element(BodyCell).Text(e.ModeDisplay).FontColor(fc);
                        t.Cell().Element(BodyCell).Text(e.StatutDisplay).FontColor(fc);
                    }

                    // Example: with three expenses of which one is cancelled, the label reads "2
                    // dépense(s) hors annulations" and each sum covers those two. QuestPDF repeats
                    // a table footer on each page the table spans.
                    t.Footer(f =>
                    {
                        // Spans the five text columns, from N° through Bénéficiaire, so the three
                        // sums line up under the HT, TVA and TTC columns.
                        f.Cell().ColumnSpan(5).Element(HeaderCell)
                            .Text($"{counted.Count} dépense(s) hors annulations").Bold();
                        f.Cell().Element(HeaderCell).AlignRight()
                            .Text(AppConfig.FormatAmount(counted.Sum(x => x.MontantHT))).Bold();
                        f.Cell().Element(HeaderCell).AlignRight()
                            .Text(AppConfig.FormatAmount(counted.Sum(x => x.MontantTVA))).Bold();
                        f.Cell().Element(HeaderCell).AlignRight()
                            .Text(AppConfig.FormatAmount(counted.Sum(x => x.MontantTTC))).Bold();
                        // An empty two-column cell fills Mode and Statut so the footer row has all
                        // ten cells.
                        f.Cell().ColumnSpan(2).Element(HeaderCell).Text(string.Empty);
                    });
                });

                // This footer is attached directly, without the extra top padding used by the
                // stock report.
                page.Footer().Element(ComposeDocumentFooter);
            });
        }).GeneratePdf(outputPath);
    }
}
