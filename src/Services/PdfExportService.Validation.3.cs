/*
 * Builds the scenario 10 validation dossier as a landscape A4 PDF at the given path. The header
 * names the company and client, followed by an identification block for the deliverable. Each
 * attached supporting document then appears with its link, image preview or status note. Last come
 * the entry lines grouped by account, each group with its own table and a debit/credit balance
 * line. The grouping query is built first but only enumerated while the content is composed, after
 * the attachments section.
 */
using System.Collections.Generic;
using System.Linq;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services.Validation;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Mon_Gestionnaire_Pro.Services
{
    public static partial class PdfExportService
    {
        /// <summary>PDF Dossier scénario 10 : documents justificatifs + lignes d'écritures liées.</summary>
        public static void GenerateScenarioDossierPdf(DossierValidationReviewRow deliverable
            , IReadOnlyList<EntryLineRow> lines, string filePath)
        {
            // Groups on account number and label together, so one number with two different labels
            // yields two groups. Ordinal ordering compares character by character, e.g. "401"
            // sorts before "41", and the stable OrderBy keeps ties in first-seen order.
            var groups = lines.GroupBy(l => (l.NumeroCompte, l.IntituleCompte))
                .OrderBy(g => g.Key.NumeroCompte, System.StringComparer.Ordinal);
            // The QuestPDF license is a process-wide setting and is assigned before the document
            // is composed.
            QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(20);
                    page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(9));

                    page.Header().Row(hr =>
                    {
                        hr.RelativeItem().Column(c =>
                        {
                            c.Item().Text($"{GetSocietyName()} — scénario 10").SemiBold().FontSize(12);
                            // The client line is omitted when the name is null, empty or
                            // whitespace.
                            if (!string.IsNullOrWhiteSpace(deliverable.ClientName))
                                c.Item().Text(deliverable.ClientName);
                        });
                        // The right-hand column has a fixed width of 220 points and holds the
                        // logos, the dossier title and the generation date.
                        hr.ConstantItem(220).AlignRight().Column(c =>
                        {
                            ApplyHeaderLogos(c.Item());
                            c.Item().Text("Dossier pour validation / vérification (exercice clôturé)").AlignRight();
                            c.Item().Text($"Généré le {AppConfig.FormatDate(System.DateTime.Now)}").AlignRight();
                        });
                    });

                    page.Content().PaddingTop(10).Column(root =>
                    {
                        root.Item().Text(t =>
                        {
                            t.Span("Dossier n° ").SemiBold();
                            // The dossier number and the deliverable type label are both formatted
                            // by ValidationJournalHelper from the deliverable's fields.
                            t.Span(ValidationJournalHelper.FormatDossierNumber(deliverable.ValidationId)).SemiBold();
                            t.Span("  ·  ").SemiBold();
                            t.Span(ValidationJournalHelper.FormatScenario10Label(deliverable.DeliverableType)).SemiBold();
                        });
                        root.Item().PaddingTop(4).Text($"Exercice et période : {deliverable.ExerciseLabel}");
                        // The pattern match skips a null amount as well as zero or negative
                        // amounts.
                        if (deliverable.MontantReferenceMga is decimal refA && refA > 0)
                            root.Item().Text($"Montant de référence associé : {AppConfig.FormatAmount(refA)}");
                        // A non-blank summary is printed under its own heading; otherwise a fixed
                        // sentence describes how the dossier was assembled.
                        if (!string.IsNullOrWhiteSpace(deliverable.Summary))
                        {
                            root.Item().PaddingTop(4).Text("Référence du livrable").SemiBold();
                            root.Item().Text(deliverable.Summary);
                        }
                        else
                        {
                            root.Item().Text("Dossier constitué à partir des pièces justificatives et des écritures rattachées aux comptes du livrable.");
                        }

                        root.Item().PaddingTop(8).Text("Pièces justificatives de l'exercice")
                            .SemiBold().FontSize(11);

                        // An empty attachment list yields a single italic note in place of
                        // document blocks.
                        if (deliverable.Attachments.Count == 0)
                        {
                            root.Item().Text("Aucun document justificatif n'est rattaché à cet exercice.")
                                .Italic().FontSize(9);
                        }
                        else
                        {
                            foreach (var att in deliverable.Attachments)
                            {
                                // Bytes are read before the block is composed; the checks below
                                // treat null as having no file content.
                                var bytes = ReadAttachmentBytes(att);
                                root.Item().PaddingBottom(8).Column(block =>
                                {
                                    block.Item().Text($"Réf. {att.AttachmentId} — {att.OriginalFileName}")
                                        .SemiBold().FontSize(9.5f);
                                    // A link takes precedence over the missing-file note, which
                                    // appears only when there is no link, no bytes and no source
                                    // path.
                                    if (!string.IsNullOrWhiteSpace(att.Lien))
                                        block.Item().Text($"Lien : {att.Lien}").FontSize(8);
                                    else if (bytes == null && string.IsNullOrWhiteSpace(att.SourceFilePath))
                                        block.Item().Text("Fichier source introuvable dans la base.").FontSize(8).Italic();

                                    // The preview depends on both the bytes and the file name.
                                    // Raster images are embedded at most 220 points high and
                                    // scaled to fit, PDFs get only a note, and any other type
                                    // shows just the reference line.
                                    if (bytes != null && IsRasterImageFile(att.OriginalFileName))
                                        block.Item().MaxHeight(220).AlignCenter().Image(bytes).FitArea();
                                    else if (bytes != null && IsPdfAttachment(att.OriginalFileName))
                                        block.Item().Text("Document PDF archivé avec le justificatif (aperçu non intégré).")
                                            .FontSize(8).Italic();
                                });
                            }
                        }

                        root.Item().PaddingTop(14).Text("Écritures liées au scénario")
                            .SemiBold().FontSize(11);

                        // With no lines, only a note is written and the grouping query is never
                        // enumerated.
                        if (lines.Count == 0)
                        {
                            root.Item().Text("Aucune ligne d'écriture.").Italic().FontSize(9);
                        }
                        else
                        {
                            foreach (var group in groups)
                            {
                                // Totals are computed per group outside the layout lambda and
                                // reused in the balance line below the table.
                                var debit = group.Sum(x => x.Debit);
                                var credit = group.Sum(x => x.Credit);
                                root.Item().PaddingTop(8).Column(block =>
                                {
                                    block.Item().Text($"{group.Key.NumeroCompte} — {group.Key.IntituleCompte}").SemiBold();

                                    block.Item().Table(table =>
                                    {
                                        // There are five columns: date, entry number, a label that
                                        // takes the remaining width, then debit and credit.
                                        table.ColumnsDefinition(c =>
                                        {
                                            c.ConstantColumn(60);
                                            c.ConstantColumn(90);
                                            c.RelativeColumn();
                                            c.ConstantColumn(80);
                                            c.ConstantColumn(80);
                                        });
                                        // Within an account, lines are sorted by date and then by
                                        // EntryId, so entries sharing a date always print in the
                                        // same order.
                                        foreach (var line in group.OrderBy(l => l.Date).ThenBy(l => l.EntryId))
                                        {
                                            table.Cell().Element(ValBodyCell).Text(AppConfig.FormatDate(line.Date)).FontSize(8);
                                            table.Cell().Element(ValBodyCell).Text(line.NumeroEcriture).FontSize(8);
                                            table.Cell().Element(ValBodyCell).Text(line.Libelle).FontSize(8);
                                            table.Cell().Element(ValBodyCell).AlignRight()
                                                .Text(ValAmt(line.Debit)).FontSize(8);
                                            table.Cell().Element(ValBodyCell).AlignRight()
                                                .Text(ValAmt(line.Credit)).FontSize(8);
                                        }
                                    });
                                    // The side reads débiteur when debit is greater than or equal
                                    // to credit, so a zero balance reads as débiteur. The amount
                                    // printed is the absolute difference, e.g. 500 debit and 800
                                    // credit give créditeur 300.
                                    block.Item().AlignRight().Text($"Débit {AppConfig.FormatAmount(debit)} — crédit {AppConfig.FormatAmount(credit)} — solde {(debit >= credit ? "débiteur" : "créditeur")} {AppConfig.FormatAmount(System.Math.Abs(debit - credit))}")
                                        .FontSize(8.5f).SemiBold();
                                });
                            }
                        }
                    });
                });
            }).GeneratePdf(filePath);
        }
    }
}
