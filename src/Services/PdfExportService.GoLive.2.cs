/*
 * Renders a PDF report comparing indicators between a legacy tool and the new software, optionally
 * preceded by a cut-over checklist. A summary line first counts the compared indicators and the
 * gaps. Next comes the checklist section, shown only when it has items, then a six-column table
 * with one row per comparison. Values are formatted by FormatComparedValue according to each
 * check's TypeValeur. The page header, footer and watermark come from the shared helpers of the
 * partial class.
 */
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Mon_Gestionnaire_Pro.Services;

public static partial class PdfExportService
{
    /// <summary>
    /// Génère le rapport PDF de comparaison ancien outil / nouveau logiciel, avec la liste de
    /// contrôle de bascule.
    /// </summary>
    public static Task GenerateParallelCheckPdf(
        IReadOnlyList<ParallelCheck> checks,
        IReadOnlyList<GoLiveChecklistItem> checklist,
        string filePath,
        string userName)
    {
        // All layout and the file write run on a thread-pool task. Exceptions surface to whoever
        // awaits the returned task.
        return Task.Run(() =>
        {
            // A check counts as a gap when GapCellsKind is set or LegacyParseOk is explicitly
            // false. A null LegacyParseOk is not counted, and a check matching both conditions
            // counts once. With four checks, one having GapCellsKind set and another LegacyParseOk
            // false, gaps is 2. The table's "OK ?" column uses Statut instead, so a counted gap
            // can still show "Oui".
            var gaps = checks.Count(c => c.GapCellsKind is not null || c.LegacyParseOk == false);

            Document.Create(container =>
            {
                container.Page(page =>
                {
                    ApplyFormationWatermark(page);
                    page.Size(PageSizes.A4);
                    page.Margin(1.4f, Unit.Centimetre);
                    page.DefaultTextStyle(x => x.FontSize(9));

                    page.Header().Element(c => ComposeDocumentHeader(c, "Rapport de comparaison",
                        "Ancien outil et logiciel, après la bascule"));
                    page.Footer().Element(ComposeDocumentFooter);

                    page.Content().PaddingVertical(10).Column(col =>
                    {
                        col.Spacing(12);

                        // N0 formats the counts with group separators and no decimals, using the
                        // thread's current culture.
                        col.Item().Text($"Édité par {userName} — {checks.Count:N0} indicateur(s) comparé(s), " +
                                         $"{gaps:N0} écart(s). Montants en {AppConfig.Currency}.")
                            .FontSize(8.5f).FontColor(Colors.Grey.Darken2);

                        // With an empty checklist the whole block, title included, is left out,
                        // and the comparison table follows the summary line directly.
                        if (checklist.Count > 0)
                        {
                            col.Item().Column(block =>
                            {
                                block.Item().PaddingBottom(3).Text("Liste de contrôle de bascule").FontSize(10.5f)
                                    .Bold();
                                foreach (var item in checklist)
                                {
                                    block.Item().Row(row =>
                                    {
                                        // Each checklist row has a fixed 16-point box column, a
                                        // flexible label, and a 190-point right-aligned follow-up
                                        // column. The follow-up turns green once the item is
                                        // marked done.
                                        row.ConstantItem(16).Text(item.Fait ? "☑" : "☐").FontSize(10);
                                        row.RelativeItem().Text(item.Libelle);
                                        row.ConstantItem(190).AlignRight().Text(item.Suivi).FontSize(8)
                                            .FontColor(item.Fait ? Colors.Green.Darken2 : Colors.Grey.Darken1);
                                    });
                                }
                            });
                        }

                        col.Item().Column(block =>
                        {
                            block.Item().PaddingBottom(3).Text("Comparaisons enregistrées").FontSize(10.5f).Bold();
                            block.Item().Table(table =>
                            {
                                // Six columns, one per header cell below. The indicator name takes
                                // all width left after the five fixed columns.
                                table.ColumnsDefinition(columns =>
                                {
                                    columns.RelativeColumn(2);
                                    columns.ConstantColumn(75);
                                    columns.ConstantColumn(70);
                                    columns.ConstantColumn(75);
                                    columns.ConstantColumn(40);
                                    columns.ConstantColumn(100);
                                });
                                table.Header(header =>
                                {
                                    // A static local function keeps the header styling in one
                                    // place. Background, padding and a bold 8-point default text
                                    // style are applied to each header cell through Element.
                                    static IContainer HeadCell(IContainer container) => container
                                        .Background(Colors.Grey.Lighten3).Padding(4).DefaultTextStyle(style =>
                                            style.FontSize(8).Bold());
                                    header.Cell().Element(HeadCell).Text("Indicateur");
                                    header.Cell().Element(HeadCell).AlignRight().Text("Ancien outil");
                                    header.Cell().Element(HeadCell).AlignRight().Text("Logiciel");
                                    header.Cell().Element(HeadCell).AlignRight().Text("Écart");
                                    header.Cell().Element(HeadCell).AlignCenter().Text("OK ?");
                                    header.Cell().Element(HeadCell).Text("Commentaire");
                                });

                                foreach (var check in checks)
                                {
                                    // Data cells only get padding and keep the page's default
                                    // 9-point text style.
                                    static IContainer Cell(IContainer container) => container.Padding(4);
                                    table.Cell().Element(Cell).Text(check.Indicateur);
                                    table.Cell().Element(Cell).AlignRight()
                                        .Text(FormatComparedValue(check.ValeurAncien, check.TypeValeur));
                                    table.Cell().Element(Cell).AlignRight()
                                        .Text(FormatComparedValue(check.ValeurLogiciel, check.TypeValeur));
                                    table.Cell().Element(Cell).AlignRight()
                                        .Text(FormatComparedValue(check.Ecart, check.TypeValeur));
                                    // The status is reduced to a short label: IDENTIQUE gives
                                    // "Oui" and ACCEPTE gives "Oui*". Any other status gives
                                    // "Écart" when a comment explains it, or "Non" when the
                                    // comment is blank.
                                    table.Cell().Element(Cell).AlignCenter().Text(check.Statut switch
                                    {
                                        "IDENTIQUE" => "Oui",
                                        "ACCEPTE" => "Oui*",
                                        _ => string.IsNullOrWhiteSpace(check.Commentaire) ? "Non" : "Écart",
                                    });
                                    // A null comment becomes an empty string, so every row still
                                    // emits its sixth cell and the table stays aligned.
                                    table.Cell().Element(Cell).Text(check.Commentaire ?? "");
                                }
                            });
                        });
                    });
                });
            }).GeneratePdf(filePath);
        });
    }
}
