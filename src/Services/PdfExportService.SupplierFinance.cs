/*
 * Builds an A4 PDF settlement voucher for one supplier payment and writes it to filePath. The
 * payment is reloaded with its supplier, treasury account, user and allocations. That supplier's
 * debts are loaded into a dictionary so that each allocation row can show the document it settled.
 * The page then stacks a header, detail lines, an allocation table, a total box, optional notes
 * and a signature block. Watermark, header, footer and cell styling come from shared
 * PdfExportService helpers.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.IO;
using System.Linq;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>Bon de règlement fournisseur imprimable (A4)
/// reprenant les pièces réglées par un paiement.</summary>
public static partial class PdfExportService
{
    public static void GenerateSupplierPaymentVoucherPdf(
        SupplierPayment payment, string filePath, AppDbContext? existingDb = null)
    {
        // A context is created, and disposed at method end, only when the caller passes none; a
        // caller-supplied context is left open for the caller to manage.
        using var owned = existingDb == null ? new AppDbContext() : null;
        var db = existingDb ?? owned!;

        // The payment is re-read by Id instead of using the passed object, so its navigation
        // properties are loaded; First throws if that Id no longer exists.
        var full = db.SupplierPayments.AsNoTracking()
            .Include(p => p.Supplier)
            .Include(p => p.TreasuryAccount)
            .Include(p => p.User)
            .Include(p => p.Allocations)
            .First(p => p.Id == payment.Id);

        // Debts are filtered by supplier in the database, then keyed in memory; ToDictionary
        // throws if two debts share the same Key.
        var debts = db.SupplierDebts.AsNoTracking()
            .Where(d => d.SupplierId == full.SupplierId)
            .ToList()
            .ToDictionary(d => d.Key);

        Document.Create(doc =>
        {
            doc.Page(page =>
            {
                ApplyFormationWatermark(page);
                page.Size(PageSizes.A4);
                page.Margin(30);
                page.DefaultTextStyle(t => t.FontSize(9.5f));

                page.Header().Element(c => ComposeDocumentHeader(c, "BON DE RÈGLEMENT", $"N° {full.Numero}"));

                page.Content().PaddingVertical(14).Column(col =>
                {
                    InfoLine(col, "Date", AppConfig.FormatDate(full.Date));
                    InfoLine(col, "Fournisseur", full.SupplierName);
                    InfoLine(col, "Mode de règlement", full.ModeDisplay);
                    InfoLine(col, "Référence", full.ReferenceDisplay);
                    // The treasury account line is left out entirely when the payment has no
                    // account.
                    if (full.TreasuryAccount != null)
                        InfoLine(col, "Compte de trésorerie", full.TreasuryAccount.DisplayCodeAndName);

                    col.Item().PaddingTop(14).Text("Pièces réglées").FontSize(11).Bold();
                    col.Item().PaddingTop(4).Table(t =>
                    {
                        t.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn(2f);   // pièce
                            c.RelativeColumn(1.2f); // nature
                            c.RelativeColumn(1.2f); // échéance
                            c.RelativeColumn(1.4f); // montant TTC
                            c.RelativeColumn(1.4f); // réglé
                        });
                        t.Header(h =>
                        {
                            h.Cell().Element(HeaderCell).Text("Pièce").Bold();
                            h.Cell().Element(HeaderCell).Text("Nature").Bold();
                            h.Cell().Element(HeaderCell).Text("Échéance").Bold();
                            h.Cell().Element(HeaderCell).AlignRight().Text("Montant TTC").Bold();
                            h.Cell().Element(HeaderCell).AlignRight().Text("Montant réglé").Bold();
                        });
                        foreach (var a in full.Allocations)
                        {
                            // The lookup key joins type and id, e.g. SourceType "Facture" with
                            // SourceId 12 gives "Facture:12", so a match needs a debt Key of that
                            // same form. On a miss d stays null and the row falls back to "#12",
                            // the raw type and dashes. The settled amount always comes from the
                            // allocation itself.
                            debts.TryGetValue($"{a.SourceType}:{a.SourceId}", out var d);
                            t.Cell().Element(BodyCell).Text(d?.Piece ?? $"#{a.SourceId}");
                            t.Cell().Element(BodyCell).Text(d?.NatureDisplay ?? a.SourceType);
                            t.Cell().Element(BodyCell).Text(d?.FormattedEcheance ?? "—");
                            t.Cell().Element(BodyCell).AlignRight().Text(d?.FormattedMontantTTC ?? "—");
                            t.Cell().Element(BodyCell).AlignRight()
                                .Text(AppConfig.FormatAmount(a.Montant)).SemiBold();
                        }
                    });

                    // The total shows the payment's own formatted amount; it is not summed from
                    // the table rows above.
                    col.Item().PaddingTop(10).AlignRight().Width(240).Background(Colors.Blue.Lighten5).Padding(8).Row(r =>
                    {
                        r.RelativeItem().Text("TOTAL RÉGLÉ").Bold();
                        r.RelativeItem().AlignRight().Text(full.FormattedMontant).FontSize(12).Bold().FontColor(Colors.Blue.Darken3);
                    });

                    // Notes are printed only when they contain something other than whitespace.
                    if (!string.IsNullOrWhiteSpace(full.Notes))
                        col.Item().PaddingTop(10).Text("Notes : " + full.Notes).FontColor(Colors.Grey.Darken2);

                    // Signatures
                    col.Item().PaddingTop(36).Row(r =>
                    {
                        r.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Établi par").FontColor(Colors.Grey.Darken2);
                            // Shows a dash when the payment has no linked user.
                            c.Item().PaddingTop(2).Text(full.User?.Nom ?? "—").SemiBold();
                        });
                        r.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Reçu par le fournisseur (nom, signature et date)")
                                .FontColor(Colors.Grey.Darken2);
                            // The 34-point top padding leaves blank room above the rule for the
                            // supplier's handwritten name, signature and date.
                            c.Item().PaddingTop(34).LineHorizontal(0.7f).LineColor(Colors.Grey.Darken1);
                        });
                    });
                });

                page.Footer().Element(ComposeDocumentFooter);
            });
        }).GeneratePdf(filePath);
    }
}
