/*
 * Renders go-live commissioning reports to PDF with QuestPDF, using the class's BodyCell,
 * HeaderCell and Money helpers for cell styling and amounts. BalanceSide draws one side of an
 * opening balance as a bordered box: a title, the amount rows, an optional balancing row and a
 * total. TiersBlock draws a list of open third-party items sorted by name, with an optional
 * due-date column. GenerateParallelCheckPdf reads the active fiscal year from the database and
 * counts non-conforming checks. It then writes a document with three sections to filePath: the
 * per-account comparison, the readiness checklist and a signed declaration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Commissioning;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Mon_Gestionnaire_Pro.Services;

public static partial class PdfExportService
{
    /// <summary>
    /// The total is passed in and is not summed from rows here, so the caller must keep it
    /// consistent with the rows and the balancing row. Rows print in the order given.
    /// </summary>
    private static void BalanceSide(IContainer container, string title, IReadOnlyList<OpeningAmountRow> rows, OpeningAmountRow? balancing, decimal total)
    {
        container.Border(0.5f).BorderColor(Colors.Grey.Lighten1).Padding(8).Column(col =>
        {
            col.Item().PaddingBottom(4).Text(title).FontSize(10).Bold().FontColor(Colors.Blue.Darken3);
            col.Item().Table(table =>
            {
                table.ColumnsDefinition(cd =>
                {
                    // The label column gets 3 of the 4.6 shares, about 65% of the width, and the
                    // amount column gets the rest.
                    cd.RelativeColumn(3f);
                    cd.RelativeColumn(1.6f);
                });

                foreach (OpeningAmountRow b in rows)
                {
                    table.Cell().Element(BodyCell).Text(b.Libelle);
                    table.Cell().Element(BodyCell).AlignRight().Text(Money(b.Montant));
                }

                // "Néant" prints only when there are no rows and no balancing row, so a balancing
                // row alone suppresses it. The cell spans both columns to fill a whole table row.
                if (rows.Count == 0 && balancing == null)
                    table.Cell().ColumnSpan(2).Element(BodyCell).Text("Néant").FontColor(Colors.Grey.Darken1);

                // The balancing row comes after the ordinary rows and is italic, which sets it
                // apart from the entered amounts.
                if (balancing != null)
                {
                    table.Cell().Element(BodyCell).Text(balancing.Libelle).Italic();
                    table.Cell().Element(BodyCell).AlignRight().Text(Money(balancing.Montant)).Italic();
                }

                table.Cell().Element(HeaderCell).Text("Total").Bold();
                table.Cell().Element(HeaderCell).AlignRight().Text(Money(total)).Bold();
            });
        });
    }

    /// <summary>
    /// The withDueDate flag must add a cell at the same point in the column definition, the header
    /// and every row. If one of these skipped it, later cells would shift into the wrong columns.
    /// As in BalanceSide, the total comes from the caller.
    /// </summary>
    private static void TiersBlock(IContainer container, string title, string tiersHeader, IReadOnlyList<OpeningTiersRow> rows, decimal total, bool withDueDate)
    {
        container.Column(block =>
        {
            block.Item().PaddingBottom(3).Text(title).FontSize(10.5f).Bold();
            // An empty list returns early after the "Néant." line, so neither a table nor a total
            // row is drawn.
            if (rows.Count == 0)
            {
                block.Item().Text("Néant.").FontColor(Colors.Grey.Darken1);
                return;
            }

            block.Item().Table(table =>
            {
                table.ColumnsDefinition(cd =>
                {
                    cd.RelativeColumn(2.6f);
                    cd.RelativeColumn(1.8f);
                    cd.RelativeColumn(1.1f);
                    // With the due date there are five columns; without it, four.
                    if (withDueDate)
                        cd.RelativeColumn(1.1f);
                    cd.RelativeColumn(1.4f);
                });

                table.Header(h =>
                {
                    h.Cell().Element(HeaderCell).Text(tiersHeader).Bold();
                    h.Cell().Element(HeaderCell).Text("Pièce d'origine").Bold();
                    h.Cell().Element(HeaderCell).Text("Date").Bold();
                    if (withDueDate)
                        h.Cell().Element(HeaderCell).Text("Échéance").Bold();
                    h.Cell().Element(HeaderCell).AlignRight().Text("Reste dû TTC").Bold();
                });

                // OrderBy returns a new sequence, so the caller's list keeps its order. Items of
                // the same name are ordered by document date.
                foreach (OpeningTiersRow d in rows.OrderBy(r => r.Nom).ThenBy(r => r.DatePiece))
                {
                    table.Cell().Element(BodyCell).Text(d.Nom);
                    table.Cell().Element(BodyCell).Text(d.Reference);
                    table.Cell().Element(BodyCell).Text(AppConfig.FormatDate(d.DatePiece));
                    if (withDueDate)
                        table.Cell().Element(BodyCell).Text(d.DateEcheance.HasValue ? AppConfig.FormatDate(d.DateEcheance.Value) : "—");
                    table.Cell().Element(BodyCell).AlignRight().Text(Money(d.Montant));
                }

                // "Total" spans every column except the last, so the amount lands under "Reste dû
                // TTC". With a due date that is 4 of 5 columns, otherwise 3 of 4. The cast is
                // needed because ColumnSpan takes an unsigned count.
                table.Cell().ColumnSpan((uint)(withDueDate ? 4 : 3)).Element(HeaderCell).Text("Total").Bold();
                table.Cell().Element(HeaderCell).AlignRight().Text(Money(total)).Bold();
            });
        });
    }

    /// <summary>Fiche récapitulative des contrôles parallèles.</summary>
    public static void GenerateParallelCheckPdf(
        IReadOnlyList<ParallelCheck> checks,
        IReadOnlyList<GoLiveChecklistItem> checklist,
        string userName,
        string filePath)
    {
        // This count drives both the header badge and the "Écarts constatés" line of the
        // declaration.
        int gaps = checks.Count(c => !c.IsConforme);
        string exercice;
        // A separate context is opened just for this lookup and disposed right after it. If no
        // fiscal year covers today, the label falls back to the current calendar year number.
        using (var fyDb = new Mon_Gestionnaire_Pro.Data.AppDbContext())
            exercice = AccountingService.GetActiveFiscalYearForDate(DateTime.Today, fyDb)?.Libelle ?? DateTime.Today.Year.ToString();
        // Document.Create only describes the layout; the PDF is rendered and written to filePath
        // by the GeneratePdf call chained at the end.
        Document.Create(container =>
        {
            container.Page(page =>
            {
                const float margin = 40f;
                page.Margin(margin);

                page.Header().Column(header =>
                {
                    header.Item().Row(row =>
                    {
                        row.RelativeItem().Column(col =>
                        {
                            col.Item().PaddingBottom(8).Text("FICHE DE CONTRÔLES PARALLÈLES — BASCULE EN PRODUCTION").FontSize(14).Bold().FontColor(Colors.Blue.Darken2);
                            // A blank company name falls back to the generic "Société".
                            col.Item().Text(string.IsNullOrWhiteSpace(AppConfig.CompanyName) ? "Société" : AppConfig.CompanyName).FontSize(11).Bold();
                            // The user name, with its dash separator, is added only when it is not
                            // blank.
                            col.Item().Text($"Éditée le {DateTime.Now:dd/MM/yyyy}" + (string.IsNullOrWhiteSpace(userName) ? "" : $" — {userName}"));
                        });
                        row.RelativeItem().AlignRight().Column(col =>
                        {
                            col.Item().Text($"Exercice {exercice}");
                            // With zero gaps the badge reads "DOSSIER DE PREUVE" in green. With
                            // three gaps it reads "3 écart(s)" in red.
                            col.Item().Text(gaps == 0 ? "DOSSIER DE PREUVE" : $"{gaps} écart(s)").Bold()
                                .FontColor(gaps == 0 ? Colors.Green.Darken3 : Colors.Red.Darken3);
                        });
                    });
                    header.Item().PaddingTop(8).LineHorizontal(0.6f);
                });

                page.Content().PaddingVertical(10).Column(col =>
                {
                    // Sets the vertical space between the three sections.
                    col.Spacing(14);

                    // I — Comparaison par compte
                    col.Item().Column(sec =>
                    {
                        sec.Item().PaddingBottom(5).Text("I — Comparaison des soldes par compte (SIGCO vs référence)").Bold().FontColor(Colors.Blue.Darken3);
                        // With no checks, a grey italic message replaces the table, so no
                        // header-only table is printed.
                        if (checks.Count == 0)
                        {
                            sec.Item().Text("Aucun contrôle saisi.").Italic().FontColor(Colors.Grey.Darken1);
                        }
                        else
                        {
                            sec.Item().Table(table =>
                            {
                                table.ColumnsDefinition(cd =>
                                {
                                    // Six relative widths match the six header titles declared
                                    // just below.
                                    cd.RelativeColumn(1.2f);
                                    cd.RelativeColumn(2.4f);
                                    cd.RelativeColumn(1.2f);
                                    cd.RelativeColumn(1.2f);
                                    cd.RelativeColumn(1.2f);
                                    cd.RelativeColumn(0.7f);
                                });
                                table.Header(h =>
                                {
                                    foreach (string title in new[] { "Compte", "Intitulé", "Solde SIGCO", "Référence", "Écart", "Conf." })
                                        h.Cell().Element(HeaderCell).Text(title).Bold();
                                });
                                foreach (ParallelCheck c in checks)
                                {
                                    // Indicateur fills the "Compte" column and Commentaire fills
                                    // "Intitulé". A null comment prints as an empty cell, which
                                    // keeps the six cells of the row aligned.
                                    table.Cell().Element(BodyCell).Text(c.Indicateur);
                                    table.Cell().Element(BodyCell).Text(c.Commentaire ?? "");
                                    table.Cell().Element(BodyCell).AlignRight().Text(Money(c.ValeurLogiciel));
                                    table.Cell().Element(BodyCell).AlignRight().Text(Money(c.ValeurExterne));
                                    // Ecart is printed as stored on the check; it is not
                                    // recomputed here from the two balances.
                                    table.Cell().Element(BodyCell).AlignRight().Text(Money(c.Ecart));
                                    // The OK/KO verdict comes from IsConforme alone, the same flag
                                    // that feeds the gap count.
                                    table.Cell().Element(BodyCell).Text(c.IsConforme ? "OK" : "KO").Bold()
                                        .FontColor(c.IsConforme ? Colors.Green.Darken3 : Colors.Red.Darken3);
                                }
                            });
                        }
                    });

                    // II — Contrôles SIGCO
                    col.Item().Column(sec =>
                    {
                        sec.Item().PaddingBottom(5).Text("II — Contrôles SIGCO (état de préparation)").Bold().FontColor(Colors.Blue.Darken3);
                        // Unlike section I, this table is always drawn, so an empty checklist
                        // yields a header row only.
                        sec.Item().Table(table =>
                        {
                            table.ColumnsDefinition(cd => { cd.RelativeColumn(3f); cd.RelativeColumn(1.2f); cd.RelativeColumn(2.5f); });
                            table.Header(h =>
                            {
                                foreach (string title in new[] { "Contrôle", "Statut", "Commentaire" })
                                    h.Cell().Element(HeaderCell).Text(title).Bold();
                            });
                            foreach (GoLiveChecklistItem it in checklist)
                            {
                                table.Cell().Element(BodyCell).Text(it.Libelle);
                                // Each item shows a simple two-state status taken from its Fait
                                // flag.
                                table.Cell().Element(BodyCell).Text(it.Fait ? "Fait" : "À faire");
                                // The follow-up text (who ticked it and when) fills the third cell so the row keeps its
                                // three cells aligned.
                                table.Cell().Element(BodyCell).Text(it.Suivi);
                            }
                        });
                    });

                    // III — Déclaration
                    col.Item().Column(sec =>
                    {
                        sec.Item().PaddingBottom(5).Text("III — Déclaration de conformité des contrôles parallèles").Bold().FontColor(Colors.Blue.Darken3);
                        sec.Item().Border(0.5f).BorderColor(Colors.Grey.Lighten1).Padding(10).Column(box =>
                        {
                            box.Spacing(6);
                            // Shows the total number of checks, conforming or not, next to the gap
                            // count below.
                            box.Item().Text($"Nombre de contrôles saisis : {checks.Count}");
                            box.Item().Text($"Écarts constatés : {gaps}");
                            // Only items marked done count. For example, 7
                            // validated out of 12 items prints "7/12 contrôles validés".
                            box.Item().Text($"Avancement CheckList : {checklist.Count(c => c.Fait)}/{checklist.Count} contrôles validés");
                            box.Item().Text("Je déclare avoir réalisé les contrôles parallèles ci-dessus de façon raisonnée et les avoir traités conformément aux procédures habituelles.");
                            // The signature and visa lines share one row, each taking half the
                            // width.
                            box.Item().PaddingTop(6).Row(r =>
                            {
                                r.RelativeItem().Text("Signature du (des) vérificateur(s) : __________________________");
                                r.RelativeItem().AlignRight().Text("Visa : __________________");
                            });
                        });
                    });
                });
            });
        }).GeneratePdf(filePath);
    }
}
