/*
 * Builds an A4 PDF report for a supplier credit note and writes it to filePath. The note is
 * reloaded read-only by its Id with its supplier, user, linked return, allocations and lines (each
 * with its return line's product and serial number). All of the supplier's debts are also loaded
 * into a dictionary keyed by Key. The QuestPDF layout then shows, in order: header details, a
 * table of credited lines with HT/TVA/TTC totals, a table of allocations labelled from that
 * dictionary, and two boxes for the allocated and unallocated amounts. It relies on the partial
 * class's shared helpers for the watermark, header, footer, cell styles and info lines.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Avoir émis par un fournisseur sur un retour — PDF compte-rendu.
/// Deux parties distinctes et toujours séparées : le montant des lignes
/// créditées (HT/TTC), puis la répartition du crédit sur les dettes du
/// fournisseur et la part non encore imputée.
/// </summary>
public static partial class PdfExportService
{
    /// <summary>
    /// Only creditNote.Id is read from the argument; everything printed comes from the reload.
    /// Passing existingDb reuses the caller's context; otherwise a context is created just for this
    /// call.
    /// </summary>
    public static void GenerateSupplierCreditNotePdf(
        SupplierCreditNote creditNote, string filePath, AppDbContext? existingDb = null)
    {
        // ownDb is null when a context is supplied, so the using statement disposes only a context
        // created here, never the caller's.
        using var ownDb = existingDb == null ? new AppDbContext() : null;
        var db = existingDb ?? ownDb!;

        // First throws if no credit note has this Id. Lines are included twice so that both
        // Product and SerialNumber are loaded under each ReturnLine. AsNoTracking keeps this graph
        // out of a shared context's change tracker.
        var c = db.SupplierCreditNotes
            .AsNoTracking()
            .Include(x => x.Supplier)
            .Include(x => x.User)
            .Include(x => x.Return)
            .Include(x => x.Allocations)
            .Include(x => x.Lines).ThenInclude(l => l.ReturnLine).ThenInclude(rl => rl!.Product)
            .Include(x => x.Lines).ThenInclude(l => l.ReturnLine).ThenInclude(rl => rl!.SerialNumber)
            .First(x => x.Id == creditNote.Id);

        // Dettes du fournisseur indexées par clé pour libeller chaque
        // imputation : Pièce + Nature.
        var debts = db.SupplierDebts
            .AsNoTracking()
            .Where(d => d.SupplierId == c.SupplierId)
            .ToList()
            .ToDictionary(d => d.Key);

        // Document.Create only describes the layout; the file is written by GeneratePdf(filePath)
        // at the end.
        Document.Create(doc =>
        {
            doc.Page(page =>
            {
                ApplyFormationWatermark(page);

                page.Size(PageSizes.A4);
                page.Margin(30);
                page.DefaultTextStyle(t => t.FontSize(9.5f));

                page.Header().Element(x => ComposeDocumentHeader(x, "AVOIR FOURNISSEUR", $"N° {c.Numero}"));

                page.Content().PaddingVertical(14).Column(col =>
                {
                    InfoLine(col, "Date de l'avoir", AppConfig.FormatDate(c.Date));
                    InfoLine(col, "Fournisseur", c.SupplierName);
                    InfoLine(col, "N° d'avoir du fournisseur", c.NumeroFournisseur);
                    // A credit note may have no linked return, in which case a dash is printed.
                    InfoLine(col, "Retour lié", c.Return != null
                        ? $"{c.Return.Numero} du {AppConfig.FormatDate(c.Return.Date)} — {c.Return.Motif}"
                        : "—");

                    col.Item().PaddingTop(14).Text("Lignes créditées").FontSize(11).Bold();
                    col.Item().PaddingTop(4).Table(t =>
                    {
                        // Widths are relative. They sum to 8.4, so the product column takes
                        // 2.6/8.4, about 31% of the table width.
                        t.ColumnsDefinition(cd =>
                        {
                            cd.RelativeColumn(2.6f); // Produit
                            cd.RelativeColumn(1.6f); // Série
                            cd.RelativeColumn(0.7f); // Qté
                            cd.RelativeColumn(1.2f); // HT
                            cd.RelativeColumn(1.1f); // TVA
                            cd.RelativeColumn(1.2f); // TTC
                        });

                        t.Header(h =>
                        {
                            h.Cell().Element(HeaderCell).Text("Produit").Bold();
                            h.Cell().Element(HeaderCell).Text("N° de série").Bold();
                            h.Cell().Element(HeaderCell).AlignRight().Text("Qté").Bold();
                            h.Cell().Element(HeaderCell).AlignRight().Text("HT").Bold();
                            h.Cell().Element(HeaderCell).AlignRight().Text("TVA").Bold();
                            h.Cell().Element(HeaderCell).AlignRight().Text("TTC").Bold();
                        });

                        // Each credit line yields six cells that fill the six columns in order.
                        // Adding or removing a column therefore needs matching changes here, in
                        // the header and in ColumnsDefinition.
                        foreach (var l in c.Lines)
                        {
                            var rl = l.ReturnLine;
                            // A line without a return line still gets a row: a generic label, a
                            // dash for the serial and a quantity of 0.
                            t.Cell().Element(BodyCell).Text(rl != null ? $"{rl.ProductName} ({rl.ProductReference})" : "Article");
                            t.Cell().Element(BodyCell).Text(rl?.SerialNumberDisplay ?? "—");
                            // The quantity is printed with decimal.ToString in the current
                            // culture, not through AppConfig.FormatAmount like the amounts.
                            t.Cell().Element(BodyCell).AlignRight().Text((rl?.Quantite ?? 0m).ToString());
                            t.Cell().Element(BodyCell).AlignRight().Text(AppConfig.FormatAmount(l.MontantHT));
                            t.Cell().Element(BodyCell).AlignRight().Text(AppConfig.FormatAmount(l.MontantTVA));
                            t.Cell().Element(BodyCell).AlignRight().Text(AppConfig.FormatAmount(l.MontantTTC)).SemiBold();
                        }
                    });

                    // Totaux : montants créditables (TTC = ce qui crédite la dette).
                    col.Item().PaddingTop(10).AlignRight().Width(280).Column(tot =>
                    {
                        // The totals come from the note's own formatted properties rather than
                        // from summing the rows printed above.
                        tot.Item().PaddingVertical(3).Row(r =>
                        {
                            r.RelativeItem(1).Text("Total HT");
                            r.RelativeItem(1).AlignRight().Text(c.FormattedTotalHT);
                        });
                        tot.Item().PaddingVertical(3).Row(r =>
                        {
                            r.RelativeItem(1).Text("TVA");
                            r.RelativeItem(1).AlignRight().Text(c.FormattedTotalTVA);
                        });
                        tot.Item().PaddingTop(4).Background(Colors.Green.Lighten5).Padding(8).Row(r =>
                        {
                            r.RelativeItem(1).Text("TOTAL TTC").Bold();
                            r.RelativeItem(1).AlignRight().Text(c.FormattedTotalTTC).FontSize(12).Bold().FontColor(Colors.Green.Darken3);
                        });
                    });

                    // Imputations sur les dettes (ligne distincte de l'opération ci-dessus).
                    col.Item().PaddingTop(14).Text("Imputations").FontSize(11).Bold();
                    // With no allocations, an explanatory sentence replaces the table, so an empty
                    // table is never drawn.
                    if (c.Allocations.Count == 0)
                    {
                        col.Item().PaddingTop(4).Text("Aucune dette ouverte à la date de l'avoir : rien n'a été imputé automatiquement.")
                            .FontColor(Colors.Grey.Darken2);
                    }
                    else
                    {
                        col.Item().PaddingTop(4).Table(t =>
                        {
                            t.ColumnsDefinition(cd =>
                            {
                                cd.RelativeColumn(2.4f); // Pièce
                                cd.RelativeColumn(1.2f); // Nature
                                cd.RelativeColumn(1.4f); // Montant
                            });

                            t.Header(h =>
                            {
                                h.Cell().Element(HeaderCell).Text("Dette").Bold();
                                h.Cell().Element(HeaderCell).Text("Nature").Bold();
                                h.Cell().Element(HeaderCell).AlignRight().Text("Montant imputé").Bold();
                            });

                            foreach (var a in c.Allocations)
                            {
                                // The key is rebuilt as "SourceType:SourceId" to match
                                // SupplierDebt.Key; for SourceType T and SourceId 12 it is "T:12".
                                // The result of TryGetValue is ignored. When no debt matches, d is
                                // null and the row falls back to "#12" and the raw SourceType.
                                debts.TryGetValue($"{a.SourceType}:{a.SourceId}", out var d);
                                t.Cell().Element(BodyCell).Text(d?.Piece ?? $"#{a.SourceId}");
                                t.Cell().Element(BodyCell).Text(d?.NatureDisplay ?? a.SourceType);
                                t.Cell().Element(BodyCell).AlignRight().Text(AppConfig.FormatAmount(a.Montant)).SemiBold();
                            }
                        });
                    }

                    // Part restée créditée mais non encore rattachée à une dette.
                    col.Item().PaddingTop(10).Row(r =>
                    {
                        // Two equal-width boxes side by side show the amount imputed on debts and
                        // the credit left over, both taken from the note's formatted properties.
                        r.RelativeItem(1).Background(Colors.Grey.Lighten4).Padding(8).Column(x =>
                        {
                            x.Item().Text("Total imputé sur des dettes").FontSize(8.5f).FontColor(Colors.Grey.Darken2);
                            x.Item().Text(c.FormattedMontantImpute).FontSize(11).Bold();
                        });
                        r.RelativeItem(1).PaddingLeft(8).Background(Colors.Green.Lighten5).Padding(8).Column(x =>
                        {
                            x.Item().Text("Crédit fournisseur non imputé").FontSize(8.5f).FontColor(Colors.Grey.Darken2);
                            x.Item().Text(c.FormattedCreditNonImpute).FontSize(11).Bold().FontColor(Colors.Green.Darken3);
                        });
                    });

                    // The notes line appears only when Notes has non-whitespace text.
                    if (!string.IsNullOrWhiteSpace(c.Notes))
                    {
                        col.Item().PaddingTop(10).Text($"Notes : {c.Notes}").FontColor(Colors.Grey.Darken2);
                    }

                    // A missing user is shown as a dash instead of failing.
                    col.Item().PaddingTop(16).Text(
                        $"Enregistré par {c.User?.Nom ?? "—"}. Un avoir fournisseur enregistré est définitif.")
                        .FontSize(8.5f).FontColor(Colors.Grey.Darken1);
                });

                // The footer comes from the same shared helper used by the other documents of this
                // partial class.
                page.Footer().Element(ComposeDocumentFooter);
            });
        }).GeneratePdf(filePath);
    }
}
