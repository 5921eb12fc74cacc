/*
 * Renders the parallel checks as a QuestPDF document, where each check pairs the former tool's
 * value with the software's value for one indicator and date. The whole document is composed and
 * saved to fileName by GeneratePdf inside the callback passed to Hooks.ExecuteExport. Header
 * metadata comes from the context envelope and from the facet chosen for context.Audience. The
 * notice boxes come from OfflineCopyBlocks for that same audience. The checks fill one table that
 * QuestPDF flows over as many A4 pages as it needs.
 */
using Mon_Gestionnaire_Pro.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using static Mon_Gestionnaire_Pro.Localization.LocalizationCatalog;

namespace Mon_Gestionnaire_Pro.Services;

public static partial class PdfExportService
{
    /// <summary>
    /// checks may be empty: the summary line then switches to a no-indicator message, and the table
    /// shows only its header row.
    /// </summary>
    public static void GenerateParallelCheckPdf(
        IReadOnlyList<ParallelCheck> checks,
        string filterName,
        string fileName,
        ParallelCheckDocumentContext context)
    {
        Hooks.ExecuteExport(ExportKind.Pdf, fileName, () =>
        {
            var envelope = context.Envelope;
            // The facet is resolved once for context.Audience and supplies the audience label,
            // anchor, extraction fingerprint, schema version and footer note used below, so every
            // section describes the same audience.
            var facet = envelope.Facet(context.Audience);

            Document.Create(doc =>
                doc.Page(page =>
                {
                    ApplyFormationWatermark(page);

                    page.Size(PageSizes.A4);
                    page.Margin(36);
                    page.DefaultTextStyle(x => x.FontSize(9));

                    // Header, Content and Footer are defined once for the page template, and
                    // QuestPDF repeats the header and footer on every page it produces, so the
                    // fingerprint table appears at the top of each page.
                    page.Header().Column(h =>
                    {
                        h.Item().Text(Text(
                                "Contrôle de cohérence — 1er lancement"))
                            .FontSize(16).Bold();

                        h.Item().Row(row =>
                        {
                            row.RelativeItem().Text(
                                Rep("Bibliothèque : {0}", AppDatabase.InstanceLabel) + "    " +
                                Rep("Situation : {0}", envelope.BoundaryLabel));
                            // The fixed 170-point column keeps the timestamp right-aligned, while
                            // the library and situation text takes whatever width remains.
                            row.ConstantItem(170).AlignRight().Text(
                                Format("Généré le {0}", envelope.StampedAt)).FontSize(8);
                        });

                        h.Item().Row(row =>
                        {
                            row.RelativeItem().Text(
                                Rep("Compte-rendu récapitulatif pour {0} — {1}.",
                                    facet.AudienceLabel, facet.Anchor.Label));
                        });

                        h.Item().Text(Rep("Filtres appliqués : {0}", filterName))
                            .FontSize(8).FontColor(Colors.Grey.Darken2);

                        h.Item().DefaultTextStyle(x => x.FontSize(7.5f))
                            .Table(table =>
                            {
                                // Relative widths 1.6 and 5 split the table about 24% for labels
                                // and 76% for values (1.6 / 6.6).
                                table.ColumnsDefinition(cols =>
                                {
                                    cols.RelativeColumn(1.6f);
                                    cols.RelativeColumn(5f);
                                });

                                // Adds one label cell and one value cell; because the table
                                // defines two columns, each call fills exactly one row.
                                // Fingerprint values use Courier so their characters line up and
                                // can be compared character by character across documents.
                                void Row(string label, string value, bool fingerprint = false)
                                {
                                    table.Cell().Element(c => c.PaddingRight(8)).Text(Text(label));
                                    var cell = table.Cell();
                                    var text = cell.Text(Rep(value));
                                    if (fingerprint) text.FontFamily(Fonts.Courier);
                                }

                                Row("Empreinte d'intégrité", envelope.Integrity.Value, fingerprint: true);
                                Row(Rep("Empreinte de l'extraction"), facet.Fingerprint.Value, fingerprint: true);
                                Row(Rep("Ancrée sur"), facet.Fingerprint.ReferentialLabel + " (" +
                                                       facet.Fingerprint.Algorithm + ")");
                                Row(Rep("Schéma"),
                                    Rep("enveloppe {0} / {1}",
                                        envelope.SchemaVersion, facet.SchemaVersion));
                            });

                        h.Item().Text(Rep(
                                "Toutes les valeurs proviennent d'un instantané de la base à la date de génération. " +
                                "La fiche jointe et le fichier EXCEL doivent porter la même empreinte d'extraction."))
                            .Italic().FontSize(8).FontColor(Colors.Grey.Darken2);
                    });

                    page.Content().Column(col =>
                    {
                        // Draws one framed box per block, orange for escalation blocks and blue
                        // for all others, each stacking title, body and request label.
                        foreach (var b in OfflineCopyBlocks(Rep, context.Audience))
                        {
                            col.Item().Border(0.5f)
                                .BorderColor(b.IsEscalation ? Colors.Orange.Darken2
                                                            : Colors.Blue.Darken2)
                                .Background(b.IsEscalation ? Colors.Orange.Lighten5
                                                           : Colors.Blue.Lighten5)
                                .Padding(6).Column(box =>
                                {
                                    box.Item().Text(b.Title).Bold().FontSize(9);
                                    box.Item().Text(b.Body).FontSize(8);
                                    box.Item().Text(b.RequestLabel).Bold().FontSize(8);
                                });
                        }

                        // With no checks this line reads as a no-indicator message; otherwise it
                        // gives the total and the count of non-conforming checks, so 12 checks of
                        // which 3 have IsConforme false yield 12 and 3.
                        col.Item().Text(checks.Count == 0
                            ? Text("Aucun indicateur à contrôler pour ce filtre.")
                            : Rep("{0} indicateurs contrôlés — {1} écart(s) :", checks.Count,
                                checks.Count(c => !c.IsConforme)))
                            .Bold().FontSize(9.5f);

                        col.Item().Table(table =>
                        {
                            // The six relative widths sum to 10, so each weight is a tenth share
                            // of the width; for example, the indicator column gets 2.6/10, or 26%.
                            table.ColumnsDefinition(cd =>
                            {
                                cd.RelativeColumn(1.1f);   // Date
                                cd.RelativeColumn(2.6f);   // Indicateur
                                cd.RelativeColumn(1.4f);   // Ancien outil
                                cd.RelativeColumn(1.4f);   // Logiciel
                                cd.RelativeColumn(1.3f);   // Écart
                                cd.RelativeColumn(2.2f);   // Commentaire
                            });

                            // Table header cells repeat at the top of each page when the table
                            // breaks across pages. The three amount columns are right-aligned to
                            // match the body cells below them.
                            table.Header(h =>
                            {
                                h.Cell().Element(HeaderCell).Text("Date").Bold();
                                h.Cell().Element(HeaderCell).Text("Indicateur").Bold();
                                h.Cell().Element(HeaderCell).AlignRight().Text("Ancien outil").Bold();
                                h.Cell().Element(HeaderCell).AlignRight().Text("Logiciel").Bold();
                                h.Cell().Element(HeaderCell).AlignRight().Text("Écart").Bold();
                                h.Cell().Element(HeaderCell).Text("Commentaire / utilisateur").Bold();
                            });

                            // Cells are placed left to right and wrap every six, so each check
                            // must add exactly six cells in this order or later rows shift under
                            // the wrong headings.
                            foreach (var c in checks)
                            {
                                var color = c.IsConforme ? Colors.Green.Darken2 : Colors.Red.Darken1;

                                table.Cell().Element(BodyCell).Text(c.FormattedDate);
                                table.Cell().Element(BodyCell).Text(c.Indicateur);
                                table.Cell().Element(BodyCell).AlignRight().Text(Money(c.ValeurExterne));
                                table.Cell().Element(BodyCell).AlignRight().Text(Money(c.ValeurLogiciel));
                                // A conforming check shows OK in green instead of a gap amount;
                                // any other check shows Money(Ecart) in red.
                                table.Cell().Element(BodyCell).AlignRight().Text(c.IsConforme ? "OK" : Money(c.Ecart))
                                    .SemiBold().FontColor(color);
                                table.Cell().Element(BodyCell).Text(c.CommentaireDisplay + " (" +
                                                                    c.UserName + ")")
                                    .FontSize(7.5f);
                            }
                        });
                    });

                    page.Footer().Column(foot =>
                    {
                        foot.Item().BorderTop(0.5f).BorderColor(Colors.Grey.Lighten1);
                        foot.Item().Row(row =>
                        {
                            row.RelativeItem().Text(facet.FooterNote).FontSize(8);
                            // The page number is built from spans so QuestPDF fills in the current
                            // and total page counts while rendering. The 300-point column leaves
                            // the rest of the row to the facet's footer note.
                            row.ConstantItem(300).AlignRight().Text(x =>
                            {
                                x.Span(Rep("Extraction {0}/{1} — Mon Gestionnaire Pro",
                                    envelope.SchemaVersion, facet.SchemaVersion));
                                x.Span("    ");
                                x.Span("Page ");
                                x.CurrentPageNumber();
                                x.Span("/");
                                x.TotalPages();
                            });
                        });
                    });
                })).GeneratePdf(fileName);
        });
    }
}
